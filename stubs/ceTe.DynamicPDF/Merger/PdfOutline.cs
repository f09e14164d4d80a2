// Stand-in for ceTe.DynamicPDF.Merger's PdfOutline: a bookmark of an existing PDF, the page it opens and its children.
namespace ceTe.DynamicPDF.Merger
{
    public class PdfOutline
    {
        internal PdfOutline(string text, int targetPageNumber)
        {
            Text = text;
            TargetPageNumber = targetPageNumber;
        }

        public string Text { get; }

        /// <summary>From 1; 0 when the bookmark opens no page of the document.</summary>
        public int TargetPageNumber { get; }

        public PdfOutlineList ChildOutlines { get; } = new PdfOutlineList();
    }
}
