/*
 * Runs the DWG export plug-in on a copied two-sheet model and checks the single DWG it writes. The
 * test copies Data/sheets.rvt into a per-test folder and opens it through an Application whose
 * journal lives there. It then initializes DWGExport with the artifacts folder and deserializes a
 * task from JSON that carries the file name pattern, the sub folder and the output type. Dispose
 * removes the folder.
 */
using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Clarity.DistributedTasks;
using Telsavia.RevitTaskPlugins;
using Xunit;

namespace Clarity.RevitTaskPlugins.Tests
{
    // The export plug-ins, run on the modeller stand-in's documents.
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// A GUID keeps each instance's folder apart; the test creates the folder, and Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ExportTests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // DWG: the printable sheets of the model go into one DWG, named by the task's file name pattern and
        // placed in the task's sub folder of the plug-in's dwgs folder.
        [Fact]
        public void DwgExportWritesTheSheetsToTheFileTheTaskNames()
        {
            var model = Path.Combine(_folder, "Tower.rvt");
            Directory.CreateDirectory(_folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "sheets.rvt"), model);
            var plugin = new DWGExport();
            plugin.Initialize(new Application(Path.Combine(_folder, "journal.txt")).OpenDocumentFile(model), Path.Combine(_folder, "artifacts"), null);
            // Doubled braces and quotes escape the interpolated verbatim string, which has no
            // interpolated values; OriginalPath is set to the copied model.
            var task = new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize($@"{{ ""Id"": 21, ""TypeName"": ""DWG"", ""Target"": ""Tower.rvt"",
                ""TargetType"": ""FILE"", ""Scope"": ""File"", ""Server"": ""central"", ""OutputFiles"": [], ""TaskParameters"": [
                {{ ""Name"": ""DWG Filename"", ""Value"": ""[Document] [PROJECT:Project Number].dwg"" }},
                {{ ""Name"": ""Artifact SubFolder"", ""Value"": ""issued"" }}, {{ ""Name"": ""Output Type"", ""Value"": ""Files"" }} ] }}"),
                null, Telsavia.PluginAPI.Task.EnvironmentType.Revit) { OriginalPath = model };

            Assert.True(plugin.Execute(task), task.ErrorMessage);

            // In Tower P-042.dwg, [Document] has become the model's title and [PROJECT:Project
            // Number] the project's number; the file lands in dwgs/issued under artifacts.
            var dwg = Path.Combine(_folder, "artifacts", "dwgs", "issued", "Tower P-042.dwg");
            // OutputFiles has to hold exactly this one path.
            Assert.Equal(new[] { dwg }, task.OutputFiles);
            var text = File.ReadAllText(dwg);
            Assert.Contains("View 101: Ground Floor", text);
            Assert.Contains("View 102: Roof", text);
        }
    }
}
