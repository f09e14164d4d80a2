/*
 * Points eDocPrinter PDF Pro at one output file by writing three values into its registry profile
 * before a print. The same three values are deleted afterwards. Dispose runs that cleanup, so
 * wrapping the driver in using leaves the profile without them.
 */
using System.IO;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// eDocPrinter PDF Pro: its profile in the registry gives the output folder and file and turns the save
    /// dialog off; cleanup takes those values away again.
    /// </summary>
    internal class EdocPrinterPDFPro : BasePDF, IPDFDriver
    {
        public EdocPrinterPDFPro(ITaskLogger taskLog)
            : base(taskLog)
        {
            RegistrySubKey = @"Software\ITEKSOFT\eDocPrinter\PDF\5.0\Profiles\eDocPrinter PDF Pro";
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
            // An empty folder falls back to the file's own directory: "C:\Out\A.pdf" gives folder
            // "C:\Out" and file "A.pdf".
            setPDFRegistry("OutputFolder", string.IsNullOrEmpty(folder) ? Path.GetDirectoryName(filename) : folder);
            setPDFRegistry("OutputFile", Path.GetFileName(filename));
            // Passed as the number 0, not as a string like the two values above.
            setPDFRegistry("ShowSaveDialog", 0);
            return true;
        }

        public bool PrintCleanup()
        {
            // Cleanup deletes the values instead of restoring earlier ones, so values set before
            // PrintSetup are lost as well.
            deletePDFRegistryValue(RegistrySubKey, "OutputFolder");
            deletePDFRegistryValue(RegistrySubKey, "OutputFile");
            deletePDFRegistryValue(RegistrySubKey, "ShowSaveDialog");
            return true;
        }

        public void Dispose()
        {
            PrintCleanup();
        }

        string IPDFDriver.Name() { return "eDocPrinter PDF Pro"; }
    }
}
