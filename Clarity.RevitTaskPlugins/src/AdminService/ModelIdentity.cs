// Data contract of the model server's admin service, written from its uses in the client (what the server sends stays in ExtensionData).
namespace Telsavia.RevitTaskPlugins.AdminService
{
    [System.Runtime.Serialization.DataContractAttribute(Name = "ModelIdentity", Namespace = "http://Autodesk.Revit.RevitServer.DataContract.SessionToken")]
    public partial class ModelIdentity : System.Runtime.Serialization.IExtensibleDataObject
    {
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
