/*
 * Decides whether a task's post task action can run on this task server, runs it and records
 * whether output files must still go back to the host. CanHandle checks an action against the
 * disabled list, fetched once from the task manager at construction, and against the loaded
 * plugins. Execute waits for the output files to be released. For a "MULTIPLE" action it runs each
 * parameter through executeSingle; otherwise it builds a parameter dictionary and makes one call.
 * executeSingle builds a TaskActionConfig from the converted settings and the security settings,
 * lets the plugin test that config and runs the plugin against a copy of the task. The outcome is
 * exposed through SendFilesToHost, set by each Execute that gets past the lock check, and
 * ProcessedMove, which stays true once set.
 */
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.SysUtils;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Linq;
using TaskActionAPI;
using Task = Clarity.DistributedTasks.Task;


namespace Clarity.TaskServerCommon
{
    /// <summary>
    /// Passing an instance of this to the handler turns locked-file checking on; WaitTimeInSeconds
    /// is how long to wait for the files.
    /// </summary>
    public class CheckLockedFilesSettings
    {
        public int WaitTimeInSeconds { get; set; }   
    }
    public class PostTaskActionHandler
    {
        private readonly Action<string> _logF;
        private readonly ITaskManager _mgr;
        private readonly PostTaskActionPlugins _plugins;
        private readonly SecuritySettings _security;
        /// <summary>
        /// The constructor replaces this list with the task manager's, which may be null; CanHandle
        /// refuses every action when it is.
        /// </summary>
        private readonly IList<string> _disabledPostTaskActions = new List<string>();
        private readonly string _outputRootFolder;
        private readonly bool _checkLockedFiles;
        private readonly int _waitTimeForFilesInSeconds;
        private bool _processedMove;
        public bool SendFilesToHost
        {
            get { return _sendFiles;  }
        }
        public bool ProcessedMove
        {
            get { return _processedMove; }
        }

        public bool IMSLoginConfigured { get; set; }
        private bool _sendFiles;


        /// <summary>
        /// Copied onto each TaskActionConfig by setupSecurity. FIPSEnabled defaults to true here,
        /// but SecurityUtils overrides it with its own argument.
        /// </summary>
        public class SecuritySettings
        {
            public string SecurityManifestName { get; set; } = "";
            public IList<string> SecurityTrustedPaths { get; set; } = new List<string>();
            public bool SecurityRequiresTrustedPaths { get; set; }
            public bool SecurityRequiresSandbox { get; set; }
            public bool FIPSEnabled { get; set; } = true;
        }


        public PostTaskActionHandler(ITaskManager mgr, PostTaskActionPlugins plugins, SecuritySettings security, string outputRootFolder, Action<string> log, CheckLockedFilesSettings checkLockedFiles = null)
        {
            _logF = log;
            _mgr = mgr;
            _plugins = plugins;
            _security = security;
            _outputRootFolder = outputRootFolder;
            // Checking is on only when settings are given; otherwise the 30-second default is
            // stored but never used. For example, WaitTimeInSeconds 10 becomes 10000 ms in
            // filesAreLocked.
            _checkLockedFiles = checkLockedFiles != null;
            _waitTimeForFilesInSeconds = checkLockedFiles != null ? checkLockedFiles.WaitTimeInSeconds : 30;
            // Fetched once, so later changes to the disabled list are not seen by this instance.
            _disabledPostTaskActions = _mgr.GetDisabledPostTaskActions();
        }


        // return TRUE if there are no output files or any of them are in use.
        internal bool filesAreLocked(Task t)
        {
            // An empty output list counts as locked, but Execute returns before calling this when
            // there are no outputs.
            if (t.OutputFiles== null || t.OutputFiles.Count == 0)
            {
                return true;
            }

            if (!_checkLockedFiles)
            {
                return false;
            }

            // wait for a few seconds for the got file.
            _logF?.Invoke($"Checking if {t.OutputFiles.Count} output files are locked.");
            // Waits up to the configured time first, then does a final lock test below.
            ProgressiveWait.WaitForFilesInUse(_waitTimeForFilesInSeconds * 1000, t.OutputFiles, log);

            // Each message from the lock test also goes to the task's log.
            var filesInUse = Clarity.SysUtils.SysIOExtension.TestFilesLocked(t.OutputFiles, (m) => { _mgr.SendTaskLog(t.Id, new TaskEventLogEntry()
            {
                TimeStamp = DateTime.Now,
                Message = m
            }, true); });
            if (filesInUse.Count == 0) return false;

            log($"Post task action cannot proceed on the task machine because {filesInUse.Count} files are still in use: {string.Join(",",filesInUse)}");
            return true;
        }

