// Stand-in for the BIM modeller's API: the callback asked how to go on when a cloud model opens with a
// conflict. The stand-in's cloud models open without conflicts, so it never calls it.
namespace Autodesk.Revit.DB
{
    public interface IOpenFromCloudCallback
    {
    }
}
