// Stand-in for SpreadsheetGear's VAlign: vertical alignment of cells.
namespace SpreadsheetGear
{
    public enum VAlign { Top, Center, Bottom }
}
