/*
 * Connects a task server to one on-premise central server and carries every task, log, metric and
 * upload exchange with it. Nearly every operation goes through call, which signs in lazily, caches
 * the token in _token, opens a fresh task-service client and, on a first SOAP fault, signs in
 * again and retries once. The Task objects given back are built from the service's web tasks with
 * Task.CreateOnPremiseTask, and status changes send the wrapped web task back through
 * updateStatus. Uploads skip call: they go through RestFileUpload and keep a count of transfers in
 * flight. Register stores the TaskConfiguration that a later sign-in passes to the FIPS check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Clarity.DistributedTasks.Helpers;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.TaskService;
using log4net;
using Microsoft.Win32;
using Telsavia.Tasks;
using static TaskFiltering;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// The task manager of an on-premise central server: its task service (SOAP) for tasks and
    /// registration, its REST artifact service for uploads.
    /// </summary>
    public class TaskManager : ITaskManager, IMetadataMapping, ILocalModelInfoTaskManager, ILocalStatusTaskManager, IUploadOnPrem
    {
        /// <summary>
        /// Chooses the artifact service's target store; toDestination maps Backup to Backups and
        /// every other value to Artifacts.
        /// </summary>
        public enum UploadDestinationEnum
        {
            Artifact,
            Backup
        }

        /// <summary>
        /// Shared by every instance; log writes here and also to the instance's optional callback.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(TaskManager));
        /// <summary>
        /// Null when no host was found for the server; sign-in then throws, so only calls that need
        /// no token can work.
        /// </summary>
        private readonly HostConfig _hostConfig;
        private readonly string _server;
        private readonly bool _secure;
        private readonly string _processorName;
        private readonly Action<string> _logF;
        private readonly FIPSManager _fipsManager = new FIPSManager();
        /// <summary>
        /// The last message sent per task id, read only when doNotDuplicate is set; locked because
        /// logs may be sent from several threads.
        /// </summary>
        private readonly Dictionary<int, string> _lastLogSent = new Dictionary<int, string>();
        /// <summary>
        /// Cached after the first sign-in and reused until a fault forces a new one.
        /// </summary>
        private string _token;
        /// <summary>
        /// Raised with Interlocked by call for each failure it rethrows; read by callers through
        /// RecentExceptions.
        /// </summary>
        private int _recentExceptions;
        /// <summary>
        /// Incremented per file before its upload starts and decremented by the uploader's
        /// completed or failed events, or by the catch when starting the upload throws.
        /// </summary>
        private int _activeUploads;

        /// <summary>
        /// Private, so instances come only from the GetTaskManager overloads. An empty or null
        /// processorName becomes "ClarityRevitTaskServer", which later picks the security manager
        /// and task filtering.
        /// </summary>
        private TaskManager(string server, bool secure, HostConfig hc, string processorName, Action<string> logF)
        {
            _server = server;
            _secure = secure;
            _hostConfig = hc;
            _processorName = string.IsNullOrEmpty(processorName) ? "ClarityRevitTaskServer" : processorName;
            _logF = logF;
        }

        /// <summary>
        /// Takes server name and security from an already known host, without a log callback.
        /// </summary>
        public static ITaskManager GetTaskManager(HostConfig hc, string processorName)
        {
            return new TaskManager(hc.HostName, hc.Secure, hc, processorName, null);
        }

        public static ITaskManager GetTaskManager(string server, string processorName, Action<string> logF)
        {
            // The host is looked up by name; when none is found the given name is used and the
            // connection is taken as not secure.
            var hc = HostConfig.GetHostConfig(server, logF);
            return new TaskManager(hc?.HostName ?? server, hc?.Secure ?? false, hc, processorName, logF);
        }

        public static ITaskManager GetTaskManager(string server, Action<string> logF)
        {
            return GetTaskManager(server, null, logF);
        }

        /// <summary>
        /// The server name and useSSL are used as given, even when the found host says otherwise;
        /// the host only supplies credentials.
        /// </summary>
        public static ITaskManager GetTaskManager(string server, bool useSSL, Action<string> logF)
        {
            return new TaskManager(server, useSSL, HostConfig.GetHostConfig(server, logF), null, logF);
        }

        /// <summary>
        /// The build of each installed Revit version, from the registry; versions not installed
        /// are left out.
        /// </summary>
        public static IDictionary<string, string> LookupRevitBuildsFromRegistry(string[] versions)
        {
            // Missing subkeys are skipped, so only installed versions appear; for {"2022","2023"}
            // with only 2022 installed the result has one entry.
            var builds = new Dictionary<string, string>();
            // A null array gives an empty dictionary.
            foreach (var version in versions ?? new string[0])
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\Revit\Autodesk Revit {version}"))
                    {
                        // The "Build" value wins; "Version" is read only when there is no "Build".
                        var build = key?.GetValue("Build")?.ToString() ?? key?.GetValue("Version")?.ToString();
                        if (!string.IsNullOrEmpty(build))
                            builds[version] = build;
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException)
                {
                    // Only registry access and I/O errors are logged and skipped; any other
                    // exception leaves the method.
                    _log.Warn($"Unable to read the Revit {version} build from the registry: {ex.Message}");
                }
            }
            return builds;
        }

        public TaskManagerConsts.TaskServerLocation TaskServerLocation => TaskManagerConsts.TaskServerLocation.OnPremise;
        public int RecentExceptions => _recentExceptions;
        public string ServerName => Environment.MachineName;
        public string CentralServer => _server;
        public TaskConfiguration TaskConfig { get; private set; }
        public int ActiveUploads => _activeUploads;
        /// <summary>
        /// True only when the FIPS manager holds a value and that value is true; before it is
        /// checked this reads false.
        /// </summary>
        public bool FIPSEnabled => _fipsManager.FIPSEncryptionHasValue && _fipsManager.FIPSEncryptionValue;

        public IServerSettings GetSettingsMgr()
        {
            // The sign-in method is passed as a delegate, so the settings object uses the same
            // cached token.
            return new ServerSettings(_server, _secure, _hostConfig, _fipsManager, signIn);
        }

        public IMetadataMapping GetMetadataMappingMgr()
        {
            return this;
        }

        public string GetMetadataMapping(string destination)
        {
            return call(s => s.GetMetadataMapping(_token, destination));
        }

        public void Register(TaskServerRegistrationSpecifications taskServerSpecs, TaskConfiguration taskConfig, List<Plugin> plugins)
        {
            // Stored before the call so the sign-in inside it can hand this configuration to the
            // FIPS check.
            TaskConfig = taskConfig;
            // A null configuration registers one Revit instance, a memory limit of 0 and no
            // multiple sessions; the memory percentage goes as a rounded int, 80.6 becoming 81.
            call(s => s.RegisterTaskServer(_token, ServerName, _processorName, taskServerSpecs.ClarityVersion, taskServerSpecs.UpdateVersion,
                taskConfig?.Office, plugins?.ToArray() ?? new Plugin[0], taskConfig?.MaxInstancesOfRevit ?? 1,
                taskConfig?.MaxRevitMemoryConsumptionPercentageAsInt ?? 0, taskConfig?.AllowMultipleHostAppSessions ?? false));
        }

        public IList<Plugin> LookupRegistration()
        {
            return call(s => s.LookupRegistration(_token, ServerName, _processorName))?.ToList();
        }

        public void UpdateTaskServerVersion(string clarityVersion, string updateVersion)
        {
            call(s => { s.UpdateTaskServerVersion(_token, ServerName, clarityVersion, updateVersion); return true; });
        }

        public void UpdateTaskServerStatus(string status)
        {
            call(s => { s.UpdateTaskServerStatus(_token, ServerName, status); return true; });
        }

        public IList<Task> RetrieveMyTasks(bool allProcessorsOnServer = false)
        {
            // An empty processor name asks for the tasks of every processor on this machine.
            var tasks = call(s => s.RetrieveMyTasks(_token, ServerName, allProcessorsOnServer ? "" : _processorName));
            // Returns null, not an empty list, when the server has nothing.
            return tasks == null || tasks.Length == 0 ? null : tasks.Select(Task.CreateOnPremiseTask).ToList();
        }

        public ICollection<Task> RetrieveSuitableTasks(string projectSystemFilter, bool allowUpgrade)
        {
            return retrieveSuitable(projectSystemFilter, allowUpgrade, null);
        }

        public ICollection<Task> RetrieveSuitableTaskWithSecurityContext(string versionNumber, bool enableUpgradeTasks, string securityContext)
        {
            return retrieveSuitable(versionNumber, enableUpgradeTasks, securityContext);
        }

        public ICollection<Task> ClaimTasks2(ICollection<Task> tasksToClaim, int processId = 0, string journalFile = null)
        {
            // A null answer counts as nothing claimed.
            var claimed = call(s => s.ClaimTasks(_token, ServerName, _processorName, tasksToClaim.Select(t => t.Id).ToArray(), processId, journalFile)) ?? new int[0];
            // Keeps the caller's order and objects, dropping each task whose id the server did not
            // return.
            return tasksToClaim.Where(t => claimed.Contains(t.Id)).ToList();
        }

        public bool SetTaskInProgress(Task t)
        {
            // The time is set on the local task before updateStatus sends it, so the server gets
            // the start date with the new status.
            t.DateStarted = DateTime.Now;
            return updateStatus(t, TaskManagerConsts.TaskStatusEnum.InProgress);
        }

        public bool SetTaskCompleted(Task t)
        {
            // Completed, errored and killed tasks all stamp DateCompleted the same way before the
            // status is sent.
            t.DateCompleted = DateTime.Now;
            return updateStatus(t, TaskManagerConsts.TaskStatusEnum.Completed);
        }

        public bool SetTaskInErrored(Task t)
        {
            t.DateCompleted = DateTime.Now;
            return updateStatus(t, TaskManagerConsts.TaskStatusEnum.Error);
        }

        public bool SetTaskKilled(Task t)
        {
            t.DateCompleted = DateTime.Now;
            return updateStatus(t, TaskManagerConsts.TaskStatusEnum.Killed);
        }

        // Uploading goes to the server as its Skipped status (OnPremWebTask's status mapping)
        public bool SetTaskSkipped(Task t)
        {
            return updateStatus(t, TaskManagerConsts.TaskStatusEnum.Uploading);
        }

        public bool ResetTaskToNew(Task t)
        {
            // Sends the task with New status; its dates are left as they are.
            return updateStatus(t, TaskManagerConsts.TaskStatusEnum.New);
        }

        public Task GetTaskStatusDetailed(int taskId)
        {
            var wt = call(s => s.GetTask(_token, taskId));
            return wt == null ? null : Task.CreateOnPremiseTask(wt);
        }

        public TaskPostAction GetTaskPostAction(int id)
        {
            var action = call(s => s.GetTaskPostAction(_token, id));
            return action == null ? null : new TaskPostAction(action);
        }

        public IList<string> GetDisabledPostTaskActions()
        {
            return call(s => s.GetDisabledPostTaskActions(_token))?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// Sends one log line of a task; with doNotDuplicate, a line equal to the last one sent for
        /// that task is dropped.
        /// </summary>
        public void SendTaskLog(int id, TaskEventLogEntry taskEventLogEntry, bool doNotDuplicate = false)
        {
            // Wraps the single entry so the duplicate check of SendTaskLogs applies to it.
            SendTaskLogs(id, new List<TaskEventLogEntry> { taskEventLogEntry }, doNotDuplicate);
        }

        public void SendTaskLogs(int id, List<TaskEventLogEntry> logs, bool doNotDuplicate = false)
        {
            var toSend = new List<WebTaskEventLog>();
            // Held only while entries are checked and recorded; the service call runs after the
            // lock is released.
            lock (_lastLogSent)
            {
                foreach (var entry in logs ?? new List<TaskEventLogEntry>())
                {
                    // The comparison is with the last message recorded, which includes earlier
                    // entries of this batch: with last "A", the batch ["A","A","B"] sends only
                    // "B".
                    if (doNotDuplicate && _lastLogSent.TryGetValue(id, out var last) && last == entry.Message)
                        continue;
                    // Recorded even when doNotDuplicate is off, so a later call that sets it
                    // compares against this line.
                    _lastLogSent[id] = entry.Message;
                    toSend.Add(new WebTaskEventLog { DateCreated = entry.TimeStamp, LogEntry = entry.Message });
                }
            }
            // When every entry was dropped no call is made, and no sign-in happens.
            if (toSend.Count > 0)
                call(s => { s.SendTaskLogs(_token, id, toSend.ToArray()); return true; });
        }

        public void SendOutputFolderRoot(int id, string folderRoot)
        {
            call(s => { s.SendOutputFolderRoot(_token, id, folderRoot); return true; });
        }

        public void CleanUploadLocation(UploadDestinationEnum destination, string folderRelativePath)
        {
            call(s => { s.CleanUploadLocation(_token, toDestination(destination), folderRelativePath); return true; });
        }

        public IList<ProjectFileFilter> GetProjectFilters(string validProjectId)
        {
            return call(s => s.GetProjectFilters(_token, validProjectId))?
                .Select(f => new ProjectFileFilter(f.Include, f.FilterType, f.Text)).ToList() ?? new List<ProjectFileFilter>();
        }

        public bool SendEmail(string v1, string emailRecipients, string v2, string content, bool v3)
        {
            return call(s => s.SendEmail(_token, v1, emailRecipients, v2, content, v3));
        }

        public IList<PaperSize> GetAllPaperSizes()
        {
            // A null answer becomes an empty list.
            return call(s => s.GetAllPaperSizes(_token))?.Select(p => new PaperSize(p)).ToList() ?? new List<PaperSize>();
        }

        public void SendTaskServerAlert(TaskServerAlert alert)
        {
            // Message tokens become name-value parameters; null tokens stay null in the web alert.
            var webAlert = new WebTaskServerAlert
            {
                TaskServerName = alert.TaskServerName,
                AlertType = alert.AlertType,
                AlertHeadline = alert.AlertHeadline,
                AlertMessage = alert.AlertMessage,
                MessageTokens = alert.MessageTokens?.Select(kv => new WebTaskParameter { Name = kv.Key, Value = kv.Value }).ToArray()
            };
            call(s => { s.SendTaskServerAlert(_token, webAlert); return true; });
        }

        public AdminService.WebProject[] GetProjects()
        {
            // Goes to the admin service directly, not through call, so a fault here gets no fresh
            // sign-in or retry and is not counted in RecentExceptions.
            signIn();
            // The header carries the token that signIn just made sure of.
            return ClientFactory.CreateAdmin(_server, _secure).GetAllProjects(header());
        }

        public string[] GetProjectOffices()
        {
            return call(s => s.GetProjectOffices(_token));
        }

        public string GetProjectModels(string projectId, string typeName)
        {
            return call(s => s.GetProjectModels(_token, projectId, typeName));
        }

        public bool UpdateProjectModels(string projectId, ProjectTaskModelTargetUpdate update)
        {
            return call(s => s.UpdateProjectModels(_token, projectId, update.OldUrn, update.NewUrn, update.NewGuid));
        }

        public string GetOauthForProject(string projectId, string oauthType)
        {
            return call(s => s.GetOauthForProject(_token, projectId, oauthType));
        }

        public void SendModelPerformance(string modelId, string user, string revitVersion, string operation, string accelerator, TimeSpan span, DateTime start, long fileSize, string clarityProjectId)
        {
            // The span goes as seconds: 1 minute 30 seconds is sent as 90.
            SendModelPerformance(modelId, user, revitVersion, operation, accelerator, (float)span.TotalSeconds, start, fileSize, clarityProjectId);
        }

        public void SendModelPerformance(string modelId, string user, string revitVersion, string metric, string accelerator, float val, DateTime start, long fileSize, string clarityProjectId)
        {
            call(s => { s.SendModelPerformance(_token, modelId, user, revitVersion, metric, accelerator, val, start, fileSize, clarityProjectId); return true; });
        }

        public bool SendAutoCADMetrics(string modelId, string user, string version, Dictionary<string, float> metrics, DateTime utcNow, long fileSize, string clarityProjectId)
        {
            // The same service operation as SendModelMetrics, tagged "AutoCAD" instead of "Revit".
            return call(s => s.SendModelMetrics(_token, "AutoCAD", modelId, user, version, toMetrics(metrics), utcNow, fileSize, clarityProjectId));
        }

        public bool SendModelMetrics(string modelId, string user, string version, Dictionary<string, float> metrics, DateTime now, long fileSize, string clarityProjectId)
        {
            return call(s => s.SendModelMetrics(_token, "Revit", modelId, user, version, toMetrics(metrics), now, fileSize, clarityProjectId));
        }

        public bool SendModelMetric(string modelid, string user, string version, string metricName, float failCount, DateTime utcNow, long filesize, string clarityProjectId)
        {
            // One metric is sent as a one-entry dictionary, so it is tagged "Revit".
            return SendModelMetrics(modelid, user, version, new Dictionary<string, float> { { metricName, failCount } }, utcNow, filesize, clarityProjectId);
        }

        public bool SendModelClassification(string modelId, string classification)
        {
            return call(s => s.SendModelClassification(_token, modelId, classification));
        }

        public void UpdateModelViewerURN(string projectId, string target, string objectId)
        {
            call(s => { s.UpdateModelViewerURN(_token, projectId, target, objectId); return true; });
        }

        public void UpdateModelPriority(string projectId, string path, int priority)
        {
            call(s => { s.UpdateModelPriority(_token, projectId, path, priority); return true; });
        }

        public System.Threading.Tasks.Task<string> UpdateModelExport(string projectId, string projectName, Guid modelId, string modelExternalId, string fullPath, DateTime exportedDate)
        {
            // Runs on the thread pool; a failure shows up in the returned task, not at this call.
            return System.Threading.Tasks.Task.Run(() => call(s => s.UpdateModelExport(_token, projectId, projectName, modelId, modelExternalId, fullPath, exportedDate)));
        }

        public void UploadFiles(UploadDestinationEnum destination, string[] filenames, string targetPathName)
        {
            // UploadFiles and UploadFilesInChunks share this synchronous path; their async
            // counterparts pass true.
            upload(destination, filenames, targetPathName, false);
        }

        public void UploadFilesAsync(UploadDestinationEnum destination, string[] filenames, string targetPathName)
        {
            upload(destination, filenames, targetPathName, true);
        }

        // The artifact service chunks big files by itself (RestFileUpload)
        public void UploadFilesInChunks(UploadDestinationEnum destination, string[] filenames, string targetPathName)
        {
            upload(destination, filenames, targetPathName, false);
        }

        public void UploadFilesInChunksAsync(UploadDestinationEnum destination, string[] filenames, string targetPathName)
        {
            upload(destination, filenames, targetPathName, true);
        }

        private void upload(UploadDestinationEnum destination, string[] filenames, string targetPathName, bool async)
        {
            // A new uploader per batch, so the decrement handlers attach only to this batch's
            // transfers.
            var uploader = new RestFileUpload(_server, _secure);
            uploader.OnCompletedUpload += (id, e) => Interlocked.Decrement(ref _activeUploads);
            uploader.OnFailedUpload += (id, e) => Interlocked.Decrement(ref _activeUploads);
            // One sign-in for the whole batch; every file uses this token.
            var token = signIn();
            foreach (var file in filenames)
            {
                // Only the file name is kept: "C:\out\x.rvt" with target "Models\A" goes to
                // "Models\A\x.rvt", and with no target to "x.rvt".
                var location = string.IsNullOrEmpty(targetPathName) ? Path.GetFileName(file) : Path.Combine(targetPathName, Path.GetFileName(file));
                // Logged before the counter rises, so the message appears even when reading the
                // file then fails.
                log($"Uploading {file} to {destination}: {location}");
                Interlocked.Increment(ref _activeUploads);
                try
                {
                    // Each file is read whole into memory before it is handed to the uploader.
                    if (async)
                        uploader.UploadFileAsync(token, toDestination(destination), File.ReadAllBytes(file), location);
                    else
                        uploader.UploadFile(token, toDestination(destination), File.ReadAllBytes(file), location);
                }
                catch
                {
                    // The event handlers won't run for an upload that never started, so the count
                    // is undone here; the rethrow stops the remaining files.
                    Interlocked.Decrement(ref _activeUploads);
                    throw;
                }
            }
        }

        private ICollection<Task> retrieveSuitable(string projectSystemFilter, bool allowUpgrade, string securityContext)
        {
            // The server gets the filter (a null filter as "") and returns its candidates; the
            // version filter is then applied again locally.
            var webTasks = call(s => s.RetrieveSuitableTasks(_token, ServerName, _processorName, projectSystemFilter ?? "", securityContext));
            if (webTasks == null || webTasks.Length == 0)
                return null;

            // Both lists carry the same ids; the lighter ProjectSystemTask copies feed the filter,
            // which replaces the list through its ref parameter.
            var tasks = webTasks.Select(Task.CreateOnPremiseTask).ToList();
            var candidates = tasks.Select(t => new ProjectSystemTask(t.Id, t.Scope.ToString(), t.ProjectSystem, t.TargetType, t.TypeName)).ToList();
            // Invalid means the processor or filter gives no version to filter by, so every task
            // the server sent is kept.
            if (FilterByProjectSystemVersion(projectSystemFilter, DistributedTasksFactory.ConvertProcessorName(_processorName), allowUpgrade, ref candidates) == TaskFilterProjectSystemValidity.Invalid)
                return tasks;
            // With filter "2022" and upgrades on, a FILE task of "2020" stays and one of "2024" is
            // dropped.
            return tasks.Where(t => candidates.Any(c => c.Id == t.Id)).ToList();
        }

        private bool updateStatus(Task t, TaskManagerConsts.TaskStatusEnum status)
        {
            // The status is set on the caller's task before the check, so it has changed even when
            // the exception below is thrown.
            t.Status = status;
            // The on-premise web task inside the Task is what the service receives, so this status
            // goes with it.
            var wt = t.GetInternalOnPremiseTask();
            if (wt == null)
                throw new InvalidOperationException($"Task {t.Id} is not a task of an on-premise server.");
            return call(s => s.UpdateTask(_token, wt));
        }

        /// <summary>
        /// Runs an operation of the task service with a signed-in token; a fault (an expired
        /// token among others) makes it sign in again and try once more.
        /// </summary>
        private T call<T>(Func<TaskServiceSoap, T> operation)
        {
            // There is no fixed limit in the loop: it ends by returning, by the rethrow in the
            // second catch, or by a sign-in exception.
            for (int attempt = 1; ; attempt++)
            {
                // The first attempt reuses the cached token; the second forces a new sign-in.
                signIn(attempt > 1);
                // A new client per attempt: a client aborted after a fault is not reused.
                var client = ClientFactory.CreateTasks(_server, _secure);
                try
                {
                    var result = operation(client.Service);
                    client.Close();
                    return result;
                }
                catch (FaultException ex) when (attempt == 1)
                {
                    client.Abort();
                    log($"Task service fault on {_server}: {ex.Message}. Signing in again.");
                }
                catch (Exception ex)
                {
                    client.Abort();
                    Interlocked.Increment(ref _recentExceptions);
                    _log.Error($"Task service call to {_server} failed", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Used as the delegate handed to ServerSettings and before uploads and admin calls.
        /// </summary>
        private string signIn()
        {
            return signIn(false);
        }

        private string signIn(bool force)
        {
            // Returns the cached token unless a new one is forced.
            if (!string.IsNullOrEmpty(_token) && !force)
                return _token;
            if (_hostConfig == null)
                throw new ApplicationException($"No host configuration for {_server}: unable to sign in to its task service.");

            // A local copy, because the FIPS check takes its configuration by ref.
            var config = TaskConfig;
            _fipsManager.checkForceFips(_server, ref config);
            // The processor name is converted to a server type to pick the matching security
            // manager.
            var security = DistributedTasksFactory.GetSecurityManager(_server, _secure, DistributedTasksFactory.ConvertProcessorName(_processorName));
            // The FIPS state read here may have been set by the check just above.
            _token = security.SignIn(_hostConfig, FIPSEnabled);
            return _token;
        }

        private AdminService.ClarityServiceHeader header()
        {
            // The user name is null when there is no host configuration; the token is whatever
            // sign-in last cached.
            return new AdminService.ClarityServiceHeader { UserName = _hostConfig?.UserName, MachineName = Environment.MachineName, Token = _token };
        }

        private static FileUploadDestination toDestination(UploadDestinationEnum destination)
        {
            return destination == UploadDestinationEnum.Backup ? FileUploadDestination.Backups : FileUploadDestination.Artifacts;
        }

        private static WebMetric[] toMetrics(Dictionary<string, float> metrics)
        {
            // A null dictionary sends an empty metric array.
            return metrics?.Select(kv => new WebMetric { Name = kv.Key, Value = kv.Value }).ToArray() ?? new WebMetric[0];
        }

        private void log(string msg)
        {
            // Goes to log4net and, when one was given, to the caller's callback.
            _log.Info(msg);
            _logF?.Invoke(msg);
        }
    }
}
