using System.Diagnostics;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Adobe PDF (Acrobat Distiller): the PDF of a job goes to the file that the Distiller's PrinterJobControl
    /// registry key gives under the name of the printing program.
    /// </summary>
    internal class AdobePDF : BasePDF, IPDFDriver
    {
        public AdobePDF(ITaskLogger taskLog)
            : base(taskLog)
        {
            RegistrySubKey = @"Software\Adobe\Acrobat Distiller\PrinterJobControl";
        }

        private string ProgramPath => string.IsNullOrEmpty(AppPath) ? Process.GetCurrentProcess().MainModule.FileName : AppPath;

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
            setPDFRegistry(ProgramPath, filename);
            return true;
        }

        public bool PrintCleanup()
        {
            deletePDFRegistryValue(RegistrySubKey, ProgramPath);
            return true;
        }

        public void Dispose()
        {
            PrintCleanup();
        }

        string IPDFDriver.Name() { return "Adobe PDF"; }
    }
}
