/*
 * Prepares a PDF driver that takes its options from the registry. Option values gather in the
 * static PDFPrinter dictionary: InitPrintingPreferences fills them from the task, and PrintSetup
 * adds the save options and then passes every entry to the base class's setPDFRegistry.
 * PrintCleanup, which Dispose also runs, calls deletePDFRegistry, so the calls are expected in
 * that order around each print.
 */
using System.Collections.Generic;
using System.IO;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// PDF-XChange Standard: its printer options (PDFPrinter, by option name, filled by XChangePDFDriverSettings
    /// and by the save options here) are written to the driver's registry profile before each print.
    /// </summary>
    internal class XChangeStdPDF : BasePDF, IPDFDriver
    {
        internal static Dictionary<string, object> PDFPrinter { get; private set; }

        public XChangeStdPDF(ITaskLogger taskLog)
            : base(taskLog)
        {
            RegistrySubKey = @"Software\Tracker Software\PDF-XChange Standard\Clarity";
            // Each new instance replaces the shared dictionary, so any options filled through an
            // earlier instance are dropped.
            PDFPrinter = new Dictionary<string, object>();
        }

        public double MinWaitTimeInSeconds { get { return PDFDriverFactory.MINIMUM_WAIT_TIME_DEFAULT; } }

        public bool CanSetFolder()
        {
            return true;
        }

        public bool IsToPrinter()
        {
            return false;
        }

        public new void InitPrintingPreferences(Task t)
        {
            new XChangePDFDriverSettings(t).SetDriverSettings(this);
        }

        public bool PrintSetup(string filename, string folder)
        {
            PDFPrinter["Save.ShowSaveDialog"] = "No";
            PDFPrinter["Save.WhenExists"] = "Overwrite";
            // An empty folder falls back to the directory of filename; e.g. filename C:\out\A.pdf
            // with no folder gives Save.Path C:\out and Save.File A.pdf.
            PDFPrinter["Save.Path"] = string.IsNullOrEmpty(folder) ? Path.GetDirectoryName(filename) : folder;
            PDFPrinter["Save.File"] = Path.GetFileName(filename);
            foreach (var option in PDFPrinter)
            {
                setPDFRegistry(option.Key, option.Value);
            }
            return true;
        }

        public bool PrintCleanup()
        {
            deletePDFRegistry();
            return true;
        }

        public void Dispose()
        {
            PrintCleanup();
        }

        string IPDFDriver.Name() { return "PDF-XChange Standard"; }
    }
}
