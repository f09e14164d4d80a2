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
            foreach (PdfSharp.Pdf.PdfOutline outline in _document.Outlines)
                Outlines.Add(outline.Title, new XYDestination(pageNumber(outline.DestinationPage), 0, 0));
        }

        public OutlineList Outlines { get; } = new OutlineList();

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
