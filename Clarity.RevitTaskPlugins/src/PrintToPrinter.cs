/*
 * Runs a Revit printing task and describes the task's settings to the host. GetPlugInOptions calls
 * GetConfiguration, which fills the embedded XML template with a printer autocomplete query and
 * paper-size items. Initialize stores the document, its application, the project file accessors
 * and the artifact folder, so it has to run before Execute. Execute resolves the printer driver
 * and hands a parameter bundle to a file-scope or project-scope creator. The static _hostName is
 * shared by every instance: GetConfiguration and GetPlugInOptions set it, and Execute reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Xml;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using static Telsavia.RevitTaskPlugins.Print_Helpers.PDFParam;
using Clarity.FileAccessor;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.TaskPlugInUtility;

namespace Telsavia.RevitTaskPlugins
{
    public class PrintToPrinter : ITaskProcessor, IRevitPlugin
    {
        Task _currentTask = null;
        Autodesk.Revit.ApplicationServices.Application _app = null;
        IDictionary<string, IProjectFileAccessor> _projectFileAccessor = null;
        Document _doc = null;
        private string _targetFolder = null;
        private static string _hostName = null;
        private string _printerName = null;
        private string _configXMLHeader = string.Empty;


        private IPDFDriver _pdfPrinter = null;

        /// <param name="taskType">Task Type</param>
        /// <returns>True if the task type is recognized, False otherwise.</returns>
        public bool CanProcess(string taskType)
        {
            // The match ignores case because the input is upper-cased first; a null taskType
            // throws a NullReferenceException.
            return taskType.ToUpper() == "PRINTTOPRINTER";
        }

        /// <summary>
        /// This method is invoked for every file and will process it accordingly.
        /// </summary>
        /// <param name="t">Task to process</param>
        /// <param name="pluginExtraData">Not used</param>
        /// <returns>True is the task can be processed, False otherwise</returns>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {

            // Every task is accepted here, so CanProcess is the only filter by task type.
            return true;
        }

        public PrintToPrinter()
        {

        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }


        public bool Execute(Task t)
        {

            try
            {

                _currentTask = t;
                // A null task or an empty server raises an ApplicationException, which the first
                // catch records as a File-level error.
                if (_currentTask == null || string.IsNullOrEmpty(_currentTask.Server))
                {
                    throw new ApplicationException("No server specified for task.");
                }
                // The printer name comes from the task's "Printer" parameter, the same parameter
                // GetConfiguration gives an autocomplete list.
                _printerName = TaskParameterUtilities.GetTaskParameterValue(t, "Printer");

                PDFDriverFactory pdfDriverFactory = new PDFDriverFactory();
                string outputPath = "";

                _pdfPrinter = pdfDriverFactory.GetPrinter(_printerName, outputPath, _currentTask.TaskLogger);
                // A null driver from the factory is reported as PrinterNotAvailable, with a
                // Collaboration error type.
                if (_pdfPrinter == null)
                {
                    throw new ClarityException("Printer " + _printerName + " is not available on this Task Server!",
                        ClarityErrorCode.PrinterNotAvailable, Task.TargetErrorType.Collaboration);
                }
                // The scope picks the creator. Both creators get the same bundle of driver, host
                // name, app and document, and only the project creator also gets the file
                // accessors stored by Initialize.
                if (t.Scope == Task.TaskScopeEnum.File)
                {

                    PDFClarityFileTypeCreator fileCreator = new PDFClarityFileTypeCreator(new PDFParamBuilder().
                        WithPDFDriver(_pdfPrinter).
                        WithHostName(_hostName).
                        WithApp(_app).
                        WithDoc(_doc).
                        Build(), t, _printerName);

                    return fileCreator.execute(t);
                }
                else if (t.Scope == Task.TaskScopeEnum.Project)
                {

                    PDFClarityProjectTypeCreator projectCreator = new PDFClarityProjectTypeCreator(new PDFParamBuilder().
                        WithPDFDriver(_pdfPrinter).
                        WithHostName(_hostName).
                        WithApp(_app).
                        WithDoc(_doc).
                        Build(), t, _printerName, _projectFileAccessor);

                    return projectCreator.execute(t);

                }
                // A scope other than File or Project is not processed and returns false without
                // setting an error message.
                return false;
            }
            catch (ApplicationException ae)
            {
                // Known failures keep their own message. Both catches mark the error as File-level
                // and return false.
                t.ErrorMessage = ae.Message;
                log("Error: " + t.ErrorMessage);
                t.ErrorType = Task.TargetErrorType.File;

                return false;
            }
            catch (Exception e)
            {
                // For example, an InvalidOperationException with message "x" gives "Unexpected
                // error: InvalidOperationException: x -> there may be more…".
                t.ErrorMessage = "Unexpected error: " + e.GetType().Name + ": " + e.Message + " -> there may be more information in the log or Revit Journal.";
                log(t.ErrorMessage);
                t.ErrorType = Task.TargetErrorType.File;

                return false;
            }
        }

        void log(string v)
        {
            // Messages are dropped until Execute has set a current task.
            _currentTask?.AddToLog(v, true); //right now, we always want to see this message
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Arguments are evaluated left to right, so GetConfiguration runs before
            // _configXMLHeader is read. A header that a failed GetConfiguration stored therefore
            // reaches Set on this same call.
            plugIn.Set(
                GetCapabilities(),
                GetConfiguration(plugIn.HostName),
                GetSupportedScopes(),
                _configXMLHeader, GetHelpURL(),
                false, "", null, "", "Print/Export", "Print to Printer", false, "RVT"
                );
            // _hostName is static, so this value is seen by every instance and is later passed
            // into the parameter bundle in Execute.
            _hostName = plugIn.HostName;
        }

        public string[] GetCapabilities()
        {
            return new string[] { "PrintToPrinter" };
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FPrint_to_PDF.htm";
        }

        public string GetConfiguration(string hostName)
        {
            LogToFile logFile = new LogToFile("PrintToPrinter");
            try
            {
                _hostName = hostName;
                logFile.Log("Retrieving Print To Printer configuration");

                Assembly thisExe;
                thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                // The template is an embedded resource. If it is missing, the stream is null,
                // StreamReader throws, and the catch returns null.
                System.IO.Stream file = thisExe.GetManifestResourceStream("Telsavia.RevitTaskPlugins.PrintToPrinter-Config.xml");
                string xmlText = null;

                using (StreamReader reader = new StreamReader(file))
                {
                    xmlText = reader.ReadToEnd();
                }
                logFile.Log("Updating config xml");

                XmlDocument doc = new XmlDocument();
                XmlNode node;
                doc.LoadXml(xmlText);

                node = doc.SelectSingleNode("/TaskParameters/TaskParameter[@name='Printer']");
                XmlNode papersizenode = doc.SelectSingleNode("/TaskParameters/TaskParameter[@name='Paper Size']");
                // Both parameter nodes must exist; otherwise the template text is returned
                // unchanged.
                if (papersizenode != null && node != null)
                {
                    List<string> filePrinters = new List<string>();
                    // When printer search is turned off in config, the list stays empty and the
                    // autocomplete attribute is an empty string.
                    if (!suppressReadPrinters())
                    {
                        logFile.Log("Updating config with installed printers...");
                        filePrinters = GetValidFilePrinters();
                    }
                    else
                    {
                        logFile.Log("Skipping search for installed printers...");
                    }

                    string selectSQLCommand = string.Empty;

                    // This builds one select row per printer, joined with UNION ALL, and doubles
                    // single quotes for the literals. For example, printers A and B'x give "select
                    // 'A' as config UNION ALL select 'B''x' as config".
                    foreach (string p in filePrinters)
                    {
                        string escapedPrinter = p.Replace("'", "''");
                        if (string.IsNullOrEmpty(selectSQLCommand))
                        {
                            selectSQLCommand = string.Format("select '{0}' as config", escapedPrinter);
                        }
                        else
                        {
                            selectSQLCommand = selectSQLCommand + string.Format(" UNION ALL select '{0}' as config", escapedPrinter);
                        }
                    }
                    XmlAttribute autoCompleteAttribute = doc.CreateAttribute("autocomplete");
                    autoCompleteAttribute.Value = selectSQLCommand;
                    node.Attributes.Append(autoCompleteAttribute);

                    logFile.Log("Updating config based on printer settings...");
                    // Paper sizes come from the host's size utility. A null or empty result leaves
                    // only the default entry.
                    var papersizes= ClaritySizeUtils.GetClaritySizes(_hostName,
                        new Action<string>(msg => logFile.Log(msg)));
                    List<string> sortedlist = new List<string>();
                    if (papersizes != null && papersizes.Length > 0)
                    {
                        foreach (var val in papersizes)
                        {
                            sortedlist.Add(val);
                        }
                        sortedlist.Sort();
                    }
                    // The default option is inserted after sorting so that it always comes first.
                    sortedlist.Insert(0, "Use default paper size in model");
                    foreach (var val in sortedlist)
                    {
                        XmlElement paperitem = doc.CreateElement("Item");
                        XmlAttribute paperattname = doc.CreateAttribute("name");
                        paperattname.Value = val;
                        paperitem.Attributes.Append(paperattname);
                        papersizenode.AppendChild(paperitem);
                    }

                    var stringWriter = new StringWriter();
                    // The modified document is serialised again so the returned text includes the
                    // autocomplete attribute and the Item elements.
                    doc.Save(stringWriter);
                    xmlText = stringWriter.ToString();
                }
                logFile.Log("Returned config info:");
                logFile.Log(xmlText);

                return xmlText;
            }
            catch (Exception e)
            {
                // On any failure, a header message is kept for GetPlugInOptions and null is
                // returned in place of the XML.
                _configXMLHeader = string.Format("Unable to retrieve the list of printers on the task server, but it is not installed on task server {0}." + _pdfPrinter?.ToString(), System.Environment.MachineName);
                logFile.Log("Exception while retrieving Print To Printer configuration info: " + e.GetType().Name + ": " + e.Message);
                logFile.Log(e.StackTrace);
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            // Enum ToString gives the text "Project,File".
            return Task.TaskScopeEnum.Project + "," + Task.TaskScopeEnum.File;
        }

        /// <summary>
        /// This called on the task server just before executing tasks, as we are doing.
        /// </summary>
        /// <param name="doc">Uses this to get the app object and the project folder</param>
        /// <param name="artifactFolder">Coming from the server's setting's file</param>
        /// <param name="extraData">Not used.</param>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {


            // The document and application are kept for Execute's parameter bundle. _app stays
            // null when no document is given.
            _doc = doc;
            _targetFolder = artifactFolder;
            if (_doc != null)
            {
                _app = _doc.Application;
            }
            // A null extraData leaves the accessor dictionary null.
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            //create target directory if it does not exist
            if (!Directory.Exists(_targetFolder))
            {
                // Creation errors are swallowed, so a null or invalid folder does not stop
                // initialization.
                try
                {
                    Directory.CreateDirectory(_targetFolder);
                }
                catch
                {
                }
            }

        }

        private bool suppressReadPrinters()
        {
            // Read from the plugin's dll config; the default is false, meaning printers are
            // searched.
            return ReadTaskConfig.Read<bool>("Clarity.RevitTaskPlugins.dll.config", "SuppressPrinterSearch", false);
        }
        private int maxPrintersToFind()
        {
            // The default of -1 means no limit, because both limit checks apply only to positive
            // values.
            return ReadTaskConfig.Read<int>("Clarity.RevitTaskPlugins.dll.config", "MaxPrintersCount", -1);
        }
        /// <summary>
        /// Querys all local printers for support pdf/file print ouput. Also querys system printer list.
        /// This will query system printer list for Windows XPS print driver. There doesn't seem to be an easy way
        /// to check printer type besides querying the print driver path and checking the driver name which can be unreliable.
        /// </summary>
        /// <returns></returns>
        internal List<string> GetValidFilePrinters()
        {
            // Printers are gathered in two passes: first the local print server's queues, then the
            // installed printers that no queue already covered.
            PrintServer myLocalPrintServer = new PrintServer();
            List<string> MyPrinters = new List<string>();
            List<string> checkedprinters = new List<string>();
            int maxPrinters = this.maxPrintersToFind();
            // get printers from print server
            using (myLocalPrintServer)
            using (PrintQueueCollection myPrintQueues = myLocalPrintServer.GetPrintQueues())
            {
                foreach (PrintQueue pq in myPrintQueues)
                {
                    using (pq)
                    {
                        // The limit is checked before a queue is added. With a maximum of 3, the
                        // loop stops once three queues have been accepted; rejected queues do not
                        // count.
                        if ((maxPrinters > 0) && (MyPrinters.Count() >= maxPrinters))
                        {
                            break;
                        }
                        // Every queue name is recorded upper-cased, accepted or not, so the second
                        // pass never adds it again.
                        checkedprinters.Add(pq.Name.ToUpper());
                        // A queue is kept only if it reports at least one duplexing capability and
                        // is not flagged unavailable.
                        if (pq.GetPrintCapabilities().DuplexingCapability.Count > 0
                             && !pq.IsNotAvailable) // is in print queue and has Duplex capabilities
                        {
                            MyPrinters.Add(pq.Name);
                        }
                    }
                }
            }
            // If installed printers cannot be queried, only the queue results are returned.
            if (!PrinterSettingsUtils.CanQueryInstalledPrinters())
            {
                return MyPrinters;
            }

            // get printers from computer
            foreach (string pname in PrinterSettings.InstalledPrinters)
            {
                if ((maxPrinters > 0) && (MyPrinters.Count() >= maxPrinters))
                {
                    break;
                }
                // The name is compared case-insensitively against all queue names. Installed
                // printers added here skip the capability test.
                if (!checkedprinters.Contains(pname.ToUpper()))
                {
                    MyPrinters.Add(pname);
                }
            }
            return MyPrinters;
        }
    }
}
