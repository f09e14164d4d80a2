// Stand-in for ceTe.DynamicPDF's Outline: one bookmark, with the page it opens and its child bookmarks.
namespace ceTe.DynamicPDF
{
    public class Outline
    {
        internal Outline(string text, XYDestination destination)
        {
            Text = text;
            Destination = destination;
        }

        public string Text { get; }
        public XYDestination Destination { get; }
        public OutlineList ChildOutlines { get; } = new OutlineList();
    }
}
