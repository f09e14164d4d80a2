namespace Clarity.DistributedTasks.DataSheetService {
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.CodeDom.Compiler;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.taskplatform.example/DatasheetServices", ConfigurationName="DataSheetService.DatasheetServicesSoap")]
    internal interface DatasheetServicesSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/DatasheetServices/GetDataSheetItems", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string[] GetDataSheetItems(string serviceToken, string category, string template, string projectId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/DatasheetServices/GetDataSheetTables", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet GetDataSheetTables(string serviceToken, string category, string template, string projectId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/DatasheetServices/GetDataSheetPrintable", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetDataSheetPrintable(string serviceToken, string category, string template, string projectId, string uniqueId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/DatasheetServices/GetDataSheetTemplates", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string[] GetDataSheetTemplates(string serviceToken, string category, string projectId);
    }
}
