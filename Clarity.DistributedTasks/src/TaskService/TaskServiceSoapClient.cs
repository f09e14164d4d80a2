/*
 * Describes the SOAP side of the central task service: a few XML-typed data classes, a WCF service
 * contract whose operations all take a token string as their first argument, and a client that
 * exposes a channel for that contract. A caller builds TaskServiceSoapClient with a binding and an
 * endpoint address, then calls operations through Service, which hands back the Channel of the
 * Helpers.SoapClient base. Each call is serialized with the XmlSerializer and sent under the
 * Action string on its attribute. The data classes here and the ones in TaskService.cs carry
 * XmlType attributes with the service namespace, so property names and that namespace decide how
 * requests and replies map onto them.
 */
namespace Clarity.DistributedTasks.TaskService
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebMetric {

        /// <summary>
        /// Name half of each entry in the WebMetric array that SendModelMetrics sends.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A single-precision float, so a metric keeps only about seven significant digits on its
        /// way to the server.
        /// </summary>
        public float Value { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebProjectFileFilter {

        /// <summary>
        /// Filters come back as an array from GetProjectFilters; nothing in this file interprets
        /// Include, FilterType or Text.
        /// </summary>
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

        /// <summary>
        /// MessageTokens reuses the WebTaskParameter name/value pair, so tokens go out in the same
        /// XML shape as task parameters.
        /// </summary>
        public WebTaskParameter[] MessageTokens { get; set; }
    }

    /// <summary>
    /// The central server's task service (TaskService.asmx). Every operation takes the token of a
    /// signed-in task server first.
    /// </summary>
    [ServiceContract(Namespace="http://www.taskplatform.example/TaskService", ConfigurationName="TaskService.TaskServiceSoap")]
    [XmlSerializerFormat(SupportFaults=true)]
    public interface TaskServiceSoap {

        /// <summary>
        /// The Action string is what travels in the request, so renaming a method here leaves the
        /// call unchanged on the wire, while editing the string changes which operation the server
        /// is asked for. ReplyAction "*" accepts a reply whatever its action header says, and
        /// SupportFaults lets fault details be read with the XmlSerializer as well.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/RegisterTaskServer", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        bool RegisterTaskServer(string token, string serverName, string processorType, string clarityVersion, string updateVersion, string office, Plugin[] plugins, int maxNumberOfProcesses, int maxMemoryConsumption, bool allowMultipleWinSessions);

        /// <summary>
        /// Takes the same server name and processor type pair that RegisterTaskServer sends, and
        /// answers with a Plugin array.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/LookupRegistration", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        Plugin[] LookupRegistration(string token, string serverName, string processorType);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/UpdateTaskServerVersion", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void UpdateTaskServerVersion(string token, string serverName, string clarityVersion, string updateVersion);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/UpdateTaskServerStatus", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void UpdateTaskServerStatus(string token, string serverName, string status);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/RetrieveMyTasks", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        WebTask[] RetrieveMyTasks(string token, string serverName, string processorType);

        /// <summary>
        /// Adds a project system and a security context to the server and processor pair that
        /// RetrieveMyTasks sends.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/RetrieveSuitableTasks", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        WebTask[] RetrieveSuitableTasks(string token, string serverName, string processorType, string projectSystem, string securityContext);

        /// <summary>
        /// Sends the task ids together with a process id and a journal file, and gets back an int
        /// array of its own; the contract does not tie the returned ids to the ones sent.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/ClaimTasks", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        int[] ClaimTasks(string token, string serverName, string processorType, int[] taskIds, int processId, string journalFile);

        /// <summary>
        /// Sends the whole WebTask object and answers only with a bool, while GetTask fetches a
        /// single task by its id.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/UpdateTask", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        bool UpdateTask(string token, WebTask task);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetTask", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        WebTask GetTask(string token, int taskId);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetTaskPostAction", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        WebTaskPostAction GetTaskPostAction(string token, int taskId);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetDisabledPostTaskActions", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        string[] GetDisabledPostTaskActions(string token);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/SendTaskLogs", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void SendTaskLogs(string token, int taskId, WebTaskEventLog[] logs);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/SendOutputFolderRoot", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void SendOutputFolderRoot(string token, int taskId, string folderRoot);

        /// <summary>
        /// The XmlSerializer writes enum values by member name, so renaming Artifacts or Backups
        /// changes the value the server receives.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/CleanUploadLocation", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void CleanUploadLocation(string token, FileUploadDestination destination, string path);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetProjectFilters", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        WebProjectFileFilter[] GetProjectFilters(string token, string projectId);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/SendEmail", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        bool SendEmail(string token, string subject, string recipients, string sender, string content, bool isHtml);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetAllPaperSizes", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        WebPaperSize[] GetAllPaperSizes(string token);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/SendTaskServerAlert", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void SendTaskServerAlert(string token, WebTaskServerAlert alert);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetProjectOffices", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        string[] GetProjectOffices(string token);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetProjectModels", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        string GetProjectModels(string token, string projectId, string typeName);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/UpdateProjectModels", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        bool UpdateProjectModels(string token, string projectId, string oldUrn, string newUrn, string newGuid);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetOauthForProject", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        string GetOauthForProject(string token, string projectId, string oauthType);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/GetMetadataMapping", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        string GetMetadataMapping(string token, string destination);

        /// <summary>
        /// Sends value as a float and returns nothing, while SendModelMetrics sends a whole
        /// WebMetric array and returns a bool.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/SendModelPerformance", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void SendModelPerformance(string token, string modelId, string user, string revitVersion, string metric, string accelerator, float value, DateTime start, long fileSize, string clarityProjectId);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/SendModelMetrics", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        bool SendModelMetrics(string token, string application, string modelId, string user, string version, WebMetric[] metrics, DateTime date, long fileSize, string clarityProjectId);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/SendModelClassification", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        bool SendModelClassification(string token, string modelId, string classification);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/UpdateModelViewerURN", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void UpdateModelViewerURN(string token, string projectId, string target, string objectId);

        [OperationContract(Action = "http://www.taskplatform.example/TaskService/UpdateModelPriority", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        void UpdateModelPriority(string token, string projectId, string path, int priority);

        /// <summary>
        /// Carries the model both as a Guid and as an external id string, and returns a string.
        /// </summary>
        [OperationContract(Action = "http://www.taskplatform.example/TaskService/UpdateModelExport", ReplyAction = "*"), XmlSerializerFormat(SupportFaults = true)]
        string UpdateModelExport(string token, string projectId, string projectName, Guid modelId, string modelExternalId, string fullPath, DateTime exportedDate);
    }

    /// <summary>
    /// Internal, so only this assembly builds it; the binding and address go straight to the base
    /// constructor, and no defaults are chosen here.
    /// </summary>
    internal class TaskServiceSoapClient : Helpers.SoapClient<TaskServiceSoap>
    {
        public TaskServiceSoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// The typed channel from the base class; each interface method called through it makes one
        /// SOAP request.
        /// </summary>
        internal TaskServiceSoap Service => Channel;
    }
}