        internal bool CanHandle(TaskPostAction action)
        { 
            try
            {
                if (action == null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(action.TypeName))
                {
                    return false;
                }

                if (_disabledPostTaskActions == null)
                {
                    log("Unable to determine if post task actions are disabled, will not poach these in the task server.");
                    return false;
                }
                
                // For "MULTIPLE", each parameter name's text before its first underscore is an
                // action name; for example, "MOVE_2" gives "MOVE". Disabled actions are skipped,
                // and every other action must be supported. One unsupported action sends the whole
                // set to the host, though the loop goes on to log every unsupported one.
                if (action.TypeName.ToUpper() == "MULTIPLE")
                {
                    var result = true;
                    foreach (var param in action.Parameters)
                    {
                        var allparts = param.Name.Split('_');
                        if (_disabledPostTaskActions.Any(x => x.ToUpper() == allparts[0].ToUpper())) continue;

                        if (!_plugins.SupportsAction(allparts[0].ToUpper()))
                        {
                            result = false;
                            log($"Unable to process {allparts[0].ToUpper()} Post task action which is part of a set of post task actions ({action.Parameters}) for this task. The post task actions will be relegated to processing on the host");
                        }
                    }

                    return result;
                }

                // A disabled action is accepted, so executeSingle can mark it processed instead of
                // sending it to the host.
                if (_disabledPostTaskActions.Any(x => x.ToUpper() == action.TypeName.ToUpper()))
                {
                    return true;
                }

                // Names containing "projectwise" are answered from the plugin set's ProjectWise
                // flag instead of by a lookup.
                return _plugins.SupportsAction(action.TypeName.ToUpper());
            }
            catch (Exception ex)
            {
                log("Exception while trying to check whether the PostActions can handle action: "+ action?.TypeName +": " + ex.GetType().Name + ": " + ex.Message);
                if (ex.InnerException!=null)
                {
                    log("==> Inner: " + ex.InnerException.GetType().Name + ": " +
                        ex.InnerException.Message);
                }
                log(ex.StackTrace);
                // Any failure during the check leaves the action to the host.
                return false;
            }

        }

        // handles the Post Task Action of the task
        internal bool Execute(Task t, TaskPostAction action)
        {
            // no files to process. or no post task actions
            if (t.OutputFiles == null)
            {
                // No outputs means nothing to process, so this counts as success without touching
                // SendFilesToHost.
                return true;
            }
            if (t.OutputFiles.Count == 0)
            {
                return true;
            }

            // are the files still in use??
            if (filesAreLocked(t))
            {
                // The throw is outside the try below, so SendFilesToHost keeps its previous value
                // and the caller gets the exception.
                throw new ApplicationException("Files are in use");
            }

            try
            {
                var sendfiles = false;
                var result = false;

                _mgr.SendTaskLog(t.Id, new TaskEventLogEntry(){TimeStamp = DateTime.Now, Message = $"Processing the post task action: {action.TypeName} on Task Server {Environment.MachineName}"}, doNotDuplicate: true);

                if (action.TypeName.ToUpper() == "MULTIPLE")
                {
                    result = executeMultiple(t, action, ref sendfiles);
                }
                else
                {
                    var parameters = new Dictionary<string, string>();
                    foreach (var item in action.Parameters)
                    {
                        // When a parameter name repeats, the first value is kept and later ones
                        // are only logged.
                        if (!parameters.ContainsKey(item.Name))
                        {
                            parameters.Add(item.Name, item.Value);
                        }
                        else
                        {
                            _logF.Invoke("Duplicate action parameter: " + item.Name + ", " + item.Value);
                        }
                    }
                    result = executeSingle(t, action.TypeName, parameters, ref sendfiles);
                }

                // Reached only after a normal return; the catch below sets the flag separately.
                _sendFiles = sendfiles;

                return result;
            }
            catch (Exception ex)
            {
                // After any exception, files go to the host and the result is false, so the host
                // can run the action instead.
                _sendFiles = true;
                log("Error attempting to execute post task action locally for task " + t.Id, ex);
                _mgr.SendTaskLog(t.Id, new TaskEventLogEntry(){TimeStamp= DateTime.Now, Message = $"An ERROR occurred while processing: {action.TypeName} on Task Server {Environment.MachineName}: {ex.GetType().Name}: {ex.Message}"}, doNotDuplicate: true);
                _mgr.SendTaskLog(t.Id, new TaskEventLogEntry() { TimeStamp = DateTime.Now, Message = "Will attempt to run on the HOST instead." }, doNotDuplicate: true);

                return false;
            }
        }

