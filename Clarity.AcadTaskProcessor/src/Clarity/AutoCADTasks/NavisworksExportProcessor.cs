using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Telsavia.PluginAPI;

namespace Clarity.AutoCADTasks
{
    /// <summary>
    /// AutoCADToNavisworks: exports the drawing to &lt;drawing&gt;.nwc in the output folder through the add-in's
    /// ClarityNWCOUT command, which takes the file from the document's "NavisWorksOutputFile" and the number of exports
    /// to wait for from its "TotalCommands" (the add-in's ClarityNavisworks waits for them once the task is done).
    /// </summary>
    public class NavisworksExportProcessor : DrawingTaskProcessor, ITaskProcessor, IWindowsPlugIn
    {
        public NavisworksExportProcessor() : base("AutoCADToNavisworks", "Exports the drawing to a Navisworks cache file.")
        {
        }

        protected override void Run(Task t, Document doc)
        {
            string nwc = Path.Combine(OutputFolder, Path.GetFileNameWithoutExtension(doc.Name) + ".nwc");
            doc.UserData["NavisWorksOutputFile"] = nwc;
            doc.UserData["TotalCommands"] = "1";
            doc.Editor.Command("ClarityNWCOUT");
            t.OutputFiles.Add(nwc);
        }
    }
}
