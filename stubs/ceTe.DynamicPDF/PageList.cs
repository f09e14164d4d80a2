// Stand-in for ceTe.DynamicPDF's PageList: the pages of a document being built.
using System.Collections;
using System.Collections.Generic;
using ceTe.DynamicPDF.Merger;

namespace ceTe.DynamicPDF
{
    /// <summary>
    /// Holds only imported pages, unlike DynamicPDF's list of any page.
    /// </summary>
    public class PageList : IEnumerable<ImportedPage>
    {
        private readonly List<ImportedPage> _pages = new List<ImportedPage>();

        public int Count => _pages.Count;

        public void Add(ImportedPage page)
        {
            _pages.Add(page);
        }

        public IEnumerator<ImportedPage> GetEnumerator() => _pages.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
