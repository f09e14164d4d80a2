using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.ClarityCloud.Models;
using Clarity.DistributedTasks.Interfaces;
using Moq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Telsavia.PluginAPI;
using Xunit;
using Task = Clarity.DistributedTasks.Task;

namespace Clarity.TaskServerWinService.Tests
{
    // CAD tasks as the Windows service runs them: the plug-ins (Clarity.AutoCADPlugins, Clarity.ScriptExtPlugins)
    // loaded from the plugins folder beside the service as its controller loads them, asked whether they can take the
    // task, and run by the task consumer on the task's drawing. They launch the CAD program's stand-in
    // (stubs/AutoCADAPI, the 2024 release) with a script, which loads the CAD add-in (Clarity.AcadTaskProcessor) from
    // the framework folder beside the service (net48), whose task processor (Clarity.AutoCADTasks2024) works on the
    // drawing; or Navisworks' batch utility's stand-in (stubs/FileToolsTaskRunner).
    public class CadTaskTests : IDisposable
    {
        private static readonly string Service = AppDomain.CurrentDomain.BaseDirectory;
        // a central server on this machine: the outputs stay where the plug-ins put them
        private static readonly string Local = Environment.MachineName;
        private static readonly List<Type> PlugIns;
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cadtask_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string _plan;
        private readonly string _road;

        static CadTaskTests()
        {
            // as WindowsTaskController.loadPlugins, with its assembly resolver
            var resolver = new AssemblyResolverWindows();
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => resolver.Resolve(e);
            PlugIns = Directory.GetFiles(Path.Combine(Service, "plugins"), "*.dll").SelectMany(f => Assembly.LoadFile(f).GetTypes())
                .Where(t => typeof(ITaskProcessor).IsAssignableFrom(t) && typeof(IWindowsPlugIn).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract).ToList();
        }

