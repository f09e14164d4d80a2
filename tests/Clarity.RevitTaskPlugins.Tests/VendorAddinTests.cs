using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Clarity.DistributedTasks;
using Telsavia.RevitTaskPlugins;
using Xunit;

namespace Clarity.RevitTaskPlugins.Tests
{
    // Plug-ins that run the vendors' add-ins, loaded into the modeller stand-in's session from their manifests (the
    // Addins folder of stubs/RevitHost), each on its own copy of a model, as the controller hands them their task.
    public class VendorAddinTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "VendorAddinTests." + Guid.NewGuid().ToString("N"));
        private readonly string _model;
        private readonly Document _doc;

        public VendorAddinTests()
        {
            _model = Path.Combine(Directory.CreateDirectory(_folder).FullName, "Campus.rvt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Campus.rvt"), _model);
            var app = new Application(Path.Combine(_folder, "journal.txt"));
            var ui = new UIControlledApplication(app);
            foreach (var addin in RevitHost.AddinManifests.LoadFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addins"), ui))
                addin.OnStartup(ui);
            _doc = app.OpenDocumentFile(_model);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // COBie: the COBie extension's command fills the sheets from the model (its setup in the project information),
        // and the workbook made from the extension's template holds the components with their spaces.
        [Fact]
        public void CobieExportWritesTheModelsSheetsIntoTheWorkbook()
        {
            var task = execute(new COBieExport(), "COBieExport", ("Filename", "[Document]-COBie.xlsx"));

            var workbook = Path.Combine(_folder, "artifacts", "COBie", "Campus-COBie.xlsx");
            Assert.Equal(new[] { workbook }, task.OutputFiles);
            using (var zip = ZipFile.OpenRead(workbook))
            using (var strings = new StreamReader(zip.GetEntry("xl/sharedStrings.xml").Open()))
            {
                var text = strings.ReadToEnd();
                Assert.Contains("Fume Hood [300]", text);
                Assert.Contains("Lab Exhaust", text);
                Assert.Contains("fm@campus.example", text);
            }
        }

        // Alternate IFC: the exporter's configuration saved in the model sets the IFC export's version.
        [Fact]
        public void AlternateIfcExportUsesTheConfigurationSavedInTheModel()
        {
            execute(new IFCAlternateExport(), "IFCAlternate", ("Configuration Name", "Campus IFC4"), ("IFC Filename", "[Document].ifc"));

            var ifc = File.ReadAllText(Path.Combine(_folder, "artifacts", "ifcs", "Campus.ifc"));
            Assert.Contains("IFC export of Campus (IFC4RV)", ifc);
            Assert.Contains("Element 300: Specialty Equipment: Fume Hood", ifc);
        }

        // Datasmith: the exporter's context writes one scene per 3D view, with an actor for each element it shows;
        // a task that names no 3D view ends in the plug-in's own error.
        [Fact]
        public void DatasmithExportWritesASceneForEach3DViewAndRefusesOtherViews()
        {
            var task = execute(new DatasmithExport(), "DatasmithExport", ("Views To Export", "{3D}"), ("Datasmith Filenames", "[Document].udatasmith"));

            var scene = File.ReadAllText(task.OutputFiles.Single());
            Assert.Equal(Path.Combine(_folder, "artifacts", "Datasmith", "Campus-ThreeD-{3D}.udatasmith"), task.OutputFiles.Single());
            Assert.Contains("<Actor name=\"300\" label=\"Fume Hood\" layer=\"Specialty Equipment\" />", scene);

            var refused = taskFor("DatasmithExport", ("Views To Export", "Level 1"));
            Assert.False(new DatasmithExport().WithDocument(_doc, _folder).Execute(refused));
            Assert.Contains("There were no valid views specified to export", refused.ErrorMessage);
        }

        // Model checker: the add-in's file version lets the plug-in take the task, and the checkset's failures are reported in HTML.
        [Fact]
        public void ModelCheckerTakesTheTaskAndReportsTheChecksetsFailures()
        {
            var checkset = Path.Combine(_folder, "walls.xml");
            File.WriteAllText(checkset, "<CheckSet Author=\"QA\" Description=\"Walls\"><Check Name=\"Wall comments\" Category=\"Walls\" Parameter=\"Comments\" /></CheckSet>");
            var plugin = new ModelChecker();
            var task = taskFor("ModelChecker", ("Checkset File", checkset), ("Output to HTML File", "Yes"), ("HTML FileName", "[Document].html"));
            Assert.True(plugin.CanProcessTask(task, null));

            Assert.True(plugin.WithDocument(_doc, _folder).Execute(task), task.ErrorMessage);

            var html = File.ReadAllText(task.OutputFiles.Single());
            Assert.Contains("Wall comments", html);
        }

        // Model snapshot: Metamorphosis writes the model's elements and their parameters into the snapshot file.
        [Fact]
        public void ModelSnapshotKeepsTheModelsElements()
        {
            var task = execute(new ModelSnapshot(), "ModelSnapshot", ("Snapshot Location", "Clarity Artifacts"));

            var snapshot = File.ReadAllText(task.OutputFiles.Single());
            Assert.StartsWith(Path.Combine(_folder, "artifacts", "Snapshots", "Campus_"), task.OutputFiles.Single());
            Assert.Contains("<Parameter name=\"System Name\" value=\"Lab Exhaust\" />", snapshot);
        }

        private Telsavia.PluginAPI.Task execute(Telsavia.PluginAPI.ITaskProcessor plugin, string type, params (string name, string value)[] parameters)
        {
            var task = taskFor(type, parameters);
            Assert.True(plugin.CanProcessTask(task, null));
            Assert.True(((Telsavia.RevitPluginAPI.IRevitPlugin)plugin).WithDocument(_doc, _folder).Execute(task), task.ErrorMessage);
            return task;
        }

        private Telsavia.PluginAPI.Task taskFor(string type, params (string name, string value)[] parameters) =>
            new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize(new Newtonsoft.Json.Linq.JObject
            {
                ["Id"] = 31, ["TypeName"] = type, ["Target"] = "Campus.rvt", ["AbsoluteTarget"] = _model, ["TargetType"] = "FILE", ["Scope"] = "File",
                ["Server"] = Environment.MachineName, ["OutputFiles"] = new Newtonsoft.Json.Linq.JArray(),
                ["TaskParameters"] = Newtonsoft.Json.Linq.JArray.FromObject(parameters.Select(p => new { Name = p.name, Value = p.value })),
            }.ToString()), new PrintingTests.Logger(), Telsavia.PluginAPI.Task.EnvironmentType.Revit) { OriginalPath = _model };
    }

    internal static class PluginExtensions
    {
        // As the controller does before it hands a plug-in its task: the plug-in initialized with the open model and the artifacts folder.
        public static Telsavia.PluginAPI.ITaskProcessor WithDocument(this Telsavia.RevitPluginAPI.IRevitPlugin plugin, Document doc, string folder)
        {
            plugin.Initialize(doc, Path.Combine(folder, "artifacts"), null);
            return (Telsavia.PluginAPI.ITaskProcessor)plugin;
        }
    }
}
