using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace Clarity.RevitTaskUtils.ConfigDataCollection
{
    /// <summary>
    /// Writes what a model task found in the model it ran on (release, model, worksharing, worksets, views) as
    /// ModelConfigData.json into the task's output, for the cloud to show with the task.
    /// </summary>
    public static class PopulateModelData
    {
        public const string FileName = "ModelConfigData.json";

        public static void SerializeRevitPopulatedValues(Application app, Document doc, Telsavia.PluginAPI.Task task, string outputLocation)
        {
            var worksets = doc.IsWorkshared
                ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().Select(w => new { w.Name, w.IsOpen }).ToList<object>()
                : new System.Collections.Generic.List<object>();
            var data = new
            {
                TaskId = task.Id,
                task.TypeName,
                RevitVersion = app.VersionNumber,
                Model = doc.Title,
                doc.PathName,
                doc.IsWorkshared,
                doc.IsDetached,
                Worksets = worksets,
                Views = new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements().Select(v => v.Name).ToList(),
            };

            Directory.CreateDirectory(outputLocation);
            File.WriteAllText(Path.Combine(outputLocation, FileName), JsonConvert.SerializeObject(data, Formatting.Indented));
        }
    }
}
