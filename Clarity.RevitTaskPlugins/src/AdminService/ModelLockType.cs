namespace Telsavia.RevitTaskPlugins.AdminService {


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ModelLockType", Namespace="http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public enum ModelLockType : int {

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Data = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Permissions = 1,
    }
}
