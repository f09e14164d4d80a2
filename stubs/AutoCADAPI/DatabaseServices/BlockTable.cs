// Stand-in for a drawing's block table (Autodesk.AutoCAD.DatabaseServices.BlockTable): model space, the layouts'
// paper spaces, block definitions and external references.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockTable : SymbolTable
    {
    }
}
