// Stand-in for ceTe.DynamicPDF's OutlineList: the bookmarks of a document or of a bookmark.
using System.Collections;
using System.Collections.Generic;

namespace ceTe.DynamicPDF
{
    public class OutlineList : IEnumerable<Outline>
    {
        private readonly List<Outline> _outlines = new List<Outline>();

        /// <summary>A bookmark that opens no page of its own (it opens its first child's).</summary>
        public Outline Add(string text)
        {
            return Add(text, null);
        }

        public Outline Add(string text, XYDestination destination)
        {
            var outline = new Outline(text, destination);
            _outlines.Add(outline);
            return outline;
        }

        public IEnumerator<Outline> GetEnumerator() => _outlines.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
