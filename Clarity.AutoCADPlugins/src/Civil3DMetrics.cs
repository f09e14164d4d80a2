/*
 * Runs one Civil 3D drawing through an AutoCAD script on a task server and returns the metrics the
 * script writes. Initialize stores the active document, artifact folder and cancel token from the
 * host, and Execute depends on them. Execute then loads fixed settings, resolves a CAD install and
 * builds the command line and script in a fresh temp folder. It launches them on the document and
 * reads the metrics JSON from that temp folder. Depending on the task's host location, the JSON is
 * either copied into the artifact folder or deserialized and sent to the task manager. Each
 * failure becomes task error fields and a false return rather than a rethrow.
 */
using Clarity.CadCommon;
using Clarity.Data;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.FileAccessor;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Task = Telsavia.PluginAPI.Task;

#pragma warning disable IDE0009 // Member access should be qualified.


namespace Clarity.AutoCADPlugins
{
    /// <summary>
    /// Holds per-run state in fields, so Initialize must run before Execute, and Execute overwrites
    /// the task and settings fields on each call.
    /// </summary>
    internal class Civil3DMetrics : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Comes from the host context; it is validated in validateTargetFolder, used as the script
        /// output folder and used as the parent of the saved metrics file.
        /// </summary>
        private string _artifactFolder;

        /// <summary>
        /// Left as default when the host gives no extra data; a default token is never cancelled,
        /// so checkTaskKilled then never throws.
        /// </summary>
        private CancellationToken _cancelToken;
        private Task _currentTask;
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        /// <summary>
        /// Filled by getTaskConfig at the start of every Execute, not by task parameters.
        /// </summary>
        private string _cadProduct;
        private bool _coreConsole;
        private bool _turnOnLogging;
        private double _timeout;
        private string _documentPath;  // current AutoCAD drawing/file path

        #region Required Interface implementations

        /// <summary>
        /// The match ignores case because both sides are upper-cased, so "Civil3DMetrics" and
        /// "civil3dmetrics" are both accepted.
        /// </summary>
        public bool CanProcess(string taskType) => (taskType.ToUpper() == "CIVIL3DMETRICS");

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            // Stored before the CAD check so that later logging through log has a task to write
            // to.
            _currentTask = t;

