/*
 * Runs the metrics plug-in end to end on a copied model against a central server started on a
 * loopback address. The test builds a task from JSON that names the model and the server, checks
 * that the plug-in accepts the task, then executes it. It then reads the server's metrics log as
 * tab-separated lines.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Clarity.DistributedTasks;
using Clarity.Tests.Shared;
using Xunit;

namespace RevitDBExport.Tests
{
    public class ModelMetricsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ModelMetricsTests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // Model metrics on an on-premise host: the metrics plug-in, handed its task on the stand-in model Data/Offices.rvt
        // (two rooms), sends the model's metrics to the central server, where they land as the model's.
        [Fact]
        public void TheModelsMetricsAreSentToTheOnPremiseServer()
        {
            var central = OnPremServers.Central;
            var model = Path.Combine(Directory.CreateDirectory(_folder).FullName, "Offices.rvt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Offices.rvt"), model);
            var plugin = new MetricsCommand();
            plugin.Initialize(new Application(Path.Combine(_folder, "journal.txt")).OpenDocumentFile(model), Path.Combine(_folder, "artifacts"), null);
            // Doubled braces are literal JSON braces; JsonConvert.ToString quotes the path and
            // escapes its backslashes.
            var task = new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize($@"{{ ""Id"": 8, ""TypeName"": ""ModelMetrics"", ""Target"": ""Offices.rvt"",
                ""AbsoluteTarget"": {Newtonsoft.Json.JsonConvert.ToString(model)}, ""TargetType"": ""FILE"", ""Scope"": ""File"", ""Server"": ""{central.Host}"",
                ""OutputFiles"": [], ""TaskParameters"": [] }}"),
                null, Telsavia.PluginAPI.Task.EnvironmentType.Revit) { OriginalPath = model };

            // && runs Execute only when CanProcessTask accepts the task; the task's error message
            // becomes the failure text.
            Assert.True(plugin.CanProcessTask(task, null) && plugin.Execute(task), task.ErrorMessage);

            var sent = File.ReadAllLines(Path.Combine(central.DataFolder, "metrics", "Revit.log")).Select(l => l.Split('\t')).ToList();
            Assert.All(sent, m => Assert.Equal(model, m[2]));
            // Each log line splits on tabs: field 2 holds the model path, field 6 the metric name
            // and field 7 its value, here the model's two rooms.
            Assert.Equal("2", sent.Single(m => m[6] == "# of Rooms")[7]);
        }
    }
}
