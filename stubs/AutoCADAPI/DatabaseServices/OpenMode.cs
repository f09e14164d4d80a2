// Stand-in for how an object is opened in a transaction (Autodesk.AutoCAD.DatabaseServices.OpenMode).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }
}
