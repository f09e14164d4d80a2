namespace Clarity.DistributedTasks.OAuthService {
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.CodeDom.Compiler;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.taskplatform.example/OAuthService", ConfigurationName="OAuthService.OAuthSoap")]
    public interface OAuthSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/OAuthService/GetOAuthToken", ReplyAction="*")]
        Clarity.DistributedTasks.OAuthService.GetOAuthTokenResponse GetOAuthToken(Clarity.DistributedTasks.OAuthService.GetOAuthTokenRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/OAuthService/GetOAuthTokenForProject", ReplyAction="*")]
        Clarity.DistributedTasks.OAuthService.GetOAuthTokenForProjectResponse GetOAuthTokenForProject(Clarity.DistributedTasks.OAuthService.GetOAuthTokenForProjectRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/OAuthService/RefreshOAuthToken", ReplyAction="*")]
        Clarity.DistributedTasks.OAuthService.RefreshOAuthTokenResponse RefreshOAuthToken(Clarity.DistributedTasks.OAuthService.RefreshOAuthTokenRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.taskplatform.example/OAuthService/RefreshOAuthTokenForProject", ReplyAction="*")]
        Clarity.DistributedTasks.OAuthService.RefreshOAuthTokenForProjectResponse RefreshOAuthTokenForProject(Clarity.DistributedTasks.OAuthService.RefreshOAuthTokenForProjectRequest request);
    }
}
