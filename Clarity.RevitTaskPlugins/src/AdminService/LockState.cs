namespace Telsavia.RevitTaskPlugins.AdminService {


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LockState", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum LockState : int {

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unlocked = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Locked = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        HasLockedAncestor = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        HasLockedDescendent = 3,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unlocking = 4,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Locking = 5,
    }
}
