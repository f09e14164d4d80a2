/*
 * Runs an eTransmit on the task's active drawing or sheet set by launching a CAD application with
 * a generated script and collecting what the script writes back. The host calls Initialize to
 * supply the document path, artifact folder and cancel token, then CanProcessTask, then Execute.
 * Execute loads task parameters into the private fields, passes the task to the script process
 * through IPCGenerator, launches the script on the one document and sets the status from the
 * processed count. It then turns an error reported in the output folder into a task error and
 * copies the other output files into the artifact folder. Finally it clears the temp folder unless
 * config says otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Clarity.CadCommon;
using Clarity.FileAccessor;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;

namespace Clarity.AutoCADPlugins
{
    // This task runs a script in AutoCAD to perform an eTransmit on the DWG file
    // provided to the script.
    internal class ETransmit : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Base artifact folder from Initialize; Execute appends the etrans subfolder to it in
        /// place, so each Execute relies on Initialize having set the base just before.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Stays at its default when Initialize gets no extra data, and a default token never
        /// signals cancellation.
        /// </summary>
        private CancellationToken _cancelToken;
        /// <summary>
        /// Set by both CanProcessTask and Execute; the helper methods log and record outputs
        /// against whichever task was set last.
        /// </summary>
        private Task _currentTask;

        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;

        #region ITaskProcessor Members
        public bool CanProcess(string taskType)
        {
            // Case-insensitive match, so a type name such as AutoCADeTransmit upper-cases to the
            // expected value and is accepted.
            return taskType.ToUpper() == "AUTOCADETRANSMIT";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Kept so later logging goes to this task; the availability check is given the launch
            // location read from the script-extension config.
            _currentTask = t;
            //find cad in path
            if (!CADPlatformFinder.IsAnyCADAvailable(CADPlatformFinder.GetLaunchLocationFromConfig(CONFIG_FILE, t.AddToLog)))
            {
                t.AddToLog("Unable to find any AutoCAD installed on this task server: " + Environment.MachineName, true);
                return false;
            }
            // The script parameter is optional; when given, it must exist on this server and, if a
            // security manifest is supplied, lie inside its trusted paths.
            string script = t.GetParameterValue("Script Path");
            if (!string.IsNullOrEmpty(script))
            {
                // Validate trusted path and that script exists
                if (!File.Exists(script))
                {
                    t.AddToLog("Unable to find the script path on task server: " + Environment.MachineName, true);
                    return false;
                }

                // Without a manifest the trusted-path check is skipped; only an explicit false
                // from the manifest rejects the script.
                if (pluginExtraData?.SecurityManifest != null && pluginExtraData?.SecurityManifest.IsPathInTrustedPaths(script) == false)
                {
                    t.AddToLog("Security Issue: Unable to run script on task server: " + Environment.MachineName + " - it is not in the trusted path Security Context", true);
                    return false;
                }
            }
            // All server checks passed, so acceptance comes down to the task type.
            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                // Must run first: it fills the product, version, timeout, command line and console
                // fields used below, and throws for a sheet-set target when the core console would
                // be used.
                getTaskConfig();
                // Perform common validations
                if (_currentTask == null || string.IsNullOrEmpty(_currentTask.Server))
                    throw new ApplicationException("No server specified for task.");

                // File tasks write to <artifact>\etrans and other scopes to
                // <artifact>\_ProjectArtifacts\etrans; for a base of C:\Out a project task gets
                // C:\Out\_ProjectArtifacts\etrans.
                if (t.Scope == Task.TaskScopeEnum.File)
                {
                    _artifactFolder = Path.Combine(_artifactFolder, "etrans");
                }
                else
                {
                    _artifactFolder = Path.Combine(_artifactFolder, PART_ARTIFACT_FOLDER, "etrans");
                }
                // Creates the folder when missing; it has to exist before the writable check in
                // validateTargetFolder and before outputs are copied into it.
                _artifactFolder.ExistsOrCreateFolderThrow();

                //find cad in path
                string backupLaunchLocation = CADPlatformFinder.GetLaunchLocationFromConfig(CONFIG_FILE, _currentTask.AddToLog);
                // In the launch settings below, a document path ending in .dst, matched
                // case-insensitively, turns on the start-drawing launch option.
                CADPlatformFinder finder = new CADPlatformFinder(_coreConsole, _cadProduct, _cadVersion, t.ClarityWindowsUserSid, _currentTask.AddToLog);

                // if called with extra params, then get all params and use them.
                CADLaunchSettings launchSettings =
                    CADLaunchSettings.GetCADLaunchSettings(_timeout, _turnOnLogging)
                        .SetConfigurationSpecifiedCADLocation(backupLaunchLocation)
                        .SetCommandLine(_commandLine)
                        .SetUseCoreConsole(_coreConsole)
                        .SetLaunchWithStartDwg(_documentPath.ToLower().EndsWith(".dst"));
                // checkTaskKilled is handed to the manager as its kill check; once the cancel
                // token is signalled it throws OperationCanceledException, which the catch below
                // turns into a task error.
                CADManager cm = new CADManager(finder, launchSettings,
                    t.Id, t.ClarityWindowsUserSid, checkTaskKilled, _currentTask.TaskLogger);

                addUserInfo(cm);

                // Logging is always on after getTaskConfig, so the task's log file name is set to
                // the manager's log folder.
                if (_turnOnLogging)
                {
                    t.LogFileName = cm.LogFolder;
                }

                // If AutoCAD wasn't installed on this task server then ensure backup location works!
                string cadLocation = finder.GetCadInstallLocation(backupLaunchLocation, false);
                // With no install found, the run goes ahead only if the backup launch location
                // from config names an existing file; otherwise it fails with the not-installed
                // error code.
                if (string.IsNullOrEmpty(cadLocation))
                {
                    if (string.IsNullOrEmpty(backupLaunchLocation) || !File.Exists(backupLaunchLocation))
                    {
                        throw new ClarityException(_cadProduct + " was not installed on this task server and no backup config settings was valid.",
                            ClarityErrorCode.AutoCADNotInstalledOnServer, TargetErrorType.Both);
                    }
                }

                // Setup temp folder.
                tmpFolder = TempLocationUtils.CreateTempLocation();
                // Throws before any CAD launch if the artifact folder is a blocked location or not
                // writable.
                validateTargetFolder();

                IPCGenerator IPC = new IPCGenerator(tmpFolder, m => _currentTask.AddToLog(m));
                cm.CommandLine = IPC.Generate(t);
                // The generator gets the temp folder, task identity, document and resolved install
                // location; the script itself is produced inside the launch call below.
                ScriptGenerator generator = new ScriptGenerator(tmpFolder, t.TypeName, t.Id, _documentPath, cadLocation, m => _currentTask.AddToLog(m));
                // Always a one-item list holding the active document.
                List<string> filesToProcess = getFilesToProcess(tmpFolder);

                if (filesToProcess != null && filesToProcess.Count > 0)
                {
                    t.AddToLog(string.Format("Sending {0} files to be processed.", filesToProcess.Count), true);
                    // The count goes to the visible log and the full path list only to the
                    // detailed log.
                    t.AddToLog(string.Format("Sending {0} files to be processed: {1}.", filesToProcess.Count, string.Join(",", filesToProcess)), false);
                }

                string productType = CADPlatformFinder.GetProductArg(_cadProduct, _currentTask.AddToLog);
                // Captured before launch and passed on to handleOutput.
                var before = DateTime.Now;
                
                // Returns how many of the listed files the script handled; OutputFolder gets a
                // trailing separator, and the product argument is passed only when one is resolved
                // for the chosen product.
                int processed = cm.LaunchScript(
                    filesToProcess,
                    new ScriptDetails()
                    {
                        ScriptName = generator.Generate(SCRIPT_NAME, t),
                        NeedsModifiedEnvVars = NeedsModifiedScript(),
                        OutputFolder = _artifactFolder.AppendDirectorySeparatorChar(),
                        ExtraArgs = string.IsNullOrEmpty(productType) ? null : new List<string> { productType }
                    }
                );

                // Check if threads have logs and append them to the task log
                cm.updateTaskLog(t);

                // A fatal error from the manager aborts the task before the count is checked or
                // output read.
                if (cm.FatalError)
                    throw new ApplicationException("Fatal error running script.  Details: " + cm.ErrorMsg);

                if (filesToProcess != null && filesToProcess.Count > 0)
                {
                    // Partial success leaves the status unchanged and appends a count to the error
                    // message; one file with none processed adds "1 files failed to run
                    // successfully in AutoCAD script." plus any manager error on a new line.
                    if (processed < filesToProcess.Count)
                    {
                        t.ErrorMessage += (filesToProcess.Count - processed).ToString() + " files failed to run successfully in AutoCAD script.";
                        if (!string.IsNullOrEmpty(cm.ErrorMsg))
                        {
                            t.ErrorMessage += Environment.NewLine + cm.ErrorMsg;
                        }
                    }
                    else
                    {
                        t.Status = Task.TaskStatusEnum.Success;
                    }
                }
                else
                {
                    // With no input files, any processed count above zero still counts as success.
                    t.Status = processed > 0 ? Task.TaskStatusEnum.Success : Task.TaskStatusEnum.CompletedWithErrors;
                }

                t.AddToLog("Script finished.  Checking output.");
                // Output is read from the temp folder's output subfolder even when some files
                // failed; an error status recorded there makes handleOutput throw a
                // ClarityException.
                if (!handleOutput(Path.Combine(tmpFolder, "output"), _artifactFolder, before))
                {
                    t.AddToLog("Error processing output!", true);
                    t.Status = Task.TaskStatusEnum.CompletedWithErrors;
                }

                t.AddToLog("Task completed.", true);
                return true;
            }
            catch (ClarityException cex)
            {
                // A script-reported error thrown from handleOutput lands here too, so its message
                // replaces the accumulated error text and its Source error type becomes Both.
                t.ErrorMessage = cex.Message;
                _currentTask.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorNumber = (int)cex.ClarityErrorCode;
                t.ErrorType = TargetErrorType.Both;
                return false;
            }
            catch (ApplicationException ex)
            {
                // Covers the ApplicationExceptions thrown above for a missing server, a fatal
                // launch, a protected artifact folder and missing output.
                t.ErrorMessage = ex.Message;
                t.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorType = TargetErrorType.Both;
                return false;
            }
            catch (OperationCanceledException opEx)
            {
                // Includes the exception raised through checkTaskKilled when the cancel token from
                // Initialize is signalled.
                t.ErrorMessage = opEx.Message;
                t.AddToLog(opEx.Message, true);
                t.ErrorType = TargetErrorType.Both;
                return false;
            }
            catch (AggregateException ae)
            {
                // The summary is logged first, then each inner exception on its own line, then the
                // stack trace.
                t.ErrorMessage = "Unexpected error(s): " + ae.GetType().Name + ": " + ae.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage, true);
                t.ErrorType = TargetErrorType.Both;
                foreach (Exception inner in ae.InnerExceptions)
                {
                    t.AddToLog("=> Inner Exception: " + inner.GetType().Name + ": " + inner.Message, true);
                }

                t.AddToLog("Developer Info: ");
                t.AddToLog(ae.StackTrace);
                return false;
            }
            catch (Exception e)
            {
                t.ErrorMessage = "Unexpected error: " + e.GetType().Name + ": " + e.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage, true);
                t.ErrorType = TargetErrorType.Both;
                t.AddToLog(e.StackTrace);
                return false;
            }
            finally
            {
                // Cleanup temp folder if config setting for it is true
                if (IPCGenerator.GetCleanupOutputFromConfig(PLUGIN_CONFIG_FILE, _currentTask.AddToLog))
                {
                    // tmpFolder is still an empty string if the failure came before the temp
                    // folder was created.
                    TempLocationUtils.CleanupTemp(tmpFolder);
                }
                else
                {
                    _currentTask.AddToLog("Temp folder " + tmpFolder +
                        " was not cleaned up based on config settings. Check " + PLUGIN_CONFIG_FILE + " for more details.", true);
                }
            }
        }
        #endregion

        /// <summary>
        /// Ignores the temp folder and returns only the active document, so each run handles
        /// exactly one file.
        /// </summary>
        private List<string> getFilesToProcess(string tmpFolder)
        {
            return new List<string>() { _documentPath };
        }

        /// <summary>
        /// Always false, so ScriptDetails.NeedsModifiedEnvVars is false on every launch.
        /// </summary>
        private bool NeedsModifiedScript()
        {
            return false;
        }

        private void addUserInfo(CADManager cm)
        {
            // Without logon details the manager has only the user SID given to its constructor.
            if (_currentTask.UserLogonDetails != null)
            {
                cm.UserLogonDetails = _currentTask.UserLogonDetails;
                _currentTask.AddToLog("Processing as user: " + _currentTask.UserLogonDetails.UserName, true);
            }
        }

        /// <summary>
        /// Returns true or throws: a script error recorded in the output folder becomes a
        /// ClarityException, and an output folder with no deliverables an ApplicationException.
        /// </summary>
        private bool handleOutput(string tmpOutput, string artifactFolder, DateTime beforeExport)
        {
            if (!_producesOutputFiles)
                return true;

            // An empty path skips output handling; Execute always passes the temp folder's output
            // subfolder.
            if (string.IsNullOrEmpty(tmpOutput))
                return true;

            // Cleared first so the task lists only the files copied in this run.
            _currentTask.OutputFiles.Clear();

            // First make sure task not an error
            try
            {
                // A cancelled status, or an error status with a message, read from the output's
                // task JSON fails the task; an error status without a message is let through.
                var outputTask = TaskJSON.GetTaskFromJSON(tmpOutput);
                if (outputTask.Status == Clarity.DistributedTasks.TaskManagerConsts.TaskStatusEnum.Cancelled ||
                    (outputTask.Status == Clarity.DistributedTasks.TaskManagerConsts.TaskStatusEnum.Error
                    && !string.IsNullOrEmpty(outputTask.ErrorMessage)))
                {
                    _currentTask.ErrorMessage += Environment.NewLine + outputTask.ErrorMessage;
                    // Used only when the output gives no error number; Enum.TryParse accepts any
                    // integer string, even one that matches no defined code.
                    ClarityErrorCode errorCode = ClarityErrorCode.AutoCADNotInstalledOnServer;  // default
                    
                    if (outputTask.ErrorNumber.HasValue)
                        Enum.TryParse<ClarityErrorCode>(outputTask.ErrorNumber.Value.ToString(), out errorCode);

                    throw new ClarityException(outputTask.ErrorMessage, errorCode, TargetErrorType.Source);
                }
            }
            catch (ClarityException)
            {
                // Rethrown so a reported script error reaches Execute, while any other failure
                // reading the JSON, such as a missing or unreadable file, is swallowed and the
                // file check below still runs.
                throw;
            }
            catch
            {
            }

            int count = 0;
            var files = Clarity.TaskPlugInUtility.TaskUtilities.RetrieveFiles(tmpOutput);
            if (files != null)
                files = files.Where(x => !x.EndsWith(".json")).ToList();

            if (files == null || files.Count == 0)
            {
                if (_turnOnLogging)
                    throw new ApplicationException("No output files to process! Check command logs for script details and verify any LSP or external program locations are listed in AutoCAD trusted locations.");
                else
                    throw new ApplicationException("No output files to process! Turn on command logs for script details and verify any LSP or external program locations are listed in AutoCAD trusted locations.");
            }
            foreach (var f in files)
            {
                _currentTask.AddToLog(string.Format("Processing output file {0}/{1} - {2}", ++count, files.Count, f), true);
                // Files keep their names and overwrite any same-named file in the artifact folder,
                // so two outputs sharing a name leave only the last one copied.
                string t = Path.Combine(artifactFolder, Path.GetFileName(f));
                File.Copy(f, t, true);
                _currentTask.OutputFiles.Add(t);
            }
            return true;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(),
                "Run Etransmit on AutoCAD DWG or DST files. NOTE: DST files are only supported on File-Based Clarity projects.",
                GetHelpURL(), true,"", "", "CLOUD, WINDOWS, HYBRID", "Collaboration", "AutoCAD eTransmit", true, "DWG,DST");
        }
        public string[] GetCapabilities()
        {
            return new string[] { "AutoCADeTransmit" };
        }

        public string GetHelpURL()
        {
            return @"index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FAutoCAD_Tasks%2FAutoCAD_eTransmit.htm";
        }
        public string GetConfiguration()
        {
            // The configuration XML is an embedded resource; any failure reading or editing it
            // returns null instead of throwing.
            try
            {
                string config;
                using (StreamReader reader = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.AutoCADPlugins.ETransmit-Config.xml")))
                {
                    config = reader.ReadToEnd();
                }

                ConfigXmlModifier.Replace(ref config, "AutoCAD Product", "AutoCADProducts");

                return config;
            }
            catch
            {
                return null;
            }
        }
        public string GetSupportedScopes ()
        {
            return "File, Project";
        }
        #region IWindowsPlugin Members
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            // Null extra data leaves the file accessor null and the cancel token at its default,
            // which never signals.
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = extraData?.CancelToken ?? default;
            // The active document becomes the one file to transmit.
            _documentPath = context.ActiveDocument;
        }

        /// <summary>
        /// Returns quietly until the token is signalled, then throws OperationCanceledException
        /// into whatever called it.
        /// </summary>
        private void checkTaskKilled()
        {
            // Verify the task is still active
            if (_cancelToken != null)
                _cancelToken.ThrowIfCancellationRequested();
        }

        private void validateTargetFolder()
        {
            // No folder means nothing to validate.
            if (string.IsNullOrEmpty(_artifactFolder))
                return;

            // A blocked directory is rejected before the write test is made.
            if (SecDefinition.IsBlockedDir(_artifactFolder, m => _currentTask.AddToLog(m)))
            {
                throw new ApplicationException("The destination folder: " + _artifactFolder + " is protected. Tasks cannot run against protected folder locations.");
            }
            // Check write rights on folder
            _artifactFolder.TestWritable();
        }

        private void getTaskConfig()
        {
            // Starts from defaults: any product, any version, core console on, and the timeout
            // parameter or else five minutes.
            _commandLine = _currentTask.GetTaskParameterValue(PARAM_COMMANDLINE);
            _cadProduct = "Any";
            _cadVersion = ANY_VERSION;
            _timeout = _currentTask.GetParameterDouble(PARAM_TIMEOUT, DEFAULT_TIMEOUT);
            _coreConsole = true;

            // Only an explicit Yes reads the product, version and console choice from the task,
            // and in that case the console defaults to off.
            if ( _currentTask.GetParameterValue(PARAM_SOFTWARE_SETTINGS, NO_STR) == YES_STR)
            {
                _currentTask.AddToLog("Reading Autocad to run from the task parameters", true);
                _cadProduct = _currentTask.GetParameterValue(PARAM_PRODUCT, "Any");
                _cadVersion = _currentTask.GetParameterValue(PARAM_VERSION);
                _coreConsole = _currentTask.GetParameterBool(PARAM_USE_CORE_CONSOLE, false);
            }
            _turnOnLogging = true;

            // Because the console defaults to on, a target ending in DST in any case fails here
            // unless the task sets explicit execution with the console off.
            if (_currentTask.Target.ToUpper().EndsWith("DST") && _coreConsole)
            {
                throw new ClarityException("eTransmit tasks are only supported by AutoCAD and not Core Console for Sheet Set Manager (DST) files.",
                    ClarityErrorCode.UnsupportedTask, TargetErrorType.Source);
            }
        }
        #endregion

        private string _commandLine;
        private string _cadProduct ;
        private string _cadVersion ;
        private bool _coreConsole;
        private bool _turnOnLogging;
        private double _timeout;
        private string _documentPath;
        private bool _producesOutputFiles = true;
        /// <summary>
        /// Script-extension config, read for the backup CAD launch location.
        /// </summary>
        private const string CONFIG_FILE = "Clarity.ScriptExtPlugins.dll.config";
        /// <summary>
        /// This plugin's config, read for the temp folder cleanup setting.
        /// </summary>
        private const string PLUGIN_CONFIG_FILE = "Clarity.AutoCADPlugins.dll.config";
        private const string SCRIPT_NAME = "ClarityETransmit";
        private const string PART_ARTIFACT_FOLDER = "_ProjectArtifacts";
        private const string PARAM_COMMANDLINE = "Command Line";
        private const string ANY_VERSION = "ANYVERSION";
        private const string PARAM_TIMEOUT = "Timeout (Minutes)";
        private const double DEFAULT_TIMEOUT = 5d;
        private const string PARAM_SOFTWARE_SETTINGS = "Specify AutoCAD Execution";
        private const string NO_STR = "No";
        private const string YES_STR = "Yes";
        private const string PARAM_PRODUCT = "AutoCAD Product";
        private const string PARAM_VERSION = "AutoCAD Version";
        private const string PARAM_USE_CORE_CONSOLE = "Use AutoCAD Core Console";
    }
}
