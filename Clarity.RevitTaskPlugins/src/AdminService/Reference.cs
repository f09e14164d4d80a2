namespace Telsavia.RevitTaskPlugins.AdminService {
    using System.Runtime.Serialization;
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceSessionToken", Namespace="http://Autodesk.Revit.RevitServer.DataContract.SessionToken")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.ServiceModelSessionToken))]
    public partial class ServiceSessionToken : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ClientMachineNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string OperationGUIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Telsavia.RevitTaskPlugins.AdminService.UserName UserNameField;
        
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
        public string ClientMachineName {
            get {
                return this.ClientMachineNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ClientMachineNameField, value) != true)) {
                    this.ClientMachineNameField = value;
                    this.RaisePropertyChanged("ClientMachineName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OperationGUID {
            get {
                return this.OperationGUIDField;
            }
            set {
                if ((object.ReferenceEquals(this.OperationGUIDField, value) != true)) {
                    this.OperationGUIDField = value;
                    this.RaisePropertyChanged("OperationGUID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Telsavia.RevitTaskPlugins.AdminService.UserName UserName {
            get {
                return this.UserNameField;
            }
            set {
                if ((object.ReferenceEquals(this.UserNameField, value) != true)) {
                    this.UserNameField = value;
                    this.RaisePropertyChanged("UserName");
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UserName", Namespace="http://Autodesk.Revit.RevitServer.DataContract.Model")]
    public partial class UserName : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;
        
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
        public string Name {
            get {
                return this.NameField;
            }
            set {
                if ((object.ReferenceEquals(this.NameField, value) != true)) {
                    this.NameField = value;
                    this.RaisePropertyChanged("Name");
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceModelSessionToken", Namespace="http://Autodesk.Revit.RevitServer.DataContract.SessionToken")]
    public partial class ServiceModelSessionToken : Telsavia.RevitTaskPlugins.AdminService.ServiceSessionToken {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Telsavia.RevitTaskPlugins.AdminService.ModelIdentity ModelIdentityField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Telsavia.RevitTaskPlugins.AdminService.ModelIdentity ModelIdentity {
            get {
                return this.ModelIdentityField;
            }
            set {
                if ((object.ReferenceEquals(this.ModelIdentityField, value) != true)) {
                    this.ModelIdentityField = value;
                    this.RaisePropertyChanged("ModelIdentity");
                }
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="AdminData", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.RelativePathData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.FolderContents))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.DirectoryData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.ModelInfoData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.NewFolderData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.DeleteData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.RenameData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.LockData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.UnlockData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.CancelLockData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.LockedDescendentsData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.UnlockDescendentsData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.ModelHistoryData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.PasteData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.PasteOnDestinationData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.PasteOnSourceData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.LockStateData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.SaveAsData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.ServerProperties))]
    public partial class AdminData : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RelativePathData", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.FolderContents))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.DirectoryData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.ModelInfoData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.NewFolderData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.DeleteData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.RenameData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.LockData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.UnlockData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.CancelLockData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.LockedDescendentsData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.UnlockDescendentsData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Telsavia.RevitTaskPlugins.AdminService.ModelHistoryData))]
    public partial class RelativePathData : Telsavia.RevitTaskPlugins.AdminService.AdminData {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PathField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Path {
            get {
                return this.PathField;
            }
            set {
                if ((object.ReferenceEquals(this.PathField, value) != true)) {
                    this.PathField = value;
                    this.RaisePropertyChanged("Path");
                }
            }
        }
    }
}
