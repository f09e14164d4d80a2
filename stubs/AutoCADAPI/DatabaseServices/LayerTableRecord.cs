// Stand-in for a layer of a drawing (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LayerTableRecord : SymbolTableRecord
    {
    }
}
