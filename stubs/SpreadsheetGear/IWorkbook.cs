// Stand-in for SpreadsheetGear's IWorkbook: a workbook's worksheets and saving it.
namespace SpreadsheetGear
{
    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }

        void SaveAs(string filename, FileFormat fileFormat);
    }
}
