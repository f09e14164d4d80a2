// Stand-in for Clarity.DatasheetBatch's Margins: page margins in inches.
namespace Clarity.DatasheetBatch
{
    public class Margins
    {
        public double Top { get; set; }
        public double Bottom { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
    }
}
