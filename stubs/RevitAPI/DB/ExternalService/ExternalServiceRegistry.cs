// Stand-in for the BIM modeller's API: the registry of external services (members come with the parts that call them).
namespace Autodesk.Revit.DB.ExternalService
{
    public static partial class ExternalServiceRegistry
    {
    }
}
