/*
 * Counts model-space entities by DXF class name and reports, for each fixed label, the count of
 * its class, with 0 when none are present. The result goes to Metrics.json through WriteMetrics.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Telsavia.PluginAPI;

namespace Clarity.AutoCADTasks
{
    /// <summary>
    /// Civil3DMetrics: counts the drawing's Civil 3D objects in model space, by their DXF class, and writes the
    /// metrics to Metrics.json in the output folder.
    /// </summary>
    public class Civil3DMetricsProcessor : DrawingTaskProcessor, ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Maps each reported label to its DXF class name. Only model space is counted, and the
        /// lookup ignores letter case because ModelSpaceEntities builds its dictionary with
        /// OrdinalIgnoreCase.
        /// </summary>
        private static readonly Dictionary<string, string> CivilObjects = new Dictionary<string, string>
        {
            { "Alignments", "AECC_ALIGNMENT" }, { "Profiles", "AECC_PROFILE" }, { "Surfaces", "AECC_TIN_SURFACE" },
            { "Corridors", "AECC_CORRIDOR" }, { "Points", "AECC_COGO_POINT" }, { "Feature Lines", "AECC_FEATURE_LINE" },
            { "Pipes", "AECC_PIPE" }, { "Structures", "AECC_STRUCTURE" }
        };

        public Civil3DMetricsProcessor() : base("Civil3DMetrics", "Counts the drawing's Civil 3D objects.")
        {
        }

        protected override void Run(Task t, Document doc)
        {
            var metrics = new Dictionary<string, float>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Dictionary<string, int> entities = ModelSpaceEntities(tr, doc.Database);
                foreach (var civilObject in CivilObjects)
                    metrics[civilObject.Key] = entities.TryGetValue(civilObject.Value, out int count) ? count : 0;
                tr.Commit();
            }
            // Written after the read transaction is committed, with the drawing path, CAD version
            // and file size.
            WriteMetrics(t, doc, metrics);
        }
    }
}
