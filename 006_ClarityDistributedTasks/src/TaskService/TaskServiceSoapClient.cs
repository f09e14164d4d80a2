namespace Clarity.DistributedTasks.TaskService
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebMetric {

        public string Name { get; set; }

        public float Value { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebProjectFileFilter {

        public bool Include { get; set; }

        public string FilterType { get; set; }

        public string Text { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebTaskServerAlert {

        public string TaskServerName { get; set; }

        public string AlertType { get; set; }

        public string AlertHeadline { get; set; }

        public string AlertMessage { get; set; }

        public WebTaskParameter[] MessageTokens { get; set; }
    }

    /// <summary>
    /// The central server's task service (TaskService.asmx). Every operation takes the token of a
    /// signed-in task server first.
    /// </summary>
    [ServiceContract(Namespace="http://www.taskplatform.example/TaskService", ConfigurationName="TaskService.TaskServiceSoap")]
    [XmlSerializerFormat(SupportFaults=true)]
    public interface TaskServiceSoap {

        [OperationContract]
        bool RegisterTaskServer(string token, string serverName, string processorType, string clarityVersion, string updateVersion, string office, Plugin[] plugins, int maxNumberOfProcesses, int maxMemoryConsumption, bool allowMultipleWinSessions);

        [OperationContract]
        Plugin[] LookupRegistration(string token, string serverName, string processorType);

        [OperationContract]
        void UpdateTaskServerVersion(string token, string serverName, string clarityVersion, string updateVersion);

        [OperationContract]
        void UpdateTaskServerStatus(string token, string serverName, string status);

        [OperationContract]
        WebTask[] RetrieveMyTasks(string token, string serverName, string processorType);

        [OperationContract]
        WebTask[] RetrieveSuitableTasks(string token, string serverName, string processorType, string projectSystem, string securityContext);

        [OperationContract]
        int[] ClaimTasks(string token, string serverName, string processorType, int[] taskIds, int processId, string journalFile);

        [OperationContract]
        bool UpdateTask(string token, WebTask task);

        [OperationContract]
        WebTask GetTask(string token, int taskId);

        [OperationContract]
        WebTaskPostAction GetTaskPostAction(string token, int taskId);

        [OperationContract]
        string[] GetDisabledPostTaskActions(string token);

        [OperationContract]
        void SendTaskLogs(string token, int taskId, WebTaskEventLog[] logs);

        [OperationContract]
        void SendOutputFolderRoot(string token, int taskId, string folderRoot);

        [OperationContract]
        void CleanUploadLocation(string token, FileUploadDestination destination, string path);

        [OperationContract]
        WebProjectFileFilter[] GetProjectFilters(string token, string projectId);

        [OperationContract]
        bool SendEmail(string token, string subject, string recipients, string sender, string content, bool isHtml);

        [OperationContract]
        WebPaperSize[] GetAllPaperSizes(string token);

        [OperationContract]
        void SendTaskServerAlert(string token, WebTaskServerAlert alert);

        [OperationContract]
        string[] GetProjectOffices(string token);

        [OperationContract]
        string GetProjectModels(string token, string projectId, string typeName);

        [OperationContract]
        bool UpdateProjectModels(string token, string projectId, string oldUrn, string newUrn, string newGuid);

        [OperationContract]
        string GetOauthForProject(string token, string projectId, string oauthType);

        [OperationContract]
        string GetMetadataMapping(string token, string destination);

        [OperationContract]
        void SendModelPerformance(string token, string modelId, string user, string revitVersion, string metric, string accelerator, float value, DateTime start, long fileSize, string clarityProjectId);

        [OperationContract]
        bool SendModelMetrics(string token, string application, string modelId, string user, string version, WebMetric[] metrics, DateTime date, long fileSize, string clarityProjectId);

        [OperationContract]
        bool SendModelClassification(string token, string modelId, string classification);

        [OperationContract]
        void UpdateModelViewerURN(string token, string projectId, string target, string objectId);

        [OperationContract]
        void UpdateModelPriority(string token, string projectId, string path, int priority);

        [OperationContract]
        string UpdateModelExport(string token, string projectId, string projectName, Guid modelId, string modelExternalId, string fullPath, DateTime exportedDate);
    }

    internal class TaskServiceSoapClient : ClientBase<TaskServiceSoap>
    {
        public TaskServiceSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        internal TaskServiceSoap Service => Channel;
    }
}
