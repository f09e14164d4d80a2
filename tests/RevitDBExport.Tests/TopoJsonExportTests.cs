/*
 * Runs the TopoJSON plug-in on a copied model and checks its single output file. The plug-in
 * writes one file per level and phase into the artifacts folder and lists it in the task's
 * OutputFiles. The test parses the file and checks the room order and the outline ring of room
 * 101.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Clarity.DistributedTasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitDBExport.Tests
{
    // The TopoJSON task on the stand-in model Data/Offices.rvt: its two rooms stand on Level 1 in New Construction.
    public class TopoJsonExportTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "TopoJsonExportTests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RoomsOfALevelAndPhaseBecomeOneTopoJsonFile()
        {
            Directory.CreateDirectory(_folder);
            var model = Path.Combine(_folder, "Offices.rvt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Offices.rvt"), model);
            var plugin = new TaskPluginTopoJson();
            plugin.Initialize(new Application(Path.Combine(_folder, "journal.txt")).OpenDocumentFile(model), Path.Combine(_folder, "artifacts"), null);
            // This task names no server or absolute target; it needs only the document given to
            // Initialize.
            var task = new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize(@"{ ""Id"": 7, ""TypeName"": ""TopoJson"", ""Target"": ""Offices.rvt"",
                ""TargetType"": ""FILE"", ""Scope"": ""File"", ""OutputFiles"": [], ""TaskParameters"": [] }"),
                null, Telsavia.PluginAPI.Task.EnvironmentType.Revit) { OriginalPath = model };

            Assert.True(plugin.Execute(task), task.ErrorMessage);

            // The file is named Room, the level and the phase, joined by hyphens.
            var file = Path.Combine(_folder, "artifacts", "Room-Level 1-New Construction.json");
            Assert.Equal(new[] { file }, task.OutputFiles);
            var topo = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("Topology", (string)topo["type"]);
            // The objects are keyed by the level with the phase in parentheses.
            var rooms = topo["objects"]["Level 1(New Construction)"]["geometries"];
            Assert.Equal(new[] { "101", "102" }, rooms.Select(r => (string)r["properties"]["number"]));
            var office = rooms.First();
            Assert.Equal("Polygon", (string)office["type"]);
            // arcs[0][0] is the index of the first arc of the polygon's outer ring; its points are
            // read as pairs.
            var ring = topo["arcs"][(int)office["arcs"][0][0]].Select(p => p.ToObject<double[]>()).ToList();
            // The ring closes back on (0, 0), and its outline of 20 by 10 matches the area of 200
            // checked in the export test.
            Assert.Equal(new[] { new[] { 0.0, 0 }, new[] { 20.0, 0 }, new[] { 20.0, 10 }, new[] { 0.0, 10 }, new[] { 0.0, 0 } }, ring);
        }
    }
}
