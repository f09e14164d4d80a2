/*
 * Runs PDF print tasks for the task framework. The host calls GetPlugInOptions, which advertises
 * capabilities and the configuration XML, then CanProcess or CanProcessTask to decide whether to
 * claim a task, then Initialize with the document and artifact folder, and last Execute. Execute
 * sends tasks that run inside Revit, or whose Print Collation is Revit PDF Export, to
 * executeRevitIntegrated. All other tasks use a printer driver chosen by determineDriverType and
 * built by PDFDriverFactory. Both paths build a PDFParam, pick a file or project creator by task
 * scope, and create the output folder before running the creator.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Clarity.PluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using Task = Telsavia.PluginAPI.Task;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using PaperSize = System.Drawing.Printing.PaperSize;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Telsavia.RevitTaskPlugins
{
    // Implement the ITaskProcessor and other interfaces, which determine how a plugin is hosted by the framework.
    public class PDFPrint : Telsavia.PluginAPI.ITaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin
    {
        private Autodesk.Revit.DB.Document _doc;
        private Autodesk.Revit.ApplicationServices.Application _app;
        private string _driverName;
        private string _targetFolder;
        private IPDFDriver _pdfDriver;
        /// <summary>
        /// Static: the first driver name resolved in the process, by GetConfiguration or by
        /// Execute, is kept and passed to the file and project creators.
        /// </summary>
        private static string _defaultDriver = null;
        /// <summary>
        /// Static; set by GetPlugInOptions and read by every Execute path when it builds the PDF
        /// parameters.
        /// </summary>
        private static string _hostName;
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;

        /// <summary>
        /// Stays empty unless GetConfiguration fails; it then holds the missing-driver message that
        /// GetPlugInOptions passes to the host.
        /// </summary>
        private string _configXMLHeader = String.Empty;
        /// <summary>
        /// Last fallback for log() when there is neither a task nor an application.
        /// </summary>
        private LogToFile logToFile = new LogToFile("PDF");
        /// <summary>
        /// Set only on the driver-based Execute path; while it is set, log() writes to this task.
        /// </summary>
        private Task _task;



        /// <summary>
        /// C# evaluates the Set arguments left to right, so GetConfiguration runs before
        /// _configXMLHeader is read. A configuration failure therefore reaches the host as the
        /// header text in this same call. The host name is passed to GetConfiguration directly
        /// because _hostName is stored only after Set.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            if (this._driverName == null)
            {
                this._driverName = determineDriverType("ClarityPDF");

            }
            // Tell plugin what task types it supports and what the information
            // is that CAD Integrator needs from the user in order to perform its job.
            plugIn.Set(GetCapabilities(), GetConfiguration(plugIn.HostName), 
                GetSupportedScopes(), _configXMLHeader, GetHelpURL(), true, "PDFREGISTRY",
                null, "CLOUD, REVIT, HYBRID", "Print/Export", "", false, "RVT");
            _hostName = plugIn.HostName;
        }
        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FPDF.htm";
        }
        public string[] GetCapabilities()
        {
            return new string[] { "PDF" };
        }
        public string GetSupportedScopes()
        {
            return "File,Project";
        }
        /// <summary>
        /// Returns the embedded configuration XML, with one Item per name under the Paper Size
        /// parameter. On any exception, such as a missing resource or getPrinterSettings throwing,
        /// it logs and returns null.
        /// </summary>
        public string GetConfiguration(string hostName)
        {
            if (this._driverName == null)
            {
                this._driverName = determineDriverType("ClarityPDF");
            }
            _defaultDriver = this._driverName;

            try
            {
                logToFile.Log("Retrieving PDF configuration");
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.PDFPrint-Config.xml");
                string empty = null;
                using (StreamReader reader = new StreamReader(stream))
                {
                    empty = reader.ReadToEnd();
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(empty);
                XmlNode node = xDoc.SelectSingleNode("/TaskParameters/TaskParameter[@name='Paper Size']");
                if (node != null)
                {
                    logToFile.Log("Updating config based on printer settings...");
                    // add all paper sizes to paper size parameter
                    string[] claritySizes = ClaritySizeUtils.GetClaritySizes(hostName, logMessage => logToFile.Log(logMessage));
                    PrinterSettings settings = PrinterSettingsUtils.getPrinterSettings(_driverName);
                    List<string> paperNames = new List<string>();
                    foreach (PaperSize ps in settings.PaperSizes)
                    {
                        paperNames.Add(ps.PaperName);
                    }
                    paperNames.Sort();

                    List<string> clarityNames = new List<string>();
                    if (claritySizes != null && claritySizes.Length > 0)
                    {
                        foreach (string csName in claritySizes)
                        {
                            clarityNames.Add(csName);
                        }
                        clarityNames.Sort();
                    }
                    // The final order is the default-size entry, then the extra sizes in
                    // descending order, then the printer sizes in ascending order. Example: extras
                    // B and A sort to A, B; inserting each at position 0 gives B, A ahead of the
                    // printer sizes, and the default entry is inserted last, so it comes first.
                    foreach (string csName in clarityNames)
                    {
                        paperNames.Insert(0, csName);
                    }

                    paperNames.Insert(0, "Use default paper size in model");

                    foreach (string papername in paperNames)
                    {
                        XmlElement newElem = xDoc.CreateElement("Item");
                        XmlAttribute newAttr = xDoc.CreateAttribute("name");
                        newAttr.Value = papername;
                        newElem.Attributes.Append(newAttr);

                        node.AppendChild(newElem);
                    }

                    // The document is saved back to text only when the node exists; otherwise the
                    // resource text is returned unchanged.
                    StringWriter sw = new StringWriter();
                    xDoc.Save(sw);
                    empty = sw.ToString();
                }

                logToFile.Log("Returned config info:");
                logToFile.Log(empty);
                return empty;
            }
            catch (Exception e)
            {
                // The message names the driver and this machine; GetPlugInOptions passes it to the
                // host as the header.
                _configXMLHeader = string.Format("This task requires that the {0} PDF driver be installed on the task server, but it is not installed on task server {1}." + Environment.NewLine +"When correct:  Print PDFs using the {0} PDF Driver.",_driverName, System.Environment.MachineName);
                logToFile.Log("Exception while retrieving PDF configuration info: " + e.GetType().Name + ": " + e.Message);
                logToFile.Log(e.StackTrace);
                return null;
            }
           }
        /// <summary>
        /// Reading the driver's printer settings is a precondition: if that throws, the answer is
        /// false for any task type. Otherwise only PDF, in any case, is accepted.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            // attempt to get the settings for the desired driver. If an exception occurs, can't do am PDF.
            try
            {
                if (this._driverName == null)
                {
                    this._driverName = determineDriverType("ClarityPDF");
                }
                PrinterSettingsUtils.getPrinterSettings(_driverName);
            }
            catch (Exception e)
            {
                logToFile.Log("Unable to get Printer Driver Settings for: " + _driverName + " and thus unable to do PDFs.");
                return false;
            }
            if (taskType.ToUpper() == "PDF")
            {
                return true;
            }
            return false;
        }
        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            // Integrated tasks are claimed without any driver check. For other tasks the driver is
            // resolved again, so a driver named on the task replaces the one found earlier.
            if (getIsRevitIntegrated(t))
                return true;
            this._driverName = determineDriverType("ClarityPDF", t);
            // Demo mode is on only when REVITDEMOMODE in the process environment is exactly 1; for
            // tasks that reach this point it adds a log line, and the claim still depends on
            // CanProcess.
            var demoMode = System.Environment.GetEnvironmentVariable("REVITDEMOMODE", System.EnvironmentVariableTarget.Process);
            if (!string.IsNullOrEmpty(demoMode) && demoMode == "1")
            {
                if (getIsRevitIntegrated(t))
                {
                    t.AddToLog("Unable to claim process the " + t.TypeName + " export task! We are running in demo mode!", true);
                    return false;
                }

                t.AddToLog("We are running in demo mode!", false);
            }

            return this.CanProcess(t.TypeName);
        }
        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            
            if (getIsRevitIntegrated(t))
            {
                return executeRevitIntegrated(t);
            }
            else
            {
                // Resolved for each task, so a driver named on the task takes effect;
                // _defaultDriver takes this name only if no driver was resolved earlier in the
                // process.
                this._driverName = determineDriverType("ClarityPDF", t);

                if (_defaultDriver == null)
                {
                    _defaultDriver = this._driverName;
                }

                PDFDriverFactory driverFact = new PDFDriverFactory();
                this._task = t;
                string errorMessage = "";
                // A non-empty error message is logged, and execution goes on with the returned
                // driver.
                this._pdfDriver = driverFact.GetDriver(_driverName, out errorMessage, this._task.TaskLogger);
                // createFolder checks this user SID to choose its error message.
                this._pdfDriver.WindowsUserSid = t.ClarityWindowsUserSid;

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    t.AddToLog("Error finding printer driver! "+ errorMessage);
                }

                t.AddToLog("Printer driver used: "+_pdfDriver.Name());
                _pdfDriver.SetLogger(t.TaskLogger);
                _pdfDriver.SetAppPath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

                // Execute appends to _targetFolder, so Initialize must reset it to the artifact
                // folder before each call. FILE scope writes under <artifact>/pdfs, and PROJECT
                // scope under <artifact>/_ProjectArtifacts/pdfs.
                if (t.Scope == Task.TaskScopeEnum.FILE)
                {
                    _targetFolder = Path.Combine(this._targetFolder, "pdfs");

                    string artifactFolderParam = TaskParameterUtilities.GetTaskParameterValue(t, "Artifact SubFolder");
                    if (!string.IsNullOrEmpty(artifactFolderParam))
                    {
                        // The optional subfolder parameter is expanded against the document and
                        // the task's original path; project scope passes an empty path instead.
                        artifactFolderParam = RevitUtils.ParseFileName(artifactFolderParam, this._doc, t.OriginalPath, true, t);
                    }
                    _targetFolder = TaskUtilities.getArtifactSubFolder(t, this._targetFolder, artifactFolderParam, (msg)=> t.AddToLog(msg));

                    var exportData = new Print_Helpers.PDFParam.PDFParamBuilder().WithPDFDriver(_pdfDriver)
                                                     .WithHostName(_hostName)
                                                     .WithTargetFolder(_targetFolder)
                                                     .WithApp(_app)
                                                     .WithDoc(_doc)
                                                     .Build();
                    // The file creator gets no accessor dictionary; the project creator in the
                    // other branch gets the one stored by Initialize.
                    PDFClarityFileTypeCreator viewPDFC = new PDFClarityFileTypeCreator(exportData,t, _defaultDriver, null);

                    // Create pdf folder...
                    createFolder(_targetFolder, this._pdfDriver);
                    return viewPDFC.execute(t);
                }
                else if (t.Scope == Task.TaskScopeEnum.PROJECT)
                {
                    this._targetFolder = Path.Combine(this._targetFolder, "_ProjectArtifacts", "pdfs");

                    string artifactFolderParam = TaskParameterUtilities.GetTaskParameterValue(t, "Artifact SubFolder");
                    if (!string.IsNullOrEmpty(artifactFolderParam))
                    {
                        artifactFolderParam = RevitUtils.ParseFileName(artifactFolderParam, this._doc, string.Empty, true, t);
                    }
                    _targetFolder = TaskUtilities.getArtifactSubFolder(t, this._targetFolder, artifactFolderParam, (msg) => t.AddToLog(msg));

                    var exportData = new Print_Helpers.PDFParam.PDFParamBuilder().WithPDFDriver(_pdfDriver)
                                                 .WithHostName(_hostName)
                                                 .WithTargetFolder(_targetFolder)
                                                 .WithApp(_app)
                                                 .WithDoc(_doc)
                                                 .Build();
                    PDFClarityProjectTypeCreator viewPDFC = new PDFClarityProjectTypeCreator(exportData, t, _defaultDriver, this._projectFileAccessor);
                    // Create pdf folder...
                    createFolder(_targetFolder, this._pdfDriver);
                    return viewPDFC.execute(t);
                }
            }
            // Any scope other than FILE or PROJECT does nothing and returns false.
            return false;
            
        }
        /// <summary>
        /// Uses the same folder layout without a PDF driver or default driver name. createFolder
        /// gets no driver, so its error message never mentions a user security context.
        /// </summary>
        private bool executeRevitIntegrated(Telsavia.PluginAPI.Task t)
        {
            if (t.Scope == Task.TaskScopeEnum.FILE)
            {
                _targetFolder = Path.Combine(this._targetFolder, "pdfs");

                string artifactFolderParam = TaskParameterUtilities.GetTaskParameterValue(t, "Artifact SubFolder");
                if (!string.IsNullOrEmpty(artifactFolderParam))
                {
                    artifactFolderParam = RevitUtils.ParseFileName(artifactFolderParam, this._doc, t.OriginalPath, true, t);
                }
                _targetFolder = TaskUtilities.getArtifactSubFolder(t, this._targetFolder, artifactFolderParam, (msg) => t.AddToLog(msg));

                var exportData = new Print_Helpers.PDFParam.PDFParamBuilder().WithHostName(_hostName)
                                                       .WithTargetFolder(_targetFolder)
                                                       .WithApp(_app)
                                                       .WithDoc(_doc)
                                                       .Build();
                PDFIntegratedFileTypeCreator viewPDFC = new PDFIntegratedFileTypeCreator(exportData, t, null);
                // Create pdf folder...
                createFolder(_targetFolder);
                return viewPDFC.execute(t);
            }
            else if (t.Scope == Task.TaskScopeEnum.PROJECT)
            {
                this._targetFolder = Path.Combine(this._targetFolder, "_ProjectArtifacts", "pdfs");
                string artifactFolderParam = TaskParameterUtilities.GetTaskParameterValue(t, "Artifact SubFolder");
                if (!string.IsNullOrEmpty(artifactFolderParam))
                {
                    artifactFolderParam = RevitUtils.ParseFileName(artifactFolderParam, this._doc, string.Empty, true, t);
                }
                _targetFolder = TaskUtilities.getArtifactSubFolder(t, this._targetFolder, artifactFolderParam, (msg) => t.AddToLog(msg));

                var exportData = new Print_Helpers.PDFParam.PDFParamBuilder().WithHostName(_hostName)
                                             .WithTargetFolder(_targetFolder)
                                             .WithApp(_app)
                                             .WithDoc(_doc)
                                             .Build();
                PDFIntegratedProjectTypeCreator viewPDFC = new PDFIntegratedProjectTypeCreator(exportData, t, this._projectFileAccessor);
                // Create pdf folder...
                createFolder(_targetFolder);
                return viewPDFC.execute(t);
            }
            return false;
        }
        /// <summary>
        /// Runs before Execute. A failure to create the artifact folder is ignored here; Execute
        /// later creates the full output path, parent folders included.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            this._doc = doc;
            this._targetFolder = artifactFolder;
            if (this._doc != null)
                _app = this._doc.Application;

            //Clarity 2019 new features are in the pluginExtraData object
            this._projectFileAccessor = extraData?.ProjectFileAccessor;

            if (!Directory.Exists(_targetFolder))        
            {
                try
                {
                    Directory.CreateDirectory(_targetFolder);
                }
                catch { }
            }
        }

        /// <summary>
        /// Any non-empty value of Force Apply View Template, even No, marks the open as changing
        /// the model.
        /// </summary>
        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            OpeningOptions opnOpt = OpeningOptions.DefaultOpeningOptions();
            string templateApply = t.GetParameterValue("Force Apply View Template", "");
            if (!string.IsNullOrEmpty(templateApply))
            {
                opnOpt.ChangesTheModel = true;
            }
            return opnOpt;
        }
        #region Helper Methods
        /// <summary>
        /// Folder creation failures are logged to the host, not thrown; the longer message is used
        /// only when a driver with a non-empty user SID is passed.
        /// </summary>
        private void createFolder(string folder, IPDFDriver pdfDriver = null)
        {
            try
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                if (pdfDriver == null || string.IsNullOrEmpty(pdfDriver?.WindowsUserSid))
                {
                    log("Error attempting to create folder: " + folder + ": " + ex.GetType().Name + ": " + ex.Message, true);
                }
                else
                {
                    log("Error attempting to create folder: " + folder + ": " + ex.GetType().Name + ": " + ex.Message + ". The task is running in a user security context. Verify the user has access to the path.", true);
                }
            }
        }

        /// <summary>
        /// Example: a task outside Revit whose Print Collation is revit pdf export, in any case,
        /// counts as integrated; when the parameter is missing, the fallback value does not match.
        /// </summary>
        private bool getIsRevitIntegrated(Telsavia.PluginAPI.Task t)
        {
            if (t.Environment == Telsavia.PluginAPI.Task.EnvironmentType.Revit)
            {
                return true;
            }
            else
            {
                return (t.GetParameterValue("Print Collation", "CLARITY").ToUpper() == "REVIT PDF EXPORT");
            }
        }
        /// <summary>
        /// Priority: first a driver named on the task, if getPrinterSettings accepts it; then the
        /// task-manager configuration's PDFDefault, if PDFDriverFactory can get it; then
        /// defaultPDFDriver. Example: the configuration names X, which is found, and the task names
        /// Y. Y is returned if its settings load; otherwise the exception is caught and X is
        /// returned. The method also writes _driverName when the task names a driver.
        /// </summary>
        private string determineDriverType(string defaultPDFDriver, Telsavia.PluginAPI.Task t = null)
        {
            string backupDriver = "";
            try
            {
                //If something goes wrong reading the TM config then we just move with the default driver.
                //We don't fail the whole canProcess chain because this is not a critical error. 
                var tmConfig = TaskManagerHelper.GetTaskManagerConfig((msg) => log(msg));
                if (tmConfig != null)
                {
                    backupDriver = tmConfig.PDFDefault;
                    log("Looking for default PDF driver from config : " + tmConfig.PDFDefault);
                    if (!PDFDriverFactory.CanGetDriver(backupDriver))
                    {
                        log("Unable to find registry entries for the PDF driver: " + backupDriver + ". Reverting to ClarityPDF driver.");
                        backupDriver = defaultPDFDriver;
                    }
                }
                //Task 100546428 - we now store the driver name in the task
                if (t!=null && !string.IsNullOrEmpty(t.PDFDriverName))
                {
                    _driverName = t.PDFDriverName;
                    //Task 100546691 - test if driver exists
                    PrinterSettingsUtils.getPrinterSettings(_driverName);
                    // The comparison ignores case; a mismatch with the configured driver is only
                    // logged.
                    if (t.PDFDriverName.ToLower() != backupDriver.ToLower())
                    {
                        log("Default PDF Driver overridden by backup driver: " + _driverName);
                    }
                    return _driverName;
                }


            }
            catch (Exception ex)
            {
                log("Error reading driver setting: " + ex.Message);
            }
            // Reached when the task names no driver, or after a caught exception; an empty
            // configured driver falls back to the default argument.
            if (string.IsNullOrEmpty(backupDriver))
            {
                log("Configuration pdf driver is empty, using default : " + defaultPDFDriver);
                return defaultPDFDriver;
            }
            return backupDriver;
        }
        /// <summary>
        /// Uses the first available of the task log, the Revit journal and the file log; toHost
        /// affects only the task log.
        /// </summary>
        private void log(string msg, bool toHost = false)
        {
            //If a task was passed in, use it to log. Otherwise try the Revit Journal.
            if (this._task != null)
            {
                this._task.AddToLog(msg, toHost);
                return;
            }
            if (_app != null)
            {
                _app.WriteJournalComment(msg, false);
                return;
            }
            if ( this.logToFile != null )
            this.logToFile.Log(msg);
        }
        #endregion
    }
}
