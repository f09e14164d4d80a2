using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Telsavia.PluginAPI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Clarity.AutoCADTasks
{
    /// <summary>
    /// A task's work inside the CAD program. The add-in's Controller finds the processor by the task's type, hands it
    /// the output folder of the run (the ExecuteContext's) and the task, whose OriginalPath is the drawing the script
    /// opened; the processor works on that drawing through the CAD program's API and leaves in the output folder what
    /// the Windows side's plug-in (Clarity.AutoCADPlugins) reads back. Each processor declares ITaskProcessor and
    /// IWindowsPlugIn itself: the TypeLoader creates every type that implements them.
    /// </summary>
    public abstract class DrawingTaskProcessor
    {
        private readonly string _taskType;
        private readonly string _description;

        protected DrawingTaskProcessor(string taskType, string description)
        {
            _taskType = taskType;
            _description = description;
        }

        protected string OutputFolder { get; private set; }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(new[] { _taskType }, "", "File", _description, "", false, "", null, "AUTOCAD", "AutoCAD", _taskType, false, "DWG");
        }

        public bool CanProcess(string taskType)
        {
            return string.Equals(taskType, _taskType, StringComparison.OrdinalIgnoreCase);
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public void Initialize(ExecuteContext context, PluginExtraData pluginExtraData)
        {
            OutputFolder = context.ArtifactFolder;
        }

        public bool Execute(Task t)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                t.AddToLog(_taskType + " on " + t.OriginalPath, true);
                Run(t, doc);
                t.AddToLog(_taskType + " wrote " + t.OutputFiles.Count + " file(s) to " + OutputFolder, true);
                return true;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = _taskType + " failed on " + t.OriginalPath + ": " + ex.Message;
                t.AddToLog(t.ErrorMessage, true);
                return false;
            }
        }

        protected abstract void Run(Task t, Document doc);

        /// <summary>The records of the drawing's block table: model space, the layouts' spaces, blocks and external references.</summary>
        protected static List<BlockTableRecord> BlockRecords(Transaction tr, Database db)
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var records = new List<BlockTableRecord>();
            foreach (ObjectId id in blocks)
                records.Add((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead));
            return records;
        }

        /// <summary>Model space's entities, counted by their DXF class name.</summary>
        protected static Dictionary<string, int> ModelSpaceEntities(Transaction tr, Database db)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in BlockRecords(tr, db).First(r => r.Name == BlockTableRecord.ModelSpace))
            {
                string dxfName = id.ObjectClass.DxfName;
                counts[dxfName] = counts.TryGetValue(dxfName, out int n) ? n + 1 : 1;
            }
            return counts;
        }

        /// <summary>
        /// Writes Metrics.json into the output folder, as the metrics plug-ins read it back (Clarity.Data.MetricData):
        /// the drawing, the CAD release, the drawing's size and each metric's value.
        /// </summary>
        protected void WriteMetrics(Task t, Document doc, Dictionary<string, float> metrics)
        {
            string file = Path.Combine(OutputFolder, "Metrics.json");
            var data = new
            {
                ModelId = t.OriginalPath,
                Version = Application.Version.ToString(),
                FileSize = File.Exists(doc.Database.Filename) ? new FileInfo(doc.Database.Filename).Length : 0,
                Metrics = metrics
            };
            File.WriteAllText(file, JsonConvert.SerializeObject(data, Formatting.Indented));
            t.OutputFiles.Add(file);
        }
    }
}
