// Stand-in for the CAD drawing program's geometry (Autodesk.AutoCAD.Geometry): a point, so the namespace exists.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
    }
}
