// Stand-in for SpreadsheetGear's range: a ClosedXML range; SpreadsheetGear counts rows and columns from 0, ClosedXML from 1.
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal class Range : IRange
    {
        private readonly IXLWorksheet _sheet;

        internal Range(IXLWorksheet sheet, IXLRange range)
        {
            _sheet = sheet;
            XLRange = range;
        }

        internal IXLRange XLRange { get; }

        public IRange this[int row, int column] => new Range(_sheet, _sheet.Cell(row + 1, column + 1).AsRange());

        public IRange this[int row1, int column1, int row2, int column2] => new Range(_sheet, _sheet.Range(row1 + 1, column1 + 1, row2 + 1, column2 + 1));

        public IRange Columns => this;

        public object Value
        {
            set
            {
                // Only the range's first cell gets the value here, unlike SpreadsheetGear, which
                // sets every cell of the range.
                var cell = XLRange.FirstCell();
                if (value is double d)
                {
                    cell.Value = d;
                }
                else
                {
                    cell.Value = value?.ToString() ?? "";
                }
            }
        }

        public string NumberFormat
        {
            set => XLRange.Style.NumberFormat.Format = value;
        }

        public HAlign HorizontalAlignment
        {
            set => XLRange.Style.Alignment.Horizontal = value == HAlign.Left ? XLAlignmentHorizontalValues.Left
                : value == HAlign.Right ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Center;
        }

        public VAlign VerticalAlignment
        {
            set => XLRange.Style.Alignment.Vertical = value == VAlign.Top ? XLAlignmentVerticalValues.Top
                : value == VAlign.Bottom ? XLAlignmentVerticalValues.Bottom : XLAlignmentVerticalValues.Center;
        }

        // Fits the widths of the range's columns to their contents (the callers autofit columns only).
        public void AutoFit()
        {
            XLRange.Worksheet.Columns(XLRange.RangeAddress.FirstAddress.ColumnNumber, XLRange.RangeAddress.LastAddress.ColumnNumber).AdjustToContents();
        }

        public void Merge()
        {
            XLRange.Merge();
        }
    }
}
