using System;
using System.IO;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// The bioPDF writers (PDF Writer - bioPDF, Newforma PDF): before each print the driver gets a runonce.ini in
    /// its settings folder (Program Data\PDF Writer\&lt;printer&gt;) naming the output file and turning its dialogs
    /// off; the writer reads the file for the next job and deletes it.
    /// </summary>
    internal class BioPDF : BasePDF, IPDFDriver
    {
        private readonly string _printerName;
        private readonly string _settingsFolder;

        public BioPDF(string printerName, ITaskLogger taskLog)
            : this(printerName, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PDF Writer", printerName), taskLog)
        {
        }

        protected BioPDF(string printerName, string settingsFolder, ITaskLogger taskLog)
            : base(taskLog)
        {
            _printerName = printerName;
            _settingsFolder = settingsFolder;
        }

        private string RunOnceFile => Path.Combine(_settingsFolder, "runonce.ini");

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
            Directory.CreateDirectory(_settingsFolder);
            File.WriteAllLines(RunOnceFile, new[]
            {
                "[PDF Printer]",
                "Output=" + filename,
                "ShowSaveAS=never",
                "ShowSettings=never",
                "ShowProgress=no",
                "ShowPDF=no",
                "ConfirmOverwrite=no",
            });
            log("Set the " + _printerName + " output to " + filename);
            return true;
        }

        public bool PrintCleanup()
        {
            if (File.Exists(RunOnceFile))
            {
                File.Delete(RunOnceFile);
            }
            return true;
        }

        public void Dispose()
        {
            PrintCleanup();
        }

        string IPDFDriver.Name() { return _printerName; }
    }
}
