// Stand-in for SpreadsheetGear's IRange: cells of a worksheet (rows and columns from 0), their values and formats.
namespace SpreadsheetGear
{
    public interface IRange
    {
        IRange this[int row, int column] { get; }

        IRange this[int row1, int column1, int row2, int column2] { get; }

        IRange Columns { get; }

        object Value { get; set; }

        string NumberFormat { get; set; }

        HAlign HorizontalAlignment { get; set; }

        VAlign VerticalAlignment { get; set; }

        void AutoFit();

        void Merge();
    }
}
