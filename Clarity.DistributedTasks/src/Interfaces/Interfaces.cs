/*
 * Declares contracts for task lifecycle and claiming, global and server settings, security and
 * OAuth tokens, model metrics reporting, and cloud or on-premises uploads, all as interfaces with
 * no behavior of their own. ITaskManager is the hub: it exposes server state as read-only
 * properties and hands out IServerSettings and IMetadataMapping through GetSettingsMgr and
 * GetMetadataMappingMgr. Proxies and AdminService are aliases whose types appear in many
 * signatures.
 */
using Clarity.DistributedTasks.TransformProcess;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AdminService = Clarity.DistributedTasks.AdminService;
using Proxies = Clarity.DistributedTasks.Proxies;

namespace Clarity.DistributedTasks.Interfaces
{
    /// <summary>
    /// Both methods take the task with its WorkItemTransform and report the outcome as a bool.
    /// </summary>
    public interface IDesignAutomationTaskManager
    {
        bool SetDesignAutomationTaskCompleted(Task dTask, WorkItemTransform workItemTransform);
        bool SetDesignAutomationTaskErrored(Task dTask, WorkItemTransform workItemTransform);
    }
    public interface IGlobalTaskConfiguration
    {
        /// <summary>
        /// Properties are addressed by string name, so a misspelled name still compiles.
        /// </summary>
        bool ReadGlobalSettings(string host, bool secure);
        bool IsLocked(string propName);
        bool IsDefault(string propName);
        string Value(string propName);
    }
    public interface IKeyValueStoreManager
    {
        string GetKeyValueStore(string oAuthType);
        void SetKeyValueStore(string key, string body);
    }
    public interface ILocalModelInfoTaskManager
    {
        /// <summary>
        /// The two SendModelPerformance overloads differ in the sixth argument, a TimeSpan duration
        /// or a float value; an int such as 3 converts implicitly to float but not to TimeSpan, so
        /// it selects the second overload.
        /// </summary>
        void SendModelPerformance(string modelId, string user, string revitVersion, string operation, string accelerator, TimeSpan span, DateTime start, long fileSize, string clarityProjectId);
        void SendModelPerformance(string modelId, string user, string revitVersion, string metric, string accelerator, float val, DateTime start, long fileSize, string clarityProjectId);
        /// <summary>
        /// Metrics travel as a name-to-float dictionary, so each metric name appears at most once
        /// per call.
        /// </summary>
        bool SendAutoCADMetrics(string modelId, string user, string version, Dictionary<string, float> metrics, DateTime utcNow, long fileSize, string clarityProjectId);
        bool SendModelMetrics(string modelId, string user, string version, Dictionary<string, float> metrics, DateTime now, long fileSize, string clarityProjectId);
        bool SendModelMetric(string modelid, string user, string version, string metricName, float failCount, DateTime utcNow, long filesize, string clarityProjectId);
        bool SendModelClassification(string modelId, string classification);
        void UpdateModelViewerURN(string projectId, string target, string objectId);
        void UpdateModelPriority(string projectId, string path, int priority);
        Task<string> UpdateModelExport(string projectId, string projectName, Guid modelId, string modelExternalId, string fullPath, DateTime exportedDate);
    }
    public interface ILocalStatusTaskManager
    {
        void UpdateTaskServerStatus(string status);
    }
    public interface IMetadataMapping
    {
        string GetMetadataMapping(string destination);
    }
    /// <summary>
    /// Each token call has a global form keyed by oAuthType and a ForProject form that adds a
    /// project id; Get calls return a Proxies.OAuthToken, Refresh calls a bool.
    /// </summary>
    public interface IOAuthManager
    {
        Proxies.OAuthToken GetOAuthToken(string oAuthType);
        Proxies.OAuthToken GetOAuthTokenForProject(string projectId, string oAuthType);
        bool RefreshOAuthToken(string oAuthType);
        bool RefreshOAuthTokenForProject(string projectId, string oAuthType);
    }
    public interface IProjectPluginSettings
    {
        Dictionary<string, string> GetProjectSettings(string projectType, string projectId);
    }
    /// <summary>
    /// TenantName is read-only here; SignIn takes the host configuration and a FIPS flag and
    /// returns a string.
    /// </summary>
    public interface ISecurityManager
    {
        Proxies.SecurityManifest GetSecurityManifest(string source, string clarityProjectId);
        string GetServerName(string userName, bool secure);
        bool SetupFIPSFromServerManifest(string hostName, string password, bool secure);
        string SignIn(HostConfig hc, bool FIPSEncryption);
        string TenantName { get; }
    }
    public interface IServerSettings
    {
        /// <summary>
        /// logAsError defaults to true, so callers must pass false to change it.
        /// </summary>
        IList<Proxies.SystemSetting> GetServerSettings(string category, bool logAsError = true);
        string LookupServerSetting(string name);
        bool LookupServerSettingBool(string name, bool defaultValue);
        string[] LookupProjectSettings(string projectId, string category, string[] names);
        Dictionary<string, string> LookupClarityProjectSettings(string projectId);
        string ParseServerUrl(Task t, string pattern);
    }
    public interface ITaskApi
    {
        /// <summary>
        /// Results come back keyed by int, so each requested id is looked up rather than matched by
        /// position.
        /// </summary>
        IDictionary<int, Task> GetTaskStatuses(IList<int> taskIds);
        /// <summary>
        /// Only taskScheduleId is required, since target defaults to an empty string and the
        /// overrides to null; the IList&lt;int&gt; result may hold zero or several entries.
        /// </summary>
        IList<int> CreateTask(string taskScheduleId, string target = "", Dictionary<string, string> taskParameterOverrides=null);
    }
    /// <summary>
    /// Read-only properties expose server state and configuration; the methods span retrieval,
    /// claiming, status changes, logging, uploads and project queries.
    /// </summary>
    public interface ITaskManager
    {
        TaskManagerConsts.TaskServerLocation TaskServerLocation { get; }
        int RecentExceptions { get; }
        string ServerName { get; }
        string CentralServer { get; }
        TaskConfiguration TaskConfig { get; }
        int ActiveUploads { get; } 
        bool FIPSEnabled { get; }
        IServerSettings GetSettingsMgr();
        IMetadataMapping GetMetadataMappingMgr();
        /// <summary>
        /// processId defaults to 0 and journalFile to null, so both may be omitted.
        /// </summary>
        ICollection<Task> ClaimTasks2(ICollection<Task> tasksToClaim, int processId = 0, string journalFile = null);
        TaskPostAction GetTaskPostAction(int id);
        void Register(Proxies.TaskServerRegistrationSpecifications taskServerSpecs, TaskConfiguration taskConfig, List<Plugin> plugins);