        private bool executeMultiple(Task t, TaskPostAction action, ref bool sendFiles)
        {
            addToTaskLog(_mgr,t,$"Executing {action.Parameters.Count} post task actions on {Environment.MachineName}");
            var cnt = 0;

            // find move action and ensure that this goes last.
            if (action.Parameters.Any(x => x.Value.Split('_')[0].ToLower().Contains("\"move\"")))
            {
                addToTaskLog(_mgr, t, "Note: The task parameter action contains a move that will be forced to be the final operation.");
            }

            var paramactioncnt = 0;
            // Parameters whose whole value contains a quoted "move" sort last. OrderBy is stable,
            // so the others keep their order; for example, A(copy), B(move), C runs as A, C, B.
            foreach (var param in action.Parameters.OrderBy(x => x.Value.ToLower().Contains("\"move\"") ? 1 : 0).ToList())
            {
                var ptaName = param.Name.Split('_')[0].ToUpper();
                // Used only for the progress message; "move" wins if a value contains both words.
                var moveOrCopyParam = param.Value.ToLower().Contains("\"move\"") ? "move" : param.Value.ToLower().Contains("\"copy\"") ? "copy" : "";

                try
                {
                    // each parameter is executed separately one at a time.
                    addToTaskLog(_mgr,t, $"Processing post task action {++paramactioncnt} of {action.Parameters.Count}: {ptaName}" + (moveOrCopyParam != "" ? $": {moveOrCopyParam}" : ""));
                    var actionSendsFiles = false;
                    // Each action gets its own send flag, and any true one makes the set's flag
                    // true. An exception in one action is logged below and the loop continues, but
                    // that action is not counted.
                    cnt = executeSingle(t, ptaName, TaskPostAction.GetParameters(param.Value), ref actionSendsFiles) ? ++cnt : cnt;
                    if (actionSendsFiles) sendFiles = true;
                }
                catch (Exception ex)
                {
                    log($"Error attempting to execute post task action locally for task {t.Id}",ex);
                    _mgr.SendTaskLog(t.Id, new TaskEventLogEntry() 
                    {
                        TimeStamp = DateTime.Now,
                        Message = $"Error attempting to process the post task action: {action.TypeName} on Task Server {Environment.MachineName}"
                    }, doNotDuplicate: true);
                }
            }

            // True only if every parameter succeeded; for example, 2 of 3 gives false.
            return cnt == action.Parameters.Count;

        }

        private bool executeSingle(Task t,string actionType, Dictionary<string,string> actionParameters, ref bool sendFiles)
        {
            // no file send by default. if you need the source files to go back to the host for this to work set this to true.
            sendFiles = false;

            // Check to see if the PTA is disabled. If it is, the task with the disabled PTA will be marked as complete
            if (_disabledPostTaskActions.Any(x => x.ToUpper() == actionType.ToUpper()))
            {
                t.ErrorMessage = $"Unable to execute the post task action {actionType} post task action (it is currently disabled)";
                t.ProcessedPostAction = true;
                return true;
            }

            var message = "";
            addToTaskLog(_mgr, t, $"Executing {actionType} post task action on {Environment.MachineName}");

            // Settings are converted again on every call, for the task's server and project.
            var sc = new SettingsConverter(_mgr.GetSettingsMgr(), t.Server, t.ClarityProjectId, IMSLoginConfigured, (m) => { log(m); });
            var allsettings = sc.GetAllSettingsAsDictionary(_plugins);

            var actionConfig = new TaskActionAPI.TaskActionConfig(allsettings);
            actionConfig.Parameters = actionParameters;
            actionConfig.CurrentProjectId = t.ClarityProjectId;
            actionConfig.Name = actionType;
            actionConfig.TypeName = actionType;
            // Runs after the parameters are set; when security settings exist, it also overwrites
            // FIPSEnabled.
            setupSecurity(actionConfig); // this is manifest data.. not the parameters.

            log($"FIPS Setting for Post Task Action = {actionConfig.FIPSEnabled}.");

            // a failed configuration test returns false, so the post task action falls back to the host.
            var result = true;  

            // retrieve the post task action and run it
            var taskAction = _plugins.GetActionByName(actionType);
            if (taskAction != null)
            {
                try
                {
                    // allow the post task action a chance to test.. if it doesn't have a test, we assume it will pass!
                    if (taskAction.TestBeforeExecute())
                    {
                        result = taskAction.TestConfiguration(actionConfig, out message);
                    }

                    // A failed test returns false with sendFiles still false; ErrorMessage is set
                    // only when the test gave a message.
                    if (!result)
                    {
                        if (!string.IsNullOrEmpty(message))
                        {
                            addToTaskLog(_mgr, t, $"Configuration is incorrect: {message}");
                            t.ErrorMessage = message ?? "";
                        }


                        return result;
                    }


                    // Execute!! - new task object includes the server project etc.
                    t.ProcessedPostAction = true;
                    // The task is marked processed before the plugin runs, so it stays marked even
                    // if Execute fails or throws. The plugin gets a copy of the task built with
                    // the output root, the FIPS flag, all settings and the log callback.
                    result = taskAction.Execute(actionConfig, t.Copy(_outputRootFolder, actionConfig.FIPSEnabled, allsettings, _logF), out message);
                    logReturnedValues(t, message, result);

                    // Failure sends the files to the host for another attempt; success keeps them
                    // here.
                    sendFiles = !result;
                    if (result && actionType.ToUpper().Contains("MOVE"))
                    {
                        // On success, sendFiles is already false, so this call only matters for
                        // setting ProcessedMove when the files were moved.
                        sendFiles = handleMoveAction(actionType, sendFiles, actionConfig, result);
                    }
                }
                catch (Exception ex)
                {
                    addToTaskLog(_mgr, t, $"Unable to process {actionType} post task action on {Environment.MachineName}. Details: {ex.GetType()} : {ex.Message}");
                    log("Exception processing post task action : " + ex.ToString());
                    // Any exception from the test or the run hands the action and its files to the
                    // host.
                    sendFiles = true;
                    log("Will try to let the host take care of the PTA?  SendFiles= " + sendFiles.ToString());
                    return false;
                }
            }
            else
            {
                // no task action plugin found.
                return false;
            }

            return result;
        }

