/*
 * Connects a task server to the cloud task service over REST, serving as both the task manager and
 * the result uploader. Nearly every call builds a RestRequest, attaches a bearer token from
 * getCloudAuthenticationToken, executes it through the base class's client and passes the response
 * to checkResponse with OK as the only accepted status. The token path lazily creates the security
 * manager, which needs the task configuration that Register stores, or that getTaskConfig reads
 * when Register has not run. Register also records the server's external id in
 * _serverToExternalId, and LookupRegistration uses that id to query its own record directly. Tasks
 * move through status endpoints, and SendTaskLog watches each log response for a cancel request,
 * remembering cancelled ids in _killedTasks and invoking the cancel callback. Result files are
 * uploaded whole or in 4,000,000-byte chunks.
 */
using Clarity.DistributedTasks.AdminService;
using Clarity.DistributedTasks.ClarityCloud.Models;
using Clarity.DistributedTasks.ClarityCloud.Models.Requests;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Telsavia.Tasks;
using Newtonsoft.Json;
using utilities;

using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.ClarityCloud.Models.Enums;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.ClarityCloud.Models.Reponses;
using static Clarity.DistributedTasks.TaskManager;
using static TaskFiltering;
using Clarity.DistributedTasks.Helpers;


namespace Clarity.DistributedTasks.ClarityCloud
{
    public partial class CloudTaskManager : CloudRestClientBase, ITaskManager, IUploadCloud
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CloudTaskManager));
        private readonly HostConfig _hostConfig;
        /// <summary>
        /// Fixed to the cloud location whatever the configuration says.
        /// </summary>
        public TaskManagerConsts.TaskServerLocation TaskServerLocation => TaskManagerConsts.TaskServerLocation.ClarityCloud;
        /// <summary>
        /// Derived once from the processor name in the constructor; it picks the cloud server type,
        /// forms part of the _serverToExternalId key, and is passed to task filtering and the
        /// security manager.
        /// </summary>
        private readonly TaskManagerConsts.TaskServerProcessingTypes _taskServerType;
        /// <summary>
        /// Starts at zero and is exposed through RecentExceptions.
        /// </summary>
        protected int _recentExceptions = 0;
        /// <summary>
        /// Ids for which the service signalled cancellation in SendTaskLog; further log entries for
        /// these ids are dropped before any request is made.
        /// </summary>
        private HashSet<int> _killedTasks = new();
        /// <summary>
        /// Created on first use by getSecurityManager and reused after that.
        /// </summary>
        private ISecurityManager _securityManager;
        /// <summary>
        /// Decimal megabytes: 4 * 1000 * 1000 = 4,000,000 bytes, slightly less than 4 MiB
        /// (4,194,304), so every chunk stays under 4 MiB.
        /// </summary>
        private const int MAX_CHUNK = 4 * 1000 * 1000; // max of 4MB per block
        /// <summary>
        /// Called with the task id after the service reports a cancellation; may be null, in which
        /// case only the status change is made.
        /// </summary>
        internal Action<int> _taskCancelAction;

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public int RecentExceptions => _recentExceptions;
        public string CentralServer => _hostConfig.HostName;
        public string ServerName { get; } = Environment.MachineName;
        public TaskConfiguration TaskConfig { get; private set; }
        /// <summary>
        /// Keyed by lower-case server name, three underscores and lower-case cloud server type,
        /// e.g. machine "BUILD01" running a Revit processor gives "build01___revit"; the value is
        /// the external id the service uses for this server.
        /// </summary>
        public IDictionary<string, string> _serverToExternalId = new Dictionary<string, string>();
        /// <summary>
        /// Only ClarityRevitTaskServer maps to Revit; every other processing type, including any
        /// added later, registers as Windows.
        /// </summary>
        public static CloudTaskServerRegistration.TaskServerType GetCloudServerType(TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            switch (serverType)
            {
                case TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer:
                    return CloudTaskServerRegistration.TaskServerType.Revit;

                default:
                    return CloudTaskServerRegistration.TaskServerType.Windows;
            }
        }
        /// <summary>
        /// Makes no network call; TaskConfig stays null until Register supplies it or getTaskConfig
        /// reads it on first token request.
        /// </summary>
        public CloudTaskManager(HostConfig hc, string processorName, Action<int> taskCancelAction)
        {
            _hostConfig = hc;
            TaskConfig = null;
            _taskServerType = DistributedTasksFactory.ConvertProcessorName(processorName);
            _taskCancelAction = taskCancelAction;
        }

        /*
        simple heartbeat to cloud
        */
        public void Register(TaskServerRegistrationSpecifications taskServerSpecs, TaskConfiguration taskConfig, List<Plugin> plugins)
        {
            // Stored before any request so that the token lookup below builds the security manager
            // from this configuration rather than calling TaskConfiguration.Read. Register then
            // fetches every registered server, and either creates a record for this machine or
            // overwrites the existing one.
            TaskConfig = taskConfig;
            var serversRequest = new RestRequest("/TaskServer", Method.Get);
            serversRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            var response = getRESTClient().Execute<List<CloudTaskServersRegistered>>(serversRequest);
            // Throws or reports through checkResponse before the content is parsed, so a failed
            // listing never reaches the deserialization below.
            checkResponse("GetTaskServers", serversRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });

            // The content is deserialized directly rather than through the typed Data; a null
            // result from FindOneOrFail, matched by server name and processing type, is treated as
            // no existing record and leads to a new registration.
            CloudTaskServerRegistrations r = new CloudTaskServerRegistrations(JsonConvert.DeserializeObject<List<CloudTaskServerRegistration>>(response.Content));
            var reg = r.FindOneOrFail(this.ServerName, _taskServerType);

            if (reg == null)
            {
                //this is a new task server
                CloudTaskServerRegistration registration = new CloudTaskServerRegistration()
                {
                    serverName = this.ServerName,
                    maxMemoryConsumption = taskConfig.MaxRevitMemoryConsumptionPercentageAsInt,
                    maxNumberOfProcesses = taskConfig.MaxInstancesOfRevit,
                    memorySize = (int)PerformanceInfo.GetTotalMemoryInMiB(),
                    CadVersionsSupported = taskConfig.WhichRevit.Values.ToList(),
                    serverType = GetCloudServerType(this._taskServerType), //makes the server identifiable as purely windows // changed to be Windows by default... revit is specified
                    allowMultipleWindowsSessions = taskConfig.AllowMultipleHostAppSessions,
                };

                // An absent current user is sent as an empty string rather than null.
                registration.AutodeskUser = taskServerSpecs.CurrentUser ?? "";
                registration.ExternalIPAddress = PerformanceInfo.GetIPAddress();
                registration.autodeskUserExpiration = taskServerSpecs.TokenExpiration.ToString();
                registration.cpuInfo = PerformanceInfo.GetCPUInfo();
                registration.office = taskConfig.Office;
                registration.timeZone = TimeZoneInfo.Local.StandardName;
                registration.windowsUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                // UpdateVersion wins whenever it is non-empty; otherwise ClarityVersion is
                // reported, e.g. "" and "2.3" gives "2.3".
                registration.version = string.IsNullOrEmpty(taskServerSpecs.UpdateVersion) ? taskServerSpecs.ClarityVersion : taskServerSpecs.UpdateVersion;
                // Only plugins whose platform list contains HYBRID are registered; see
                // getTaskDefinitions.
                registration.TaskDefinitions = getTaskDefinitions(plugins);

                // New records are created with POST on the collection; existing ones below are
                // updated with PUT on their external id.
                var request = new RestRequest("/TaskServer", Method.Post);
                request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
                request.RequestFormat = DataFormat.Json;
                request.AddJsonBody(registration);
                var updateResponse = getRESTClient().Execute<CloudTaskServerRegistration>(request);
                // Records the id under the same key format that LookupRegistration builds, so a
                // later lookup can request this server's record directly.
                _serverToExternalId[$"{this.ServerName.ToLower()}___{CloudTaskManager.GetCloudServerType(this._taskServerType).ToString().ToLower()}"] = registration.externalId;
                checkResponse("AddTaskServer", request, updateResponse, new HttpStatusCode[] { HttpStatusCode.OK });
            }
            else
            {
                //setting/updating the task server capabilities

                reg.version = string.IsNullOrEmpty(taskServerSpecs.UpdateVersion) ? taskServerSpecs.ClarityVersion : taskServerSpecs.UpdateVersion;
                // Every capability field is overwritten with the same values a new registration
                // would get; externalId and any field not set here keep what the service returned.
                reg.office = taskConfig.Office;
                reg.allowMultipleWindowsSessions = taskConfig.AllowMultipleHostAppSessions;
                reg.maxNumberOfProcesses = taskConfig.MaxInstancesOfRevit;
                reg.AutodeskUser = taskServerSpecs.CurrentUser ?? "";
                reg.CadVersionsSupported = taskConfig.WhichRevit.Values.ToList();
                reg.timeZone = TimeZoneInfo.Local.StandardName;
                reg.autodeskUserExpiration = taskServerSpecs.TokenExpiration.ToString();
                reg.serverType = GetCloudServerType(this._taskServerType);
                reg.memorySize = (int)PerformanceInfo.GetTotalMemoryInMiB();
                reg.serverName = this.ServerName;
                reg.cpuInfo = PerformanceInfo.GetCPUInfo();
                reg.windowsUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                reg.maxMemoryConsumption = taskConfig.MaxRevitMemoryConsumptionPercentageAsInt;
                reg.TaskDefinitions = getTaskDefinitions(plugins);
                reg.ExternalIPAddress = PerformanceInfo.GetIPAddress();
                
                // The external id from the listing addresses the record to replace.
                var request = new RestRequest($"/TaskServer/{reg.externalId}", Method.Put);
                request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
                request.RequestFormat = DataFormat.Json;
                request.AddJsonBody(reg);
                var updateResponse = getRESTClient().Execute<CloudTaskServerRegistration>(request);
                // Refreshes the cached id so LookupRegistration targets this record.
                _serverToExternalId[$"{this.ServerName.ToLower()}___{CloudTaskManager.GetCloudServerType(this._taskServerType).ToString().ToLower()}"] = reg.externalId;
                checkResponse("AddTaskServer", request, updateResponse, new HttpStatusCode[] { HttpStatusCode.OK });
            }
        }
        /// <summary>
        /// Reads back the task definitions the service holds for this server and turns them into
        /// enabled plugins. With a cached external id it queries that record; otherwise it asks for
        /// every server and searches the list. Returns null when no record matches or it has no
        /// definitions, never an empty list in that case.
        /// </summary>
        IList<Plugin> ITaskManager.LookupRegistration()
        {
            IList<Plugin> list = new List<Plugin>();
            string externalId = "";
            string restEndpoint = "/TaskServer";
            // TryGetValue leaves externalId null when the key is missing, so the empty check
            // covers both the missing and the blank cases and falls back to the full listing.
            if (_serverToExternalId.TryGetValue($"{this.ServerName.ToLower()}___{CloudTaskManager.GetCloudServerType(this._taskServerType).ToString().ToLower()}", out externalId) && !string.IsNullOrEmpty(externalId))
            {
                restEndpoint = $"/TaskServer/{externalId}";
                Log.Info("lookup registration by name: " + restEndpoint);
            }
            var request = new RestRequest(restEndpoint, Method.Get);
            request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            var response = getRESTClient().Execute<List<CloudTaskServersRegistered>>(request);
            checkResponse("GetTaskServers", request, response, new HttpStatusCode[] { HttpStatusCode.OK });
            // Name is compared case-insensitively by lowering both sides; type is compared by enum
            // name, i.e. "Revit" or "Windows", and the first match wins.
            var serverReg = CloudTaskServersRegistered.FromJson(response.Content).FirstOrDefault(x => x.ServerName.ToLower() == this.ServerName.ToLower() &&
                                    x.ServerType == GetCloudServerType(this._taskServerType).ToString());

            if (serverReg?.TaskServerData?.TaskDefinitions != null)
            {
                // An empty Guid is not cached, so a record without an id keeps lookups on the full
                // listing.
                if (serverReg.ExternalId != Guid.Empty)
                {
                    _serverToExternalId[$"{ServerName.ToLower()}___{CloudTaskManager.GetCloudServerType(this._taskServerType).ToString().ToLower()}"] = serverReg.ExternalId.ToString();
                }

                foreach (var t in serverReg.TaskServerData.TaskDefinitions)
                {
                    // Plugins built here are always enabled and carry an empty JSON array as
                    // configuration; the cloud definitions' own configuration is not copied.
                    list.Add(new Plugin()
                    {
                        Category = t.Category.ToString(),
                        ConfigHeader = t.ConfigHeader,
                        Disabled = false,
                        Type = t.TaskType,
                        DisplayName = t.TaskDisplayName,
                        Configuration = "[]",
                        Extensions = t.Extensions.ToString(),
                        Platforms = t.Platforms.ToString(),
                    });
                }
                return list;
            }
            return null;
        }
        /// <summary>
        /// Requests only the first page of 50 available tasks, runs them through project-system
        /// filtering, and returns the surviving tasks as cloud tasks.
        /// </summary>
        public ICollection<Task> RetrieveSuitableTasks(string projectSystemFilter, bool enableUpgradeTasks)
        {
            var result = new List<Task>();
            var request = new RestRequest($"/Task/Available?pageNumber=1&pageSize=50", Method.Get)
            {
                RequestFormat = DataFormat.Json
            };
            request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            var response = getRESTClient().Execute(request);
            checkResponse("GetAvailableTasks", request, response, new HttpStatusCode[] { HttpStatusCode.OK });

            var typedResponse = JsonConvert.DeserializeObject<Clarity.DistributedTasks.ClarityCloud.Models.PagedResponse<List<CloudTask>>>(response.Content);
            var list = typedResponse.Data;

            // Each cloud task is reduced to the fields the filter needs, keeping its Id so
            // survivors can be matched back to the full record.
            var projectSystemTasks = list.Select(x => new ProjectSystemTask(x.Id, x.Scope.ToString(), x.ProjectSystem, x.TargetType, x.TypeName)).ToList();
            // An empty page returns null, not an empty collection, so callers must handle null.
            if (projectSystemTasks == null || projectSystemTasks.Count == 0)
            {
                return null;
            }

            // The filter can replace or shrink projectSystemTasks through the ref argument; its
            // return value says whether filtering applied.
            var rc = FilterByProjectSystemVersion(projectSystemFilter, this._taskServerType, enableUpgradeTasks, ref projectSystemTasks);

            // An Invalid result means the filter could not be applied, so every task on the page
            // is returned unfiltered.
            if (rc == TaskFiltering.TaskFilterProjectSystemValidity.Invalid)
            {
                foreach (var t in list)
                {
                    result.Add(Task.CreateCloudTask(t));
                }
            }
            else
            {
                _log?.Debug($"Filtering returned {projectSystemTasks.Count} available tasks");

                foreach (var pst in projectSystemTasks)
                {
                    // Each surviving entry is mapped back to its full cloud task by Id; the ids
                    // came from list, so a match exists.
                    result.Add(Task.CreateCloudTask(list.FirstOrDefault(x => x.Id == pst.Id)));
                }
            }
            return result;
        }
        /// <summary>
        /// Asks the service to claim the given task ids for processId and returns only the tasks it
        /// confirms. The response body is a list of claimed ids; ids not among tasksToClaim are
        /// ignored. Example: claiming 5, 7 and 9 with a reply of [7, 9] returns the Task objects
        /// for 7 and 9. journalFile is not sent.
        /// </summary>
        ICollection<Task> ITaskManager.ClaimTasks2(ICollection<Task> tasksToClaim, int processId, string journalFile)
        {
            getCloudAuthenticationToken(); //checking token expire; not doing anything with it...

            var result = new List<Task>();

            var request = new TaskClaimRequest()
            {
                TasksIds = tasksToClaim.Select(x => x.Id).ToList(),
                ProcessId = processId
            };
            var claimRequest = new RestRequest("/Task/Claim", Method.Put);
            claimRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            claimRequest.RequestFormat = DataFormat.Json;
            claimRequest.AddJsonBody(request);
            // The typed result is not used; the content is parsed separately as a list of ints
            // below.
            var response = getRESTClient().Execute<TaskClaimRequest>(claimRequest);
            checkResponse("ClaimTasks", claimRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
            var typedResponse = JsonConvert.DeserializeObject<List<int>>(response.Content);
            foreach (var t in typedResponse)
            {
                var task = tasksToClaim.FirstOrDefault(x => x.Id == t);
                if (task != null)
                {
                    result.Add(task);
                }
            }
            return result;
        }
        /// <summary>
        /// Returns true whenever checkResponse lets the call through; the task's status is set back
        /// to New on the service.
        /// </summary>
        bool ITaskManager.ResetTaskToNew(Task t)
        {
            var resetTaskRequest = new RestRequest($"/Status/New/{t.Id}", Method.Put);
            resetTaskRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            var response = getRESTClient().Execute(resetTaskRequest);
            checkResponse("StatusNew", resetTaskRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
            return true;
        }

        /// <summary>
        /// Completion is reported by moving the task to post-processing rather than to a final
        /// status; killed tasks are skipped, and true is returned either way.
        /// </summary>
        bool ITaskManager.SetTaskCompleted(Task t)
        {
            PostProcess(t);
            return true;
        }
        /// <summary>
        /// Sends the task id, message and error type name in the body alongside the id in the path.
        /// </summary>
        bool ITaskManager.SetTaskInErrored(Task t)
        {
            var updateErrorRequest = new RestRequest($"/Status/Errored/{t.Id}", Method.Put);
            updateErrorRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            updateErrorRequest.AddJsonBody(new TaskErrorRequest()
            {
                CurrentTaskId = t.Id,
                ErrorMessage = t.ErrorMessage,
                ErrorType = t.ErrorType.ToString()
            });

            var response = getRESTClient().Execute(updateErrorRequest);
            checkResponse("StatusErrored", updateErrorRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
            return true;
        }

        /// <summary>
        /// Killed tasks are left alone so their cancelled status on the service is not replaced by
        /// post-processing.
        /// </summary>
        private void PostProcess(Task t)
        {
            if (t.Status == TaskManagerConsts.TaskStatusEnum.Killed)
            {
                _log.Info($"Task {t.Id} was killed, skipping post process");
                return;
            }

            var postProcessTask = new RestRequest($"/Status/PostProcess/{t.Id}", Method.Put);
            postProcessTask.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            var response = getRESTClient().Execute(postProcessTask);
            checkResponse("StatusToPostProcess", postProcessTask, response, new HttpStatusCode[] { HttpStatusCode.OK });
        }

        /// <summary>
        /// Moves the task to InProgress on the service and returns true if checkResponse passes.
        /// </summary>
        bool ITaskManager.SetTaskInProgress(Task t)
        {
            var setTaskInProgressRequest = new RestRequest($"/Status/InProgress/{t.Id}", Method.Put);
            setTaskInProgressRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");

            var response = getRESTClient().Execute(setTaskInProgressRequest);
            checkResponse("StatusInProgress", setTaskInProgressRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
            return true;
        }

        /// <summary>
        /// Moves the task to Skipped on the service and returns true if checkResponse passes.
        /// </summary>
        bool ITaskManager.SetTaskSkipped(Task t)
        {
            var setTaskSkippedRequest = new RestRequest($"/Status/Skipped/{t.Id}", Method.Put);
            setTaskSkippedRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");

            var response = getRESTClient().Execute(setTaskSkippedRequest);
            checkResponse("StatusSkipped", setTaskSkippedRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
            return true;
        }

        /// <summary>
        /// Only requests cancellation by moving the task to Cancelling; the Cancelled status is set
        /// later by setCancelled once the service reports the cancel back through SendTaskLog.
        /// </summary>
        bool ITaskManager.SetTaskKilled(Task t)
        {
            var setTaskCancellingRequest = new RestRequest($"/Status/Cancelling/{t.Id}", Method.Put);
            setTaskCancellingRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");

            var response = getRESTClient().Execute(setTaskCancellingRequest);
            checkResponse("StatusInProgress", setTaskCancellingRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
            return true;
        }

        /// <summary>
        /// Posts one log line for a task and doubles as the cancellation check, since the service
        /// answers log posts with the task's cancel state. Ids already in _killedTasks are dropped
        /// with a warning. doNotDuplicate is not used here.
        /// </summary>
        void ITaskManager.SendTaskLog(int id, TaskEventLogEntry taskEventLogEntry, bool doNotDuplicate)
        {
            if (_killedTasks.Contains(id))
            {
                _log.Warn($"Task id {id} is in the process of cancelling. Will not send: {taskEventLogEntry.Message}");
                return;
            }
            var sendTaskLog = new RestRequest($"/Status/TaskLog", Method.Post);
            sendTaskLog.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            sendTaskLog.RequestFormat = DataFormat.Json;
            sendTaskLog.AddJsonBody(new TaskLogMessageRequest()
            {
                CurrentTaskId = id,
                LogEntry = taskEventLogEntry.Message,
                PercentComplete = 0 // not used by clarity
            });

            var responseSendLog = getRESTClient().Execute<TaskLogMessageResponse>(sendTaskLog);

            // Either signal starts cancellation: HTTP 205 Reset Content, or a successful reply
            // whose body names this task with IsCanceled set; in those cases checkResponse is not
            // called.
            if (responseSendLog.StatusCode == HttpStatusCode.ResetContent || checkHasBeenCancelled(id, responseSendLog))
            {
                // Added before any further request, so later log lines for this id are dropped
                // even if setCancelled or the callback throws.
                _killedTasks.Add(id);
                Log.Warn($"The current task {id} has been requested to be cancelled by users... Will mark as cancelled and then (cancel or shut down, as appropriate)");
                // The service is told the task is Cancelled first, then the local cancel action
                // runs.
                setCancelled(id);
                if (_taskCancelAction != null)
                {
                    Log.Warn($"Now performing task cancel action...");
                    _taskCancelAction(id);
                    Log.Warn($"Task cancel action completed.");
                }
            }
            else
            {
                checkResponse("SendTaskLog", sendTaskLog, responseSendLog, new HttpStatusCode[] { HttpStatusCode.OK });
            }
        }
        /// <summary>
        /// Lists tasks assigned to this task server, or to any task server when
        /// allProcessorsOnServer is true; the enum name is sent as the query value. Returns null
        /// when none are assigned.
        /// </summary>
        IList<Task> ITaskManager.RetrieveMyTasks(bool allProcessorsOnServer)
        {
            var target = allProcessorsOnServer ? QueryTaskServerAssignedType.ToAnyTaskServer : QueryTaskServerAssignedType.ToMyTaskServer;
            var request = new RestRequest($"/Task/Assigned?queryType={target.ToString()}", Method.Get)
            {
                RequestFormat = DataFormat.Json
            };

            request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            var response = getRESTClient().Execute(request);
            checkResponse("GetAsignedTasks", request, response, new HttpStatusCode[] { HttpStatusCode.OK });
            var r = JsonConvert.DeserializeObject<List<CloudTask>>(response.Content);
            if (r == null || r.Count == 0)
            {
                return null;
            }

            var tasks = new List<Task>();
            foreach (var t in r)
            {
                tasks.Add(Task.CreateCloudTask(t));
            }

            return tasks;
        }

        /// <summary>
        /// Uploads a result file, splitting it into MAX_CHUNK pieces when it is larger than one
        /// chunk. Any failure, including from the single-file path, is logged and rethrown.
        /// </summary>
        void IUploadCloud.UploadFilesInChunks(string taskId, string zipFile)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                // A null or empty id throws before the file is touched; "taskIsMissing" is the
                // parameter name in the exception.
                throw new System.ArgumentNullException("taskIsMissing");
            }
            try
            {
                /* we'll read the size of the file and then chunk the file to 4MB chunks */
                var fi = new FileInfo(zipFile);
                long totalZipSize = fi.Length;
                // Ceiling division with a floor of one part: 10,000,000 bytes gives (10,000,000 +
                // 3,999,999) / 4,000,000 = 3 parts of 4,000,000, 4,000,000 and 2,000,000 bytes; an
                // empty file gives Max(1, 0) = 1 and goes to the whole-file upload.
                int partCount = (int)Math.Max(1, (totalZipSize + MAX_CHUNK - 1) / MAX_CHUNK); // int division on purpose!
                // Files up to 4,000,000 bytes go through the single request at /Upload/{taskId}
                // instead of the chunk endpoint.
                if (partCount == 1)
                {
                    /** traditional file upload **/
                    ((IUploadCloud)this).UploadFiles(taskId, zipFile);
                }
                else
                {
                    /** chunk the file **/
                    bool last = false;
                    long numBytes = totalZipSize;
                    var part = 0;
                    long byteBegin = 0;
                    using (var sourceStream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new BinaryReader(sourceStream))
                        {
                            while (!last)
                            {
                                // numBytes is what remains, so the last chunk is the remainder,
                                // e.g. 2,000,000 in the example above.
                                var sizeBlock = (int)Math.Min(numBytes, MAX_CHUNK);
                                var buffer = reader.ReadBytes(sizeBlock);

                                _log.Info($"  => {fi.Name} Chunk #{part} (bytes {byteBegin} - {byteBegin + buffer.Length - 1} / {totalZipSize}");

                                var request = new RestRequest("/Upload/" + taskId + "/Chunk", Method.Post) { Timeout = RequestTimeout };
                                request.AddHeader("Content-Type", "multipart/form-data");
                                // Inclusive byte range over the whole file, e.g. the second chunk
                                // of a 10,000,000-byte file sends "bytes
                                // 4000000-7999999/10000000".
                                request.AddHeader("Content-Range", "bytes " + byteBegin.ToString() + "-" + (byteBegin + buffer.Length - 1).ToString() + "/" + totalZipSize.ToString());
                                // Part numbers start at zero; PartCount is the total, so the last
                                // part is PartCount - 1.
                                request.AddHeader("Part", part.ToString());
                                request.AddHeader("PartCount", partCount.ToString());
                                request.AddFile("file", buffer, Path.GetFileName(zipFile));
                                // A token is requested for every chunk, so a token that expires
                                // during a long upload can be replaced between chunks.
                                request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");

                                // The header values are rebuilt here only for logging; changing
                                // the request headers above needs the same change here to keep the
                                // log accurate.
                                var debug = new StringBuilder();
                                debug.AppendLine($"Content-Type: multipart/form-data");
                                debug.AppendLine($"Content-Length: {buffer.Length}");
                                debug.AppendLine($"Content-Range: bytes {byteBegin}-{byteBegin + buffer.Length - 1}/{totalZipSize}");
                                debug.AppendLine($"Part: {part}");
                                debug.AppendLine($"PartCount: {partCount}");
                                debug.AppendLine($"File: {Path.GetFileName(zipFile)}");
                                _log.Info("Request Headers: " + debug.ToString());

                                var response = getRESTClient().Execute(request);
                                checkResponse("UploadFileChunk", request, response, new HttpStatusCode[] { HttpStatusCode.OK });
                                // Advancing by the bytes actually read keeps the next
                                // Content-Range contiguous with this one.
                                byteBegin += buffer.Length;
                                numBytes = totalZipSize - byteBegin;
                                // ReadBytes has already advanced the stream by the same amount;
                                // setting the position explicitly keeps the stream and byteBegin
                                // in step.
                                reader.BaseStream.Position = byteBegin;
                                part++;
                                // The loop ends after exactly partCount requests, the count
                                // announced in every PartCount header.
                                last = part >= partCount;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception is logged separately so its stack trace is kept, then the
                // original exception is rethrown to the caller.
                _log.Error("Unable to upload files for task: " + taskId, ex);
                if (ex.InnerException != null)
                {
                    _log.Error("=> InnerException: " + taskId, ex.InnerException);
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the same chunked upload as UploadFilesInChunks, synchronously; the difference is
        /// that failures inside the try are logged and swallowed rather than rethrown. A missing
        /// task id still throws.
        /// </summary>
        void IUploadCloud.UploadFilesInChunksAsync(string taskId, string zipFile)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                throw new System.ArgumentNullException("taskIsMissing");
            }
            try
            {
                /* we'll read the size of the file and then chunk the file to 4MB chunks */
                var fi = new FileInfo(zipFile);
                long totalZipSize = fi.Length;
                int partCount = (int)Math.Max(1, (totalZipSize + MAX_CHUNK - 1) / MAX_CHUNK); // int division on purpose!
                if (partCount == 1)
                {
                    /** traditional file upload **/
                    ((IUploadCloud)this).UploadFiles(taskId, zipFile);
                }
                else
                {
                    /** chunk the file **/
                    bool last = false;
                    long numBytes = totalZipSize;
                    var part = 0;
                    long byteBegin = 0;
                    using (var sourceStream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new BinaryReader(sourceStream))
                        {
                            while (!last)
                            {
                                var sizeBlock = (int)Math.Min(numBytes, MAX_CHUNK);
                                var buffer = reader.ReadBytes(sizeBlock);

                                _log.Info($"  => {fi.Name} Chunk #{part} (bytes {byteBegin} - {byteBegin + buffer.Length - 1} / {totalZipSize}");

                                var request = new RestRequest("/Upload/" + taskId + "/Chunk", Method.Post) { Timeout = RequestTimeout };
                                request.AddHeader("Content-Type", "multipart/form-data");
                                request.AddHeader("Content-Range", "bytes " + byteBegin.ToString() + "-" + (byteBegin + buffer.Length - 1).ToString() + "/" + totalZipSize.ToString());
                                request.AddHeader("Part", part.ToString());
                                request.AddHeader("PartCount", partCount.ToString());
                                request.AddFile("file", buffer, Path.GetFileName(zipFile));
                                request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");

                                var debug = new StringBuilder();
                                debug.AppendLine($"Content-Type: multipart/form-data");
                                debug.AppendLine($"Content-Length: {buffer.Length}");
                                debug.AppendLine($"Content-Range: bytes {byteBegin}-{byteBegin + buffer.Length - 1}/{totalZipSize}");
                                debug.AppendLine($"Part: {part}");
                                debug.AppendLine($"PartCount: {partCount}");
                                debug.AppendLine($"File: {Path.GetFileName(zipFile)}");
                                _log.Info("Request Headers: " + debug.ToString());

                                var response = getRESTClient().Execute(request);
                                checkResponse("UploadFileChunk", request, response, new HttpStatusCode[] { HttpStatusCode.OK });
                                byteBegin += buffer.Length;
                                numBytes = totalZipSize - byteBegin;
                                reader.BaseStream.Position = byteBegin;
                                part++;
                                last = part >= partCount;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, so the caller sees no sign of a failed chunk beyond the
                // log.
                _log.Error("Unable to upload files for task: " + taskId, ex);
                if (ex.InnerException != null)
                {
                    _log.Error("=> InnerException: " + taskId, ex.InnerException);
                }
            }
        }
        
        /// <summary>
        /// Reads the whole file into memory and posts it in one multipart request to
        /// /Upload/{taskId}; failures are logged and rethrown.
        /// </summary>
        void IUploadCloud.UploadFiles(string taskId, string zipFile)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                throw new System.ArgumentNullException("taskIsMissing");
            }
            try
            {
                var solutionUploadRequest = new RestRequest("/Upload/" + taskId, Method.Post);
                solutionUploadRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
                solutionUploadRequest.AddFile("file", File.ReadAllBytes(zipFile), 
                    Path.GetFileName(zipFile));
                var response = getRESTClient().Execute(solutionUploadRequest);
                checkResponse("UploadFiles", solutionUploadRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
            }
            catch (System.Exception ex)
            {
                _log.Error("Unable to upload files for task: " + taskId, ex);
                throw;
            }
        }
        /// <summary>
        /// Starts a single-file upload without waiting for it; ExecuteAsync's task is not awaited
        /// and its response never reaches checkResponse.
        /// </summary>
        void IUploadCloud.UploadFilesAsync(string taskId, string zipFile)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                throw new System.ArgumentNullException("taskIsMissing");
            }
            try
            {
                var solutionUploadRequest = new RestRequest("/Upload/" + taskId, Method.Post);
                solutionUploadRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
                solutionUploadRequest.AddFile("file", File.ReadAllBytes(zipFile), Path.GetFileName(zipFile));
                var response = getRESTClient().ExecuteAsync(solutionUploadRequest);
            }
            catch (System.Exception ex)
            {
                // Only exceptions raised before the request starts, such as reading the file, are
                // caught and logged here; nothing is rethrown.
                _log.Error("Unable to upload files for task: " + taskId, ex);
            }
        }

        void ITaskManager.CleanUploadLocation(UploadDestinationEnum destination, string folderRelativePath)
        {
            /* cloud will clean up on its own */
        }

        IList<string> ITaskManager.GetDisabledPostTaskActions()
        {
            // Callers get null rather than an empty list.
            return null;
        }

        TaskPostAction ITaskManager.GetTaskPostAction(int id)
        {
            // Callers get null; no post action is looked up for cloud tasks.
            return null;
        }
        void ITaskManager.SendOutputFolderRoot(int id, string folderRoot)
        {
            throw new NotImplementedException();
        }

        void ITaskManager.SendTaskLogs(int id, List<TaskEventLogEntry> logs, bool doNotDuplicate)
        {
            throw new NotImplementedException();
        }
        IMetadataMapping ITaskManager.GetMetadataMappingMgr()
        {
            // Callers get null; no metadata mapping manager is provided.
            return null;
        }


        IList<ProjectFileFilter> ITaskManager.GetProjectFilters(string validProjectId)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// All three conditions must hold: a successful response, a body naming the same task id,
        /// and IsCanceled set; a reply about another task or with no body returns false.
        /// </summary>
        private bool checkHasBeenCancelled(int taskId, RestResponse<TaskLogMessageResponse> responseSendLog)
        {
            if (responseSendLog.IsSuccessful)
            {
                if (responseSendLog.Data != null && responseSendLog.Data.TaskId == taskId && responseSendLog.Data.IsCanceled)
                {
                    return true;
                }
            }
            return false;
        }

        bool ITaskManager.SendEmail(string v1, string emailRecipients, string v2, string content, bool v3)
        {
            throw new NotImplementedException();
        }
        string ITaskManager.GetOauthForProject(string projectId, string oauthType)
        {
            throw new NotImplementedException();
        }
        IList<PaperSize> ITaskManager.GetAllPaperSizes()
        {
            // Paper sizes come from the static list in the cloud models, not from a request.
            return Clarity.DistributedTasks.ClarityCloud.Models.PaperSizes.GetAll();

        }

        void ITaskManager.SendTaskServerAlert(TaskServerAlert alert)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Left empty; the version reaches the service in the body Register sends.
        /// </summary>
        void ITaskManager.UpdateTaskServerVersion(string clarityVersion, string updateVersion)
        {
        }

        WebProject[] ITaskManager.GetProjects()
        {
            throw new NotImplementedException();
        }

        string[] ITaskManager.GetProjectOffices()
        {
            throw new NotImplementedException();
        }
        ICollection<Task> ITaskManager.RetrieveSuitableTaskWithSecurityContext(string versionNumber, bool enableUpgradeTasks, string securityContext)
        {
            throw new NotSupportedException("Security Context is not suppored in Cloud!");
        }
        Task ITaskManager.GetTaskStatusDetailed(int taskId)
        {
            throw new NotSupportedException("No diagnostics supported in Cloud Task Servers!");
        }

        /// <summary>
        /// Factory that builds a manager with the same arguments as the constructor.
        /// </summary>
        public static ITaskManager GetTaskManager(HostConfig hc, string processorName, Action<int> taskCancelAction)
        {
            return new CloudTaskManager(hc, processorName, taskCancelAction);
        }
        /// <summary>
        /// A new settings manager is created on every call from the host name and processing type.
        /// </summary>
        public IServerSettings GetSettingsMgr()
        {
            return new CloudSettingsMgr(_hostConfig.HostName, _taskServerType);
        }
        /// <summary>
        /// Marks the task Cancelled on the service; called only from SendTaskLog after a cancel
        /// signal.
        /// </summary>
        private void setCancelled(int id)
        {
            var cancelTaskRequest = new RestRequest($"/Status/Cancelled/{id}", Method.Put);
            cancelTaskRequest.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");

            var response = getRESTClient().Execute(cancelTaskRequest);
            checkResponse("SetTaskCancelled", cancelTaskRequest, response, new HttpStatusCode[] { HttpStatusCode.OK });
        }

        /// <summary>
        /// Both values are constants: FIPS is always reported as enabled and uploads are not
        /// counted.
        /// </summary>
        public bool FIPSEnabled => true;
        public int ActiveUploads => 0;

        /// <summary>
        /// Returns the configuration from Register if set; otherwise reads it once and keeps it for
        /// later calls.
        /// </summary>
        private TaskConfiguration getTaskConfig()
        {
            if (TaskConfig != null)
            {
                return TaskConfig;
            }

            TaskConfig = TaskConfiguration.Read();
            return TaskConfig;
        }
        /// <summary>
        /// Created once from the task configuration, host name and processing type; later calls
        /// reuse the same instance.
        /// </summary>
        private ISecurityManager getSecurityManager()
        {
            if (_securityManager != null)
            {
                return _securityManager;
            }
            _securityManager = DistributedTasksFactory.GetSecurityManager(getTaskConfig(), _hostConfig.HostName, _taskServerType);
            return _securityManager;
        }

        /// <summary>
        /// SignIn runs on every request that needs a token; a null or empty token throws
        /// ApplicationException, so no request is sent with an empty bearer value.
        /// </summary>
        private string getCloudAuthenticationToken()
        {
            var authToken = getSecurityManager().SignIn(_hostConfig, true);
            if (string.IsNullOrEmpty(authToken))
            {
                throw new ApplicationException("Failed to authorize username with Clarity Cloud!");
            }
            return authToken;
        }

        /// <summary>
        /// Turns plugins into cloud task definitions. Comma lists are upper-cased and trimmed, e.g.
        /// platforms "Hybrid, Windows" becomes ["HYBRID", "WINDOWS"], and only definitions whose
        /// platforms contain HYBRID are kept. propsNotFound is shared through ref across all
        /// plugins, so names missing from any plugin's configuration are collected and logged once,
        /// including plugins the filter drops.
        /// </summary>
        private IList<TaskDefinitions> getTaskDefinitions(List<Plugin> plugins)
        {
            IList<string> propsNotFound = new List<string>();
            var r = plugins
                .Select(x => new TaskDefinitions()
                {
                    taskType = x.Type,
                    taskDisplayName = x.DisplayName,
                    category = x.Category,
                    configHeader = x.ConfigHeader,
                    platforms = x.Platforms.ToUpper().Split(',').Select(p => p.Trim()).ToList(),
                    scope = x.Scopes.ToUpper().Split(',').Select(p => p.Trim()).ToList(),
                    configuration = TaskHelper.TaskParametersAsJSON(x.Configuration, x.HasUserSpecificResources, ref propsNotFound),
                    extensions = x.Extensions.ToUpper().Split(',').Select(p => p.Trim()).ToList(),
                    engine = x.GetEngine()
                })
                .Where(x => x.platforms.Contains("HYBRID"))
                .ToList();
            if (propsNotFound.Count > 0)
            {
                _log.Error($"{propsNotFound.Count} properties were not found on Task JSON : {string.Join(",", propsNotFound)}");
            }
            return r;
        }

        /// <summary>
        /// Returns the raw JSON content for a project's models of one task type. A failed status is
        /// logged with request details and returns null, while a successful reply with empty
        /// content throws, so callers must handle both.
        /// </summary>
        public string GetProjectModels(string projectId, string typeName)
        {
            var request = new RestRequest($"/Task/Models/project/{projectId}/models?taskType={typeName}", Method.Get);
            request.AddHeader("Authorization", $"Bearer {getCloudAuthenticationToken()}");
            request.RequestFormat = DataFormat.Json;

            var response = getRESTClient().Execute(request);
            if (!response.IsSuccessful)
            {
                _log.Error($"Error when attempting Get Project Models for a task: {response.StatusCode}: {response.Content}");
                if (response.ErrorException != null)
                {
                    _log.Error("Error Exception:", response.ErrorException);

                    _log.Error($"Server: {response.Server}");
                    _log.Error($"Response URI: {response.ResponseUri}");
                    _log.Error($"Request: {response.Request.Resource}");
                }
                return null;
            }

            if (string.IsNullOrEmpty(response.Content))
            {
                throw new ApplicationException("Empty project model data returned?");
            }

            return response.Content;
        }
        /// <summary>
        /// Sends no request; logs a warning and returns false.
        /// </summary>
        public bool UpdateProjectModels(string projectId, ProjectTaskModelTargetUpdate update)
        {
            _log.Warn("Update Project Models is NOT implemented for Cloud Task Manager!");
            return false;
        }
    }
}
