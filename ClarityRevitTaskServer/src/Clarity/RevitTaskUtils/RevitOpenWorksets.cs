using System;
using Autodesk.Revit.DB;

namespace Clarity.RevitTaskUtils
{
    /// <summary>
    /// Which worksets a model was opened with, and a report of the worksets of an opened model.
    /// </summary>
    public static class RevitOpenWorksets
    {
        public enum WorksetTypeToOpen
        {
            Unknown,
            ALL,
            NONE,
            SPECIFIED,
            OPEN_ALL = ALL,
            OPEN_SPECIFIED_WORKSETS = SPECIFIED
        }

        /// <summary>
        /// Logs how the worksets were asked to open, then each user workset of the document and whether it is open.
        /// </summary>
        public static void PrintWorksets(Document doc, WorksetTypeToOpen openType, Action<string> log)
        {
            if (doc == null || !doc.IsWorkshared)
            {
                return;
            }

            var worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets();
            log($"Worksets requested: {openType}. The model has {worksets.Count} user worksets:");
            foreach (var workset in worksets)
            {
                log($"  {workset.Name} ({workset.Id}): {(workset.IsOpen ? "open" : "closed")}");
            }
        }
    }
}
