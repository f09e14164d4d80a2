using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Clarity.DistributedTasks;
using Clarity.Tests.Shared;
using Newtonsoft.Json.Linq;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins;
using Xunit;

namespace Clarity.RevitTaskPlugins.Tests
{
    // Plug-ins that read the model: each plug-in runs on a model of the test's own, as the controller hands it
    // its task (the model open, the plug-in initialized with the artifact folder).
    public class ModelTaskTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ModelTaskTests." + Guid.NewGuid().ToString("N"));
        private readonly TaskLog _log = new TaskLog();
        private string _server = "central";
        private string _scope = "File";
        private Application _app;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // ExtractViews: each drafting view asked for goes into a model of its own, named after the view, with the
        // elements drawn in it (and none of the other view's or the model's), also when its file gives it no view type.
        [Fact]
        public void ExtractViewsSavesEachDraftingViewWithItsElementsInAModelOfItsOwn()
        {
            var (plugin, task) = run(new ExtractViews(), "ExtractViews", @"
  <Element id=""101"" class=""ViewDrafting"" name=""Stair Detail"" category=""Views"" printable=""true"" />
  <Element id=""102"" class=""ViewDrafting"" name=""Wall Detail"" category=""Views"" printable=""true"" />
  <Element id=""201"" class=""TextNote"" name=""Tread 280"" category=""Text Notes""><Parameter name=""View"" value=""Stair Detail"" /></Element>
  <Element id=""202"" class=""TextNote"" name=""Brick 102"" category=""Text Notes""><Parameter name=""View"" value=""Wall Detail"" /></Element>
  <Element id=""300"" class=""Wall"" name=""Basic Wall"" category=""Walls"" />",
                ("Drafting Views", "Stair Detail"));

            Assert.True(plugin, task.ErrorMessage);
            var extracted = Assert.Single(task.OutputFiles);
            Assert.Equal("Stair Detail.rvt", Path.GetFileName(extracted));
            var saved = File.ReadAllText(extracted);
            Assert.Contains("name=\"Stair Detail\"", saved);
            Assert.Contains("Tread 280", saved);
            Assert.DoesNotContain("Brick 102", saved);
            Assert.DoesNotContain("Basic Wall", saved);
            Assert.DoesNotContain("name=\"temp\"", saved);
        }

        // Performance advisor: every rule of the modeller's adviser runs and the zipped report lists each finding
        // with its elements: an unused family type, an in-place family (of a category the API has no built-in
        // for), an imported drawing and a warning the model holds.
        [Fact]
        public void ThePerformanceAdvisorReportsTheFindingsOfEveryRule()
        {
            var (plugin, task) = run(new PerformanceAdvisor(), "PerformanceAdvisor", @"
  <Element id=""20"" class=""Family"" name=""Desk"" category=""Furniture"" />
  <Element id=""21"" class=""FamilySymbol"" name=""Desk 1600"" category=""Furniture""><Parameter name=""Family"" value=""Desk"" /></Element>
  <Element id=""22"" class=""FamilySymbol"" name=""Desk 1800"" category=""Furniture""><Parameter name=""Family"" value=""Desk"" /></Element>
  <Element id=""23"" class=""FamilyInstance"" name=""Desk"" category=""Furniture""><Parameter name=""Type"" value=""Desk 1600"" /></Element>
  <Element id=""30"" class=""Family"" name=""Reception Counter"" category=""Casework""><Parameter name=""In Place"" value=""true"" /></Element>
  <Element id=""40"" class=""ImportInstance"" name=""survey.dwg"" category=""Imports in Families"" />
  <Element id=""50"" class=""Wall"" name=""Basic Wall"" category=""Walls"" />
  <Failure severity=""Warning"" description=""Highlighted walls overlap."" elements=""50"" />",
                ("Project contains unused families and types", "Yes"), ("In-place families", "Yes"),
                ("Imported CAD drawings", "Yes"), ("Warnings in the project", "Yes"));

            Assert.True(plugin, task.ErrorMessage);
            using (var zip = ZipFile.OpenRead(task.OutputFiles.Single()))
            using (var report = new StreamReader(zip.Entries.Single(e => e.Name.EndsWith(".html")).Open()))
            {
                var html = report.ReadToEnd();
                Assert.Contains("# of issues: 4", html);
                Assert.Contains("Desk 1800", html);
                Assert.DoesNotContain("Desk 1600", html);
                Assert.Contains("Reception Counter", html);
                Assert.Contains("Casework", html);
                Assert.Contains("survey.dwg", html);
                Assert.Contains("Basic Wall", html);
            }
        }

