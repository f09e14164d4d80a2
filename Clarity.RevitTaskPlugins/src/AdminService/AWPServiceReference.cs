#pragma warning disable 1591

namespace Telsavia.RevitTaskPlugins.AdminService {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="PasteResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class PasteResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteData PasteResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public PasteResponse() {
        }
        
        public PasteResponse(Telsavia.RevitTaskPlugins.AdminService.PasteData PasteResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.PasteResult = PasteResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="PasteOnDestination", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class PasteOnDestinationRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingDestinationServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string sourceServer;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string relativeSourcePath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public string relativeDestinationPath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=6)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent;
        
        public PasteOnDestinationRequest() {
        }
        
        public PasteOnDestinationRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingDestinationServerName, string sourceServer, string relativeSourcePath, string relativeDestinationPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent) {
            this.sessionToken = sessionToken;
            this.executingDestinationServerName = executingDestinationServerName;
            this.sourceServer = sourceServer;
            this.relativeSourcePath = relativeSourcePath;
            this.relativeDestinationPath = relativeDestinationPath;
            this.pasteAction = pasteAction;
            this.pasteEvent = pasteEvent;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="PasteOnDestinationResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class PasteOnDestinationResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteOnDestinationData PasteOnDestinationResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public PasteOnDestinationResponse() {
        }
        
        public PasteOnDestinationResponse(Telsavia.RevitTaskPlugins.AdminService.PasteOnDestinationData PasteOnDestinationResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.PasteOnDestinationResult = PasteOnDestinationResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="PasteOnDestinationCancel", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class PasteOnDestinationCancelRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingDestinationServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string sourceServer;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string relativeSourcePath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public string relativeDestinationPath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=6)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent;
        
        public PasteOnDestinationCancelRequest() {
        }
        
        public PasteOnDestinationCancelRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingDestinationServerName, string sourceServer, string relativeSourcePath, string relativeDestinationPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent) {
            this.sessionToken = sessionToken;
            this.executingDestinationServerName = executingDestinationServerName;
            this.sourceServer = sourceServer;
            this.relativeSourcePath = relativeSourcePath;
            this.relativeDestinationPath = relativeDestinationPath;
            this.pasteAction = pasteAction;
            this.pasteEvent = pasteEvent;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="PasteOnDestinationCancelResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class PasteOnDestinationCancelResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteOnDestinationData PasteOnDestinationCancelResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public PasteOnDestinationCancelResponse() {
        }
        
        public PasteOnDestinationCancelResponse(Telsavia.RevitTaskPlugins.AdminService.PasteOnDestinationData PasteOnDestinationCancelResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.PasteOnDestinationCancelResult = PasteOnDestinationCancelResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="PasteOnSource", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class PasteOnSourceRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingSourceServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativeSourcePath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string destinationServer;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public string relativeDestinationPath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=6)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent;
        
        public PasteOnSourceRequest() {
        }
        
        public PasteOnSourceRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingSourceServerName, string relativeSourcePath, string destinationServer, string relativeDestinationPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.PasteEvent pasteEvent) {
            this.sessionToken = sessionToken;
            this.executingSourceServerName = executingSourceServerName;
            this.relativeSourcePath = relativeSourcePath;
            this.destinationServer = destinationServer;
            this.relativeDestinationPath = relativeDestinationPath;
            this.pasteAction = pasteAction;
            this.pasteEvent = pasteEvent;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="PasteOnSourceResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class PasteOnSourceResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteOnSourceData PasteOnSourceResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public PasteOnSourceResponse() {
        }
        
        public PasteOnSourceResponse(Telsavia.RevitTaskPlugins.AdminService.PasteOnSourceData PasteOnSourceResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.PasteOnSourceResult = PasteOnSourceResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Unlock", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class UnlockRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativePath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public bool pathMustExist;
        
        public UnlockRequest() {
        }
        
        public UnlockRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, bool pathMustExist) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativePath = relativePath;
            this.pathMustExist = pathMustExist;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UnlockResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class UnlockResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.UnlockData UnlockResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public UnlockResponse() {
        }
        
        public UnlockResponse(Telsavia.RevitTaskPlugins.AdminService.UnlockData UnlockResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.UnlockResult = UnlockResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CancelLock", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class CancelLockRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativePath;
        
        public CancelLockRequest() {
        }
        
        public CancelLockRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativePath = relativePath;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CancelLockResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class CancelLockResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.CancelLockData CancelLockResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public CancelLockResponse() {
        }
        
        public CancelLockResponse(Telsavia.RevitTaskPlugins.AdminService.CancelLockData CancelLockResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.CancelLockResult = CancelLockResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CurrentLockState", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class CurrentLockStateRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativePath;
        
        public CurrentLockStateRequest() {
        }
        
        public CurrentLockStateRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativePath = relativePath;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CurrentLockStateResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class CurrentLockStateResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.LockStateData CurrentLockStateResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public CurrentLockStateResponse() {
        }
        
        public CurrentLockStateResponse(Telsavia.RevitTaskPlugins.AdminService.LockStateData CurrentLockStateResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.CurrentLockStateResult = CurrentLockStateResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UnlockDescendents", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class UnlockDescendentsRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativeFolderPath;
        
        public UnlockDescendentsRequest() {
        }
        
        public UnlockDescendentsRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativeFolderPath = relativeFolderPath;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UnlockDescendentsResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class UnlockDescendentsResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.UnlockDescendentsData UnlockDescendentsResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public UnlockDescendentsResponse() {
        }
        
        public UnlockDescendentsResponse(Telsavia.RevitTaskPlugins.AdminService.UnlockDescendentsData UnlockDescendentsResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.UnlockDescendentsResult = UnlockDescendentsResult;
            this.adminFault = adminFault;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SaveAs", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class SaveAsRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string modelPath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string relativeModelPath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public bool isOverride;
        
        public SaveAsRequest() {
        }
        
        public SaveAsRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string modelPath, string relativeModelPath, bool isOverride) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.modelPath = modelPath;
            this.relativeModelPath = relativeModelPath;
            this.isOverride = isOverride;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SaveAsResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class SaveAsResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.SaveAsData SaveAsResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public SaveAsResponse() {
        }
        
        public SaveAsResponse(Telsavia.RevitTaskPlugins.AdminService.SaveAsData SaveAsResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.SaveAsResult = SaveAsResult;
            this.adminFault = adminFault;
        }
    }
}

#pragma warning restore 1591
