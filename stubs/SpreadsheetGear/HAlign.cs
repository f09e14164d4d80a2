// Stand-in for SpreadsheetGear's HAlign: horizontal alignment of cells.
namespace SpreadsheetGear
{
    public enum HAlign { Left, Center, Right }
}
