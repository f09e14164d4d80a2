// Stand-in for SpreadsheetGear's IRange: cells of a worksheet (rows and columns from 0), their values and formats.
namespace SpreadsheetGear
{
    public interface IRange
    {
        IRange this[int row, int column] { get; }

        IRange this[int row1, int column1, int row2, int column2] { get; }

        IRange Columns { get; }

        object Value { set; }

        string NumberFormat { set; }

        HAlign HorizontalAlignment { set; }

        VAlign VerticalAlignment { set; }

        void AutoFit();

        void Merge();
    }
}