        /// <summary>
        /// allProcessorsOnServer defaults to false; the two retrieval methods after it take no
        /// defaults.
        /// </summary>
        IList<Task> RetrieveMyTasks(bool allProcessorsOnServer = false);
        ICollection<Task> RetrieveSuitableTasks(string projectSystemFilter, bool allowUpgrade);

        ICollection<Task> RetrieveSuitableTaskWithSecurityContext(string versionNumber, bool enableUpgradeTasks, string securityContext);
        /// <summary>
        /// doNotDuplicate defaults to false in both the single and the batch form, so duplicate
        /// suppression is opt-in.
        /// </summary>
        void SendTaskLog(int id, Proxies.TaskEventLogEntry taskEventLogEntry, bool doNotDuplicate = false);
        void SendTaskLogs(int id, List<Proxies.TaskEventLogEntry> logs, bool doNotDuplicate = false);
        /// <summary>
        /// Each status setter takes the task object and returns a bool that callers can check.
        /// </summary>
        bool SetTaskCompleted(Task currentTask);
        bool SetTaskInErrored(Task t);
        bool SetTaskKilled(Task t);
        bool SetTaskInProgress(Task currentTask);
        bool SetTaskSkipped(Task t);
        bool ResetTaskToNew(Task t);
        Task GetTaskStatusDetailed(int taskId);
        IList<string> GetDisabledPostTaskActions();
        /// <summary>
        /// Uses the same TaskManager.UploadDestinationEnum as IUploadOnPrem, so both address one
        /// set of destinations.
        /// </summary>
        void CleanUploadLocation(TaskManager.UploadDestinationEnum destination, string folderRelativePath);
        void SendOutputFolderRoot(int id, string folderRoot);
        IList<Telsavia.Tasks.ProjectFileFilter> GetProjectFilters(string validProjectId);
        IList<Plugin> LookupRegistration();
        /// <summary>
        /// Only emailRecipients and content have descriptive names; v1 and v2 are strings and v3 a
        /// bool, passed by position.
        /// </summary>
        bool SendEmail(string v1, string emailRecipients, string v2, string content, bool v3);
        IList<Proxies.PaperSize> GetAllPaperSizes();
        void SendTaskServerAlert(Proxies.TaskServerAlert alert);
        void UpdateTaskServerVersion(string clarityVersion, string updateVersion);
        AdminService.WebProject[] GetProjects();
        string[] GetProjectOffices();
        string GetProjectModels(string projectId, string typeName);
        bool UpdateProjectModels(string projectId, Proxies.ProjectTaskModelTargetUpdate update);
        string GetOauthForProject(string projectId, string oauthType);
    }
    /// <summary>
    /// Cloud uploads address one zip file by task id; all four variants return void, the Async ones
    /// included, so callers get no Task to await.
    /// </summary>
    public interface IUploadCloud
    {
        void UploadFilesInChunks(string taskId, string zipFile);
        void UploadFilesInChunksAsync(string taskId, string zipFile);
        void UploadFiles(string taskId, string zipFile);
        void UploadFilesAsync(string taskId, string zipFile);
    }
    /// <summary>
    /// On-premises uploads take a destination, several file names and a target path, in the same
    /// four chunked-or-whole, plain-or-Async variants as the cloud interface.
    /// </summary>
    public interface IUploadOnPrem
    {
        void UploadFilesInChunksAsync(TaskManager.UploadDestinationEnum destination, string[] filenames, string targetPathName);
        void UploadFilesInChunks(TaskManager.UploadDestinationEnum destination, string[] filenames, string targetPathName);
        void UploadFilesAsync(TaskManager.UploadDestinationEnum destination, string[] filenames, string targetPathName);
        void UploadFiles(TaskManager.UploadDestinationEnum destination, string[] filenames, string targetPathName);
    }
    public interface IWorksetManager
    {
        /// <summary>
        /// Worksets are looked up by external project id plus model name.
        /// </summary>
        IList<Proxies.Workset> GetWorksets(string projectExternalId, string modelName);
    }
}
