namespace Telsavia.RevitTaskPlugins.AdminService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DuplicateOption", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum DuplicateOption {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CopyIncrement = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Merge = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Replace = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PasteAction", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum PasteAction {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Copy = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Move = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PasteEvent", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum PasteEvent {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Start = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Cancel = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Clear = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EndWithSuccess = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EndWithCancel = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EndWithFailure = 5,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ProductVersion", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum ProductVersion {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Version2011 = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Version2012 = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Version2013 = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServerRole", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum ServerRole {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Host = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Accelerator = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Admin = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotARevitServer = 3,
    }
}
