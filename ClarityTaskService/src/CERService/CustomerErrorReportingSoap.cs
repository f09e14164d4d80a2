using System;

namespace ClarityTaskService.CERService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://www.vendor.example/webservices/20090601", ConfigurationName = "CERService.CustomerErrorReportingSoap")]
    public interface CustomerErrorReportingSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.vendor.example/webservices/20090601/ReportError", ReplyAction = "*")]
        ClarityTaskService.CERService.ReportErrorResponse ReportError(ClarityTaskService.CERService.ReportErrorRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.vendor.example/webservices/20090601/ReportError", ReplyAction = "*")]
        System.Threading.Tasks.Task<ClarityTaskService.CERService.ReportErrorResponse> ReportErrorAsync(ClarityTaskService.CERService.ReportErrorRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.vendor.example/webservices/20090601/SendFeedback", ReplyAction = "*")]
        ClarityTaskService.CERService.SendFeedbackResponse SendFeedback(ClarityTaskService.CERService.SendFeedbackRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.vendor.example/webservices/20090601/SendFeedback", ReplyAction = "*")]
        System.Threading.Tasks.Task<ClarityTaskService.CERService.SendFeedbackResponse> SendFeedbackAsync(ClarityTaskService.CERService.SendFeedbackRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.vendor.example/webservices/20090601/SendDiagnostics", ReplyAction = "*")]
        ClarityTaskService.CERService.SendDiagnosticsResponse SendDiagnostics(ClarityTaskService.CERService.SendDiagnosticsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.vendor.example/webservices/20090601/SendDiagnostics", ReplyAction = "*")]
        System.Threading.Tasks.Task<ClarityTaskService.CERService.SendDiagnosticsResponse> SendDiagnosticsAsync(ClarityTaskService.CERService.SendDiagnosticsRequest request);
    }
}
