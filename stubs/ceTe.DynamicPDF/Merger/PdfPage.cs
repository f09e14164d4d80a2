// Stand-in for ceTe.DynamicPDF.Merger's PdfPage: a page of an existing PDF (a PDFsharp page).
namespace ceTe.DynamicPDF.Merger
{
    public class PdfPage
    {
        internal PdfPage(PdfSharp.Pdf.PdfPage page)
        {
            Page = page;
        }

        internal PdfSharp.Pdf.PdfPage Page { get; }
    }
}