        public CadTaskTests()
        {
            Telsavia.DllConfig.SetFile(typeof(CadTaskTests).Assembly.Location + ".config");
            // the plug-ins' settings, beside them: where the CAD program and Navisworks' batch utility are
            string navisworks = Directory.CreateDirectory(Path.Combine(_root, "Navisworks")).FullName;
            File.Copy(Path.Combine(Service, "FileToolsTaskRunner.exe"), Path.Combine(navisworks, "FileToolsTaskRunner.exe"));
            File.WriteAllText(Path.Combine(Service, "plugins", "Clarity.ScriptExtPlugins.dll.config"), new System.Xml.Linq.XElement("configuration",
                new System.Xml.Linq.XElement("appSettings",
                    setting("DefaultCADLaunchLocation", Path.Combine(Service, "AutoCAD 2024", "AcCoreMgd.exe")),
                    setting("NavisworksScriptLocation", Path.Combine(navisworks, "FileToolsTaskRunner.exe")))).ToString());

            string drawings = Directory.CreateDirectory(Path.Combine(_root, "drawings")).FullName;
            Directory.CreateDirectory(Path.Combine(drawings, "xref"));
            File.WriteAllText(Path.Combine(drawings, "xref", "site.dwg"), "<Drawing><Entity type=\"LWPOLYLINE\" count=\"4\" /></Drawing>");
            _plan = drawing(drawings, "A-101", @"<Layer name=""A-WALL"" /><Layer name=""A-DOOR"" /><Block name=""Door"" /><XRef name=""Site"" path=""xref\site.dwg"" />
                <Layout name=""Plan"" /><Layout name=""Sections"" /><Entity type=""LINE"" layer=""A-WALL"" count=""12"" /><Entity type=""INSERT"" layer=""A-DOOR"" count=""3"" />");
            _road = drawing(drawings, "C-201", @"<Layer name=""C-ROAD"" /><Layout name=""Grading"" /><Entity type=""AECC_ALIGNMENT"" count=""2"" />
                <Entity type=""AECC_PROFILE"" count=""2"" /><Entity type=""AECC_TIN_SURFACE"" /><Entity type=""AECC_COGO_POINT"" count=""25"" /><Entity type=""LINE"" count=""4"" />");
            File.WriteAllText(Path.Combine(drawings, "notes.txt"), "not a drawing");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        // Each drawing's layouts, each plotted to its own PDF (a page with the layout's bookmark), in the artifact folder.
        [Fact]
        public void PdfPrintPlotsEachLayoutOfTheDrawings()
        {
            var plan = ran("AutoCADPDF", _plan);
            var road = ran("AutoCADPDF", _road);

            Assert.Equal(new[] { "A-101-Plan.pdf", "A-101-Sections.pdf" }.Select(f => Path.Combine(artifacts(_plan, "pdfs"), f)), outputs(plan));
            Assert.Equal(new[] { Path.Combine(artifacts(_road, "pdfs"), "C-201-Grading.pdf") }, outputs(road));
            foreach (string pdf in outputs(plan).Concat(outputs(road)))
            {
                using (PdfDocument document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                    Assert.Equal(Path.GetFileNameWithoutExtension(pdf).Substring("A-101-".Length), Assert.Single(document.Outlines).Title);
            }
        }

        // The package: the drawing and the drawing it references, below the drawing's folder as it lies there.
        [Fact]
        public void ETransmitPacksTheDrawingWithItsReferences()
        {
            var plan = ran("AutoCADeTransmit", _plan);
            var road = ran("AutoCADeTransmit", _road);

            Assert.Equal(new[] { "A-101.dwg", "xref/site.dwg" }, entries(Assert.Single(outputs(plan))));
            Assert.Equal(new[] { "C-201.dwg" }, entries(Assert.Single(outputs(road))));
            Assert.Equal(Path.Combine(artifacts(_plan, "etrans"), "A-101.zip"), outputs(plan)[0]);
        }

        // The add-in's ClarityNWCOUT exports through the CAD program's native command: one cache file per drawing, with
        // the drawing's model-space entities, named by the task's "Navisworks FileName".
        [Fact]
        public void NavisworksExportWritesTheDrawingsModelSpace()
        {
            var plan = ran("AutoCADToNavisworks", _plan, Local, ("Navisworks FileName", "[document]-model.nwc"));
            var road = ran("AutoCADToNavisworks", _road, Local, ("Navisworks FileName", "[document]-model.nwc"));

            string[] lines = File.ReadAllLines(Assert.Single(outputs(plan)));
            Assert.Equal(Path.Combine(artifacts(_plan, "nw"), "A-101-model.nwc"), outputs(plan)[0]);
            Assert.Equal(12, lines.Count(l => l == "LINE A-WALL"));
            Assert.Equal(3, lines.Count(l => l == "INSERT A-DOOR"));
            Assert.Equal(35, File.ReadAllLines(Assert.Single(outputs(road))).Length);
        }

        // For a cloud host (its task as the cloud hands it out), the drawing's metrics land in the artifact folder.
        [Fact]
        public void AutoCADMetricsMeasureTheDrawings()
        {
            ran("AutoCADMetrics", _plan, "ClarityCloud");
            ran("AutoCADMetrics", _road, "ClarityCloud");

            var plan = metrics(_plan);
            Assert.Equal(_plan, (string)plan["ModelId"]);
            Assert.Equal(new FileInfo(_plan).Length, (long)plan["FileSize"]);
            Assert.Equal(new Dictionary<string, float> { ["Entities"] = 15, ["Layers"] = 3, ["Layouts"] = 2, ["Blocks"] = 1, ["XRefs"] = 1 },
                plan["Metrics"].ToObject<Dictionary<string, float>>());
            Assert.Equal(34, (float)metrics(_road)["Metrics"]["Entities"]);
        }

        // For a cloud host, the counts of the drawing's Civil 3D objects land in the artifact folder.
        [Fact]
        public void Civil3DMetricsCountTheCivilObjects()
        {
            ran("Civil3DMetrics", _plan, "ClarityCloud");
            ran("Civil3DMetrics", _road, "ClarityCloud");

            Assert.All(metrics(_plan)["Metrics"].ToObject<Dictionary<string, float>>().Values, v => Assert.Equal(0, v));
            var road = metrics(_road)["Metrics"].ToObject<Dictionary<string, float>>();
            Assert.Equal(new float[] { 2, 2, 1, 0, 25 }, new[] { "Alignments", "Profiles", "Surfaces", "Corridors", "Points" }.Select(k => road[k]));
        }

        // The user's script runs in the full CAD program on each input drawing that passes the filter; what it writes
        // into the output folder (each drawing's layouts exported to one PDF) is the task's output, also where the
        // output folder is given with a closing separator.
        [Theory]
        [InlineData("")]
        [InlineData("/")]
        public void AutoCADScriptRunsOnEachFilteredInputDrawing(string closing)
        {
            string script = Path.Combine(_root, "export.scr");
            File.WriteAllLines(script, new[] { "_.-EXPORT", "_PDF", "_All", "_No", "", "_QUIT" });
            string output = Path.Combine(_root, "out");

            var t = ran("AutoCADScript", _plan, Local, ("Script Path", script), ("Script Uses Input Files", "Yes"), ("Input Folder", Path.GetDirectoryName(_plan)),
                ("Input File(s)", "*.dwg"), ("Script Produces Output Files", "Output To Disk"), ("Output Folder", output + closing));

            Assert.Equal(new[] { "A-101.pdf", "C-201.pdf" }, outputs(t).Select(Path.GetFileName).OrderBy(f => f));
            using (PdfDocument document = PdfReader.Open(Path.Combine(output, "A-101.pdf"), PdfDocumentOpenMode.Import))
                Assert.Equal(new[] { "Plan", "Sections" }, document.Outlines.Select(o => o.Title));
        }

        // Navisworks' batch utility converts each filtered input file into its own NWD in the output folder.
        [Fact]
        public void NavisworksScriptConvertsEachInputFile()
        {
            string output = Path.Combine(_root, "nwd");

            var t = ran("NavisworksConversion", null, Local, ("Navisworks Version", "2024"), ("Input File Location", "Network"),
                ("Input Folder", Path.GetDirectoryName(_plan)), ("Input File(s)", "*.dwg"), ("Output File Location", "Network"), ("Output Folder", output),
                ("Process Input Files", "Individually"));

            Assert.Equal(new[] { Path.Combine(output, "A-101.nwd"), Path.Combine(output, "C-201.nwd") }, outputs(t).OrderBy(f => f));
            Assert.StartsWith("C-201.dwg\t" + new FileInfo(_road).Length + "\t", File.ReadAllLines(Path.Combine(output, "C-201.nwd"))[1]);
        }

        // The plug-ins' own errors: a drawing that is not there gives the CAD program nothing to plot, a script task needs
        // its script, and a conversion from an unknown kind of input location is not taken.
        [Fact]
        public void MissingDrawingEmptyScriptPathAndUnknownInputEndInThePlugInsErrors()
        {
            var missing = run("AutoCADPDF", Path.Combine(_root, "drawings", "missing.dwg"));
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Error, missing.Status);
            Assert.StartsWith("No output files to process!", missing.ErrorMessage);

            var noScript = run("AutoCADScript", _plan, Local, ("Script Path", ""));
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Error, noScript.Status);
            Assert.Equal("You must specify a script path!", noScript.ErrorMessage);

            var unknown = new Telsavia.PluginAPI.Task(task("NavisworksConversion", "", Local, new[] { ("Input File Location", "Dropbox") }));
            Assert.False(plugIn("NavisworksConversion").CanProcessTask(unknown, new PluginExtraData(new Dictionary<string, Clarity.FileAccessor.IProjectFileAccessor>(), null)));
            Assert.Contains(unknown.Logs, l => l.Message.StartsWith("Unknown input type"));
        }

        // As the controller hands a claimed task on: the plug-in for its type, asked whether it can take the task, run
        // by the consumer on the task's drawing with the task's own artifact folder.
        private Task run(string type, string drawing, string server = null, params (string Name, string Value)[] parameters)
        {
            Task t = task(type, drawing == null ? "" : Path.GetFileName(drawing), server ?? Local, parameters);
            ITaskProcessor processor = plugIn(type);
            Assert.True(processor.CanProcessTask(new Telsavia.PluginAPI.Task(t), new PluginExtraData(new Dictionary<string, Clarity.FileAccessor.IProjectFileAccessor>(), null)));
            var manager = new Mock<ITaskManager>();
            manager.Setup(m => m.GetSettingsMgr()).Returns(Mock.Of<IServerSettings>());
            var consumer = new WindowsTaskConsumer(manager.Object, new Configuration(), _root, new WindowsTaskKiller(), "central");

            consumer.runOneTask(new WindowsTaskConsumerData
            {
                Task = t, TaskId = t.Id, TaskProcessor = processor, DownloadedActiveDocument = drawing,
                ArtifactPath = Directory.CreateDirectory(artifacts(drawing ?? "project", "")).FullName
            });
            return t;
        }

        private Task ran(string type, string drawing, string server = null, params (string Name, string Value)[] parameters)
        {
            Task t = run(type, drawing, server, parameters);
            Assert.True(t.Status == TaskManagerConsts.TaskStatusEnum.Completed, t.Status + ": " + t.ErrorMessage);
            return t;
        }

        // The task's output files: on the central server's machine they are listed from the artifact location.
        private string[] outputs(Task t)
        {
            return t.OutputFiles.Select(f => Path.GetFullPath(Path.Combine(_root, f))).ToArray();
        }

        private static ITaskProcessor plugIn(string type)
        {
            return PlugIns.Select(p => (ITaskProcessor)Activator.CreateInstance(p)).Single(p => p.CanProcess(type));
        }

        // A cloud host's task as the cloud's task manager reads it, any other as the on-premise one does.
        private static Task task(string type, string target, string server, IEnumerable<(string Name, string Value)> parameters)
        {
            string json = new JObject
            {
                ["Id"] = 40, ["ExternalId"] = Guid.NewGuid().ToString(), ["TypeName"] = type, ["Target"] = target, ["TargetType"] = "FILE",
                ["Scope"] = "File", ["Project"] = "Tower", ["Server"] = server, ["OutputFiles"] = new JArray(),
                ["TaskParameters"] = new JArray(parameters.Select(p => new JObject { ["Name"] = p.Name, ["Value"] = p.Value }))
            }.ToString();
            return server == "ClarityCloud" ? Task.CreateCloudTask(JsonConvert.DeserializeObject<CloudTask>(json)) : TaskSerializer.DeSerialize(json);
        }

        private string artifacts(string drawing, string folder)
        {
            return Path.Combine(_root, "artifacts", Path.GetFileNameWithoutExtension(drawing), folder);
        }

        private JObject metrics(string drawing)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(artifacts(drawing, "metrics"), "metrics.json")));
        }

        private static string drawing(string folder, string name, string content)
        {
            string file = Path.Combine(folder, name + ".dwg");
            File.WriteAllText(file, "<Drawing>" + content + "</Drawing>");
            return file;
        }

        private static string[] entries(string zip)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                return archive.Entries.Select(e => e.FullName).ToArray();
        }

        private static System.Xml.Linq.XElement setting(string key, string value)
        {
            return new System.Xml.Linq.XElement("add", new System.Xml.Linq.XAttribute("key", key), new System.Xml.Linq.XAttribute("value", value));
        }
    }
}
