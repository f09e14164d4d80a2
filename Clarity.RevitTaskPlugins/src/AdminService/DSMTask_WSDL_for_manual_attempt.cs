namespace Telsavia.RevitTaskPlugins.AdminService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="AdminFault", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public class AdminFault : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] DetailsField;
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ExceptionField;
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Fault FaultField;
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ServerNameField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Details {
            get {
                return this.DetailsField;
            }
            set {
                if ((object.ReferenceEquals(this.DetailsField, value) != true)) {
                    this.DetailsField = value;
                    this.RaisePropertyChanged("Details");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Exception {
            get {
                return this.ExceptionField;
            }
            set {
                if ((object.ReferenceEquals(this.ExceptionField, value) != true)) {
                    this.ExceptionField = value;
                    this.RaisePropertyChanged("Exception");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Fault Fault {
            get {
                return this.FaultField;
            }
            set {
                if ((this.FaultField.Equals(value) != true)) {
                    this.FaultField = value;
                    this.RaisePropertyChanged("Fault");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServerName {
            get {
                return this.ServerNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ServerNameField, value) != true)) {
                    this.ServerNameField = value;
                    this.RaisePropertyChanged("ServerName");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ServerProperties", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class ServerPropertiesRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        public ServerPropertiesRequest() {
        }
        
        public ServerPropertiesRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ServerPropertiesResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class ServerPropertiesResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServerProperties ServerPropertiesResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public ServerPropertiesResponse() {
        }
        
        public ServerPropertiesResponse(Telsavia.RevitTaskPlugins.AdminService.ServerProperties ServerPropertiesResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.ServerPropertiesResult = ServerPropertiesResult;
            this.adminFault = adminFault;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Contents", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class ContentsRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativeFolderPath;
        
        public ContentsRequest() {
        }
        
        public ContentsRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativeFolderPath = relativeFolderPath;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ContentsResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class ContentsResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.FolderContents ContentsResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public ContentsResponse() {
        }
        
        public ContentsResponse(Telsavia.RevitTaskPlugins.AdminService.FolderContents ContentsResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.ContentsResult = ContentsResult;
            this.adminFault = adminFault;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="DirectoryData", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class DirectoryDataRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string serverName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativePath;
        
        public DirectoryDataRequest() {
        }
        
        public DirectoryDataRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string serverName, string relativePath) {
            this.sessionToken = sessionToken;
            this.serverName = serverName;
            this.relativePath = relativePath;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="DirectoryDataResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class DirectoryDataResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.DirectoryData DirectoryDataResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public DirectoryDataResponse() {
        }
        
        public DirectoryDataResponse(Telsavia.RevitTaskPlugins.AdminService.DirectoryData DirectoryDataResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.DirectoryDataResult = DirectoryDataResult;
            this.adminFault = adminFault;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="NewFolder", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class NewFolderRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativeFolderPath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string newFolderName;
        
        public NewFolderRequest() {
        }
        
        public NewFolderRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeFolderPath, string newFolderName) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativeFolderPath = relativeFolderPath;
            this.newFolderName = newFolderName;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="NewFolderResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class NewFolderResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.NewFolderData NewFolderResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public NewFolderResponse() {
        }
        
        public NewFolderResponse(Telsavia.RevitTaskPlugins.AdminService.NewFolderData NewFolderResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.NewFolderResult = NewFolderResult;
            this.adminFault = adminFault;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Delete", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class DeleteRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativePath;
        
        public DeleteRequest() {
        }
        
        public DeleteRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativePath = relativePath;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="DeleteResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class DeleteResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.DeleteData DeleteResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public DeleteResponse() {
        }
        
        public DeleteResponse(Telsavia.RevitTaskPlugins.AdminService.DeleteData DeleteResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.DeleteResult = DeleteResult;
            this.adminFault = adminFault;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Rename", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class RenameRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativePath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string oldName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public string newName;
        
        public RenameRequest() {
        }
        
        public RenameRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativePath, string oldName, string newName) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativePath = relativePath;
            this.oldName = oldName;
            this.newName = newName;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="RenameResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class RenameResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.RenameData RenameResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault;
        
        public RenameResponse() {
        }
        
        public RenameResponse(Telsavia.RevitTaskPlugins.AdminService.RenameData RenameResult, Telsavia.RevitTaskPlugins.AdminService.AdminFault adminFault) {
            this.RenameResult = RenameResult;
            this.adminFault = adminFault;
        }
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Paste", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class PasteRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string executingServerName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public string relativeSourcePath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public string relativeDestinationFolderPath;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        public Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
        public Telsavia.RevitTaskPlugins.AdminService.DuplicateOption duplicateOption;
        
        public PasteRequest() {
        }
        
        public PasteRequest(Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken sessionToken, string executingServerName, string relativeSourcePath, string relativeDestinationFolderPath, Telsavia.RevitTaskPlugins.AdminService.PasteAction pasteAction, Telsavia.RevitTaskPlugins.AdminService.DuplicateOption duplicateOption) {
            this.sessionToken = sessionToken;
            this.executingServerName = executingServerName;
            this.relativeSourcePath = relativeSourcePath;
            this.relativeDestinationFolderPath = relativeDestinationFolderPath;
            this.pasteAction = pasteAction;
            this.duplicateOption = duplicateOption;
        }
    }
}