        // Room image export: a plan exports an image of each room on its level, not of the rooms of other levels.
        [Fact]
        public void RoomImagesComeFromTheRoomsOfThePlansLevel()
        {
            var (plugin, task) = run(new RoomImageExport(), "RoomImageExport", @"
  <Element id=""1"" class=""Level"" name=""Level 1"" category=""Levels""><Parameter name=""Elevation"" value=""0"" /></Element>
  <Element id=""2"" class=""Level"" name=""Level 2"" category=""Levels""><Parameter name=""Elevation"" value=""12"" /></Element>
  <Element id=""101"" class=""ViewPlan"" name=""Ground"" category=""Views"" printable=""true""><Parameter name=""Associated Level"" value=""Level 1"" /></Element>
  <Element id=""102"" class=""ViewPlan"" name=""First"" category=""Views"" printable=""true""><Parameter name=""Associated Level"" value=""Level 2"" /></Element>
  <Element id=""201"" class=""Room"" name=""Lobby"" category=""Rooms""><Parameter name=""Level"" value=""Level 1"" /><Parameter name=""Number"" value=""101"" />
    <Parameter name=""Boundary"" value=""0,0;20,0;20,10;0,10"" /><Parameter name=""Location"" value=""10,5,0"" /></Element>
  <Element id=""202"" class=""Room"" name=""Office"" category=""Rooms""><Parameter name=""Level"" value=""Level 2"" /><Parameter name=""Number"" value=""201"" />
    <Parameter name=""Boundary"" value=""0,0;10,0;10,10;0,10"" /><Parameter name=""Location"" value=""5,5,12"" /></Element>",
                ("Image Type(s)", "2D"), ("2D View Set", "Ground"));

            Assert.True(plugin, task.ErrorMessage);
            Assert.Equal(new[] { "Room2D-201 - Ground.jpg" }, task.OutputFiles.Select(Path.GetFileName));
        }

        // Room image export: a parameter token in the filename pattern is replaced by the room's value.
        [Fact]
        public void RoomImageNamesTakeTheRoomsParameterFromThePattern()
        {
            var (plugin, task) = run(new RoomImageExport(), "RoomImageExport", @"
  <Element id=""1"" class=""Level"" name=""Level 1"" category=""Levels""><Parameter name=""Elevation"" value=""0"" /></Element>
  <Element id=""101"" class=""ViewPlan"" name=""Ground"" category=""Views"" printable=""true""><Parameter name=""Associated Level"" value=""Level 1"" /></Element>
  <Element id=""201"" class=""Room"" name=""Lobby"" category=""Rooms""><Parameter name=""Level"" value=""Level 1"" /><Parameter name=""Number"" value=""101"" />
    <Parameter name=""Boundary"" value=""0,0;20,0;20,10;0,10"" /><Parameter name=""Location"" value=""10,5,0"" /></Element>",
                ("Image Type(s)", "2D"), ("2D View Set", "Ground"), ("2D Output Filename Pattern", "Room-[Number]"));

            Assert.True(plugin, task.ErrorMessage);
            Assert.Equal(new[] { "Room-101.jpg" }, task.OutputFiles.Select(Path.GetFileName));
        }