            // Rejects the task on any server where no CAD install can be found from the configured
            // launch location, before the type name is even compared.
            if (!CADPlatformFinder.IsAnyCADAvailable(CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config", t.AddToLog)))
            {
                t.AddToLog("Unable to find any AutoCAD installed on this task server: " + Environment.MachineName, true);
                return false;
            }

            return CanProcess(t.TypeName);
        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            string tmpFolder = "";
            string json = "";
            try
            {
                // Suffix test on the upper-cased target, so "site.dst" and "site.DST" are both
                // refused here.
                if (t.Target.ToUpper().EndsWith("DST"))
                {
                    throw new ClarityException("Metrics tasks are not supported for Sheet Set Manager (DST) files.", ClarityErrorCode.BadFile, Telsavia.PluginAPI.Task.TargetErrorType.Temporary);
                }

                _currentTask = t;

                // Must precede the CADPlatformFinder and launch-settings construction, which read
                // _coreConsole, _cadProduct, _timeout and _turnOnLogging.
                getTaskConfig();

                // The server name is needed later to get the task manager that receives the
                // metrics.
                if (_currentTask == null || string.IsNullOrEmpty(_currentTask.Server))
                {
                    throw new ApplicationException("No server specified for task.");
                }

                var requestedVersion = _currentTask.GetParameterValue("AutoCAD Version");
                var cfgCadLocation = CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config", _currentTask.AddToLog);

                //Civil3D seems to have issues with 2018-9; flag these so they don't get used.
                if (cfgCadLocation.Contains("2019") || cfgCadLocation.Contains("2018"))
                {
                    // The test is a substring match on the whole configured path, so any path
                    // containing "2018" or "2019" is refused.
                    throw new ClarityException("AutoCAD 2018 and 2019 are not supported for this task.", ClarityErrorCode.BadFile, Telsavia.PluginAPI.Task.TargetErrorType.Temporary);
                }

                // The "AutoCAD Version" parameter value is forwarded unchanged in both branches of
                // the conditional.
                CADPlatformFinder cpf = new CADPlatformFinder(_coreConsole, _cadProduct, (requestedVersion == "ANYVERSION") ? "ANYVERSION" : requestedVersion, _currentTask.ClarityWindowsUserSid, _currentTask.AddToLog);
                var cadLaunchSettings = CADLaunchSettings.GetCADLaunchSettings(_timeout, _turnOnLogging).SetConfigurationSpecifiedCADLocation(cfgCadLocation).SetUseCoreConsole(_coreConsole);

                // checkTaskKilled is handed over as a callback, so a cancelled token surfaces
                // inside the launch as OperationCanceledException, which the matching catch below
                // turns into a Permanent error.
                CADManager cm = new CADManager(cpf, cadLaunchSettings, t.Id, _currentTask.ClarityWindowsUserSid, checkTaskKilled, _currentTask.TaskLogger);
                addUserInfo(cm);

                if (_turnOnLogging)
                {
                    // getTaskConfig sets _turnOnLogging to true, so the task's log file name is
                    // set to the CAD manager's log folder on every run.
                    _currentTask.LogFileName = cm.LogFolder;
                }

                var cadLocation = cpf.GetCadInstallLocation(cfgCadLocation, false);
                // When the finder returns no install, the run continues only if the configured
                // location is an existing file; otherwise it fails with a Permanent error before
                // any temp folder is created.
                if (string.IsNullOrEmpty(cadLocation))
                {
                    if (string.IsNullOrEmpty(cfgCadLocation) || !File.Exists(cfgCadLocation))
                    {
                        throw new ClarityException(_cadProduct + " was not installed on this task server and no backup config settings was valid.", ClarityErrorCode.CadProcessFileNotFound, Telsavia.PluginAPI.Task.TargetErrorType.Permanent);
                    }
                }

                // Assigned to the outer variable so the finally block can clean up this folder
                // even if a later step throws.
                tmpFolder = TempLocationUtils.CreateTempLocation();

                // Runs before any script is generated, so a blocked or unwritable artifact folder
                // stops the task early with an ApplicationException.
                validateTargetFolder();

                // generate command line
                IPCGenerator igen = new IPCGenerator(tmpFolder, msg => { _currentTask.AddToLog(msg, false); });
                // The command line is written into the temp folder and is tied to this task.
                cm.CommandLine = igen.Generate(t);

                // generate script
                ScriptGenerator sgen = new ScriptGenerator(tmpFolder, t.TypeName, t.Id, _documentPath, cadLocation, msg => { _currentTask.AddToLog(msg, false); });

                // getFilesToProcess returns a one-element list holding the active document, so the
                // count here is 1.
                var filesToProcess = getFilesToProcess(tmpFolder);
                if (filesToProcess != null && filesToProcess.Count > 0)
                {
                    t.AddToLog(string.Format("Sending {0} files to be processed.", filesToProcess.Count));
                }

                // The product argument becomes the only extra launch argument, or null when
                // CADPlatformFinder gives an empty one.
                var productArg = CADPlatformFinder.GetProductArg(_cadProduct, _currentTask.AddToLog);
                var result = cm.LaunchScript(filesToProcess, new ScriptDetails
                {
                    ScriptName = sgen.Generate("ClarityCivil3DMetrics", t),
                    NeedsModifiedEnvVars = NeedsModifiedScript(),
                    OutputFolder = FileSystemUtils.AppendDirectorySeparatorChar(_artifactFolder),
                    ExtraArgs = String.IsNullOrEmpty(productArg) ? null : new List<string> { productArg }
                });

                // A fatal launch error aborts before the per-file results or the output are
                // examined.
                if (cm.FatalError)
                {
                    throw new ApplicationException("Fatal error running script.  Details: " + cm.ErrorMsg);
                }

                if (filesToProcess != null && filesToProcess.Count > 0)
                {
                    // for files that did not run successfully, record the failure in the error message
                    if (result < filesToProcess.Count)
                    {
                        t.ErrorMessage = t.ErrorMessage + (filesToProcess.Count - result) + " files failed to run successfully in AutoCAD script.";
                    }
                    else
                    {
                        t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Processed;
                    }
                }
                else
                {
                    // Used only for an empty list: any positive result counts as Processed,
                    // otherwise Failed.
                    t.Status = (result > 0) ? Telsavia.PluginAPI.Task.TaskStatusEnum.Processed : Telsavia.PluginAPI.Task.TaskStatusEnum.Failed;
                }

                t.AddToLog("Script finished.  Checking output.");

                // The path is kept in the outer variable so the finally block can delete the JSON
                // after it has been copied or sent.
                json = TaskJSON.FindMetricsJson(tmpFolder, msg => log(msg, false));

                // For AnyHost tasks the metrics stay with the artifacts as metrics/metrics.json.
                // An old copy is deleted first because File.Copy without overwrite throws when the
                // target exists.
                if (_currentTask.HostServerLocation == Telsavia.PluginAPI.Task.HostServerType.AnyHost)
                {
                    var saveMetricsFile = Path.Combine(SysIOExtension.CombineAndCreate(_artifactFolder, "metrics"), "metrics.json");
                    SysIOExtension.DeleteIfExists(saveMetricsFile, msg => _currentTask.AddToLog(msg, false));
                    File.Copy(json, saveMetricsFile);
                }
                else
                {
                    // For other hosts the JSON is read back as MetricData, and its metrics,
                    // version, file size and model id are pushed to the task server's task
                    // manager.
                    var md = JsonConvert.DeserializeObject<MetricData>(File.ReadAllText(json));

                    log("Sending " + md.Metrics.Count + " metrics back for " + t.GetModelIdentFromTask(md.ModelId), true);
                    ITaskManager tm = DistributedTasksFactory.GetTaskManager(_currentTask.Server, "ClarityWindowsTaskServer", msg => log(msg, false));
                    // Only a task manager implementing ILocalModelInfoTaskManager can accept
                    // AutoCAD metrics; any other type stops the task with NotApplicable.
                    if (!(tm is ILocalModelInfoTaskManager))
                    {
                        throw new ClarityException("Unable to cast task manager to ILocalMetricsTaskManager type!", ClarityErrorCode.NotApplicable);
                    }

                    if (!(tm as ILocalModelInfoTaskManager).SendAutoCADMetrics(t.GetModelIdentFromTask(md.ModelId), "TaskServer", md.Version, md.Metrics, DateTime.UtcNow, md.FileSize, _currentTask.ClarityProjectId))
                    {
                        // A false return from the send is treated as a network failure and marked
                        // Permanent.
                        throw new ClarityException("Failed to send back metrics to host?", ClarityErrorCode.NetworkError, Telsavia.PluginAPI.Task.TargetErrorType.Permanent);
                    }


                    //Log to QATests if there is an instance of the TaskLogger.
                    //Used for testing purposes - Not all task results will require this.
                    if (_currentTask.TaskLogger != null)
                    {
                        // Writes one header line and then one line per metric key and value, in
                        // dictionary enumeration order.
                        _currentTask.TaskLogger.LogToQATests("METRICS: " + Environment.NewLine);
                        foreach (var item in md.Metrics)
                        {
                            _currentTask.TaskLogger.LogToQATests(string.Format("Key = {0}, Value = {1}", item.Key, item.Value));
                        }
                    }
                }


                t.AddToLog("Task completed.");

                return true;
            }
            catch (ClarityException ce)
            {
                // The exception's error code is copied to the task, but the error type is set to
                // Permanent whatever type the exception was constructed with.
                t.ErrorMessage = ce.Message;
                t.AddToLog("Error: " + t.ErrorMessage);
                t.ErrorNumber = (int?)ce.ClarityErrorCode;
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Permanent;
                return false;
            }
            catch (ApplicationException ae)
            {
                t.ErrorMessage = ae.Message;
                t.AddToLog("Error: " + t.ErrorMessage);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Permanent;
                return false;
            }
            catch (OperationCanceledException oce)
            {
                t.ErrorMessage = oce.Message;
                t.AddToLog(oce.Message);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Permanent;
                return false;
            }
            catch (AggregateException aeall)
            {
                // The summary message goes to the task. Each inner exception then gets its own log
                // line, so all the causes of a multi-failure are visible.
                t.ErrorMessage = "Unexpected error(s): " + aeall.GetType().Name + ": " + aeall.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Permanent;
                foreach (var ie in aeall.InnerExceptions)
                {
                    t.AddToLog("=> Inner Exception: " + ie.GetType().Name + ": " + ie.Message);
                }
                // The header and stack trace are passed with false, the same flag log uses for
                // writing only to the local log.
                t.AddToLog("Developer Info: ", false);
                t.AddToLog(aeall.StackTrace, false);
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = "Unexpected error: " + ex.GetType().Name + ": " + ex.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Permanent;
                t.AddToLog(ex.StackTrace, false);
                return false;
            }
            finally
            {
                // Cleanup depends on a setting read from Clarity.AutoCADPlugins.dll.config, so
                // temp output can be kept for inspection.
                if (IPCGenerator.GetCleanupOutputFromConfig("Clarity.AutoCADPlugins.dll.config", _currentTask.AddToLog))
                {
                    try
                    {
                        // json is still "" when the run failed before the output was located;
                        // File.Exists returns false for that, so nothing is deleted.
                        if (File.Exists(json))
                        {
                            File.Delete(json);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed delete is only logged, so the temp folder cleanup below still
                        // runs.
                        log("Error cleaning up metric file: " + json + ": " + e.GetType().Name + ": " + e.Message);
                    }
                    log("Cleaning temp dir: " + tmpFolder);
                    TempLocationUtils.CleanupTemp(tmpFolder);
                }
                else
                {
                    _currentTask.AddToLog("Temp folder " + tmpFolder + " was not cleaned up based on config settings. Check Clarity.AutoCADPlugins.dll.config for more details.");
                }

            }
        }

        #endregion

        /// <summary>
        /// Hides null checks for plugin task manager
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="toTaskLog">Ignored by task manager if same as last message sent.  Pass false to only write to local log and not task log.</param>
        private void log(string msg, bool toTaskLog = true)
        {
            // The null-conditional lets this be called before any task has been stored, in which
            // case the message is dropped.
            _currentTask?.AddToLog(msg, toTaskLog);
        }

        private List<string> getFilesToProcess(string tmpFolder)
        {
            // The temp folder argument is not consulted; the only file sent to the script is the
            // document the host opened.
            return new List<string>() { _documentPath };
        }

        private bool NeedsModifiedScript()
        {
            // A constant false, so the script is launched without modified environment variables.
            return false;
        }

        private void addUserInfo(CADManager cm)
        {
            // Without logon details the CAD manager's user details are left unset here and nothing
            // is logged.
            if (_currentTask.UserLogonDetails != null)
            {
                cm.UserLogonDetails = _currentTask.UserLogonDetails;
                _currentTask.AddToLog("Processing as user: " + _currentTask.UserLogonDetails.UserName);
            }
        }

        #region PlugIn Interface Implementations
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the plugin for the File scope and for DWG files, using the capability,
            // configuration, help path and platform from the methods below.
            plugIn.Set(
               GetCapabilities(),
               GetConfiguration(),
               GetSupportedScopes(),
               "Analyze Civil 3D drawings for various Key Performance Indicators",
               GetHelpURL(),
               false,
               "",
               "",
               getSupportedPlatforms(),
               "ModelHealthMetrics",
               "Civil 3D Metrics",
               true,
               extensions: "DWG");
        }

        private string getSupportedPlatforms()
        {
            return PlugIn.defaultWindowsPlatform;
        }

        public string[] GetCapabilities()
        {
            return new string[] { "Civil3DMetrics" };
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FData_-_Metrics_Tasks%2FCivil_3D_Metrics.htm";
        }

        public string GetConfiguration()
        {
            return null;
        }

        public string GetSupportedScopes()
        {
            return "File";
        }
        #endregion

        #region Plugin Initialization and Verification

        /// <summary>
        /// Declared as an explicit interface member, so it is reachable only through
        /// IWindowsPlugIn. extraData may be null, which leaves the accessor null and the token
        /// default.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = extraData?.CancelToken ?? default(CancellationToken);
            _documentPath = context.ActiveDocument;
        }

        private void checkTaskKilled()
        {
            // Throws OperationCanceledException once the host cancels, which Execute catches and
            // records as a Permanent error.
            _cancelToken.ThrowIfCancellationRequested();
        }

        private void validateTargetFolder()
        {
            // validate target folder isn't blocked...
            if (!string.IsNullOrEmpty(_artifactFolder))
            {
                // Checked only when an artifact folder was supplied; an empty folder skips both
                // the blocked-folder and the writability checks.
                if (SecDefinition.IsBlockedDir(_artifactFolder, m => { _currentTask.AddToLog(m, false); }))
                {
                    throw new ApplicationException("The destination folder: " + _artifactFolder + " is protected. Tasks cannot run against protected folder locations.");
                }

                // Runs after the blocked-folder test, so a protected folder is reported as
                // protected rather than as unwritable.
                _artifactFolder.TestWritable();
            }
        }

        private void getTaskConfig()
        {
            // Values are hard-coded and reset on every Execute: full CAD rather than the core
            // console, the Civil3D product, a timeout of 5 passed to the launch settings, and
            // logging on.
            _coreConsole = false;
            _cadProduct = "Civil3D";
            _timeout = 5;
            _turnOnLogging = true;
        }

        #endregion
    }
}
