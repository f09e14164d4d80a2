// Data contract of the model server's admin service (what the server adds stays in ExtensionData).
namespace Telsavia.RevitTaskPlugins.AdminService
{
    [System.Runtime.Serialization.DataContractAttribute(Name = "UnlockDescendentsData", Namespace = "http://schemas.datacontract.org/2004/07/DataStorage.Admin.Service")]
    public partial class UnlockDescendentsData : RelativePathData
    {
    }
}