        // Print to printer: the sheets of the view/sheet set go to the printer the task names (the CUPS queue ClarityPDF).
        [Fact]
        public void PrintToPrinterPrintsTheSheetsOnTheNamedPrinter()
        {
            var (plugin, task) = run(new PrintToPrinter(), "PrintToPrinter", @"
  <Element id=""101"" class=""ViewSheet"" name=""Ground Floor"" category=""Sheets"" printable=""true""><Parameter name=""Sheet Number"" value=""A101"" /></Element>
  <Element id=""102"" class=""ViewSheet"" name=""Roof"" category=""Sheets"" printable=""true""><Parameter name=""Sheet Number"" value=""A102"" /></Element>
  <Element id=""201"" class=""ViewSheetSet"" name=""Issue"" category=""Sheets""><Parameter name=""Views"" value=""102"" /></Element>",
                ("Printer", "ClarityPDF"), ("View/Sheet Set To Print", "Issue"));

            Assert.True(plugin, task.ErrorMessage + string.Join("\n", task.OutputFiles));
            var journal = File.ReadAllText(Path.Combine(_folder, "journal.txt"));
            Assert.Matches("Printed 1 view\\(s\\) on ClarityPDF: request id is ClarityPDF-[0-9]+", journal);
            Assert.Empty(task.OutputFiles);
        }

