// Stand-in for ceTe.DynamicPDF.Merger's PdfOutlineList: the bookmarks of an existing PDF or of one of its bookmarks.
using System.Collections.Generic;

namespace ceTe.DynamicPDF.Merger
{
    public class PdfOutlineList
    {
        private readonly List<PdfOutline> _outlines = new List<PdfOutline>();

        public int Count => _outlines.Count;

        public PdfOutline this[int index] => _outlines[index];

        internal PdfOutline Add(string text, int targetPageNumber)
        {
            var outline = new PdfOutline(text, targetPageNumber);
            _outlines.Add(outline);
            return outline;
        }
    }
}
