using System;

using Autodesk.Revit.DB;
using System.Drawing.Printing;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
	internal static class SystemPrintUtils
	{
        /// <summary>
        /// Attempts to ensure that the specified color type is available for print options
        /// </summary>
        /// <param name="printerName">Name of installed printer to attempt to set</param>
        /// <param name="colorType">Color type to search for/force</param>
        /// <param name="log">Logging action</param>
        /// <returns>True if we believe the color type can be implemented by the printer, false if we believe the printer cannot be set to produce the color type</returns>
        internal static bool CheckPrinterSupportsColorType(string printerName, ColorDepthType colorType, Action<string> log)
        {
            try
			{
                PrinterSettings printerSettings = null;
                if ((int)colorType > 1)
                {
                    if (colorType == ColorDepthType.Color)
                    {
                        log("Attempting to force the printer settings to color...");
                        printerSettings = PrinterSettingsUtils.getPrinterSettings(printerName);
                        if (printerSettings.SupportsColor)
                        {
                            printerSettings.DefaultPageSettings.Color = true;
                            log("Completed Setting Printer Default Page Settings...");
                        }
                        else
                        {
                            log($"Sorry... Printer Settings appear to say that {printerSettings.PrinterName} does not support Color?");
                            return false;
                        }
                    }
                }
                else
                {
                    log("Attempting to force the printer settings to black and white");
                    printerSettings = PrinterSettingsUtils.getPrinterSettings(printerName);

                    // If not color, overwrite the printer settings to assert that this printer prints monochrome.
                    printerSettings.DefaultPageSettings.Color = false;
                    log("Completed Setting Printer Default PAge Settings...");
                }
                return true;
            }
            catch (Exception e)
            {
                log("Exception occurred while attempting to set printer settings: color setting=" + colorType.ToString() + 
                        " Exception: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
    }
}
