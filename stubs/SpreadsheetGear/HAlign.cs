// Stand-in for SpreadsheetGear's HAlign: horizontal alignment of cells.
namespace SpreadsheetGear
{
    public enum HAlign { General, Left, Center, Right, Fill, Justify, CenterAcrossSelection, Distributed }
}
