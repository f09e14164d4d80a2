using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Telsavia.PluginAPI;

namespace Clarity.AutoCADTasks
{
    /// <summary>
    /// AutoCADeTransmit: packs the drawing and the drawings it references (its external references) into
    /// &lt;drawing&gt;.zip in the output folder; a reference keeps its path below the drawing's folder, one elsewhere
    /// goes in by its name. A reference that cannot be found is logged and left out.
    /// </summary>
    public class ETransmitProcessor : DrawingTaskProcessor, ITaskProcessor, IWindowsPlugIn
    {
        public ETransmitProcessor() : base("AutoCADeTransmit", "Packs the drawing with the files it references.")
        {
        }

        protected override void Run(Task t, Document doc)
        {
            Database db = doc.Database;
            string drawing = Path.GetFullPath(db.Filename);
            string folder = Path.GetDirectoryName(drawing) + Path.DirectorySeparatorChar;
            string package = Path.Combine(OutputFolder, Path.GetFileNameWithoutExtension(drawing) + ".zip");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            using (var zip = new ZipArchive(new FileStream(package, FileMode.Create), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(drawing, Path.GetFileName(drawing));
                foreach (BlockTableRecord xref in BlockRecords(tr, db).Where(r => r.IsFromExternalReference))
                {
                    string file;
                    try
                    {
                        file = HostApplicationServices.Current.FindFile(xref.PathName, db, FindFileHint.XRefDrawing);
                    }
                    catch (FileNotFoundException)
                    {
                        t.AddToLog("Reference " + xref.Name + " not found: " + xref.PathName, true);
                        continue;
                    }
                    string entry = file.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? file.Substring(folder.Length) : Path.GetFileName(file);
                    zip.CreateEntryFromFile(file, entry.Replace(Path.DirectorySeparatorChar, '/'));
                    t.AddToLog("Packed reference " + xref.Name + ": " + entry, false);
                }
                tr.Commit();
            }
            t.OutputFiles.Add(package);
        }
    }
}
