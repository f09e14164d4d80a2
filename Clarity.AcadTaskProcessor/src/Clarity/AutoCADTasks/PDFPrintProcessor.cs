using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using Telsavia.PluginAPI;

namespace Clarity.AutoCADTasks
{
    /// <summary>
    /// AutoCADPDF: plots the drawing's paper-space layouts, each to its own PDF in the output folder: named after the
    /// drawing and the layout, or, for the sheets of a sheet set (the Windows side's "SheetSetDetails": each drawing's
    /// layouts and their sheet titles), only the sheets' layouts, named after their titles.
    /// </summary>
    public class PDFPrintProcessor : DrawingTaskProcessor, ITaskProcessor, IWindowsPlugIn
    {
        public PDFPrintProcessor() : base("AutoCADPDF", "Plots the drawing's layouts to PDF files.")
        {
        }

        protected override void Run(Task t, Document doc)
        {
            Dictionary<string, string> sheets = sheetTitles(t, doc.Name);
            var layouts = new List<string>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (BlockTableRecord record in BlockRecords(tr, doc.Database).Where(r => r.IsLayout))
                {
                    var layout = (Layout)tr.GetObject(record.LayoutId, OpenMode.ForRead);
                    if (!layout.ModelType && (sheets == null || sheets.ContainsKey(layout.LayoutName)))
                        layouts.Add(layout.LayoutName);
                }
                tr.Commit();
            }
            if (layouts.Count == 0)
                throw new ApplicationException("The drawing has no layouts to plot.");

            foreach (string layout in layouts)
            {
                string name = sheets != null ? sheets[layout] : Path.GetFileNameWithoutExtension(doc.Name) + "-" + layout;
                string pdf = Path.Combine(OutputFolder, name + ".pdf");
                LayoutManager.Current.CurrentLayout = layout;
                doc.Editor.Command("_.-EXPORT", "_PDF", "_Current", "_No", pdf);
                if (!File.Exists(pdf))
                    throw new ApplicationException("Layout " + layout + " was not plotted to " + pdf);
                t.OutputFiles.Add(pdf);
            }
        }

        // Layout name to sheet title for this drawing, from the sheet set details; null when the task has none.
        private static Dictionary<string, string> sheetTitles(Task t, string drawing)
        {
            string details = t.GetParameterValue("SheetSetDetails", "");
            if (string.IsNullOrEmpty(details))
                return null;
            JToken sheet = JArray.Parse(details).FirstOrDefault(d =>
                string.Equals(Path.GetFileName((string)d["DwgFullPath"] ?? ""), Path.GetFileName(drawing), StringComparison.OrdinalIgnoreCase));
            return (sheet?["LayoutToName"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, string>();
        }
    }
}
