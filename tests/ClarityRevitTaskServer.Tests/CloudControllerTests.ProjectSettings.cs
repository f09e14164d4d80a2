using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClarityRevitTaskServer.Tests
{
    // Publishing jobs that read the project's settings of a category from the cloud (projects/<id>/settings/<category>.json).
    public partial class CloudControllerTests
    {
        // Publish to Glue: the project's Glue settings name the Glue server (a folder, as the Glue adapter's stand-in
        // takes it) and project; the controller runs the task and the model's DWF arrives in the Glue project.
        [Fact]
        public void PublishToGlueSendsTheModelsDwfToTheProjectsGlueProject()
        {
            var glue = Directory.CreateDirectory(Path.Combine(_folder, "glue", "Tower", "Models")).Parent.Parent.FullName;
            settings("Glue", glueSettings(glue));

            var (task, log) = run(71, "PublishToGlue", ("View/Sheet Set To Print", "Level 1"), ("Filename", "[Document].dwf"));

            Assert.True((string)task["Status"] == "Completed", task["Status"] + ": " + log);
            Assert.Contains("View 101: Level 1", File.ReadAllText(Directory.GetFiles(Path.Combine(glue, "Tower"), "*.dwf", SearchOption.AllDirectories).Single()));
        }

        // Publish Navisworks to Glue: the whole model's NWC arrives in the Glue project; a project that is not set up
        // for Glue ends the task in the plug-in's own error.
        [Fact]
        public void PublishNavisworksToGlueSendsTheModelsNwcAndAProjectWithoutGlueEndsInError()
        {
            var glue = Directory.CreateDirectory(Path.Combine(_folder, "glue", "Tower", "Models")).Parent.Parent.FullName;
            settings("Glue", glueSettings(glue));

            var (task, log) = run(72, "PublishNavisworksToGlue", ("View(s) To Export", "[WholeModel]"));

            Assert.True((string)task["Status"] == "Completed", task["Status"] + ": " + log);
            Assert.Contains("Element 200: Walls: Basic Wall", File.ReadAllText(Directory.GetFiles(Path.Combine(glue, "Tower"), "*.nwc", SearchOption.AllDirectories).Single()));

            settings("Glue", new JObject { ["UseGlue"] = "False" });
            (task, log) = run(73, "PublishNavisworksToGlue", ("View(s) To Export", "[WholeModel]"));
            Assert.Equal("Error", (string)task["Status"]);
            Assert.Contains("The project is not configured to use Glue!", log);
        }

        // Publish to the viewer: the project's viewer settings name the viewer's API (its stand-in store); the model is
        // uploaded to the project's bucket, its translation job is started and the cloud keeps the model's viewer URN.
        [Fact]
        public void PublishToViewerUploadsTheModelStartsItsTranslationAndKeepsItsUrn()
        {
            var stores = Path.Combine(_folder, "stores");
            var port = freePort();
            using (var server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudStoreServer.exe")}\" {port} \"{stores}\"")
                   { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                server.StandardOutput.ReadLine();
                try
                {
                    settings("AutodeskViewer", new JObject { ["UseAutodeskViewer"] = "True", ["ViewerAPILocation"] = $"http://localhost:{port}/viewer/",
                        ["APIKey"] = "viewer-key", ["SecretKey"] = "viewer-secret", ["BucketPolicy"] = "Temporary" });

                    var (task, log) = run(74, "PublishToAutodeskViewer");

                    Assert.True((string)task["Status"] == "Completed", task["Status"] + ": " + log);
                    var bucket = Path.Combine(stores, "viewer", "clarity-claritycloud-tower");
                    Assert.Equal(File.ReadAllText(Path.Combine(_folder, "models", "Tower.rvt")), File.ReadAllText(Path.Combine(bucket, "Tower.rvt")));
                    Assert.Equal("Tower.rvt", (string)JObject.Parse(File.ReadAllText(Path.Combine(bucket, ".jobs", "Tower.rvt.json")))["input"]["rootFilename"]);
                    var models = JArray.Parse(File.ReadAllText(Path.Combine(_cloudData, "projects", "tower", "models.json")));
                    Assert.Equal("urn:adsk.objects:os.object:clarity-claritycloud-tower/Tower.rvt", (string)models.Single()["ViewerURN"]);
                }
                finally
                {
                    server.Kill();
                    server.WaitForExit();
                }
            }
        }

        private static JObject glueSettings(string glue) => new JObject
        {
            ["UseGlue"] = "True", ["Server"] = new Uri(glue).AbsoluteUri, ["ViewerURL"] = "", ["APIKey"] = "key", ["SecretKey"] = "secret",
            ["UserID"] = "ann", ["Password"] = "pw", ["CompanyID"] = "firm", ["ProjectID"] = "Tower",
        };

        private void settings(string category, JObject values)
        {
            var file = Path.Combine(_cloudData, "projects", "tower", "settings", category + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, values.ToString());
        }

        // A user's file task of the project "tower" on its copy of Tower.rvt, run by the controller; the task and its log as the cloud has them.
        private (JObject task, string log) run(int id, string type, params (string name, string value)[] parameters)
        {
            var model = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "models")).FullName, "Tower.rvt");
            if (!File.Exists(model))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), model);
            var taskFile = Path.Combine(Directory.CreateDirectory(Path.Combine(_cloudData, "tasks")).FullName, id + ".json");
            File.WriteAllText(taskFile, new JObject
            {
                ["ExternalId"] = Guid.NewGuid().ToString(), ["TypeName"] = type, ["Target"] = "Tower.rvt", ["AbsoluteTarget"] = model,
                ["TargetType"] = "FILE", ["Scope"] = "File", ["Status"] = "New", ["ProjectSystem"] = "2026", ["Project"] = "Tower",
                ["ProjectExternalId"] = "tower",
                ["TaskParameters"] = JArray.FromObject(parameters.Select(p => new { Name = p.name, Value = p.value })),
            }.ToString());

            cloudController().Process();

            return (JObject.Parse(File.ReadAllText(taskFile)), File.ReadAllText(Path.ChangeExtension(taskFile, ".log")));
        }

        private static int freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
