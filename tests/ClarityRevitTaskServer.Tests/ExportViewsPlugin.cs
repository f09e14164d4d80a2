using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;

namespace ClarityRevitTaskServer.Tests
{
    /// <summary>
    /// A modeller plug-in for the tests (until a real one of 021/022 compiles): exports the printable views of
    /// the model it is handed into its artifact folder, and remembers what it ran on.
    /// </summary>
    public class ExportViewsPlugin : ITaskProcessor, IRevitPlugin
    {
        public static string LastModel;
        public static string LastOutput;

        private Document _doc;
        private string _artifactFolder;

        protected virtual string TaskType => "ExportViews";

        public void GetPlugInOptions(PlugIn plugIn) => plugIn.Set(new[] { TaskType }, scopes: "File", platforms: "Revit");

        public bool CanProcess(string taskType) => taskType == TaskType;

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData) => true;

        public OpeningOptions GetOpenOptions(Task t) => OpeningOptions.DefaultOpeningOptions();

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _artifactFolder = artifactFolder;
        }

        public bool Execute(Task t)
        {
            var views = new ViewSet();
            foreach (var view in new FilteredElementCollector(_doc).OfClass(typeof(View)).ToElements().Cast<View>().Where(v => v.CanBePrinted))
            {
                views.Insert(view);
            }
            _doc.Export(_artifactFolder, _doc.Title + ".dwfx", views, new DWFXExportOptions());
            LastModel = _doc.Title;
            LastOutput = Path.Combine(_artifactFolder, _doc.Title + ".dwfx");
            t.OutputFiles.Add(LastOutput);
            return true;
        }
    }

    /// <summary>
    /// A plug-in of another task type, which must not be handed the task.
    /// </summary>
    public class OtherTypePlugin : ExportViewsPlugin
    {
        protected override string TaskType => "PrintSheets";
    }
}
