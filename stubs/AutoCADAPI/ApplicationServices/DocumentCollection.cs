// Stand-in for the CAD drawing program's open documents (Autodesk.AutoCAD.ApplicationServices.DocumentCollection).
namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}
