// Stand-in for the CAD drawing program's file finder (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices).
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        // Finds a file as given, else from the drawing's folder (a relative path), else by its name beside the drawing.
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (File.Exists(fileName))
                return Path.GetFullPath(fileName);
            string drawingFolder = Path.GetDirectoryName(Path.GetFullPath(database.Filename));
            string fromDrawing = Path.Combine(drawingFolder, fileName.Replace('\\', Path.DirectorySeparatorChar));
            if (File.Exists(fromDrawing))
                return Path.GetFullPath(fromDrawing);
            string besideDrawing = Path.Combine(drawingFolder, Path.GetFileName(fileName.Replace('\\', Path.DirectorySeparatorChar)));
            if (File.Exists(besideDrawing))
                return besideDrawing;
            throw new FileNotFoundException("File not found: " + fileName, fileName);
        }
    }
}
