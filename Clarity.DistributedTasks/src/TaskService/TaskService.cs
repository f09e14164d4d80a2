namespace Clarity.DistributedTasks.TaskService {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public enum TaskErrorType {
        
        Revit,
        
        System,
        
        NormalFailure,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public enum FileUploadDestination {
        
        Artifacts,
        
        Backups,
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public enum WebTaskScope {
        
        Server,
        
        Project,
        
        File,
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public enum WebTaskStatus {
        
        Unknown,
        
        New,
        
        InProgress,
        
        Completed,
        
        Error,
        
        Killed,
        
        Skipped,
        
        Claimed,
        
        Cancelling,
        
        Queued,
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebTaskParameter {
        
        public string Name { get; set; }
        
        public string Value { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebTaskEventLog {
        
        public System.DateTime DateCreated { get; set; }
        
        public string LogEntry { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebTaskPostAction {
        
        public string TypeName { get; set; }
        
        public WebTaskParameter[] Parameters { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebPaperSize {
        
        public string Name { get; set; }
        
        public string Unit { get; set; }
        
        public double Width { get; set; }
        
        public double Height { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public partial class WebTask {
        
        public int Id { get; set; }
        
        public string TypeName { get; set; }
        
        public string Target { get; set; }
        
        public string AbsoluteTarget { get; set; }
        
        public string TargetType { get; set; }
        
        public string Server { get; set; }
        
        public string Project { get; set; }
        
        public string ProjectExternalDatasource { get; set; }
        
        public string ExternalProjectId { get; set; }
        
        public string ProjectSystem { get; set; }
        
        public string Processor { get; set; }
        
        public int Priority { get; set; }
        
        public WebTaskScope Scope { get; set; }
        
        public WebTaskStatus Status { get; set; }
        
        public string Username { get; set; }
        
        public string Password { get; set; }
        
        public int RevitUserId { get; set; }
        
        public bool SpecificUserCredentials { get; set; }
        
        public string UserSpecificResources { get; set; }
        
        public string ErrorMessage { get; set; }
        
        public System.Nullable<int> ErrorNumber { get; set; }
        
        public System.Nullable<TaskErrorType> ErrorType { get; set; }
        
        public bool CreateActivity { get; set; }
        
        public string ActivityMessage { get; set; }
        
        public string ActivityURL { get; set; }
        
        public string ThumbnailURL { get; set; }
        
        public System.DateTime DateCreated { get; set; }
        
        public System.DateTime DateStarted { get; set; }
        
        public System.DateTime DateCompleted { get; set; }
        
        public bool HasActions { get; set; }
        
        public bool ProcessedPostAction { get; set; }
        
        public System.Nullable<int> FileLoadTime { get; set; }
        
        public System.Nullable<int> TaskProcessId { get; set; }
        
        public string LogFile { get; set; }
        
        public System.Nullable<int> ParentId { get; set; }
        
        public int[] ChildTasks { get; set; }
        
        public int RetryCount { get; set; }
        
        public string[] OutputFiles { get; set; }
        
        public WebTaskParameter[] TaskParameters { get; set; }
        
        public WebTaskEventLog[] Logs { get; set; }
    }
}
