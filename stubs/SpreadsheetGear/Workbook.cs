// Stand-in for SpreadsheetGear's workbook: a ClosedXML workbook, saved as .xlsx/.xlsm or its first worksheet as CSV.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal class Workbook : IWorkbook, IWorksheets
    {
        private readonly XLWorkbook _workbook = new XLWorkbook();

        internal Workbook()
        {
            _workbook.AddWorksheet("Sheet1");
        }

        public IWorksheets Worksheets => this;

        public IWorksheet this[string name] => _workbook.TryGetWorksheet(name, out var sheet) ? new Worksheet(sheet) : null;

        public IWorksheet Add()
        {
            var number = _workbook.Worksheets.Count + 1;
            while (_workbook.Worksheets.Contains("Sheet" + number))
            {
                number++;
            }
            return new Worksheet(_workbook.AddWorksheet("Sheet" + number));
        }

        public IEnumerator GetEnumerator() => _workbook.Worksheets.Select(s => (IWorksheet)new Worksheet(s)).GetEnumerator();

        public void SaveAs(string filename, FileFormat fileFormat)
        {
            switch (fileFormat)
            {
                case FileFormat.CSV:
                    var sheet = _workbook.Worksheet(1);
                    var used = sheet.RangeUsed();
                    var lines = used == null ? new string[0] : used.Rows().Select(r => string.Join(",", r.Cells().Select(c => csv(c.GetFormattedString()))));
                    File.WriteAllLines(filename, lines);
                    break;
                case FileFormat.Excel8:
                    // Excel8 throws here, unlike SpreadsheetGear, which writes an Excel 97-2003
                    // workbook.
                    throw new NotSupportedException("The stand-in writes no Excel 97-2003 (.xls) workbooks: " + filename);
                default:
                    _workbook.SaveAs(filename);
                    break;
            }
        }

        private static string csv(string value) =>
            value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
