namespace Clarity.DistributedTasks.SecurityService {
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.CodeDom.Compiler;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.taskplatform.example/Security", ConfigurationName="SecurityService.SecuritySoap")]
    internal interface SecuritySoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/Security/ClaritySignIn", ReplyAction="*")]
        Clarity.DistributedTasks.SecurityService.ClaritySignInResponse ClaritySignIn(Clarity.DistributedTasks.SecurityService.ClaritySignInRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/Security/AuthenticateClarityUser", ReplyAction="*")]
        Clarity.DistributedTasks.SecurityService.AuthenticateClarityUserResponse AuthenticateClarityUser(Clarity.DistributedTasks.SecurityService.AuthenticateClarityUserRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/Security/ResetPassword", ReplyAction="*")]
        Clarity.DistributedTasks.SecurityService.ResetPasswordResponse ResetPassword(Clarity.DistributedTasks.SecurityService.ResetPasswordRequest request);
    }
}
