// Stand-in for SpreadsheetGear's worksheet: a ClosedXML worksheet.
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal class Worksheet : IWorksheet, IHyperlinks
    {
        private readonly IXLWorksheet _sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public string Name
        {
            get => _sheet.Name;
            set => _sheet.Name = value;
        }

        public IRange Cells => new Range(_sheet, _sheet.Cell(1, 1).AsRange());

        public IRange UsedRange => new Range(_sheet, _sheet.RangeUsed() ?? _sheet.Cell(1, 1).AsRange());

        public IHyperlinks Hyperlinks => this;

        /// <summary>
        /// subAddress is ignored here; SpreadsheetGear links to that place within the target.
        /// </summary>
        public void Add(IRange anchor, string address, string subAddress, string screenTip, string textToDisplay)
        {
            var cell = ((Range)anchor).XLRange.FirstCell();
            cell.Value = textToDisplay;
            cell.SetHyperlink(new XLHyperlink(address, screenTip));
        }
    }
}
