/*
 * Counts entities, layers, layouts, block definitions and external references in one read
 * transaction, then writes the counts through the base class's WriteMetrics to Metrics.json.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Telsavia.PluginAPI;

namespace Clarity.AutoCADTasks
{
    /// <summary>
    /// AutoCADMetrics: measures the drawing (its model-space entities, layers, layouts, block definitions and external
    /// references) and writes the metrics to Metrics.json in the output folder.
    /// </summary>
    public class AutoCADMetricsProcessor : DrawingTaskProcessor, ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// CanProcess matches "AutoCADMetrics" in any letter case.
        /// </summary>
        public AutoCADMetricsProcessor() : base("AutoCADMetrics", "Measures the drawing's key performance indicators.")
        {
        }

        protected override void Run(Task t, Document doc)
        {
            Database db = doc.Database;
            var metrics = new Dictionary<string, float>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                List<BlockTableRecord> records = BlockRecords(tr, db);
                // Summing the per-class counts gives the total number of entities in model space.
                metrics["Entities"] = ModelSpaceEntities(tr, db).Values.Sum();
                metrics["Layers"] = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>().Count();
                // Layouts excludes model space. Blocks excludes every layout record, model space
                // included, and every external reference.
                metrics["Layouts"] = records.Count(r => r.IsLayout && r.Name != BlockTableRecord.ModelSpace);
                metrics["Blocks"] = records.Count(r => !r.IsLayout && !r.IsFromExternalReference);
                metrics["XRefs"] = records.Count(r => r.IsFromExternalReference);
                // The transaction only reads; metrics are written after it has closed.
                tr.Commit();
            }
            WriteMetrics(t, doc, metrics);
        }
    }
}
