// Stand-in for ceTe.DynamicPDF.Merger's MergeDocument: pages of other PDFs and bookmarks, written with PDFsharp.
using System.Collections.Generic;

namespace ceTe.DynamicPDF.Merger
{
    public class MergeDocument
    {
        public MergeDocument()
        {
        }

        /// <summary>A new document of pageCount pages of the given PDF, from startPage (from 1).</summary>
        public MergeDocument(PdfDocument document, int startPage, int pageCount)
        {
            for (int i = startPage; i < startPage + pageCount; i++)
                Pages.Add(new ImportedPage(document.GetPage(i)));
        }

        public OutlineList Outlines { get; } = new OutlineList();
        public PageList Pages { get; } = new PageList();

        /// <summary>The sections of page numbering; the stand-in writes no page labels.</summary>
        public SectionList Sections { get; } = new SectionList();

        public PdfFormat PdfFormat { get; set; } = PdfFormat.Pdf_1_4;

        /// <summary>Adds every page of a PDF file at the end.</summary>
        public void Append(string filePath)
        {
            var document = new PdfDocument(filePath);
            for (int i = 1; i <= document.PageCount; i++)
                Pages.Add(new ImportedPage(document.GetPage(i)));
        }

        public void Draw(string filePath)
        {
            var output = new PdfSharp.Pdf.PdfDocument();
            output.Version = PdfFormat == PdfFormat.Pdf_1_5 ? 15 : 14;
            var pages = new List<PdfSharp.Pdf.PdfPage>();
            foreach (ImportedPage page in Pages)
                pages.Add(output.AddPage(page.Source.Page));
            addOutlines(output.Outlines, Outlines, pages);
            output.Save(filePath);
        }

        // A bookmark whose page is not in the document is left out, with its children; one without a
        // destination opens its first child's page.
        private static void addOutlines(PdfSharp.Pdf.PdfOutlineCollection target, OutlineList outlines, List<PdfSharp.Pdf.PdfPage> pages)
        {
            foreach (Outline outline in outlines)
            {
                int index = pageNumber(outline) - 1;
                if (index < 0 || index >= pages.Count)
                    continue;
                addOutlines(target.Add(outline.Text, pages[index], true).Outlines, outline.ChildOutlines, pages);
            }
        }

        private static int pageNumber(Outline outline)
        {
            if (outline.Destination != null)
                return outline.Destination.PageNumber;
            foreach (Outline child in outline.ChildOutlines)
                return pageNumber(child);
            return 0;
        }
    }
}
