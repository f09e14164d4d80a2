using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;

namespace Telsavia.RevitTaskPlugins.AdminService
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "Lock", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LockRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string executingServerName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public string relativePath;

        public LockRequest()
        {
        }

        public LockRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath)
        {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativePath = relativePath;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "LockResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LockResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Telsavia.RevitTaskPlugins.AdminService.LockData LockResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;

        public LockResponse()
        {
        }

        public LockResponse(Telsavia.RevitTaskPlugins.AdminService.LockData LockResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            this.LockResult = LockResult;
            this.adminFault = adminFault;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "LockedDescendents", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LockedDescendentsRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string executingServerName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public string relativeFolderPath;

        public LockedDescendentsRequest()
        {
        }

        public LockedDescendentsRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath)
        {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativeFolderPath = relativeFolderPath;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "LockedDescendentsResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LockedDescendentsResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Telsavia.RevitTaskPlugins.AdminService.LockedDescendentsData LockedDescendentsResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;

        public LockedDescendentsResponse()
        {
        }

        public LockedDescendentsResponse(Telsavia.RevitTaskPlugins.AdminService.LockedDescendentsData LockedDescendentsResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            this.LockedDescendentsResult = LockedDescendentsResult;
            this.adminFault = adminFault;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "ModelHistory", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class ModelHistoryRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string executingServerName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public string relativeModelPath;

        public ModelHistoryRequest()
        {
        }

        public ModelHistoryRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeModelPath)
        {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativeModelPath = relativeModelPath;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "ModelHistoryResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class ModelHistoryResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Telsavia.RevitTaskPlugins.AdminService.ModelHistoryData ModelHistoryResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;

        public ModelHistoryResponse()
        {
        }

        public ModelHistoryResponse(Telsavia.RevitTaskPlugins.AdminService.ModelHistoryData ModelHistoryResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault)
        {
            this.ModelHistoryResult = ModelHistoryResult;
            this.adminFault = adminFault;
        }
    }
}
