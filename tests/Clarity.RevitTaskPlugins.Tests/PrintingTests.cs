/*
 * Tests the PDF printing helpers on a two-sheet model, which the constructor copies from
 * Data/sheets.rvt and opens once per test. Small helpers find a sheet by its number, write a blank
 * PDF of a given page count, and wrap a file and a sheet as a successful print result. The combine
 * tests feed these results to PDFCombineRevitProjectOutput.CombineViewPDFs. Other tests cover file
 * name patterns, wildcard name filtering and a whole-project PDFPrint task that fails on a sheet,
 * and Logger discards every message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Clarity.DistributedTasks;
using Clarity.Tests.Shared;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using Xunit;

namespace Clarity.RevitTaskPlugins.Tests
{
    // The printing helpers of the PDF tasks, on a model of two sheets opened in the modeller's stand-in.
    public class PrintingTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "PrintingTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// _doc is opened from the test's own copy, and the sheet helpers and the project task
        /// share it.
        /// </summary>
        private readonly Document _doc;

        public PrintingTests()
        {
            Directory.CreateDirectory(_folder);
            var model = Path.Combine(_folder, "Tower.rvt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "sheets.rvt"), model);
            _doc = new Application(Path.Combine(_folder, "journal.txt")).OpenDocumentFile(model);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Single throws unless exactly one sheet carries the number, so an unknown or duplicate
        /// number fails the test while it is being set up.
        /// </summary>
        private ViewSheet sheet(string number) =>
            new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single(s => s.SheetNumber == number);

        /// <summary>
        /// Writes a PDF of the given number of empty pages and returns its path, so the combine
        /// test can check how the page counts add up.
        /// </summary>
        private string pdf(string name, int pages)
        {
            var file = Path.Combine(_folder, name);
            using (var document = new PdfDocument())
            {
                for (var i = 0; i < pages; i++)
                {
                    document.AddPage();
                }
                document.Save(file);
            }
            return file;
        }

        /// <summary>
        /// Each result is marked Success with the project name Tower, so the combiner treats every
        /// sheet as printed.
        /// </summary>
        private PDFFileOutputResults printed(string file, string number) =>
            new PDFFileOutputResults(file, "Tower", sheet(number), _doc, PDFFileOutputResults.EPrintResultType.Success);

        [Fact]
        public void SheetPdfsAreCombinedWithABookmarkPerSheet()
        {
            var target = Path.Combine(_folder, "Tower.pdf");

            PDFCombineRevitProjectOutput.CombineViewPDFs(
                new List<PDFFileOutputResults> { printed(pdf("0.pdf", 1), "A/101"), printed(pdf("1.pdf", 2), "A102") }, target, new Logger());

            using (var combined = PdfReader.Open(target, PdfDocumentOpenMode.Import))
            {
                // The page counts add up as 1 + 2 = 3.
                Assert.Equal(3, combined.PageCount);
                var contents = combined.Outlines.Cast<PdfOutline>().Single();
                Assert.Equal("Contents", contents.Title);
                var sheets = contents.Outlines.Cast<PdfOutline>().ToList();
                // Bookmarks read number_name, and the sheet number keeps its / here, while the
                // file name pattern turns it into _.
                Assert.Equal(new[] { "A/101_Ground Floor", "A102_Roof" }, sheets.Select(o => o.Title));
                // The second sheet's bookmark points at page index 1, the first page of 1.pdf,
                // which comes right after the single page of 0.pdf.
                Assert.Same(combined.Pages[1], sheets[1].DestinationPage);
            }
        }

        [Fact]
        public void AMissingSheetPdfFailsTheCombination()
        {
            var target = Path.Combine(_folder, "Tower.pdf");

            // 1.pdf is never written, so the second result names a file that does not exist.
            var ex = Assert.Throws<ClarityException>(() => PDFCombineRevitProjectOutput.CombineViewPDFs(
                new List<PDFFileOutputResults> { printed(pdf("0.pdf", 1), "A/101"), printed(Path.Combine(_folder, "1.pdf"), "A102") }, target, new Logger()));

            // The message names the failing entry by index 1 and sheet name Roof, and no combined
            // file is left at the target.
            Assert.Contains("1 : Roof", ex.Message);
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void SheetPdfNamesComeFromTheSheetAndProjectParameters()
        {
            var name = RevitUtils.ParseViewFileName("[number] - [name] Rev [rev] - [PROJECT:Project Number]", sheet("A/101"), _doc, "Tower.rvt");

            // The / of A/101 becomes _, [rev] gives C, and the project parameter gives P-042.
            Assert.Equal("A_101 - Ground Floor Rev C - P-042", name);
        }

        [Fact]
        public void AWildcardNameMatchesWholeViewNamesOnly()
        {
            var sheets = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).ToElements();

            // R* must match from the start of the whole name, so only Roof passes.
            Assert.Equal(new[] { "Roof" }, RevitUtils.FilterByNameWithWildcard(sheets, new[] { "R*" }).Select(e => e.Name));
        }

        // A project's PDF through the PDF printer (a task of the Windows task server, not the modeller's own export), as one PDF
        // or a PDF per view, on an on-premise host: a sheet that fails to print (here it has no title block to take the model's
        // paper size from) fails the task.
        [Theory]
        [InlineData("Yes")]
        [InlineData("No")]
        public void ASheetThatFailsToPrintFailsTheProjectsPdf(string singlePdf)
        {
            var project = "p" + Guid.NewGuid().ToString("N");
            var annex = Path.Combine(_folder, "Annex.rvt");
            File.WriteAllText(annex, "<Model version=\"2026\" workshared=\"false\" central=\"\" saves=\"1\"><Element id=\"101\" class=\"ViewSheet\" " +
                "name=\"Ground Floor\" category=\"Sheets\" printable=\"true\"><Parameter name=\"Sheet Number\" value=\"A101\" /></Element></Model>");
            // The model's path is written with backslashes, as models.json lists it for the
            // project id given in the task.
            OnPremServers.Write(OnPremServers.Central, "projects/" + project + "/models.json", new JArray(new JObject { ["Name"] = annex.Replace('/', '\\') }).ToString());
            var plugin = new PDFPrint();
            // The plug-in is initialized on Tower, but with the Project scope it prints the models
            // the central server lists, here Annex.
            plugin.Initialize(_doc, Path.Combine(_folder, "artifacts"), null);
            var task = new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize($@"{{ ""Id"": 41, ""TypeName"": ""PDF"", ""Target"": ""Tower.rvt"", ""TargetType"": ""FILE"",
                ""Scope"": ""Project"", ""Server"": ""{OnPremServers.Central.Host}"", ""Project"": ""Tower"", ""OutputFiles"": [], ""TaskParameters"": [
                {{ ""Name"": ""Clarity.ProjectExternalId"", ""Value"": ""{project}"" }}, {{ ""Name"": ""Single PDF"", ""Value"": ""{singlePdf}"" }},
                {{ ""Name"": ""Paper Size"", ""Value"": ""Use Default Paper Size In Model"" }} ] }}"),
                new Logger(), Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer) { OriginalPath = _doc.PathName };
            task.SetProjectArtifactPath(Path.Combine(_folder, "project"));

            // Execute's return value is ignored; the test checks only the error message, and the
            // ?? "" turns a null message into a plain assertion failure.
            plugin.Execute(task);

            Assert.Contains("failed to print 1 file(s)", task.ErrorMessage ?? "");
            Assert.Contains("Ground Floor", task.ErrorMessage);
        }

        /// <summary>
        /// Drops every message; used where the content of the log is not checked.
        /// </summary>
        internal class Logger : ITaskLogger
        {
            public string Prefix { get; set; }
            public bool supportsQATests => false;
            public int Id { get; set; }
            public void Log(string message, bool visible = false) { }
            public void LogToQATests(string message) { }
            public void LogWithTimeStamp(string message, bool visible) { }
            public void LogException(string message, Exception ex) { }
        }
    }
}
