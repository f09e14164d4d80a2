/*
 * Finds an installed Windows printer by name, ignoring case, and returns a validated
 * System.Drawing PrinterSettings for it. CanQueryInstalledPrinters is called first: it either
 * returns true or throws, so spooler access problems and an empty printer list surface as one
 * SystemException.
 */
using System;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using Clarity.SysUtils;
using Clarity.FileAccessor;
using Clarity.ProcessUtils;
using System.Security.Principal;
using System.Threading.Tasks;
using Clarity.PluginAPI.TaskErrorCodes;
using System.Drawing.Printing;
using TaskErrorCodes = Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
   public class PrinterSettingsUtils
    {

        public static bool CanQueryInstalledPrinters()
        {
            try
            {
                var printers = PrinterSettings.InstalledPrinters;
                // The "no printers" exception thrown here is caught by the catch below and
                // rewrapped, so callers see the spooler-permission message with "No installed
                // printers found!" as its details.
                if (printers is null||
                    printers.Count==0)
                {
                    throw new SystemException("No installed printers found!");

                }
            }

            catch (Exception ex)
            {
                throw new SystemException("Unable to access installed printers. Verify the Clarity Task Tray user has permissions to the print spooler on the machine. Details: " + ex.Message);

            }
            return true;
        }

        public static System.Drawing.Printing.PrinterSettings getPrinterSettings(string name)
        {
            bool found = false;
            string target = name;

            if (!CanQueryInstalledPrinters())
            {
                return null;
            }

            // There is no break, so if several installed names match ignoring case, the last one
            // wins. target keeps the installed spelling, e.g. name "hp laser" becomes "HP Laser".
            foreach (string installedPrinter in PrinterSettings.InstalledPrinters)
            {
                if (installedPrinter.ToUpper() == name.ToUpper())
                {
                    target = installedPrinter;
                    found = true;
                }
            }
            if (!found)
            {
                throw new ClarityException("The specified printer: " + name + " was not found on this computer.", TaskErrorCodes.AVAILABLE_SYSTEM_RESOURCES, TargetErrorType.TargetFile);
            }
            PrinterSettings settings = new PrinterSettings();
            settings.PrinterName = target;
            // IsValid is false when the spooler cannot resolve the name, even though it was
            // listed.
            if (!settings.IsValid)
            {
                throw new ClarityException("The specified printer: " + name + " is not valid on this computer.", TaskErrorCodes.AVAILABLE_SYSTEM_RESOURCES, TargetErrorType.TargetFile);
            }
            return settings;

        }
    }    
}
