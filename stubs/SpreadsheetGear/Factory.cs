// Stand-in for SpreadsheetGear's Factory: licence registration (always refused) and new workbooks.
using System;

namespace SpreadsheetGear
{
    public static class Factory
    {
        /// <summary>The stand-in can verify no signed licence: it refuses every one.</summary>
        public static void SetSignedLicense(string signedLicense)
        {
            throw new InvalidOperationException("SpreadsheetGear: the signed license is not valid.");
        }

        /// <summary>A new workbook with one worksheet, "Sheet1".</summary>
        public static IWorkbook GetWorkbook()
        {
            return new Workbook();
        }
    }
}
