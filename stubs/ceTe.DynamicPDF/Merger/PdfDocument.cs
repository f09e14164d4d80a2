// Stand-in for ceTe.DynamicPDF.Merger's PdfDocument: an existing PDF read with PDFsharp, its pages and bookmarks.
using PdfSharp.Pdf.IO;

namespace ceTe.DynamicPDF.Merger
{
    public class PdfDocument
    {
        private readonly PdfSharp.Pdf.PdfDocument _document;

        public PdfDocument(string filePath)
        {
            _document = PdfReader.Open(filePath, PdfDocumentOpenMode.Import);
            addOutlines(Outlines, _document.Outlines);
        }

        public PdfOutlineList Outlines { get; } = new PdfOutlineList();

        public int PageCount => _document.PageCount;

        private void addOutlines(PdfOutlineList target, PdfSharp.Pdf.PdfOutlineCollection outlines)
        {
            foreach (PdfSharp.Pdf.PdfOutline outline in outlines)
                addOutlines(target.Add(outline.Title, pageNumber(outline.DestinationPage)).ChildOutlines, outline.Outlines);
        }

        /// <param name="pageNumber">from 1</param>
        public PdfPage GetPage(int pageNumber)
        {
            return new PdfPage(_document.Pages[pageNumber - 1]);
        }

        private int pageNumber(PdfSharp.Pdf.PdfPage page)
        {
            for (int i = 0; i < _document.PageCount; i++)
                if (ReferenceEquals(_document.Pages[i], page))
                    return i + 1;
            return 0;
        }
    }
}
