// Stand-in for the BIM modeller's API: extensible storage schemas (members come with the parts that call them).
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Schema
    {
    }
}
