// Stand-in for SpreadsheetGear's FileFormat: the formats a workbook is saved in.
namespace SpreadsheetGear
{
    public enum FileFormat { Excel8, OpenXMLWorkbook, OpenXMLWorkbookMacroEnabled, CSV }
}
