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
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.taskplatform.example/TaskService")]
    public enum FileUploadDestination {
        
        Artifacts,
        
        Backups,
    }
}
