/*
 * Exports the open Revit model to a COBie spreadsheet as a batch task, driving the separately
 * installed COBie add-in through COBieWrapper. The service first calls Initialize with the
 * document and artifact folder, may call CanProcessTask to decide whether to claim a task, and
 * then calls Execute. Execute reads task parameters into a Settings object and builds one
 * ExportTypeReflectionValues per sheet. It then takes the wrapper through shared-data setup,
 * gathering, model creation, collecting and export into an XLFileWrapper. Apart from an
 * uninitialized document, failures are reported on the task rather than thrown. ClientFactory
 * separately builds a basic-HTTP client for a Revit Server admin endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Telsavia.RevitTaskPlugins.AdminService;
using static Telsavia.RevitTaskPlugins.COBieWrapper;
using System.ServiceModel;
using System.Runtime.ExceptionServices;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Builds service endpoint URLs from a server name and creates a WCF client for the admin
    /// endpoint with a fixed binding.
    /// </summary>
    internal class ClientFactory
    {
        /// <summary>
        /// Selects which URL template buildUrl returns; each value maps to one service path under
        /// the given server.
        /// </summary>
        internal enum EndpointTypeEnum
        {
            RSAdmin,
            RSLocal,
            RSModel,
            ClaritySecurity
        }

        internal static AdminServiceClient CreateAdmin(string server)
        {
            EndpointAddress endpointAddress = new EndpointAddress(buildUrl(EndpointTypeEnum.RSAdmin, server));
            return new AdminServiceClient(getBasicHttpBinding(), endpointAddress);
        }

        private static string buildUrl(EndpointTypeEnum endpoint, string server)
        {
            string serverName = server;
            // Any server string containing a colon is bracketed, so an IPv6 literal becomes
            // "[...]" as a URI host requires; note that "host:8080" would also become
            // "[host:8080]".
            if (server.Contains(":"))
            {
                serverName = "[" + server + "]";
            }

            // Every enum value has a case, so the throw below is reached only for a value cast
            // from an integer outside the enum.
            switch (endpoint)
            {
                case EndpointTypeEnum.RSModel: return "net.tcp://" + serverName + "/ModelService2013/ModelService.svc/tcpbuffer";
                case EndpointTypeEnum.RSAdmin: return "http://" + serverName + "/RevitServerAdminService2013/AdminService.svc";
                case EndpointTypeEnum.RSLocal: return "net.tcp://" + serverName + "/LocalService2013/LocalService.svc/LocalBuffering";
                case EndpointTypeEnum.ClaritySecurity: return "http://" + serverName + "/CentralServerWebServices/Security.asmx";
            }

            throw new Exception("Unexpected Endpoint Type: " + endpoint.ToString());
        }

        /// <summary>
        /// Builds a text-encoded, buffered binding with no security mode; replies larger than 65536
        /// bytes exceed MaxReceivedMessageSize and fail, so large admin responses need these limits
        /// raised together with MaxBufferSize.
        /// </summary>
        private static BasicHttpBinding getBasicHttpBinding()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.CloseTimeout = TimeSpan.FromMinutes(3);
            binding.OpenTimeout = TimeSpan.FromMinutes(3);
            // Receiving is allowed ten minutes, longer than open, close and send, which each get
            // three.
            binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            binding.SendTimeout = TimeSpan.FromMinutes(3);
            binding.AllowCookies = false;
            binding.BypassProxyOnLocal = false;
            // In buffered mode MaxBufferSize must equal MaxReceivedMessageSize, so change both
            // together.
            binding.MaxBufferSize = 65536;
            binding.MaxBufferPoolSize = 524288;
            binding.MaxReceivedMessageSize = 65536;
            binding.MessageEncoding = WSMessageEncoding.Text;
            binding.TextEncoding = System.Text.Encoding.UTF8;
            binding.TransferMode = TransferMode.Buffered;
            binding.UseDefaultWebProxy = true;
            // Reader quotas cap nesting depth, string length and array length in incoming XML; a
            // longer string or deeper document fails deserialization.
            binding.ReaderQuotas.MaxDepth = 32;
            binding.ReaderQuotas.MaxStringContentLength = 8192;
            binding.Security.Mode = BasicHttpSecurityMode.None;
            binding.ReaderQuotas.MaxArrayLength = 16384;
            binding.ReaderQuotas.MaxBytesPerRead = 4096;
            binding.ReaderQuotas.MaxNameTableCharCount = 16384;
            return binding;
        }
    }


    /// <summary>
    /// Holds the per-run export choices that Execute passes to the COBie wrapper;
    /// getOptionsFromParameters fills it from task parameters.
    /// </summary>
    internal class Settings
    {
        public Settings()
        {
            // Every sheet is exported by default, and getOptionsFromParameters turns sheets off
            // only when a matching parameter is present.
            ExportContact = ExportFacility = ExportFloor = ExportSpace = ExportZone = ExportSystem = ExportType = ExportComponent = ExportAttribute = ExportCoordinate = true;
            wMode = WriteModes.Overwrite; 
        }
        /// <summary>
        /// Set by setOutputFile to the full output path, combining the target folder and the parsed
        /// file name.
        /// </summary>
        public string fileName { get; set; }
        public WriteModes wMode { get; set; }
        public bool ExportContact { get; set; }
        public bool ExportFacility { get; set; }
        public bool ExportFloor { get; set; }
        public bool ExportSpace { get; set; }
        public bool ExportZone { get; set; }
        public bool ExportSystem { get; set; }
        public bool ExportType { get; set; }
        public bool ExportComponent { get; set; }
        public bool ExportAttribute { get; set; }
        public bool ExportCoordinate { get; set; }

        /// <summary>
        /// True when any element-related sheet is enabled; Contact and Coordinate are left out. For
        /// example, with only ExportContact and ExportCoordinate true this is false. Execute passes
        /// it to InitSharedData next to ExportContact.
        /// </summary>
        public bool ExportElements
        {
            get {
                return ExportFacility | ExportFloor | ExportSpace | ExportZone | ExportSystem | ExportType | ExportComponent | ExportAttribute;
            }
        }

        /// <summary>
        /// Append is chosen only when the "Action" parameter is exactly "Append Existing";
        /// otherwise the XLFileWrapper is told to overwrite.
        /// </summary>
        public enum WriteModes
        {
            Overwrite,
            Append
        }

    }

    /// <summary>
    /// Describes one COBie sheet: its display name, the member or method name paired with it, its
    /// internal sheet type and whether to export it. The wrapper receives these in both the gather
    /// and collect passes.
    /// </summary>
    internal class ExportTypeReflectionValues
    {
        public ExportTypeReflectionValues(string sh, string mn, CobieSheetsInternal type, bool export)
        {
            sheetName = sh;
            memberVarOrMethodName = mn;
            sheetType = type;
            Export = export;
        }

        /// <summary>
        /// Contact and Zone use the shorter constructor, so both extra flags are false for them.
        /// Floor, Space and Component may carry coordinates, and six element sheets carry the
        /// attribute flag.
        /// </summary>
        public ExportTypeReflectionValues(string sh, string mn, CobieSheetsInternal type, bool export, bool ea, bool ea2Coords = false) :
            this(sh, mn, type, export)
        {
                extraAttribute = ea;
                extraAttribute2Coords = ea2Coords;
        }

        public string sheetName { get; private set; }
        public string memberVarOrMethodName { get; private set; }
        public bool Export { get; private set; }
        public bool extraAttribute { get; private set; }
        public bool extraAttribute2Coords { get; private set; }
        public CobieSheetsInternal sheetType { get; private set; }
        /// <summary>
        /// Left null here and writable from outside; nothing in this class sets it.
        /// </summary>
        public object SheetModel { get; set; }
        /// <summary>
        /// Attribute and Coordinate are the only sheets excluded, so of the ten options built by
        /// collectExportOptions, eight count as needing collection in Execute's log line.
        /// </summary>
        public bool CollectNeeded
        {
            get 
            { 
                return sheetType != CobieSheetsInternal.Attribute && sheetType != CobieSheetsInternal.Coordinate; 
            }
        }
    }

    /// <summary>
    /// Task processor that the plugin service queries for options and capabilities, then
    /// initializes with a document and runs once per task. The instance keeps the document,
    /// settings and output path between those calls.
    /// </summary>
    internal class COBieExport : ITaskProcessor, IRevitPlugin
    {
        #region Fields

        /// <summary>
        /// Shown to administrators as the configuration header; passed to plugIn.Set in
        /// GetPlugInOptions.
        /// </summary>
        private string _configXMLHeader = "This task requires that the Autodesk COBIE addin is installed on "+
            "your task server(s). You will need to configure the detailed settings for each model inside of Revit before running the task.";

        /// <summary>
        /// Set by Initialize; Execute throws if it is still null.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// The model file name without its folder; used for output file naming and the activity
        /// message.
        /// </summary>
        private string _originalTitle;
        /// <summary>
        /// Created once per instance, so a flag whose parameter is absent keeps its value from the
        /// constructor or an earlier task on the same instance.
        /// </summary>
        private Settings _settings = new Settings();
        /// <summary>
        /// Read by the first-chance exception handler so it can write to the log of the task now
        /// running.
        /// </summary>
        private Task _currentTask;
        /// <summary>
        /// The "COBie" subfolder of the artifact folder, set in Initialize and created in
        /// setOutputFile.
        /// </summary>
        private string _targetFolder;
        private string _outputFile;

        //don't want to repeatedly log the same message so this disables that if we've logged once
        private static bool hasLoggedACanProcessError = false;
        #endregion

        /// <summary>
        /// Called by the service to get the supported operations, etc.
        /// </summary>
        /// <param name="plugIn"></param>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers capabilities, the embedded configuration XML, the "File" scope, the header
            // text and the help path, plus fixed literal values.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), _configXMLHeader,
                        GetHelpURL(), true, "", null, "","Print/Export", "COBie Export", false, "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FCOBIE.htm";
        }

        public string[] GetCapabilities()
        {
            // Execute only runs tasks whose type name matches this capability; CanProcess compares
            // it case-insensitively.
            return new string[] { "COBieExport" };
        }

        public string GetSupportedScopes()
        {
            return "File";
        }

        public string GetConfiguration()
        {
            try
            {
                // Reads the configuration XML embedded in this assembly under the fully qualified
                // resource name, so renaming or moving the resource changes this name.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.COBieExport-Config.xml");
                string str = null;

                using (StreamReader reader = new StreamReader(stream))
                {
                    str = reader.ReadToEnd();
                }

                return str;
            }
            catch
            {
                // A missing resource yields a null stream, which makes the StreamReader
                // constructor throw; that error and any other read error return null instead of
                // propagating.
                return null;
            }
        }

        /// <summary>
        /// Resolves a task capability/type with a registered task processor
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public bool CanProcess(string taskType)
        {
            // Case-insensitive: "cobieexport" and "COBieExport" both match.
            if (taskType.ToUpper() == "COBIEEXPORT") return true;
            return false;
        }

        /// <summary>
        /// Declines a task in demo mode, and declines append tasks unless they run on the server's
        /// own host; any other task is accepted or declined by type name alone.
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            //if we're in demo mode don't even try and report this
            string demoModeStr = System.Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            // Only the exact value "1" in the process environment counts as demo mode; any other
            // value falls through to the normal checks.
            if (!String.IsNullOrEmpty(demoModeStr) && demoModeStr == "1")
            {
                t.AddToLog("Unable to claim process the COBie export task! We are running in demo mode!", true);
                return false;
            }

            string action = getTaskParameterValue(t, "Action");
            if (!String.IsNullOrEmpty(action))
            {
                // Appending writes into an existing workbook, so it is allowed only when the task
                // server is the same machine as the task's server, as IsOnTheHostMachine decides.
                if (String.Compare(action, "Append Existing") == 0 && !IsOnTheHostMachine(t))
                {
                    // The flag is static, so the message is written at most once per process
                    // across all instances and tasks, and is never reset.
                    if (!hasLoggedACanProcessError)
                    {
                        t.AddToLog("Unable to run a COBIE append operation on a remote task server", true);
                        hasLoggedACanProcessError = true; //if we're on FWA we don't want tons of repeated messages
                    }

                    return false; //don't run an append operation on remote task server
                }
            }

            //otherwise check it normally
            return CanProcess(t.TypeName);
        }


        /// <summary>
        /// Runs the whole export for one task. Order matters: parameters must be read before the
        /// export options are built, because collectExportOptions copies the settings flags. The
        /// wrapper must initialize shared data and export class properties before the gather,
        /// model-creation and collect passes.
        /// </summary>
        public bool Execute(Task t)
        {
            if (_doc == null)
            {
                throw new Exception("The plugin has not been initialized with a document!");
            }

            bool success = false;

            try
            {
                // Must be set before getOptionsFromParameters, whose setOutputFile call passes it
                // to the file-name parser.
                _originalTitle = Path.GetFileName(t.OriginalPath);
                _currentTask = t;


                UIDocument revitUIDocument = new UIDocument(_doc);
                UIApplication uiapp = revitUIDocument.Application;

                getOptionsFromParameters(t, _settings);

                // Copies the current flags into ten sheet descriptors in a fixed order, Contact
                // first and Coordinate last.
                List<ExportTypeReflectionValues> exportOptions = collectExportOptions();

                //create a COBie Exporter
                var cobieWrapper = new COBieWrapper(_doc, t.TaskLogger);
                // Failure here means the add-in's exporter could not be instantiated; the task
                // ends as an internal error before any file is touched.
                if (!cobieWrapper.CreateInstance())
                {
                    t.AddToLog("Could not create COBie Exporter.", true);
                    t.ErrorMessage = "Could not create COBie Exporter." + String.Format("{0}", cobieWrapper.Name) + " - perhaps not installed or not right version?";
                    t.ErrorType = Task.TargetErrorType.TaskInternal;
                    return false;
                }


                t.AddToLog("Found COBie Exporter: " + cobieWrapper.FullName, true);
                t.AddToLog("Initializing COBie Shared Data: " + cobieWrapper.Name, true);



                try
                {
                    t.AddToLog("Initializing Shared Parameter Map", true);

                    // Returns false when the model lacks the add-in's shared data; the message
                    // tells the user to run the add-in's Setup command on the model first.
                    if (!cobieWrapper.InitSharedData(revitUIDocument, _settings.ExportContact, _settings.ExportElements))
                    {
                        t.ErrorMessage = "Did not find COBie Shared Data " + String.Format("{0}", cobieWrapper.Name) + ": You must run the 'Setup' command on this model and configure it before it can be batch processed.";
                        t.CreateActivity = false;
                        t.ErrorType = Task.TargetErrorType.TaskInternal;
                        return false;
                    }
                }
                catch (System.ApplicationException)
                {
                    t.ErrorMessage = "Did not find COBie Shared Data " + String.Format("{0}", cobieWrapper.Name) + ": You must run the 'Setup' command on this model and configure it before it can be batch processed.";
                    t.CreateActivity = false;
                    t.ErrorType = Task.TargetErrorType.TaskInternal;
                    return false;
                }
                finally
                {
                    AppDomain.CurrentDomain.FirstChanceException -= CurrentDomain_FirstChanceException;
                }

                t.AddToLog("Initializing XLFileWrapper", false);

                // An empty template name means the add-in supplied no workbook template, and the
                // else branch records a configuration error instead of exporting.
                if (!String.IsNullOrEmpty(cobieWrapper.XLTemplate))
                {
                    // The last argument is true for Overwrite and false for Append, taken from the
                    // Action parameter.
                    var commandExportService = new XLFileWrapper(_outputFile, cobieWrapper.XLTemplate,
                        t.TaskLogger, _settings.wMode == Settings.WriteModes.Overwrite);
                    if (!commandExportService.IsInitialized)
                    {
                        t.ErrorMessage = "Failed to initialize COBie XLFileWrapper and Domain IsolatorExport: " + String.Format("{0}", cobieWrapper.Name);
                        t.CreateActivity = false;
                        t.ErrorType = Task.TargetErrorType.TaskConfiguration;
                        return false;
                    }

                    if (cobieWrapper != null)
                    {
                        //need to collect the Validation.ListValidateResults to return and log single but unspecified invalid results
                        object validateResults = cobieWrapper.GetListValidateResults();

                        try
                        {
                        // Gives the wrapper the UI document, the spreadsheet writer and the
                        // settings before the view model and sheet objects are built.
                        if (!cobieWrapper.InitializeExportClassProperties(revitUIDocument, commandExportService, _settings))
                        {
                            t.ErrorMessage = "Failed to initialize COBie export  class instance: " + String.Format("{0}", cobieWrapper.Name);
                            t.CreateActivity = false;
                            t.ErrorType = Task.TargetErrorType.TaskConfiguration;
                            return false;
                        }

                        t.AddToLog("CreateConfigExportVM", false);
                        object vm = cobieWrapper.CreateConfigExportVM(revitUIDocument.Document, _settings);

                        if (vm == null) throw new System.ApplicationException("Unable to create Export Config VM Object");

                        t.AddToLog("Gather Sheet Model Objects " + exportOptions.Count, false);

                        //new GatherSheetObjectsMethod
                        foreach (ExportTypeReflectionValues option in exportOptions)
                        {
                            // The first pass gathers every option, including Attribute and
                            // Coordinate, before the export model exists.
                            cobieWrapper.GatherSheetModelObjects(commandExportService,
                                revitUIDocument.Document, option, _settings, validateResults);
                        }

                        // The model object is built from the gathered options and the view model,
                        // then handed to the wrapper's Export call.
                        object modelObject = cobieWrapper.CreateExportModelObject(commandExportService,
                                   revitUIDocument.Document, vm, exportOptions, _settings);

                        if (modelObject == null) throw new System.ApplicationException("Unable to create Export Model Object");

                        t.AddToLog("Collect Sheet Model Objects " + exportOptions.Where(x => x.CollectNeeded).ToList().Count, false);

                        //new CollectSheetObjectsMethod
                        foreach (ExportTypeReflectionValues option in exportOptions)
                        {
                            // The second pass walks all options again after the model is created;
                            // the logged count above counts only options whose CollectNeeded is
                            // true.
                            cobieWrapper.CollectSheetModelObjects(commandExportService, revitUIDocument.Document,
                                option, _settings, validateResults);
                        }

                        t.AddToLog("CreateExportModelObject", false);

                        t.AddToLog("Exporting CObie data", true);

                        string exportErrorMessage = "";

                        // On failure the wrapper's own message replaces the task's error message
                        // only when it is non-empty.
                        if (!cobieWrapper.Export(modelObject, out exportErrorMessage))
                        {
                            if (!String.IsNullOrEmpty(exportErrorMessage))
                                t.ErrorMessage = exportErrorMessage;
                            t.CreateActivity = false;
                            t.ErrorType = Task.TargetErrorType.TaskInternal;
                            return false;
                        }

                        }
                        finally
                        {
                            // Runs on every exit from the block, including the early returns and
                            // exceptions, so the spreadsheet writer is always closed.
                            commandExportService.close();
                        }


                        //log any validation error results but continue and don't consider this fatal
                        try
                        {
                            // The results are read through reflection because their element type
                            // is only known to the add-in; the COBieSheet and Message properties
                            // are looked up once from the first row's type and reused for every
                            // row.
                            System.Collections.IList list = (System.Collections.IList)validateResults;
                            t.AddToLog("There were " + list.Count.ToString() + " validation issues with the export.", true);
                            if (list.Count > 0)
                            {
                                PropertyInfo prop = list[0].GetType().GetProperty("COBieSheet", BindingFlags.Public | BindingFlags.Instance);
                                PropertyInfo prop2 = list[0].GetType().GetProperty("Message", BindingFlags.Public | BindingFlags.Instance);

                                foreach (var row in list)
                                {
                                    var sh = prop.GetValue(row);
                                    var msg = prop2.GetValue(row);
                                    t.AddToLog(" -> Sheet: " + sh + " Message: " + msg, true);
                                }
                            }
                        }
                        catch
                        {
                            //ignored: don't throw an error if we can't do this
                        }


                    }

                    // Also reached when the validation logging failed, since that is non-fatal.
                    success = true;
                }
                else
                {
                    t.ErrorMessage = "No COBie spreadsheet template found: " + String.Format("{0}", cobieWrapper.Name);
                    t.ErrorType = Task.TargetErrorType.TaskConfiguration;
                }

                t.AddToLog("Export Completed. Success: " + success.ToString(), true);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                t.ErrorType = Task.TargetErrorType.TaskConfiguration;
                t.ErrorMessage = ex.Message;
            }
            catch (System.ApplicationException ex)
            {
                t.ErrorType = Task.TargetErrorType.TaskConfiguration;
                t.ErrorMessage = ex.GetType().Name + ": " + ex.Message;
            }
            catch (Exception e)
            {
                t.ErrorType = Task.TargetErrorType.TaskInternal;
                t.ErrorMessage = e.GetType().Name + ": " + e.Message + "Stack Trace: " + e.StackTrace;
            }
            finally
            {
                // Runs even when the inner setup block already ran the same removal; removing a
                // handler that is not attached does nothing.
                AppDomain.CurrentDomain.FirstChanceException -= CurrentDomain_FirstChanceException;
            }

            // Early returns inside the try skip these lines, so only a run that reaches the end of
            // the try or a catch records the activity flag, message and output file.
            t.CreateActivity = success;
            t.ActivityMessage = "Created an COBie XLS for File: " + _originalTitle;
            t.OutputFiles.Add(_outputFile);

            return success;
        }




        /// <summary>
        /// Writes each first-chance exception to the current task's log as a non-important entry;
        /// it does nothing before a task has been set.
        /// </summary>
        private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            if (_currentTask != null)
            {
                _currentTask.AddToLog("Cobie FirstChanceException " + e.Exception.GetType().Name + ": " + e.Exception.Message + "Stack Trace: " + e.Exception.StackTrace, false);
            }
        }

        /// <summary>
        /// Works out the output workbook path and creates the target folder. The "Filename"
        /// parameter wins when present, even if empty; otherwise the name comes from the model
        /// file.
        /// </summary>
        private void setOutputFile(Task t)
        {
            string fileName = getTaskParameterValue(t, "Filename");

            if (fileName == null)
            {
                // Did not receive the filename, lets create one based on the file
                fileName = Path.GetFileName(t.OriginalPath);
                // Case-insensitive: "Tower.rvt" or "Tower.RVT" becomes "Tower.xlsx", while
                // "Tower.nwc" becomes "Tower.nwc.xlsx".
                if (fileName.ToUpper().EndsWith(".RVT"))
                    fileName = Path.ChangeExtension(fileName, ".xlsx");
                else
                    fileName += ".xlsx";
            }

            // The candidate name, the document, the model title and the task are handed to
            // RevitUtils.ParseFileName, and its result is used as the final name.
            fileName = RevitUtils.ParseFileName(fileName, _doc, _originalTitle, true, t);

            // Creating a folder that already exists does nothing, so repeated runs into the same
            // artifact folder are fine.
            Directory.CreateDirectory(_targetFolder);

            t.AddToLog("Exporting to folder: " + _targetFolder, true);
            t.AddToLog("Exporting File: " + fileName, true);

            _outputFile = Path.Combine(_targetFolder, fileName);
            // Kept on the settings as well, so the wrapper receives the path through Settings.
            _settings.fileName = _outputFile;
        }

        /// <summary>
        /// Initialize the processor with the correct document. All the operations will be on this document.
        /// </summary>
        /// <param name="doc">newly opened document</param>
        /// <param name="artifactFolder">where to put the output files</param>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;

            // Output always goes into a "COBie" subfolder, which setOutputFile creates on demand.
            _targetFolder = Path.Combine(artifactFolder, "COBie");
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        /// <summary>
        /// Returns true when the task's server matches this machine, case-insensitively. When
        /// Processor is set, its text before the first backslash is used instead of the local
        /// machine name; for example, "HOST1\Worker2" gives "HOST1".
        /// </summary>
        private bool IsOnTheHostMachine(Task t)
        {
            string hostname = Environment.MachineName;
            if (t.Processor != null)
            {
                hostname = t.Processor;
                if (hostname.Contains("\\"))
                {
                    hostname = hostname.Substring(0, hostname.IndexOf("\\"));
                }
            }
            if (t.Server.ToUpper() == hostname.ToUpper())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a new list on each call from the current flags; names ending in sheet-style
        /// fields belong to Attribute and Coordinate, which CollectNeeded excludes.
        /// </summary>
        private List<ExportTypeReflectionValues> collectExportOptions()
        {
            return new List<ExportTypeReflectionValues> {
                new ExportTypeReflectionValues("Contact",   "CollectContacts",   CobieSheetsInternal.Contact,   _settings.ExportContact),
                new ExportTypeReflectionValues("Facility",  "CollectFacility",   CobieSheetsInternal.Facility,  _settings.ExportFacility, _settings.ExportAttribute, false),
                new ExportTypeReflectionValues("Floor",     "CollectFloors",     CobieSheetsInternal.Floor,     _settings.ExportFloor,    _settings.ExportAttribute, _settings.ExportCoordinate),
                new ExportTypeReflectionValues("Space",     "CollectSpaces",     CobieSheetsInternal.Space,     _settings.ExportSpace,    _settings.ExportAttribute, _settings.ExportCoordinate),
                new ExportTypeReflectionValues("Zone",      "CollectZones",      CobieSheetsInternal.Zone,      _settings.ExportZone),
                new ExportTypeReflectionValues("System",    "CollectSystems",    CobieSheetsInternal.System,    _settings.ExportSystem,   _settings.ExportAttribute, false),
                new ExportTypeReflectionValues("Type",      "CollectTypes",      CobieSheetsInternal.Type,      _settings.ExportType,     _settings.ExportAttribute, false),
                new ExportTypeReflectionValues("Component", "CollectComponents", CobieSheetsInternal.Component, _settings.ExportComponent,_settings.ExportAttribute, _settings.ExportCoordinate),
                new ExportTypeReflectionValues("Attribute", "_attributeSheet",   CobieSheetsInternal.Attribute, _settings.ExportAttribute),
                new ExportTypeReflectionValues("Coordinate","_coordinateSheet",  CobieSheetsInternal.Coordinate,_settings.ExportCoordinate)
            };
        }

        /// <summary>
        /// Resets the write mode, sets the output file, then applies the Action and per-sheet
        /// parameters; setOutputFile must run after _originalTitle is set in Execute.
        /// </summary>
        private void getOptionsFromParameters(Task t, Settings s)
        {
            //set the default to overwrite
            s.wMode = Settings.WriteModes.Overwrite;

            //set the output file immediately
            setOutputFile(t);

            string operationString = getTaskParameterValue(t, "Action");

            if (!String.IsNullOrEmpty(operationString))
            {
                if(String.Compare(operationString, "Append Existing") == 0)
                {
                    s.wMode = Settings.WriteModes.Append;
                }
            }

            // A present parameter enables its sheet only when its value is "yes" in any letter
            // case; any other value, including empty, disables it, and an absent parameter leaves
            // the flag unchanged.
            string value = getTaskParameterValue(t, "Export Contacts");
            if (value != null)
                _settings.ExportContact = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Facility");
            if (value != null)
                _settings.ExportFacility = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Floor");
            if (value != null)
                _settings.ExportFloor = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Space");
            if (value != null)
                _settings.ExportSpace = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Zone");
            if (value != null)
                _settings.ExportZone = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Type");
            if (value != null)
                _settings.ExportType = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Component");
            if (value != null)
                _settings.ExportComponent = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export System");
            if (value != null)
                _settings.ExportSystem = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Attribute");
            if (value != null)
                _settings.ExportAttribute = value.ToUpper() == "YES";

            value = getTaskParameterValue(t, "Export Coordinate");
            if (value != null)
                _settings.ExportCoordinate = value.ToUpper() == "YES";
        }

        /// <summary>
        /// Returns the value of the first parameter whose name matches exactly, case-sensitively,
        /// or null when none does, so callers can tell "absent" from an empty value.
        /// </summary>
        private string getTaskParameterValue(Task t, string paramName)
        {
            TaskParameter tp = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            if (tp == null)
                return null;
            else
                return tp.Value;
        }
    }
}
