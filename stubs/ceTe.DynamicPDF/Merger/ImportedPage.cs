// Stand-in for ceTe.DynamicPDF.Merger's ImportedPage: a page of an existing PDF placed in a new document.
namespace ceTe.DynamicPDF.Merger
{
    public class ImportedPage
    {
        public ImportedPage(PdfPage page)
        {
            Source = page;
        }

        internal PdfPage Source { get; }
    }
}