        internal bool handleMoveAction(string actionType, bool sendFiles, TaskActionConfig actionConfig, bool result)
        {
            // Reads the "moveOrCopy" parameter, defaulting to "Copy", and compares it without
            // regard to case; for example, "move" becomes "MOVE" and sets ProcessedMove.
            var moveOrCopy = GetParam(actionConfig, "moveOrCopy", "Copy").ToUpper();
            if (moveOrCopy == "MOVE")
            {
                // => we moved the files...
                log("Moved files from original location with local MOVE post task action. No files will be send to the host.");
                _processedMove = true;
                sendFiles = false;
            }

            return sendFiles;
        }

        /// <summary>
        /// Any message is logged locally. On failure, the task log and ErrorMessage are updated
        /// unless the message contains "completed"; for example, a false result with "Completed
        /// with warnings" reaches only the local log.
        /// </summary>
        internal void logReturnedValues(Task t, string? message, bool result)
        {
            if (!string.IsNullOrEmpty(message))
            {
                log(message);
            }

            if (!result)
            {
                if (!string.IsNullOrEmpty(message))
                {
                    if (!message.ToLower().Contains("completed"))
                    {
                        addToTaskLog(_mgr, t,
                            "Unable to process Post Task Action on " + Environment.MachineName + ": " + message);
                        t.ErrorMessage = message ?? "";
                    }
                }
                else
                {
                    addToTaskLog(_mgr,t, "Unable to process Post Task Action on " + Environment.MachineName +  ". Check logging for more details.");

                    t.ErrorMessage = "Unable to process local Post Task Action on " + Environment.MachineName + ". Check logging for more details.";
                }
            }
        }

        private void setupSecurity(TaskActionConfig actionConfig)
        {
            // Without security settings, the config keeps whatever security values it was built
            // with.
            if (_security == null)
            {
                return;
            }

            actionConfig.SecurityManifestName = _security.SecurityManifestName;
            actionConfig.SecurityRequiresTrustedPaths = _security.SecurityRequiresTrustedPaths;
            actionConfig.SecurityTrustedPaths = _security.SecurityTrustedPaths;
            actionConfig.SecurityRequiresSandbox = _security.SecurityRequiresSandbox;
            actionConfig.FIPSEnabled = _security.FIPSEnabled;
        }

        private void log(string v)
        {
            _logF?.Invoke(v);
        }

        /// <summary>
        /// The key lookup uses the comparer of the Parameters dictionary; a missing dictionary or
        /// key gives the default.
        /// </summary>
        internal static string GetParam(TaskActionConfig config, string key, string defaultValue)
        {
            if (config.Parameters == null) return defaultValue;
            if (!config.Parameters.ContainsKey(key)) return defaultValue;
            return config.Parameters[key];
        }

        private void log(string v, Exception ex)
        {
            _logF?.Invoke(string.Format("{0}. Details: {1} : {2}", v, ex.GetType(), ex.Message));
        }

        /// <summary>
        /// Writes to the local log and to the task's log through the task manager field, asking it
        /// not to duplicate entries.
        /// </summary>
        private void addToTaskLog(ITaskManager mgr, Task t, string message)
        {
            log(message);
            _mgr.SendTaskLog(t.Id, new TaskEventLogEntry()
            {
                Message = message,
                TimeStamp = DateTime.Now
            }, doNotDuplicate: true);
        }

    }
}
