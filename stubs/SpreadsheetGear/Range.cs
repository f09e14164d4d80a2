// Stand-in for SpreadsheetGear's range: a ClosedXML range; SpreadsheetGear counts rows and columns from 0, ClosedXML from 1.
using System;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal class Range : IRange
    {
        private readonly IXLWorksheet _sheet;
        private readonly bool _columns;

        internal Range(IXLWorksheet sheet, IXLRange range, bool columns = false)
        {
            _sheet = sheet;
            XLRange = range;
            _columns = columns;
        }

        internal IXLRange XLRange { get; }

        public IRange this[int row, int column] => new Range(_sheet, _sheet.Cell(row + 1, column + 1).AsRange());

        public IRange this[int row1, int column1, int row2, int column2] => new Range(_sheet, _sheet.Range(row1 + 1, column1 + 1, row2 + 1, column2 + 1));

        public IRange Columns => new Range(_sheet, XLRange, true);

        public object Value
        {
            get => XLRange.FirstCell().Value.ToString();
            set
            {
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
            get => XLRange.Style.NumberFormat.Format;
            set => XLRange.Style.NumberFormat.Format = value;
        }

        public HAlign HorizontalAlignment
        {
            get => (HAlign)Enum.Parse(typeof(HAlign), XLRange.Style.Alignment.Horizontal.ToString(), true);
            set => XLRange.Style.Alignment.Horizontal = value == HAlign.Left ? XLAlignmentHorizontalValues.Left
                : value == HAlign.Center ? XLAlignmentHorizontalValues.Center
                : value == HAlign.Right ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.General;
        }

        public VAlign VerticalAlignment
        {
            get => (VAlign)Enum.Parse(typeof(VAlign), XLRange.Style.Alignment.Vertical.ToString(), true);
            set => XLRange.Style.Alignment.Vertical = value == VAlign.Top ? XLAlignmentVerticalValues.Top
                : value == VAlign.Bottom ? XLAlignmentVerticalValues.Bottom : XLAlignmentVerticalValues.Center;
        }

        // Fits the widths of the range's columns (or the heights of its rows) to their contents.
        public void AutoFit()
        {
            if (_columns)
            {
                XLRange.Worksheet.Columns(XLRange.RangeAddress.FirstAddress.ColumnNumber, XLRange.RangeAddress.LastAddress.ColumnNumber).AdjustToContents();
            }
            else
            {
                XLRange.Worksheet.Rows(XLRange.RangeAddress.FirstAddress.RowNumber, XLRange.RangeAddress.LastAddress.RowNumber).AdjustToContents();
            }
        }

        public void Merge()
        {
            XLRange.Merge();
        }
    }
}
