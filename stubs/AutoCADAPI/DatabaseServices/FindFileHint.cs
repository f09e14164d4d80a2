// Stand-in for the CAD drawing program's file-search hint (Autodesk.AutoCAD.DatabaseServices.FindFileHint).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint
    {
        Default,
        XRefDrawing
    }
}
