// Stand-in for ceTe.DynamicPDF's XYDestination: the page (from 1) that an outline entry opens; the place on the page is not kept.
namespace ceTe.DynamicPDF
{
    public class XYDestination
    {
        public XYDestination(int pageNumber, float x, float y)
        {
            PageNumber = pageNumber;
        }

        public int PageNumber { get; }
    }
}
