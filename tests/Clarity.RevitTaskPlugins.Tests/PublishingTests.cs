using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins;
using Xunit;

namespace Clarity.RevitTaskPlugins.Tests
{
    // The publishing plug-ins, run on the modeller stand-in's documents.
    public class PublishingTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "PublishingTests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // Update Revit Model From Disk: the project's model is replaced by the copy of the same name in the
        // "From Folder", saved as a workshared central model with the default worksets.
        [Fact]
        public void UpdateFromDiskReplacesTheProjectModelWithTheIncomingCopy()
        {
            var target = copy("Tower.rvt", "project", "Tower.rvt");
            copy("Tower.incoming.rvt", "incoming", "Tower.rvt");
            var app = new Application(Path.Combine(_folder, "journal.txt"));
            var plugin = new UpdateRevitFileFromDisk();
            plugin.Initialize(app.OpenDocumentFile(target), Path.Combine(_folder, "artifacts"), null);
            var task = new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize($@"{{ ""Id"": 11, ""TypeName"": ""UpdateRevitFileFromDisk"",
                ""Target"": {json(target)}, ""AbsoluteTarget"": {json(target)}, ""TargetType"": ""FILE"", ""Scope"": ""File"", ""Server"": ""central"",
                ""TaskParameters"": [ {{ ""Name"": ""From Folder"", ""Value"": {json(Path.Combine(_folder, "incoming"))} }} ] }}"),
                null, Telsavia.PluginAPI.Task.EnvironmentType.Revit) { OriginalPath = target };

            Assert.True(plugin.Execute(task), task.ErrorMessage);

            var saved = File.ReadAllText(target);
            Assert.Contains("Curtain Wall", saved);
            Assert.Contains("workshared=\"true\"", saved);
            Assert.Contains("Shared Grids and Levels", saved);
        }

        // The file accessor utilities pick the copy for the task's target: a file target is copied from its
        // path into the output folder and recorded once; a target type without an accessor is refused.
        [Fact]
        public void AFileTargetIsCopiedByTheFileAccessorUtility()
        {
            var model = copy("Tower.rvt", "project", "Tower.rvt");
            var output = Directory.CreateDirectory(Path.Combine(_folder, "out")).FullName;
            var downloaded = new FilesDownloaded();
            var utils = FileAccessorTaskUtils.GetFileAccessorUtils(fileTask("FILE"), new Dictionary<string, IProjectFileAccessor>(), "2026");

            var copied = utils.CopyFile(new ProjectTaskModelTarget { Name = model }, ref downloaded, output);

            Assert.Equal(Path.Combine(output, "Tower.rvt"), copied);
            Assert.True(File.Exists(copied));
            Assert.True(downloaded.ContainsFullFile(model));
            Assert.Throws<ClarityException>(() => FileAccessorTaskUtils.GetFileAccessorUtils(fileTask("DROPBOX"), new Dictionary<string, IProjectFileAccessor>(), "2026"));
        }

        // The Revit Server backup's listing: a model whose details the server fails to give is not listed by its bare name
        // (a wrong path for a model in a subfolder); the listing fails, as it does when a folder's contents can't be read.
        [Fact]
        public void TheRevitServerListingFailsWhenAModelsDetailsFail()
        {
            Directory.CreateDirectory(_folder);
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var server = new System.Net.HttpListener { Prefixes = { $"http://localhost:{port}/" } })
            {
                server.Start();
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        var context = server.GetContext();
                        var url = context.Request.RawUrl;
                        var body = url.EndsWith("/Projects/Contents") ? "{\"Folders\":[{\"Name\":\"Sub\"}],\"Models\":[]}"
                            : url.EndsWith("Sub/Contents") ? "{\"Folders\":[],\"Models\":[{\"Name\":\"Tower.rvt\"}]}" : null; // modelInfo fails
                        context.Response.StatusCode = body == null ? 500 : 200;
                        var bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
                var files = new List<string>();

                Assert.False(new RevitServerApi("", "").GetAllDocumentsInProject($"RSN://localhost:{port}/Projects", "2026", files, (m, b) => { }), string.Join(", ", files));
            }
        }

        private static Telsavia.PluginAPI.Task fileTask(string targetType) =>
            new Telsavia.PluginAPI.Task(TaskSerializer.DeSerialize($@"{{ ""Id"": 12, ""TypeName"": ""PublishToViewer"", ""TargetType"": ""{targetType}"", ""TaskParameters"": [] }}"),
                null, Telsavia.PluginAPI.Task.EnvironmentType.Revit);

        private string copy(string data, string folder, string name)
        {
            var file = Path.Combine(_folder, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", data), file);
            return file;
        }

        private static string json(string s) => Newtonsoft.Json.JsonConvert.ToString(s);
    }
}
