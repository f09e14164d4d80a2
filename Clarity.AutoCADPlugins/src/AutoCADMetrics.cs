/*
 * Runs an AutoCAD metrics task: it checks that the task server can take the task, reads the task's
 * parameters and finds an AutoCAD install. It then launches a generated script against the active
 * document and either copies the resulting metrics JSON into the artifact folder or sends the
 * metrics to a task manager. The host must call Initialize through IWindowsPlugIn before Execute,
 * because Initialize supplies the artifact folder, cancellation token and document path that
 * Execute and its helpers read. Execute turns every error into fields on the task instead of
 * throwing, and its finally block removes the temp folder and metrics file unless config turns
 * cleanup off. GetPlugInOptions and its helpers describe the plugin to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SysIOF = System.IO.File;
using Clarity.CadCommon;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using Clarity.DistributedTasks;
using Telsavia.PluginAPI;
using Clarity.DistributedTasks.Interfaces;
using Clarity.ProcessUtils;
using Clarity.Data;
using System.Reflection;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.AutoCADPlugins
{
    class AutoCADMetrics : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Comes from the execute context in Initialize; it is validated before the script runs,
        /// gets a trailing separator as the script output folder, and holds the "metrics" subfolder
        /// for AnyHost tasks.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Holds the default token when no extra data is given, and that token never trips, so
        /// checkTaskKilled then has no effect.
        /// </summary>
        private System.Threading.CancellationToken _cancelToken;
        /// <summary>
        /// Set by both CanProcessTask and Execute; log, addUserInfo and the logging lambdas passed
        /// to helpers read it.
        /// </summary>
        private Task _currentTask;
        private IDictionary<string,IProjectFileAccessor> _projectFileAccessor;
        /// <summary>
        /// Product, version and core-console flag keep their "Any" defaults unless the task sets
        /// "Specify AutoCAD Execution" to "Yes"; getTaskConfig fills them.
        /// </summary>
        private string _cadProduct;
        private string _cadVersion;
        private string _commandLine;
        private bool _coreConsole;
        private bool _turnOnLogging;
        /// <summary>
        /// Minutes, read from "Timeout (Minutes)" with a default of 5.
        /// </summary>
        private double _timeout;
        /// <summary>
        /// The active document from the execute context; it is the only file given to the script.
        /// </summary>
        private string _documentPath;

        public bool CanProcess(string taskType)
        {
            // Compares in upper case, so "AutoCADMetrics" and "autocadmetrics" both match; a null
            // type name throws here.
            return (taskType.ToUpper() == "AUTOCADMETRICS");
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            _currentTask = t;
            // The install check comes before the type check, so a server with no AutoCAD rejects
            // every task, and the log records the machine name.
            string location = CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config", t.AddToLog);
            if (!CADPlatformFinder.IsAnyCADAvailable(location))
            {
                t.AddToLog("Unable to find any AutoCAD installed on this task server: " + Environment.MachineName, true);
                return false;
            }
            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            String tmpFolder = "", metricJSONOutputFile = "";
            try
            {
                // This check runs before any setup, so a DST target gets
                // UNSUPPORTED_SHEETSETMANAGER without creating a temp folder or launching CAD.
                if(t.Target.ToUpper().EndsWith("DST"))
                {
                    throw new ClarityException("Metrics tasks are not supported for Sheet Set Manager (DST) files.", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.UNSUPPORTED_SHEETSETMANAGER);
                }

                _currentTask = t;
                // _currentTask must be assigned first, because getTaskConfig reads every parameter
                // from it.
                getTaskConfig();
                if (_currentTask == null || string.IsNullOrEmpty(_currentTask.Server))
                {
                    // The server name is needed later to get a task manager when the metrics go
                    // back over the API.
                    throw new ApplicationException("No server specified for task.");
                }

                // Get ScriptExtPlugins dll overridden DefaultCADLaunchLocation value if it exists
                string scriptExtPluginsDefaultCADLaunchLocation = CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config", _currentTask.AddToLog);

                CADPlatformFinder platformFinder = new CADPlatformFinder(_coreConsole, _cadProduct, _cadVersion, t.ClarityWindowsUserSid, _currentTask.AddToLog);
                // The launch settings chain starts from the timeout and logging flag, then adds
                // the config fallback location, the command line parameter and the core console
                // flag.
                CADLaunchSettings cadLaunchSettings = CADLaunchSettings.GetCADLaunchSettings(_timeout, _turnOnLogging).SetConfigurationSpecifiedCADLocation(scriptExtPluginsDefaultCADLaunchLocation).SetCommandLine(_commandLine).SetUseCoreConsole(_coreConsole);

                // checkTaskKilled is passed as a callback, so the manager can stop work by raising
                // OperationCanceledException when the token is cancelled.
                CADManager cm = new CADManager(platformFinder, cadLaunchSettings, t.Id, t.ClarityWindowsUserSid, checkTaskKilled, _currentTask.TaskLogger);
                addUserInfo(cm);

                // getTaskConfig always sets _turnOnLogging to true, so the host log file name is
                // always set to the manager's log folder.
                if(_turnOnLogging)
                {
                    //Set Host Log File Name
                    t.LogFileName = cm.LogFolder;
                }

                string location = platformFinder.GetCadInstallLocation(scriptExtPluginsDefaultCADLaunchLocation, false);

                // With no install found, the task goes on only if the config fallback path names
                // an existing file; an empty fallback or a missing file throws
                // CAD_LOCATION_NOT_FOUND.
                if(string.IsNullOrEmpty(location))
                {
                    if (string.IsNullOrEmpty(scriptExtPluginsDefaultCADLaunchLocation))
                    {
                        throw new ClarityException(_cadProduct + " was not installed on this task server and no backup config settings was valid.", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.CAD_LOCATION_NOT_FOUND, Task.TargetErrorType.CLARITY_ERROR);
                    }
                    if (!System.IO.File.Exists(scriptExtPluginsDefaultCADLaunchLocation))
                    {
                        throw new ClarityException(_cadProduct + " was not installed on this task server and no backup config settings was valid.", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.CAD_LOCATION_NOT_FOUND, Task.TargetErrorType.CLARITY_ERROR);
                    }
                }

                // Created before validateTargetFolder, so tmpFolder is already set when a
                // validation error reaches the finally cleanup.
                tmpFolder = TempLocationUtils.CreateTempLocation();
                validateTargetFolder();

                //Handles setting up the command line arguments for the task as it will be sent to the CLI process
                IPCGenerator ipcGenerator = new IPCGenerator(tmpFolder, m => _currentTask.AddToLog(m, false));
                // The IPC generator writes the task's arguments under the temp folder and returns
                // the command line the CLI process receives.
                cm.CommandLine = ipcGenerator.Generate(t);

                ScriptGenerator sg = new ScriptGenerator(tmpFolder, t.TypeName, t.Id, _documentPath, location, msg => _currentTask.AddToLog(msg, false));
                // Always a one-item list holding _documentPath.
                var fileToReceiveScript = getFilesToProcess(tmpFolder);
                if (fileToReceiveScript != null && fileToReceiveScript.Count > 0)
                {
                    t.AddToLog(String.Format("Sending {0} files to be processed.", fileToReceiveScript.Count), true);
                }

                string productArg = CADPlatformFinder.GetProductArg(_cadProduct, _currentTask.AddToLog); // Arg when launching AutoCAD, values look like: "PRODUCT:ACAD-39:409"
                // LaunchScript returns how many files ran successfully. The extra args are null
                // when no product argument is found, and the output folder is given a trailing
                // separator.
                var success = cm.LaunchScript(fileToReceiveScript, new ScriptDetails { ScriptName = sg.Generate("ClarityAutoCADMetrics", t), NeedsModifiedEnvVars = NeedsModifiedScript(), OutputFolder = FileSystemUtils.AppendDirectorySeparatorChar(_artifactFolder), ExtraArgs = (String.IsNullOrEmpty(productArg) ? null : new List<string> { productArg }) });

                // A fatal error overrides the success count and goes to the ApplicationException
                // handler.
                if (cm.FatalError)
                {
                    throw new ApplicationException("Fatal error running script.  Details: " + cm.ErrorMsg);
                }

                if (fileToReceiveScript != null && fileToReceiveScript.Count > 0)
                {
                    // With one file, for example, success 0 appends "1 files failed to run
                    // successfully in AutoCAD script." to any existing error text and leaves the
                    // status unchanged, while success 1 sets Completed.
                    if (success < fileToReceiveScript.Count)
                    {
                        t.ErrorMessage = t.ErrorMessage + (fileToReceiveScript.Count - success) + " files failed to run successfully in AutoCAD script.";
                    }
                    else
                    {
                        t.Status = Task.TaskStatusEnum.Completed;
                    }

                }
                else
                {
                    // Without a file list, any positive success count counts as completed.
                    t.Status = success > 0 ? Task.TaskStatusEnum.Completed : Task.TaskStatusEnum.Failed;
                }

                t.AddToLog("Script finished.  Checking output.", false);

                // The metrics JSON is looked up in the temp folder where the script wrote its
                // output.
                metricJSONOutputFile = TaskJSON.FindMetricsJson(tmpFolder, msg => log(msg, false));

                // AnyHost tasks keep the metrics as an artifact; all other tasks send them to the
                // server's task manager.
                if (t.HostServerLocation == Task.HostServerType.AnyHost)
                {
                    var before = JsonConvert.DeserializeObject<MetricData>(SysIOF.ReadAllText(metricJSONOutputFile));

                    //If Any Host Server, then we should copy the metric JSON file to the artifact folder and NOT send it back to any typical
                    //processing APIs like they are done in non-Any host situations.
                    string metricOutputFileDestination =
                        System.IO.Path.Combine(_artifactFolder.CombineAndCreate("metrics"), "metrics.json");

                    // Any earlier metrics.json is removed before the copy, and the copy is also
                    // allowed to overwrite.
                    metricOutputFileDestination.DeleteIfExists(msg => _currentTask.AddToLog(msg, false));

                    System.IO.File.Copy(metricJSONOutputFile, metricOutputFileDestination, true);

                    log($"Created new metrics file: {metricOutputFileDestination} = {System.IO.File.Exists(metricOutputFileDestination)}");
                }
                else
                {
                    var metrics = JsonConvert.DeserializeObject<MetricData>(SysIOF.ReadAllText(metricJSONOutputFile));
                    // The model identity comes from the task together with the ModelId read from
                    // the JSON.
                    log("Sending " + metrics.Metrics.Count + " metrics back for " + t.GetModelIdentFromTask(metrics.ModelId));

                    // The processing type is passed as its enum name, "ClarityWindowsTaskServer".
                    ITaskManager taskManager = DistributedTasksFactory.GetTaskManager(t.Server, TaskServerProcessingTypes.ClarityWindowsTaskServer.ToString(), (msg) => log(msg, false), null);

                    // Sending metrics needs the ILocalModelInfoTaskManager interface; any other
                    // manager ends the task with INVALID_TASK_PARAMETER.
                    if (!(taskManager is Clarity.DistributedTasks.Interfaces.ILocalModelInfoTaskManager))
                        throw new ClarityException("Unable to cast task manager to ILocalMetricsTaskManager type!", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.INVALID_TASK_PARAMETER);

                    // Metrics go out with source "TaskServer", the current UTC time, the file size
                    // from the JSON and the project id; a false return becomes UNHANDLED_ERROR.
                    if (!(taskManager as Clarity.DistributedTasks.Interfaces.ILocalModelInfoTaskManager).SendAutoCADMetrics(t.GetModelIdentFromTask(metrics.ModelId), "TaskServer", metrics.Version, metrics.Metrics, DateTime.UtcNow, metrics.FileSize, t.ClarityProjectId))
                    {
                        throw new ClarityException("Failed to send back metrics to host?", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.UNHANDLED_ERROR, Task.TargetErrorType.CLARITY_ERROR);
                    }

                    if(t.TaskLogger != null)
                    {
                        // When a task logger exists, the QA log gets a header and then each metric
                        // as a key and value line.
                        t.TaskLogger.LogToQATests($"METRICS: {System.Environment.NewLine}");
                        foreach (KeyValuePair<string, float> keyPairValue in metrics.Metrics)
                        {
                            t.TaskLogger.LogToQATests($"Key = {keyPairValue.Key}, Value = {keyPairValue.Value}");
                        }
                    }

                }

                t.AddToLog("Task completed.");
                return true;
            }
            catch (ClarityException ce)
            {
                // Only this handler copies an error number onto the task, taken from the
                // exception's Clarity error code.
                t.ErrorMessage = ce.Message;
                t.AddToLog("Error: " + t.ErrorMessage);
                t.ErrorNumber = (int)ce.ClarityErrorCode;
                t.ErrorType = Task.TargetErrorType.CLARITY_ERROR;
                return false;
            }
            catch (ApplicationException ae)
            {
                // Covers the server check, the fatal script error and a blocked artifact folder;
                // the task gets the message with no error number.
                t.ErrorMessage = ae.Message;
                t.AddToLog("Error: " + t.ErrorMessage);
                t.ErrorType = Task.TargetErrorType.CLARITY_ERROR;
                return false;
            }
            catch (OperationCanceledException oce)
            {
                // Raised through checkTaskKilled when the cancellation token trips; the message is
                // logged as is.
                t.ErrorMessage = oce.Message;
                t.AddToLog(oce.Message);
                t.ErrorType = Task.TargetErrorType.CLARITY_ERROR;
                return false;
            }
            catch (AggregateException age)
            {
                // Logs the outer message, then one line for each inner exception, then the stack
                // trace, which goes only to the non-task log.
                t.ErrorMessage = "Unexpected error(s): " + age.GetType().Name + ": " + age.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage);
                t.ErrorType = Task.TargetErrorType.CLARITY_ERROR;
                foreach (Exception e in age.InnerExceptions)
                t.AddToLog("=> Inner Exception: " + e.GetType().Name + ": " + e.Message);
                t.AddToLog("Developer Info: ", false);
                t.AddToLog(age.StackTrace, false);
                return false;
            }
            catch (Exception e)
            {
                // Catches everything else and logs the stack trace outside the task log.
                t.ErrorMessage = "Unexpected error: " + e.GetType().Name + ": " + e.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage);
                t.ErrorType = Task.TargetErrorType.CLARITY_ERROR;
                t.AddToLog(e.StackTrace, false);

                return false;
            }
            finally
            {
                // Runs on success and on every error path. The cleanup flag comes from the
                // AutoCADPlugins config, not the ScriptExtPlugins config used to find the launch
                // location.
                var cleanOutput = IPCGenerator.GetCleanupOutputFromConfig("Clarity.AutoCADPlugins.dll.config", _currentTask.AddToLog);

                if (cleanOutput)
                {
                    try
                    {
                        // When the task failed before the JSON was found, the path is still "", so
                        // File.Exists returns false and nothing is deleted. A delete error is only
                        // logged, so temp cleanup still runs.
                        if (System.IO.File.Exists(metricJSONOutputFile))
                        {
                            System.IO.File.Delete(metricJSONOutputFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        log($"Error cleaning up metric file: {metricJSONOutputFile}: {ex.GetType().Name}: {ex.Message}");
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

        private void log(String msg, bool toTaskLog = true)
        {
            // Does nothing until a task is assigned; messages go to the task log by default.
            if (_currentTask != null)
                _currentTask.AddToLog(msg, toTaskLog);
        }


        private List<string> getFilesToProcess(string tmpFolder)
        {
            return new List<string> {_documentPath};
        }

        //In some cases a script in needs to run modified so as to bypass CAD dialog screens.  This method returns true or false to
        //indicate this status.
        private bool NeedsModifiedScript()
        {
            // Always false, so ScriptDetails.NeedsModifiedEnvVars is false for this task.
            return false;
        }

        private void addUserInfo(CADManager cm)
        {
            // The manager gets user logon details only when the task has them; otherwise it keeps
            // its own.
            if(_currentTask.UserLogonDetails != null)
            {
                cm.UserLogonDetails = _currentTask.UserLogonDetails;
                _currentTask.AddToLog("Processing as user: " + _currentTask.UserLogonDetails.UserName, true);
            }
        }

        public void GetPlugInOptions(Telsavia.PluginAPI.PlugIn plugIn)
        {
            // Gives the host the capability list, config XML, scope, help page and platform, along
            // with fixed description, category, display name and "DWG" values.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), "Analyze AutoCAD drawings for various Key Performance Indicators", GetHelpURL(), false, "", "", getSupportedPlatforms(), "ModelHealthMetrics", "AutoCAD Metrics",true, "DWG");
        }

        private string getSupportedPlatforms()
        {
            return PlugIn.defaultWindowsPlatform;
        }

        public string[] GetCapabilities()
        {
            return new string[] { "AutoCADMetrics" };
        }

        public string GetHelpURL()
        {
            return @"index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FData_-_Metrics_Tasks%2FAutoCAD_Metrics.htm";
        }

        public string GetConfiguration()
        {
            // A missing resource makes StreamReader throw on a null stream, and that error, like
            // any other here, makes the method return null.
            try
            {
                string configResult;
                using (var reader = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.AutoCADPlugins.AutoCADMetrics-Config.xml")))
                    configResult = reader.ReadToEnd();
                // Passes the config text to ConfigXmlModifier.Replace with "AutoCAD Product" and
                // "AutoCADProducts", and returns the changed text.
                ConfigXmlModifier.Replace(ref configResult, "AutoCAD Product", "AutoCADProducts");
                return configResult;
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            return "File";
        }

        /// <summary>
        /// As an explicit interface member, this can be called only through IWindowsPlugIn. With
        /// null extra data the accessor is null and the default cancellation token is used.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = extraData?.CancelToken ?? default(System.Threading.CancellationToken);

            _documentPath = context.ActiveDocument;
        }

        private void checkTaskKilled()
        {
            _cancelToken.ThrowIfCancellationRequested();
        }

        private void validateTargetFolder()
        {
            // An empty artifact folder skips both the blocked-folder check and the write test.
            if (String.IsNullOrEmpty(_artifactFolder))
                return;

            // A blocked folder throws ApplicationException, which Execute reports as a
            // CLARITY_ERROR.
            if (SecDefinition.IsBlockedDir(_artifactFolder, msg => _currentTask.AddToLog(msg, false)))
                throw new ApplicationException("The destination folder: " + _artifactFolder + " is protected. Tasks cannot run against protected folder locations.");

            _artifactFolder.TestWritable();
        }

        private void getTaskConfig()
        {
            // The command line is read on every call; product, version and core console are reset
            // to defaults first, so values from a previous task never carry over.
            _commandLine = _currentTask.GetTaskParameterValue("Command Line");
            _coreConsole = false;
            _cadProduct = "Any";
            _cadVersion = "ANYVERSION";
            _timeout = _currentTask.GetParameterDouble("Timeout (Minutes)", 5);
            // Only the exact value "Yes" switches on the product, version and core console
            // parameters.
            if (_currentTask.GetParameterValue("Specify AutoCAD Execution", "No") == "Yes")
            {
                _cadProduct = _currentTask.GetParameterValue("AutoCAD Product", "Any");
                _cadVersion = _currentTask.GetParameterValue("AutoCAD Version");
                _coreConsole = _currentTask.GetParameterBool("Use AutoCAD Core Console", false);
            }
            _turnOnLogging = true;
        }

        internal enum TaskServerProcessingTypes
        {
            /// <summary>
            /// Execute passes the name of ClarityWindowsTaskServer as the processing type when it
            /// gets a task manager.
            /// </summary>
            ClarityRevitTaskServer = 0,
            ClarityCloudTaskServer = 1,
            ClarityWindowsTaskServer = 2
        };
    }
}
