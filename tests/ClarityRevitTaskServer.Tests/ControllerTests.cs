using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using DalviVia;
using Moq;
using Telsavia.PluginAPI;
using Xunit;
using Task = Clarity.DistributedTasks.Task;

namespace ClarityRevitTaskServer.Tests
{
    public class ControllerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ControllerTests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // Behind the licence check: a controller loads the plug-ins of its plugins folder, claims the model task
        // that one of them can process (a DWG export), opens a copy of the model and hands it to that plug-in,
        // uploads what it wrote and reports the task completed.
        [Fact]
        public void AClaimedModelTaskRunsInThePluginThatCanProcessIt()
        {
            var task = modelTask("DWG", @"{ ""Name"": ""View/Sheet Set To Print"", ""Value"": ""Level 1"" }, { ""Name"": ""Output Type"", ""Value"": ""Files"" }");
            var manager = taskManagerOffering(task);
            var uploads = manager.As<IUploadOnPrem>();

            controllerWithItsPlugins(manager.Object).Process();

            manager.Verify(m => m.SetTaskInProgress(task));
            manager.Verify(m => m.SetTaskCompleted(task));
            var dwg = Directory.GetFiles(Path.Combine(_folder, "artifacts"), "Tower.dwg", SearchOption.AllDirectories).Single();
            Assert.Equal("dwgs", Path.GetFileName(Path.GetDirectoryName(dwg)));
            Assert.Contains("View 101: Level 1", File.ReadAllText(dwg));
            uploads.Verify(u => u.UploadFilesAsync(TaskManager.UploadDestinationEnum.Artifact, new[] { dwg }, It.IsAny<string>()));
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Completed, task.Status);
        }

        // The link remap instructions beside the add-in (a line may name several link types, "|" between them) repath
        // the links of the model's local copy before it opens; a link that was loaded stays loaded.
        [Fact]
        public void TheLinkRemapInstructionsRepathTheLinksOfTheLocalCopyAndKeepThemLoaded()
        {
            var task = modelTask("DWG", @"{ ""Name"": ""View/Sheet Set To Print"", ""Value"": ""Ground"" }, { ""Name"": ""Output Type"", ""Value"": ""Files"" }",
                Plans.Replace("</Model>", @"  <Link id=""2001"" type=""RevitLink"" path=""..\links\site.rvt"" pathType=""Relative"" status=""Loaded"" />
</Model>"));
            var manager = taskManagerOffering(task);
            manager.As<IUploadOnPrem>();
            var instructions = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LinkRemapInstructions.txt");
            File.WriteAllText(instructions, @"Tower,RevitLink|CADLink,*,\links\,\sitelinks\" + Environment.NewLine);
            try
            {
                controllerWithItsPlugins(manager.Object).Process();
            }
            finally
            {
                File.Delete(instructions);
            }

            Assert.True(task.Status == TaskManagerConsts.TaskStatusEnum.Completed, task.ErrorMessage);
            var link = System.Xml.Linq.XElement.Load(Directory.GetFiles(Path.Combine(_folder, "temp"), "Tower.rvt", SearchOption.AllDirectories).Single()).Element("Link");
            Assert.Equal(@"..\sitelinks\site.rvt", (string)link.Attribute("path"));
            Assert.Equal("Loaded", (string)link.Attribute("status"));
        }

        // An instruction for relative links only leaves an absolute link that holds the searched text as it is.
        [Fact]
        public void ALinkRemapInstructionForRelativePathsLeavesAbsoluteLinks()
        {
            var model = Path.Combine(_folder, "Tower.rvt");
            Directory.CreateDirectory(_folder);
            File.WriteAllText(model, Plans.Replace("</Model>", @"  <Link id=""2001"" type=""RevitLink"" path=""..\links\site.rvt"" pathType=""Relative"" status=""Loaded"" />
  <Link id=""2002"" type=""RevitLink"" path=""C:\links\roads.rvt"" pathType=""Absolute"" status=""Loaded"" />
</Model>"));
            var instruction = new Clarity.FileAccessor.LinkRemapInstruction { ProjectName = "*", LinkType = "RevitLink", PathType = "Relative", SearchFor = @"\links\", ReplaceWith = @"\sitelinks\" };

            Assert.Equal(1, new RevitFileDependencies().RemapLinks(model, new List<Clarity.FileAccessor.LinkRemapInstruction> { instruction }));
            Assert.Equal(new[] { @"..\sitelinks\site.rvt", @"C:\links\roads.rvt" },
                System.Xml.Linq.XElement.Load(model).Elements("Link").Select(l => (string)l.Attribute("path")));
        }

        // A task that none of the plug-ins can process is left to other task servers: it is not claimed.
        [Fact]
        public void ATaskNoPluginCanProcessIsNotClaimed()
        {
            var manager = taskManagerOffering(modelTask("NoSuchTask", ""));

            controllerWithItsPlugins(manager.Object).Process();

            manager.Verify(m => m.ClaimTasks2(It.IsAny<ICollection<Task>>(), It.IsAny<int>(), It.IsAny<string>()), Times.Never);
        }

        // "Start Clarity" on the modeller's ribbon: a task server that is paused takes no task; started from the button,
        // it runs the next task the central server offers on the modeller's next pulse.
        [Fact]
        public void StartClarityStartsThePausedTaskServer()
        {
            var task = modelTask("DWG", @"{ ""Name"": ""View/Sheet Set To Print"", ""Value"": ""Ground"" }, { ""Name"": ""Output Type"", ""Value"": ""Files"" }", Plans);
            var manager = taskManagerOffering(task);
            manager.As<IUploadOnPrem>();
            var controller = controllerWithItsPlugins(manager.Object);
            var session = new Application(Path.Combine(_folder, "journal.txt"));
            var addin = new ExternalApp();
            addin.OnStartup(new UIControlledApplication(session));
            typeof(ExternalApp).GetField("_controller", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(addin, controller);
            set(null, "_lastController", controller);
            controller.StopIdling();
            addin.Pulse();
            manager.Verify(m => m.ClaimTasks2(It.IsAny<ICollection<Task>>(), It.IsAny<int>(), It.IsAny<string>()), Times.Never);

            var message = "";
            Assert.Equal(Result.Succeeded, new StartServerCommand().Execute(new ExternalCommandData(new UIApplication(session)), ref message, new ElementSet()));
            addin.Pulse();

            Assert.Equal("Running", addin.GetStatus());
            Assert.True(task.Status == TaskManagerConsts.TaskStatusEnum.Completed, task.ErrorMessage);
            Assert.Contains("View 101: Ground", File.ReadAllText(Directory.GetFiles(Path.Combine(_folder, "artifacts"), "Tower.dwg", SearchOption.AllDirectories).Single()));
        }

        // A PDF task is claimed once the PDF printer (the CUPS queue ClarityPDF) is installed, and the plug-in writes the
        // PDF of the views the task names, which the controller uploads; the next PDF task of the session is claimed too,
        // once the first has freed the printer, and writes its PDF (in the same place) again.
        [Fact]
        public void PdfTasksAreClaimedOneAfterTheOtherAndWriteThePdfOfTheirViews()
        {
            var first = modelTask("PDF", @"{ ""Name"": ""View/Sheet Set To Print"", ""Value"": ""Issue"" }", Plans);
            var manager = taskManagerOffering(first);
            var uploads = manager.As<IUploadOnPrem>();
            var controller = controllerWithItsPlugins(manager.Object);
            controller.Process();
            var second = modelTask("PDF", @"{ ""Name"": ""View/Sheet Set To Print"", ""Value"": ""Issue"" }", Plans);
            manager.Setup(m => m.RetrieveSuitableTasks("2026", false)).Returns(new List<Task> { second });

            controller.Process();

            Assert.True(first.Status == TaskManagerConsts.TaskStatusEnum.Completed, first.ErrorMessage);
            Assert.True(second.Status == TaskManagerConsts.TaskStatusEnum.Completed, second.ErrorMessage);
            var pdf = Directory.GetFiles(Path.Combine(_folder, "artifacts"), "*.pdf", SearchOption.AllDirectories).Single();
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                Assert.Equal(new[] { "Roof" }, document.Outlines.Cast<PdfSharp.Pdf.PdfOutline>().Select(o => o.Title));
            }
            uploads.Verify(u => u.UploadFilesAsync(TaskManager.UploadDestinationEnum.Artifact, It.Is<string[]>(f => f.Contains(pdf)), It.IsAny<string>()), Times.Exactly(2));
        }

        // A pyRevit script task runs in pyRevit's loader where pyRevit is installed (the add-in the modeller loaded from
        // its manifest, its Python engine beside it): the script reads the model, and what it prints into the task's
        // output folder becomes the task's output.
        [Fact]
        public void APyRevitScriptReadsTheModelAndPrintsTheTasksOutput()
        {
            var script = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "scripts")).FullName, "ListRooms.py");
            File.WriteAllText(script, @"import clr
clr.AddReference('RevitAPI')
from Autodesk.Revit.DB import FilteredElementCollector
from System.IO import Path
doc = __revit__.ActiveUIDocument.Document
rooms = sorted(e.Name for e in FilteredElementCollector(doc) if e.Category is not None and e.Category.Name == 'Rooms')
print('%d rooms' % len(rooms))
with open(Path.Combine(__clarityoutputfolder__, 'rooms.txt'), 'w') as output:
    for room in rooms:
        print(room, file=output)
");
            var task = modelTask("PyRevitScript", $@"{{ ""Name"": ""Script Path"", ""Value"": {Newtonsoft.Json.JsonConvert.ToString(script)} }}", Rooms);
            var manager = taskManagerOffering(task);
            manager.As<IUploadOnPrem>();
            var controller = controllerWithItsPlugins(manager.Object);
            var session = ((RevitApplication)typeof(Controller).GetField("_app", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller)).GetApp();
            RevitHost.AddinManifests.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addins", "pyRevit.addin"), new UIControlledApplication(session));

            controller.Process();

            Assert.True(task.Status == TaskManagerConsts.TaskStatusEnum.Completed, task.ErrorMessage);
            var rooms = task.OutputFiles.Single(f => Path.GetFileName(f) == "rooms.txt");
            Assert.Equal("Corridor\nOffice\n", File.ReadAllText(rooms));
            Directory.Delete(Path.GetDirectoryName(rooms), true); // the task's output folder, in the temporary folder
        }

        private const string Rooms = @"<Model version=""2026"" workshared=""false"" central="""" saves=""1"">
  <Element id=""300"" class=""Room"" name=""Office"" category=""Rooms"" />
  <Element id=""301"" class=""Room"" name=""Corridor"" category=""Rooms"" />
</Model>";

        private const string Plans = @"<Model version=""2026"" workshared=""false"" central="""" saves=""1"">
  <Element id=""101"" class=""ViewPlan"" name=""Ground"" category=""Views"" printable=""true"" />
  <Element id=""102"" class=""ViewPlan"" name=""Roof"" category=""Views"" printable=""true"" />
  <Element id=""201"" class=""ViewSheetSet"" name=""Issue"" category=""Sheets""><Parameter name=""Views"" value=""102"" /></Element>
</Model>";

        private Task modelTask(string type, string parameters, string modelFile = null)
        {
            var model = Path.Combine(_folder, "models", "Tower.rvt");
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            if (modelFile != null)
                File.WriteAllText(model, modelFile);
            else
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), model);
            return TaskSerializer.DeSerialize($@"{{ ""Id"": 7, ""TypeName"": ""{type}"", ""Target"": ""Tower.rvt"",
                ""AbsoluteTarget"": {Newtonsoft.Json.JsonConvert.ToString(model)}, ""TargetType"": ""FILE"", ""Scope"": ""File"",
                ""ProjectSystem"": ""2026"", ""Project"": ""Tower"", ""Server"": ""central"", ""OutputFiles"": [], ""TaskParameters"": [ {parameters} ] }}");
        }

        // The central server's task manager, offering the task to this server and granting its claim.
        private static Mock<ITaskManager> taskManagerOffering(Task task)
        {
            var manager = new Mock<ITaskManager>();
            manager.Setup(m => m.RetrieveSuitableTasks("2026", false)).Returns(new List<Task> { task });
            manager.Setup(m => m.ClaimTasks2(It.IsAny<ICollection<Task>>(), It.IsAny<int>(), It.IsAny<string>()))
                .Returns((ICollection<Task> claimed, int processId, string journal) => claimed);
            manager.Setup(m => m.GetSettingsMgr()).Returns(Mock.Of<IServerSettings>());
            return manager;
        }

        // The state the controller's constructor leaves when the licence is granted, which the stand-in licence
        // manager never does: a session with its start model open, the central server's task manager, and the
        // plug-ins loaded from the plugins folder beside the add-in (where Clarity.RevitTaskPlugins' build puts them).
        private Controller controllerWithItsPlugins(ITaskManager manager)
        {
            var app = new Application(Path.Combine(_folder, "journal.txt"));
            app.OpenDocumentFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "start.rvt"));

            Telsavia.DllConfig.SetFile("ClarityRevitTaskServer.dll.config");
            var controller = (Controller)FormatterServices.GetUninitializedObject(typeof(Controller));
            set(null, "_log", log4net.LogManager.GetLogger(typeof(Controller)));
            set(controller, "_taskManager", manager);
            set(controller, "_app", new RevitApplication(app));
            set(controller, "_plugins", new List<ITaskProcessor>());
            set(controller, "_assemblyResolver", new AssemblyResolverRevit());
            set(controller, "_taskConfig", new TaskConfiguration { MaxRevitMemoryConsumptionPercentage = 100 });
            set(controller, "_inProcRetryCounter", new Dictionary<int, int>());
            set(controller, "_relinquishController", new RelinquishController());
            set(controller, "_processorProxy", new TaskProcessorProxy { Name = "ClarityRevitTaskServer" });
            set(controller, "_tempRevitLocation", Path.Combine(_folder, "temp"));
            set(controller, "_artifactLocation", Path.Combine(_folder, "artifacts"));
            set(controller, "_centralServer", "central");
            set(controller, "_maxExceptions", 10);
            typeof(Controller).GetMethod("initPDFDriver", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, null);
            typeof(Controller).GetMethod("loadPlugins", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, null);
            return controller;
        }

        private static void set(object target, string field, object value)
        {
            typeof(Controller).GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