        // Datasheet book: claimed only with the PDF printer installed, it prints a page per item of the project's
        // datasheet data that the query passes, bookmarked by the item's number and name, into the book it names.
        [Fact]
        public void TheDatasheetBookHasAPagePerItemTheQueryPasses()
        {
            var project = "p" + Guid.NewGuid().ToString("N");
            var data = Path.Combine(Path.GetDirectoryName(typeof(Clarity.DatasheetBatch.Controller).Assembly.Location), "DataSheets", project);
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "Rooms.xml"), @"<DataSheets>
  <Item><Field name=""Number"" value=""101"" /><Field name=""Name"" value=""Lobby"" /><Field name=""Level"" value=""Level 1"" /></Item>
  <Item><Field name=""Number"" value=""201"" /><Field name=""Name"" value=""Office"" /><Field name=""Level"" value=""Level 2"" /></Item>
  <Item><Field name=""Number"" value=""102"" /><Field name=""Name"" value=""Cafe"" /><Field name=""Level"" value=""Level 1"" /></Item>
</DataSheets>");
            try
            {
                var (plugin, task) = run(new BatchDataSheetPDF(), "DataSheetBatchPDF", "",
                    ("Category", "Rooms"), ("Filename", "Rooms.pdf"), ("Query", "Level=Level 1"), ("Sort", "Number"), ("Include TOC", "No"),
                    ("CLARITY.PROJECTEXTERNALID", project));

                Assert.True(plugin, task.ErrorMessage + _log.Text);
                using (var book = PdfSharp.Pdf.IO.PdfReader.Open(task.OutputFiles.Single(), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                {
                    Assert.Equal(new[] { "101:Lobby", "102:Cafe" }, book.Outlines.Cast<PdfSharp.Pdf.PdfOutline>().Select(o => o.Title));
                }
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        // Harvest families on an on-premise host: each family is saved as <family>.rfa under the release and its category,
        // but for the centralized content that the central server's content service lists (the doors' family document, at
        // the version of the family's document, not the model's).
        [Fact]
        public void HarvestFamiliesWritesTheFamiliesThatTheContentServiceDoesNotList()
        {
            _server = OnPremServers.Central.Host;
            var version = Path.Combine(Directory.CreateDirectory(_folder).FullName, "version.rvt");
            File.WriteAllText(version, "<Model version=\"2026\" saves=\"0\" />");
            OnPremServers.Write(OnPremServers.Central, "content.xml", "<Contents><Content><Filename /><CategoryId>-2000023</CategoryId><DocumentVersion>" +
                Autodesk.Revit.DB.BasicFileInfo.Extract(version).GetDocumentVersion().VersionGUID + "</DocumentVersion></Content></Contents>");

            var (plugin, task) = run(new HarvestFamilies(), "HarvestFamilies", @"
  <Element id=""20"" class=""Family"" name=""Single Flush"" category=""Doors"" />
  <Element id=""21"" class=""FamilySymbol"" name=""0915 x 2134mm"" category=""Doors""><Parameter name=""Family"" value=""Single Flush"" /></Element>
  <Element id=""30"" class=""Family"" name=""Fixed"" category=""Windows"" />
  <Element id=""31"" class=""FamilySymbol"" name=""0610 x 1220mm"" category=""Windows""><Parameter name=""Family"" value=""Fixed"" /></Element>");

            Assert.True(plugin, task.ErrorMessage + _log.Text);
            Assert.Null(task.ErrorMessage);
            var written = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "artifacts"), "*.rfa", SearchOption.AllDirectories));
            Assert.Equal(Path.Combine(_folder, "artifacts", "2026", "Windows", "Fixed.rfa"), written);
            Assert.Contains("0610 x 1220mm", File.ReadAllText(written));
        }

        // Update the model with change requests on an on-premise host: the requests that the central server holds for the
        // project's model are applied to it, the model is saved and the requests marked Committed; a manual one is left.
        [Fact]
        public void TheModelsChangeRequestsAreAppliedAndMarkedCommitted()
        {
            _server = OnPremServers.Central.Host;
            var model = Path.Combine(_folder, "models", "Tower.rvt");
            var requests = OnPremServers.Write(OnPremServers.Central, "changerequests.xml", new XElement("ChangeRequests",
                new[] { ("cr-1", "false"), ("cr-2", "true") }.Select(r => new XElement("ChangeRequest", new XElement("Id", r.Item1), new XElement("ProjectId", "tower"),
                    new XElement("ModelId", model), new XElement("ElementId", 300), new XElement("ChangeType", "Parameter"), new XElement("ParameterName", "Fire Rating"),
                    new XElement("ToValue", "2 hr"), new XElement("IsManual", r.Item2), new XElement("Status", "New")))).ToString());

            var (plugin, task) = run(new UpdateRevitWithModelChangeRequests(), "UpdateRevitWithModelChangeRequests", @"
  <Element id=""300"" class=""Wall"" name=""Basic Wall"" category=""Walls""><Parameter name=""Fire Rating"" value=""1 hr"" /></Element>",
                ("Clarity.ExternalProjectId", "tower"), ("Logging of Changes", "Detailed"));

            Assert.True(plugin, task.ErrorMessage + _log.Text);
            Assert.Contains("<Parameter name=\"Fire Rating\" value=\"2 hr\" />", File.ReadAllText(model));
            var statuses = XElement.Load(requests).Elements().Select(r => r.Element("Status").Value);
            Assert.Equal(new[] { "Committed", "New" }, statuses);
        }

        // A project's PDF on an on-premise host: the plug-in prints the models that the central server lists for the task's
        // project (its path written with \, as on Windows), not the model it was handed.
        [Fact]
        public void AProjectPdfPrintsTheModelsThatTheCentralServerListsForTheProject()
        {
            (_server, _scope) = (OnPremServers.Central.Host, "Project");
            var annex = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "annex")).FullName, "Annex.rvt");
            File.WriteAllText(annex, "<Model version=\"2026\" workshared=\"false\" central=\"\" saves=\"1\">" +
                "<Element id=\"101\" class=\"ViewPlan\" name=\"Ground\" category=\"Views\" printable=\"true\" /><Element id=\"102\" class=\"ViewPlan\" name=\"Roof\" category=\"Views\" printable=\"true\" />" +
                "<Element id=\"201\" class=\"ViewSheetSet\" name=\"Issue\" category=\"Sheets\"><Parameter name=\"Views\" value=\"101,102\" /></Element></Model>");
            OnPremServers.Write(OnPremServers.Central, "projects/annex/models.json", new JArray(new JObject { ["Name"] = annex.Replace('/', '\\') }).ToString());

            var (plugin, task) = run(new PDFPrint(), "PDF", "", ("Clarity.ProjectExternalId", "annex"), ("View/Sheet Set To Print", "Issue"));

            Assert.True(plugin, task.ErrorMessage + _log.Text);
            using (var pdf = PdfSharp.Pdf.IO.PdfReader.Open(task.OutputFiles.Single(), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                Assert.Equal("Annex", pdf.Outlines.Single().Title);
                Assert.Equal(2, pdf.PageCount); // a page for each view of the set
            }
        }

        // Print a project to a printer, or to PDF by the modeller's own export: a model that fails (here on a link that is
        // not found) is closed again, as a printed one is; the session goes back to its start model.
        [Theory]
        [InlineData(typeof(PrintToPrinter), "PrintToPrinter")]
        [InlineData(typeof(PDFPrint), "PDF")]
        public void PrintingAProjectClosesAModelThatFails(Type plugin, string type)
        {
            (_server, _scope) = (OnPremServers.Central.Host, "Project");
            var project = "p" + Guid.NewGuid().ToString("N");
            var annex = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "annex")).FullName, "Annex.rvt");
            File.WriteAllText(annex, "<Model version=\"2026\" workshared=\"false\" central=\"\" saves=\"1\">" +
                "<Link id=\"2001\" type=\"RevitLink\" path=\"site.rvt\" pathType=\"Relative\" status=\"NotFound\" /></Model>");
            File.WriteAllText(Path.Combine(_folder, "start.rvt"), "<Model version=\"2026\" workshared=\"false\" central=\"\" saves=\"1\" />");
            OnPremServers.Write(OnPremServers.Central, "projects/" + project + "/models.json", new JArray(new JObject { ["Name"] = annex.Replace('/', '\\') }).ToString());
            _app = new Application(Path.Combine(_folder, "journal.txt"));
            _app.OpenDocumentFile(Path.Combine(_folder, "start.rvt"));

            var (_, task) = run((ITaskProcessor)Activator.CreateInstance(plugin), type, "", ("Clarity.ProjectExternalId", project), ("Printer", "ClarityPDF"));

            Assert.Contains("Missing Model Problem", task.ErrorMessage);
            Assert.DoesNotContain(_app.Documents.Cast<Autodesk.Revit.DB.Document>(), d => d.Title == "Annex");
        }

        // Opens a copy of the model (the test's elements in a model file), hands the plug-in its task and runs it.
        private (bool, Telsavia.PluginAPI.Task) run(ITaskProcessor plugin, string type, string elements, params (string name, string value)[] parameters)
        {
            var model = Path.Combine(_folder, "models", "Tower.rvt");
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            File.WriteAllText(model, "<Model version=\"2026\" workshared=\"false\" central=\"\" saves=\"1\">" + elements + "\n</Model>");
            ((Telsavia.RevitPluginAPI.IRevitPlugin)plugin).Initialize((_app ?? new Application(Path.Combine(_folder, "journal.txt"))).OpenDocumentFile(model),
                Path.Combine(_folder, "artifacts"), null);
            var values = parameters.Select(p => $"{{ \"Name\": \"{p.name}\", \"Value\": {Newtonsoft.Json.JsonConvert.ToString(p.value)} }}");
            var task = new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize($@"{{ ""Id"": 31, ""TypeName"": ""{type}"", ""Target"": ""Tower.rvt"",
                ""AbsoluteTarget"": {Newtonsoft.Json.JsonConvert.ToString(model)}, ""TargetType"": ""FILE"", ""Scope"": ""{_scope}"", ""Server"": ""{_server}"",
                ""Project"": ""Tower"", ""OutputFiles"": [], ""TaskParameters"": [ {string.Join(", ", values)} ] }}"),
                _log, Telsavia.PluginAPI.Task.EnvironmentType.Revit) { OriginalPath = model };
            task.SetProjectArtifactPath(Path.Combine(_folder, "project"));
            return (plugin.CanProcessTask(task, null) && plugin.Execute(task), task);
        }
    
        // The task's log, as the controller's task logger keeps it.
        private class TaskLog : ITaskLogger
        {
            internal readonly System.Text.StringBuilder Text = new System.Text.StringBuilder();
            public string Prefix { get; set; }
            public bool supportsQATests => false;
            public int Id { get; set; }
            public void Log(string message, bool visible = false) => Text.AppendLine(message);
            public void LogToQATests(string message) { }
            public void LogWithTimeStamp(string message, bool visible) => Text.AppendLine(message);
            public void LogException(string message, Exception ex) => Text.AppendLine(message + ": " + ex);
        }
    }
}
