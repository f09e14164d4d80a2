namespace Clarity.DistributedTasks.HealthServices {
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;
    using System.CodeDom.Compiler;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.taskplatform.example/ServerHealth", ConfigurationName="HealthServices.HealthServicesSoap")]
    internal interface HealthServicesSoap
    {
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.taskplatform.example/ServerHealth/TrackLocalServer", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        void TrackLocalServer(string machineName, string externalIpAddress, string internalIpAddress);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/TrackServerHealth", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool TrackServerHealth(string certificateName, Diagnostic[] diagnostics);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/TrackRevitPerformance", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool TrackRevitPerformance(string revitUsername, string modelIdentifier, string revitVersion, string operation, string fromMachine, string accelerator, long fileSize, float duration, System.DateTime dateCreated);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/TrackRevitMetric", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool TrackRevitMetric(string revitUsername, string modelIdentifier, string revitVersion, string operation, string fromMachine, string accelerator, long fileSize, float metric, System.DateTime dateCreated);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/TrackRevitMetrics", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool TrackRevitMetrics(string revitUsername, string modelIdentifier, string revitVersion, string[] operations, string fromMachine, string accelerator, long fileSize, float[] metrics, System.DateTime dateCreated);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/TrackAutoCADPerformance", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool TrackAutoCADPerformance(string revitUsername, string modelIdentifier, string revitVersion, string operation, string fromMachine, string accelerator, long fileSize, float duration, System.DateTime dateCreated);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/TrackAutoCADMetric", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool TrackAutoCADMetric(string revitUsername, string modelIdentifier, string revitVersion, string operation, string fromMachine, string accelerator, long fileSize, float metric, System.DateTime dateCreated);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/TrackAutoCADMetrics", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool TrackAutoCADMetrics(string revitUsername, string modelIdentifier, string revitVersion, string[] operations, string fromMachine, string accelerator, long fileSize, float[] metrics, System.DateTime dateCreated);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/RevitWarningEncountered", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Clarity.DistributedTasks.HealthServices.RevitWarningEncounteredResponse RevitWarningEncountered(Clarity.DistributedTasks.HealthServices.RevitWarningEncounteredRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/GetRevitWarnings", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Clarity.DistributedTasks.HealthServices.GetRevitWarningsResponse GetRevitWarnings(Clarity.DistributedTasks.HealthServices.GetRevitWarningsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/RefreshModelMeticsSummary", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Clarity.DistributedTasks.HealthServices.RefreshModelMeticsSummaryResponse RefreshModelMeticsSummary(Clarity.DistributedTasks.HealthServices.RefreshModelMeticsSummaryRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ServerHealth/GetModelMetrics", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Clarity.DistributedTasks.HealthServices.WebMetric[] GetModelMetrics(string modelId, bool withGuidanceOnly);
    }
}
