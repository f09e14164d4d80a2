using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Clarity.DistributedTasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClarityRevitTaskServer.Tests
{
    // Cloud-model jobs: the plug-ins as the controller hands them their task, with the BIM 360 token from the cloud and
    // the document store of the cloud stores' stand-in (in its own process, its address in BIM360ApiBaseUrl).
    public partial class CloudControllerTests
    {
        // C4R publish: the cloud model's publish job has not run for what was last saved, so the plug-in publishes
        // it; the store then has it published as it is.
        [Fact]
        public void C4RPublishPublishesTheCloudModelThatChanged()
        {
            withStores(stores =>
            {
                var model = Directory.CreateDirectory(Path.Combine(stores, "bim360", "Acme", "Tower", "Project Files")).FullName;
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), Path.Combine(model, "Tower.rvt"));
                oauth("BIM360");
                var (plugin, task) = handed(bim360Task(82, "C4RPublish", "Acme/Tower/Project Files/Tower.rvt", ("Reopen File after Publish", "No"), ("Wait for Completion", "No")));

                Assert.True(plugin.Execute(task), task.ErrorMessage);

                var published = JObject.Parse(File.ReadAllText(Path.Combine(stores, "bim360", ".published.json")));
                Assert.Equal(sha1(Path.Combine(model, "Tower.rvt")), (string)published["Acme/Tower/Project Files/Tower.rvt"]);
            });
        }

        // Upload to model coordination, publish and copy: the cloud model is published, and its published version is
        // copied into the coordination folder.
        [Fact]
        public void UploadToModelCoordinationPublishesTheModelAndCopiesItIntoTheFolder()
        {
            withStores(stores =>
            {
                var project = Path.Combine(stores, "bim360", "Acme", "Tower");
                var model = Path.Combine(Directory.CreateDirectory(Path.Combine(project, "Project Files")).FullName, "Tower.rvt");
                Directory.CreateDirectory(Path.Combine(project, "Coordination"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), model);
                oauth("BIM360");
                var (plugin, task) = handed(bim360Task(83, "UploadToModelCoordination", "Acme/Tower/Project Files/Tower.rvt",
                    ("Upload/Copy", "PublishandCopy"), ("BIM360 Upload Folder", "Coordination")));

                Assert.True(plugin.Execute(task), task.ErrorMessage);

                Assert.Equal(File.ReadAllText(model), File.ReadAllText(Path.Combine(project, "Coordination", "Tower.rvt")));
                Assert.Contains("Acme/Tower/Project Files/Tower.rvt", File.ReadAllText(Path.Combine(stores, "bim360", ".published.json")));
            });
        }

        // Revit Server backup: the server's administration service lists its models, the modeller copies each from the
        // server, and the backup zip keeps them.
        [Fact]
        public void RevitServerBackupZipsTheModelsOfTheServersFolder()
        {
            withStores(stores =>
            {
                var projects = Path.Combine(stores, "RevitServerAdminRESTService2026", "Projects");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), Path.Combine(Directory.CreateDirectory(projects).FullName, "Tower.rvt"));
                var backups = Directory.CreateDirectory(Path.Combine(_folder, "backups")).FullName;
                var (plugin, task) = handed(TaskSerializer.DeSerialize(new JObject
                {
                    ["Id"] = 84, ["TypeName"] = "BackupRevitServer", ["Target"] = "Projects", ["TargetType"] = "REVITSERVER", ["Scope"] = "Project", ["Server"] = "ClarityCloud",
                    ["TaskParameters"] = JArray.FromObject(new[] { new { Name = "Backup Folder", Value = backups }, new { Name = "Revit Server Path", Value = $"RSN://localhost:{_storesPort}/Projects" },
                        new { Name = "Revit Version", Value = "2026" }, new { Name = "Clarity.ProjectExternalId", Value = "tower" } }),
                }.ToString()));

                Assert.True(plugin.Execute(task), task.ErrorMessage);

                using (var zip = System.IO.Compression.ZipFile.OpenRead(task.OutputFiles.Single()))
                    Assert.Equal(new[] { "Tower.rvt" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/').TrimStart('/')).Where(n => n.EndsWith(".rvt")).OrderBy(n => n));
            });
        }

        // BIM 360 migration: the source project's cloud model opens from the cloud and its uploaded model is downloaded, and
        // each is saved as a cloud model into the target project's folder; a cloud model of a later release opens neither
        // way, and the task says how many models it could not migrate.
        [Fact]
        public void BIM360MigrationSavesTheSourceModelsAsCloudModelsOfTheTargetProject()
        {
            withStores(stores =>
            {
                var from = Directory.CreateDirectory(Path.Combine(stores, "bim360", "Acme", "Old", "Project Files")).FullName;
                var to = Directory.CreateDirectory(Path.Combine(stores, "bim360", "Acme", "New", "Project Files")).FullName;
                var model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"));
                File.WriteAllText(Path.Combine(from, "Tower.rvt"), model.Replace("<Model ", "<Model cloud=\"true\" "));
                File.WriteAllText(Path.Combine(from, "Annex.rvt"), model);
                File.WriteAllText(Path.Combine(from, "Later.rvt"), model.Replace("<Model version=\"2026\"", "<Model cloud=\"true\" version=\"2027\""));
                oauth("BIM360");
                var hub = "b." + CloudStoreServer.StoreRequest.GuidOf("Acme");
                var (plugin, task) = handed(TaskSerializer.DeSerialize(new JObject
                {
                    ["Id"] = 85, ["TypeName"] = "BIM360Migrate", ["Target"] = "New", ["TargetType"] = "BIM360DOCS", ["Scope"] = "Project", ["Server"] = "ClarityCloud",
                    ["TaskParameters"] = JArray.FromObject(new[] { ("From BIM360 Hub", hub), ("From BIM360 Project", "Old"), ("From BIM360 Folder", "Project Files"),
                        ("To Folder", "Project Files"), ("File Wildcards", "[ALL]"), ("Files to Migrate", "All Files"), ("Action If File Exists", "Skip"),
                        ("Include Subfolders", "Yes"), ("Create Subfolders", "Yes"), ("Convert Uploaded to Cloud Model", "Yes"), ("Clarity.ProjectExternalId", "tower"),
                        ("CLARITY.HUBNAME", hub), ("CLARITY.HUBID", hub), ("CLARITY.SKYSCRAPERPROJECTNAME", "New"),
                        ("CLARITY.EXTERNALPROJECTID", "b." + CloudStoreServer.StoreRequest.GuidOf("Acme/New")), ("CLARITY.BIM360PROJECTGUID", CloudStoreServer.StoreRequest.GuidOf("Acme/New")) }
                        .Select(p => new { Name = p.Item1, Value = p.Item2 })),
                }.ToString()));

                Assert.False(plugin.Execute(task));

                Assert.StartsWith("1/3 document(s) could not be migrated", task.ErrorMessage);
                Assert.Equal(new[] { "Annex.rvt", "Tower.rvt" }, Directory.GetFiles(to).Select(Path.GetFileName).OrderBy(n => n));
                foreach (var migrated in Directory.GetFiles(to).Select(System.Xml.Linq.XDocument.Load))
                {
                    Assert.Equal("true", (string)migrated.Root.Attribute("cloud"));
                    Assert.Contains(migrated.Root.Elements("Element"), e => (string)e.Attribute("name") == "Basic Wall");
                }
            });
        }

        // BIM 360 migration of several source folders: a folder without documents is passed over, and the next folder's
        // model is still migrated.
        [Fact]
        public void BIM360MigrationPassesOverAnEmptySourceFolder()
        {
            withStores(stores =>
            {
                var from = Directory.CreateDirectory(Path.Combine(stores, "bim360", "Acme", "Old", "Project Files")).FullName;
                Directory.CreateDirectory(Path.Combine(from, "Empty"));
                var to = Directory.CreateDirectory(Path.Combine(stores, "bim360", "Acme", "New", "Project Files")).FullName;
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), Path.Combine(from, "Tower.rvt"));
                oauth("BIM360");
                var hub = "b." + CloudStoreServer.StoreRequest.GuidOf("Acme");
                var (plugin, task) = handed(TaskSerializer.DeSerialize(new JObject
                {
                    ["Id"] = 86, ["TypeName"] = "BIM360Migrate", ["Target"] = "New", ["TargetType"] = "BIM360DOCS", ["Scope"] = "Project", ["Server"] = "ClarityCloud",
                    ["TaskParameters"] = JArray.FromObject(new[] { ("From BIM360 Hub", hub), ("From BIM360 Project", "Old"), ("From BIM360 Folder", "Project Files/Empty;Project Files"),
                        ("To Folder", "Project Files;Project Files"), ("File Wildcards", "[ALL]"), ("Files to Migrate", "All Files"), ("Action If File Exists", "Skip"),
                        ("Include Subfolders", "No"), ("Create Subfolders", "Yes"), ("Convert Uploaded to Cloud Model", "Yes"), ("Clarity.ProjectExternalId", "tower"),
                        ("CLARITY.HUBNAME", hub), ("CLARITY.HUBID", hub), ("CLARITY.SKYSCRAPERPROJECTNAME", "New"),
                        ("CLARITY.EXTERNALPROJECTID", "b." + CloudStoreServer.StoreRequest.GuidOf("Acme/New")), ("CLARITY.BIM360PROJECTGUID", CloudStoreServer.StoreRequest.GuidOf("Acme/New")) }
                        .Select(p => new { Name = p.Item1, Value = p.Item2 })),
                }.ToString()));

                plugin.Execute(task);

                Assert.Equal(new[] { "Tower.rvt" }, Directory.GetFiles(to).Select(Path.GetFileName));
            });
        }

        // As the controller hands a task to the plug-in that it loaded from its plugins folder: the task with the controller's
        // task logger, the plug-in initialized on the open model.
        private (Telsavia.PluginAPI.ITaskProcessor, Telsavia.PluginAPI.Task) handed(Clarity.DistributedTasks.Task distributed)
        {
            var controller = cloudController();
            field(controller, "_realTimeTaskLogs", false);
            var logger = (Telsavia.PluginAPI.ITaskLogger)Activator.CreateInstance(typeof(DalviVia.Controller).Assembly.GetType("DalviVia.TaskLogger", true),
                field(controller, "_app"), field(controller, "_taskManager"), field(null, "_log"), false);
            var task = new Telsavia.PluginAPI.Task(distributed, logger) { OriginalPath = Path.Combine(_folder, distributed.Target) };
            var plugin = ((System.Collections.Generic.List<Telsavia.PluginAPI.ITaskProcessor>)field(controller, "_plugins")).First(p => p.CanProcess(task.TypeName) && p.CanProcessTask(task, null));
            ((Telsavia.RevitPluginAPI.IRevitPlugin)plugin).Initialize(
                ((DalviVia.RevitApplication)field(controller, "_app")).GetApp().OpenDocumentFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "start.rvt")),
                Path.Combine(_folder, "artifacts"), null);
            return (plugin, task);
        }

        private static object field(object target, string name, object value = null)
        {
            var f = typeof(DalviVia.Controller).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            if (value != null)
                f.SetValue(target, value);
            return f.GetValue(target);
        }

        // A task of the cloud's project "tower" on a model of the document store (its path in the store), as the controller hands it to a plug-in.
        private Clarity.DistributedTasks.Task bim360Task(int id, string type, string path, params (string name, string value)[] parameters)
        {
            var hub = path.Split('/')[0];
            var project = string.Join("/", path.Split('/').Take(2));
            var all = parameters.Concat(new[] {
                ("Clarity.ProjectExternalId", "tower"), ("CLARITY.HUBNAME", "b." + CloudStoreServer.StoreRequest.GuidOf(hub)), ("CLARITY.SKYSCRAPERPROJECTNAME", "b." + CloudStoreServer.StoreRequest.GuidOf(project)),
                ("CLARITY.EXTERNALPROJECTID", "b." + CloudStoreServer.StoreRequest.GuidOf(project)), ("CLARITY.MODELEXTERNALID", "urn:adsk.wipprod:dm.lineage:" + hex(path)),
                ("CLARITY.BIM360MODELGUID", Guid.NewGuid().ToString()) });
            return TaskSerializer.DeSerialize(new JObject
            {
                ["Id"] = id, ["TypeName"] = type, ["Target"] = Path.GetFileName(path), ["AbsoluteTarget"] = path, ["TargetType"] = "BIM360DOCS", ["Scope"] = "File",
                ["Server"] = "ClarityCloud", ["OutputFiles"] = new JArray(),
                ["TaskParameters"] = JArray.FromObject(all.Select(p => new { Name = p.Item1, Value = p.Item2 })),
            }.ToString());
        }

        private void oauth(string type)
        {
            var file = Path.Combine(_cloudData, "oauth", type + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, new JObject { ["AccessToken"] = "token-" + type, ["ExpireDate"] = DateTime.Now.AddHours(1) }.ToString());
        }

        // one port for every test, as for the cloud: the document store's client that a plug-in keeps keeps its address
        private static readonly int _storesPort = freePort();

        // Runs the test with the cloud stores' stand-in in its own process, its folder given to the test; BIM360ApiBaseUrl points at it.
        private void withStores(Action<string> test)
        {
            var stores = Path.Combine(_folder, "stores");
            var port = _storesPort;
            using (var server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudStoreServer.exe")}\" {port} \"{stores}\"")
                   { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                server.StandardOutput.ReadLine();
                try
                {
                    appSetting("BIM360ApiBaseUrl", $"http://localhost:{port}/bim360");
                    test(stores);
                }
                finally
                {
                    server.Kill();
                    server.WaitForExit();
                }
            }
        }

        // Sets an appSettings value of the test assembly's configuration, also in the copy that Mono keeps once it has read it.
        private static void appSetting(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            if (system?.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(system) is Configuration kept)
            {
                kept.AppSettings.Settings.Remove(key);
                kept.AppSettings.Settings.Add(key, value);
            }
        }

        private static string hex(string path) => string.Concat(Encoding.UTF8.GetBytes(path).Select(b => b.ToString("x2")));

        private static string sha1(string file) => string.Concat(System.Security.Cryptography.SHA1.Create().ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
    }
}
