// Stand-in for ceTe.DynamicPDF.Merger's MergeDocument: pages of other PDFs and bookmarks, written with PDFsharp.
using System.Collections.Generic;

namespace ceTe.DynamicPDF.Merger
{
    public class MergeDocument
    {
        public OutlineList Outlines { get; } = new OutlineList();
        public PageList Pages { get; } = new PageList();

        public void Draw(string filePath)
        {
            var output = new PdfSharp.Pdf.PdfDocument();
            var pages = new List<PdfSharp.Pdf.PdfPage>();
            foreach (ImportedPage page in Pages)
                pages.Add(output.AddPage(page.Source.Page));
            addOutlines(output.Outlines, Outlines, pages);
            output.Save(filePath);
        }

        // A bookmark whose page is not in the document is left out, with its children.
        private static void addOutlines(PdfSharp.Pdf.PdfOutlineCollection target, OutlineList outlines, List<PdfSharp.Pdf.PdfPage> pages)
        {
            foreach (Outline outline in outlines)
            {
                int index = outline.Destination.PageNumber - 1;
                if (index < 0 || index >= pages.Count)
                    continue;
                addOutlines(target.Add(outline.Text, pages[index], true).Outlines, outline.ChildOutlines, pages);
            }
        }
    }
}
