// Data contract of the model server's admin service (what the server sends stays in ExtensionData).
namespace Telsavia.RevitTaskPlugins.AdminService
{
    [System.Runtime.Serialization.DataContractAttribute(Name = "ModelData", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public partial class ModelData : System.Runtime.Serialization.IExtensibleDataObject
    {
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
