// Stand-in for a record of a drawing's symbol table (Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; internal set; }
    }
}
