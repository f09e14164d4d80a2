// Stand-in for SpreadsheetGear's IHyperlinks: the hyperlinks of a worksheet.
namespace SpreadsheetGear
{
    public interface IHyperlinks
    {
        void Add(IRange anchor, string address, string subAddress, string screenTip, string textToDisplay);
    }
}
