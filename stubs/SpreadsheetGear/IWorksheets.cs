// Stand-in for SpreadsheetGear's IWorksheets: the worksheets of a workbook, by name, and adding one.
using System.Collections;

namespace SpreadsheetGear
{
    public interface IWorksheets : IEnumerable
    {
        IWorksheet this[string name] { get; }

        IWorksheet Add();
    }
}
