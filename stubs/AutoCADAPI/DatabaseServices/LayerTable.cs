// Stand-in for a drawing's layer table (Autodesk.AutoCAD.DatabaseServices.LayerTable).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LayerTable : SymbolTable
    {
    }
}
