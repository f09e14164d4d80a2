namespace Telsavia.RevitTaskPlugins.AdminService {


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.FlagsAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ModelLockOptions", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum ModelLockOptions : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Read = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Write = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Priority = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DestroyOldContents = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeleteFileOnFailure = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Impatient = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Quiet = 64,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NonExclusiveReadOrWrite = 128,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Untransacted = 256,
    }
}
