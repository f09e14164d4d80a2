using System.Collections.Generic;
using System.Linq;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Bluebeam PDF: its "Printer Driver" registry key (found under Software\Bluebeam Software, its path differs
    /// from install to install) gives the output file and turns the file name prompt off.
    /// </summary>
    internal class BluebeamPDF : BasePDF, IPDFDriver
    {
        public BluebeamPDF(ITaskLogger taskLog)
            : base(taskLog)
        {
            var keys = new List<string>();
            PDFDriverExists.findRegKeysForBluebeam("Software\\Bluebeam Software\\", keys);
            RegistrySubKey = keys.FirstOrDefault() ?? @"Software\Bluebeam Software\Printer Driver";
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

        public bool PrintSetup(string filename, string folder)
        {
            setPDFRegistry("PromptForFileName", "0");
            setPDFRegistry("OutputFile", filename);
            return true;
        }

        public bool PrintCleanup()
        {
            deletePDFRegistryValue(RegistrySubKey, "OutputFile");
            setPDFRegistry("PromptForFileName", "1");
            return true;
        }

        public void Dispose()
        {
            PrintCleanup();
        }

        string IPDFDriver.Name() { return "Bluebeam PDF"; }
    }
}
