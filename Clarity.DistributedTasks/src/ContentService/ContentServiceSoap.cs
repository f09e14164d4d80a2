namespace Clarity.DistributedTasks.ContentService {
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.CodeDom.Compiler;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.taskplatform.example/ContentService", ConfigurationName="ContentService.ContentServiceSoap")]
    internal interface ContentServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ContentService/GetAllCorpContent", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Clarity.DistributedTasks.ContentService.GetAllCorpContentResponse GetAllCorpContent(Clarity.DistributedTasks.ContentService.GetAllCorpContentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/ContentService/ReIndexContent", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Clarity.DistributedTasks.ContentService.ReIndexContentResponse ReIndexContent(Clarity.DistributedTasks.ContentService.ReIndexContentRequest request);
    }
}
