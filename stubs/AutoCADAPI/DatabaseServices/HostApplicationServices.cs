// Stand-in for the CAD drawing program's file finder (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices).
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        // Finds a file as given, else beside the drawing.
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (File.Exists(fileName))
                return Path.GetFullPath(fileName);
            string besideDrawing = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(database.Filename)), Path.GetFileName(fileName));
            if (File.Exists(besideDrawing))
                return besideDrawing;
            throw new FileNotFoundException("File not found: " + fileName, fileName);
        }
    }
}
