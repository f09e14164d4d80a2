using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Clarity.DistributedTasks;
using DalviVia;
using Xunit;

namespace ClarityRevitTaskServer.Tests
{
    // Writes the task server's ClarityTaskService.config, as CloudControllerTests does: in that collection.
    [Collection(nameof(CloudControllerTests))]
    public class OnPremControllerTests : IDisposable, IClassFixture<ClarityTaskService.Tests.Display>
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "OnPremControllerTests." + Guid.NewGuid().ToString("N"));
        private readonly string _configFile = TaskConfiguration.DefaultFile;
        private readonly byte[] _savedConfig;
        private readonly string _centralData;
        private readonly string _host;
        private readonly Process _central;

        // The central server's on-premise services (their stand-in, in a process of its own as in CloudControllerTests, on
        // port 80 of a loopback address of its own) and this task server's host entry for it.
        public OnPremControllerTests()
        {
            _centralData = Path.Combine(_folder, "central");
            var random = new Random();
            for (var attempt = 1; _central == null; attempt++)
            {
                _host = $"127.{random.Next(1, 255)}.{random.Next(0, 255)}.{random.Next(1, 255)}";
                var central = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClarityOnPremServer.exe")}\" {_host} \"{_centralData}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                });
                if (central.StandardOutput.ReadLine() != null || attempt == 10) // it says where it listens once it does; it ends when the address is taken
                    _central = central;
            }

            _savedConfig = File.Exists(_configFile) ? File.ReadAllBytes(_configFile) : null;
            var written = Path.Combine(_folder, TaskConfiguration.FileName);
            new TaskConfiguration
            {
                HostConfigs = { new HostConfig { HostName = _host, UserName = "taskserver", Password = "secret" } },
                TempFileLocation = Path.Combine(_folder, "temp"),
                ArtifactFileLocation = Path.Combine(_folder, "artifacts"),
                MaxRevitMemoryConsumptionPercentage = 100,
            }.Serialize(written);
            File.Delete(_configFile);
            File.Move(written, _configFile);
        }

        public void Dispose()
        {
            _central.Kill();
            _central.WaitForExit();
            _central.Dispose();
            if (_savedConfig != null)
                File.WriteAllBytes(_configFile, _savedConfig);
            else
                File.Delete(_configFile);
            Directory.Delete(_folder, true);
        }

        // Behind the licence check, for an on-premise host: the controller signs in to the central server, registers,
        // claims the tasks that a user put there, runs each in the plug-in of its plugins folder, reports each model's
        // open time and the server has them completed: a DWG export (its output uploaded to the
        // server's artifacts), a harvest of families, a change request (committed) and model metrics (the model's
        // warnings counted by the server's ratings).
        [Fact]
        public void TheControllerRunsOnPremiseTasksAndTheServerHasThemCompletedWithTheirOutputs()
        {
            var models = Directory.CreateDirectory(Path.Combine(_folder, "models")).FullName;
            var tower = Path.Combine(models, "Tower.rvt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), tower);
            var annex = Path.Combine(models, "Annex.rvt");
            var overlap = Guid.NewGuid();
            File.WriteAllText(annex, $@"<Model version=""2026"" workshared=""false"" central="""" saves=""1"">
  <Element id=""101"" class=""ViewPlan"" name=""Level 1"" category=""Views"" printable=""true"" />
  <Element id=""20"" class=""Family"" name=""Single Flush"" category=""Doors"" />
  <Element id=""30"" class=""Family"" name=""Fixed"" category=""Windows"" />
  <Element id=""31"" class=""FamilySymbol"" name=""0610 x 1220mm"" category=""Windows""><Parameter name=""Family"" value=""Fixed"" /></Element>
  <Element id=""300"" class=""Wall"" name=""Basic Wall"" category=""Walls""><Parameter name=""Fire Rating"" value=""1 hr"" /></Element>
  <Failure severity=""Warning"" guid=""{overlap}"" description=""Highlighted walls overlap."" elements=""300"" />
</Model>");
            var tasks = Directory.CreateDirectory(Path.Combine(_centralData, "tasks")).FullName;
            string task(int id, string type, string model, params (string, string)[] parameters)
            {
                var file = Path.Combine(tasks, id + ".xml");
                new XElement("WebTask", new XElement("TypeName", type), new XElement("Target", Path.GetFileName(model)), new XElement("AbsoluteTarget", model),
                    new XElement("TargetType", "FILE"), new XElement("Scope", "File"), new XElement("Status", "New"), new XElement("ProjectSystem", "2026"),
                    new XElement("Project", "Tower"),
                    new XElement("TaskParameters", new[] { ("Clarity.ProjectExternalId", "tower"), ("Clarity.ExternalProjectId", "tower") }.Concat(parameters)
                        .Select(p => new XElement("WebTaskParameter", new XElement("Name", p.Item1), new XElement("Value", p.Item2))))).Save(file);
                return file;
            }
            var dwg = new[] { ("View/Sheet Set To Print", "Level 1"), ("Output Type", "Files") };
            var taskFiles = new[] { task(7, "DWG", tower, dwg), task(9, "HarvestFamilies", annex),
                task(10, "UpdateRevitWithModelChangeRequests", annex), task(11, "ModelMetrics", annex) };
            File.WriteAllText(Path.Combine(_centralData, "changerequests.xml"), new XElement("ChangeRequests", new XElement("ChangeRequest", new XElement("Id", "cr-1"),
                new XElement("ProjectId", "tower"), new XElement("ModelId", annex), new XElement("ElementId", 300), new XElement("ChangeType", "Parameter"),
                new XElement("ParameterName", "Fire Rating"), new XElement("ToValue", "2 hr"), new XElement("IsManual", "false"), new XElement("Status", "New"))).ToString());
            // the doors' family is indexed content: the harvest skips it, its family document left open, and the later tasks open their model again
            File.WriteAllText(Path.Combine(_centralData, "content.xml"), "<Contents><Content><Filename /><CategoryId>-2000023</CategoryId><DocumentVersion>" +
                Autodesk.Revit.DB.BasicFileInfo.Extract(annex).GetDocumentVersion().VersionGUID + "</DocumentVersion></Content></Contents>");
            File.WriteAllText(Path.Combine(_centralData, "revitwarnings.xml"), new XElement("RevitWarnings", new XElement("RevitWarning", new XElement("Guid", overlap),
                new XElement("Description", "Highlighted walls overlap."), new XElement("ClaritySeverity", "High"), new XElement("Encountered", 0))).ToString());

            Telsavia.DllConfig.SetFile("ClarityRevitTaskServer.dll.config");
            var controller = CloudControllerTests.Started(_folder, _host);
            // the controller's own settings (MaxModelOpenTimeReport...), which its construction reads once the licence is granted, in the add-in as the modeller starts it,
            // and its log window on the modeller's thread (whose synchronization context then runs nothing while a call waits for its reply)
            new ExternalApp().OnStartup(new UIControlledApplication(new Application(Path.Combine(_folder, "journal.txt"))));
            typeof(Controller).GetMethod("initDllConfigSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, null);
            typeof(Controller).GetMethod("initializeLogging", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, null);
            string status(string file) => XElement.Load(file).Element("Status")?.Value;
            for (var pulse = 0; pulse < 6 && taskFiles.Any(f => status(f) != "Completed" && status(f) != "Error"); pulse++)
                controller.Process();

            foreach (var file in taskFiles)
                Assert.True(status(file) == "Completed", Path.GetFileName(file) + " " + status(file) + ": " + File.ReadAllText(Path.ChangeExtension(file, ".log")));
            string[] uploaded(string name) => Directory.Exists(Path.Combine(_centralData, "artifacts")) ? Directory.GetFiles(Path.Combine(_centralData, "artifacts"), name, SearchOption.AllDirectories) : new string[0];
            System.Threading.SpinWait.SpinUntil(() => uploaded("Tower.dwg").Length > 0, TimeSpan.FromSeconds(30)); // the outputs are uploaded asynchronously
            Assert.Contains("View 101: Level 1", File.ReadAllText(uploaded("Tower.dwg").Single()));
            Assert.Single(Directory.GetFiles(Path.Combine(_folder, "artifacts"), "Fixed.rfa", SearchOption.AllDirectories)); // harvested into the artifact folder
            Assert.Equal("Committed", XElement.Load(Path.Combine(_centralData, "changerequests.xml")).Element("ChangeRequest").Element("Status").Value);
            var metrics = File.ReadAllLines(Path.Combine(_centralData, "metrics", "Revit.log")).Select(l => l.Split('\t')).ToList();
            Assert.Equal("1", metrics.Single(m => m[6] == "# of High Warnings")[7]);
            Assert.Contains(File.ReadAllLines(Path.Combine(_centralData, "metrics", "performance.log")), l => l.Contains(tower) && l.Contains("\tOpen\t"));
        }
    }
}
