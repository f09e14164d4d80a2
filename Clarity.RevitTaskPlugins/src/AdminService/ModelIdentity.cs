// Data contract of the model server's admin service (what the server sends stays in ExtensionData).
namespace Telsavia.RevitTaskPlugins.AdminService
{
    [System.Runtime.Serialization.DataContractAttribute(Name = "ModelIdentity", Namespace = "http://Autodesk.Revit.RevitServer.DataContract.SessionToken")]
    public partial class ModelIdentity : System.Runtime.Serialization.IExtensibleDataObject
    {
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
