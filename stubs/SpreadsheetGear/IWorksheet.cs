// Stand-in for SpreadsheetGear's IWorksheet: a worksheet's name, cells, used range and hyperlinks.
namespace SpreadsheetGear
{
    public interface IWorksheet
    {
        string Name { get; set; }

        IRange Cells { get; }

        IRange UsedRange { get; }

        IHyperlinks Hyperlinks { get; }
    }
}
