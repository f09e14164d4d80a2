// Stand-in for Clarity.DatasheetBatch's DataSheetConst: the states of a datasheet print run.
namespace Clarity.DatasheetBatch
{
    public static class DataSheetConst
    {
        public enum StatusEnum { Completed, Failed, Timeout }
    }
}
