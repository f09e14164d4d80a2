using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Telsavia.RevitTaskPlugins.AdminService
{
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name = "FolderContents", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [Serializable()]
    public class FolderContents : RelativePathData
    {
        [OptionalField()]
        private long DriveFreeSpaceField;

        [OptionalField()]
        private long DriveSpaceField;

        [OptionalField()]
        private FolderData[] FoldersField;

        [OptionalField()]
        private LockContext LockContextField;

        [OptionalField()]
        private LockState LockStateField;

        [OptionalField()]
        private ModelLockData[] ModelLocksInProgressField;

        [OptionalField()]
        private ModelData[] ModelsField;

        [DataMemberAttribute()]
        public long DriveFreeSpace
        {
            get
            {
                return DriveFreeSpaceField;
            }
            set
            {
                if ((DriveFreeSpaceField.Equals(value) != true))
                {
                    DriveFreeSpaceField = value;
                    RaisePropertyChanged("DriveFreeSpace");
                }
            }
        }

        [DataMemberAttribute()]
        public long DriveSpace
        {
            get
            {
                return DriveSpaceField;
            }
            set
            {
                if ((DriveSpaceField.Equals(value) != true))
                {
                    DriveSpaceField = value;
                    RaisePropertyChanged("DriveSpace");
                }
            }
        }

        [DataMemberAttribute()]
        public FolderData[] Folders
        {
            get
            {
                return FoldersField;
            }
            set
            {
                if ((object.ReferenceEquals(FoldersField, value) != true))
                {
                    FoldersField = value;
                    RaisePropertyChanged("Folders");
                }
            }
        }

        [DataMemberAttribute()]
        public LockContext LockContext
        {
            get
            {
                return LockContextField;
            }
            set
            {
                if ((object.ReferenceEquals(LockContextField, value) != true))
                {
                    LockContextField = value;
                    RaisePropertyChanged("LockContext");
                }
            }
        }

        [DataMemberAttribute()]
        public LockState LockState
        {
            get
            {
                return LockStateField;
            }
            set
            {
                if ((LockStateField.Equals(value) != true))
                {
                    LockStateField = value;
                    RaisePropertyChanged("LockState");
                }
            }
        }

        [DataMemberAttribute()]
        public ModelLockData[] ModelLocksInProgress
        {
            get
            {
                return ModelLocksInProgressField;
            }
            set
            {
                if ((object.ReferenceEquals(ModelLocksInProgressField, value) != true))
                {
                    ModelLocksInProgressField = value;
                    RaisePropertyChanged("ModelLocksInProgress");
                }
            }
        }

        [DataMemberAttribute()]
        public ModelData[] Models
        {
            get
            {
                return ModelsField;
            }
            set
            {
                if ((object.ReferenceEquals(ModelsField, value) != true))
                {
                    ModelsField = value;
                    RaisePropertyChanged("Models");
                }
            }
        }
    }

    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name = "ModelInfoData", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [Serializable()]
    public class ModelInfoData : RelativePathData
    {
        [OptionalField()]
        private System.Nullable<System.DateTime> DateCreatedField;

        [OptionalField()]
        private System.Nullable<System.DateTime> DateModifiedField;

        [OptionalField()]
        private string LastModifiedByField;

        [OptionalField()]
        private System.Guid ModelGUIDField;

        [OptionalField()]
        private long ModelSizeField;

        [OptionalField()]
        private long SupportSizeField;

        [DataMemberAttribute()]
        public System.Nullable<System.DateTime> DateCreated
        {
            get
            {
                return DateCreatedField;
            }
            set
            {
                if ((DateCreatedField.Equals(value) != true))
                {
                    DateCreatedField = value;
                    RaisePropertyChanged("DateCreated");
                }
            }
        }

        [DataMemberAttribute()]
        public System.Nullable<System.DateTime> DateModified
        {
            get
            {
                return DateModifiedField;
            }
            set
            {
                if ((DateModifiedField.Equals(value) != true))
                {
                    DateModifiedField = value;
                    RaisePropertyChanged("DateModified");
                }
            }
        }

        [DataMemberAttribute()]
        public string LastModifiedBy
        {
            get
            {
                return LastModifiedByField;
            }
            set
            {
                if ((object.ReferenceEquals(LastModifiedByField, value) != true))
                {
                    LastModifiedByField = value;
                    RaisePropertyChanged("LastModifiedBy");
                }
            }
        }

        [DataMemberAttribute()]
        public System.Guid ModelGUID
        {
            get
            {
                return ModelGUIDField;
            }
            set
            {
                if ((ModelGUIDField.Equals(value) != true))
                {
                    ModelGUIDField = value;
                    RaisePropertyChanged("ModelGUID");
                }
            }
        }

        [DataMemberAttribute()]
        public long ModelSize
        {
            get
            {
                return ModelSizeField;
            }
            set
            {
                if ((ModelSizeField.Equals(value) != true))
                {
                    ModelSizeField = value;
                    RaisePropertyChanged("ModelSize");
                }
            }
        }

        [DataMemberAttribute()]
        public long SupportSize
        {
            get
            {
                return SupportSizeField;
            }
            set
            {
                if ((SupportSizeField.Equals(value) != true))
                {
                    SupportSizeField = value;
                    RaisePropertyChanged("SupportSize");
                }
            }
        }
    }

    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name = "LockedDescendentsData", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [Serializable()]
    public class LockedDescendentsData : RelativePathData
    {
        [OptionalField()]
        private bool DescendentHasLockContextField;

        [OptionalField()]
        private string[] ItemsField;

        [DataMemberAttribute()]
        public bool DescendentHasLockContext
        {
            get
            {
                return DescendentHasLockContextField;
            }
            set
            {
                if ((DescendentHasLockContextField.Equals(value) != true))
                {
                    DescendentHasLockContextField = value;
                    RaisePropertyChanged("DescendentHasLockContext");
                }
            }
        }

        [DataMemberAttribute()]
        public string[] Items
        {
            get
            {
                return ItemsField;
            }
            set
            {
                if ((object.ReferenceEquals(ItemsField, value) != true))
                {
                    ItemsField = value;
                    RaisePropertyChanged("Items");
                }
            }
        }
    }

    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name = "ModelHistoryData", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [Serializable()]
    public class ModelHistoryData : RelativePathData
    {
        [OptionalField()]
        private ModelHistoryItem[] ItemsField;

        [DataMemberAttribute()]
        public ModelHistoryItem[] Items
        {
            get
            {
                return ItemsField;
            }
            set
            {
                if ((object.ReferenceEquals(ItemsField, value) != true))
                {
                    ItemsField = value;
                    RaisePropertyChanged("Items");
                }
            }
        }
    }

    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name = "LockStateData", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [Serializable()]
    public class LockStateData : AdminData
    {
        [OptionalField()]
        private LockContext LockContextField;

        [OptionalField()]
        private LockState LockStateField;

        [OptionalField()]
        private string PathField;

        [DataMemberAttribute()]
        public LockContext LockContext
        {
            get
            {
                return LockContextField;
            }
            set
            {
                if ((object.ReferenceEquals(LockContextField, value) != true))
                {
                    LockContextField = value;
                    RaisePropertyChanged("LockContext");
                }
            }
        }

        [DataMemberAttribute()]
        public LockState LockState
        {
            get
            {
                return LockStateField;
            }
            set
            {
                if ((LockStateField.Equals(value) != true))
                {
                    LockStateField = value;
                    RaisePropertyChanged("LockState");
                }
            }
        }

        [DataMemberAttribute()]
        public string Path
        {
            get
            {
                return PathField;
            }
            set
            {
                if ((object.ReferenceEquals(PathField, value) != true))
                {
                    PathField = value;
                    RaisePropertyChanged("Path");
                }
            }
        }
    }

    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name = "LockContext", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    [Serializable()]
    public class LockContext : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged
    {
        [NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [OptionalField()]
        private string ContextField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public string Context
        {
            get
            {
                return ContextField;
            }
            set
            {
                if ((object.ReferenceEquals(ContextField, value) != true))
                {
                    ContextField = value;
                    RaisePropertyChanged("Context");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
