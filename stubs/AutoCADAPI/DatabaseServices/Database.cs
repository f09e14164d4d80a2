// Stand-in for a drawing's database in the CAD drawing program (Autodesk.AutoCAD.DatabaseServices.Database).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database
    {
        internal Database(string fileName)
        {
            Filename = fileName;
        }

        public string Filename { get; }
    }
}
