using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Clarity.DistributedTasks;
using ClarityCloudServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Clarity.TaskServerWinService.Tests
{
    public class CloudTaskServiceTests
    {
        // Behind the licence check, as ServiceController starts it for a cloud host: the controller signs in to the
        // cloud (its stand-in), takes the FileCopy tasks users put there and runs them with the plug-in from its plugins
        // folder (the consumer takes claimed tasks every SecondsBetweenCheckForTasks, 36 s in this assembly's .config:
        // the poll at 66 s claims them, the consumer starts them at 72 s). A task ends Completed on the cloud, with its
        // output. A task of many files that its user cancels while it is claimed is started all the same, hears the
        // cancel in its first task log, stops copying and ends Killed, neither Completed nor Error. A task whose target
        // folder is a file ends in Error, with the consumer's error type. A task that requires a user's security context is
        // not run, as the cloud's server setting "Custom Tasks Require User Security Context" says, without a user of the
        // project's security manifest. (One start: the service's managers, kept per
        // host for the process, keep the address of the cloud that they first reached.)
        [Fact]
        public void TheServiceRunsCloudTasksAndTheCloudHasThemCompletedKilledOrFailed()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cloudtask_" + Guid.NewGuid().ToString("N"))).FullName;
            var configFile = TaskConfiguration.DefaultFile;
            var savedConfig = File.Exists(configFile) ? File.ReadAllBytes(configFile) : null;
            var appConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var savedAppConfig = File.ReadAllBytes(appConfig);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                using (var cloud = new CloudServer(port, Path.Combine(root, "cloud")))
                {
                    setAppSetting("ClarityCloudApiUrl", $"http://localhost:{port}/");
                    new TaskConfiguration
                    {
                        HostConfigs = { new HostConfig { HostName = "ClarityCloud", IsClarityCloud = true, UserName = "office-key", Password = "office-secret", Secure = true } },
                        ArtifactFileLocation = Path.Combine(root, "artifacts"),
                        TempFileLocation = Path.Combine(root, "temp"),
                    }.Serialize(configFile);
                    Directory.CreateDirectory(Path.Combine(root, "source"));
                    File.WriteAllText(Path.Combine(root, "source", "A101.pdf"), "sheet A101");
                    var many = Directory.CreateDirectory(Path.Combine(root, "many")).FullName;
                    for (var i = 0; i < 3000; i++)
                        File.WriteAllText(Path.Combine(many, $"A{i}.pdf"), "sheet " + i);
                    File.WriteAllText(Path.Combine(root, "file"), "");
                    var tasks = Directory.CreateDirectory(Path.Combine(cloud.DataFolder, "tasks")).FullName;
                    var taskFile = putFileCopy(tasks, 12, Path.Combine(root, "source"), Path.Combine(root, "target"));
                    var cancelled = putFileCopy(tasks, 13, many, Path.Combine(root, "many target"));
                    var failed = putFileCopy(tasks, 14, many, Path.Combine(root, "file"));
                    var secured = putFileCopy(tasks, 15, Path.Combine(root, "source"), Path.Combine(root, "secured target"), ("CLARITY.REQUIRESUSERSECURITYCONTEXT", "true"));
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(cloud.DataFolder, "settings")).FullName, "SYSTEM.json"),
                        "{ \"Custom Tasks Require User Security Context\": \"True\" }");

                    // as ServiceController.Start does behind the licence check, with the service's settings in this assembly's .config
                    Telsavia.DllConfig.SetFile(typeof(CloudTaskServiceTests).Assembly.Location + ".config");
                    // This process may also host the controllers that earlier tests started (the service has no stop but
                    // its process's end), each consumer's loop holding a pool thread. On a 2-core machine the pool's minimum
                    // (the core count) would leave each task's calls to the cloud queued for seconds, and the task of many
                    // files would copy on before the answer to its first log came back.
                    ThreadPool.SetMinThreads(32, 32);
                    new WindowsTaskController("ClarityCloud").Start();

                    // the controller polls PollingMinutes (1) after its start; the user cancels task 13 once it is claimed
                    SpinWait.SpinUntil(() => status(cancelled) != "New", TimeSpan.FromMinutes(3));
                    var task = JObject.Parse(File.ReadAllText(cancelled));
                    Assert.Equal("Claimed", (string)task["Status"]);
                    task["Status"] = "Cancelling";
                    File.WriteAllText(cancelled, task.ToString());
                    string[] ends = { "Completed", "Killed", "Error" };
                    SpinWait.SpinUntil(() => new[] { taskFile, cancelled, failed }.All(t => ends.Contains(status(t))), TimeSpan.FromMinutes(2));

                    var ended = status(taskFile);
                    Assert.True(ended == "Completed", ended == "Completed" ? "" : ended + ": " + File.ReadAllText(Path.ChangeExtension(taskFile, ".log")));
                    Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(root, "target", "A101.pdf")));
                    Assert.Single(Directory.GetFiles(Path.Combine(cloud.DataFolder, "taskservers")));
                    Assert.Single(Directory.GetFiles(Path.Combine(cloud.DataFolder, "tasks", "12.uploads"), "*.zip")); // the task's output
                    Assert.True(status(cancelled) == "Killed", status(cancelled) + ": " + File.ReadAllText(Path.ChangeExtension(cancelled, ".log")));
                    Assert.InRange(Directory.GetFiles(Path.Combine(root, "many target")).Length, 0, 2999); // stopped while it copied
                    Assert.Equal("Error", status(failed));
                    Assert.Equal("NormalFailure", (string)JObject.Parse(File.ReadAllText(failed))["ErrorType"]);
                    Assert.False(Directory.Exists(Path.Combine(root, "secured target")), status(secured));
                }
            }
            finally
            {
                File.WriteAllBytes(appConfig, savedAppConfig);
                if (savedConfig != null)
                    File.WriteAllBytes(configFile, savedConfig);
                else
                    File.Delete(configFile);
                Directory.Delete(root, true);
            }
        }

        // A user's FileCopy task from the source folder to the target folder, new, in the stand-in's tasks folder.
        private static string putFileCopy(string tasks, int id, string source, string target, params (string Name, string Value)[] more)
        {
            var taskFile = Path.Combine(tasks, id + ".json");
            File.WriteAllText(taskFile, new JObject
            {
                ["ExternalId"] = Guid.NewGuid().ToString(), ["TypeName"] = "FileCopy", ["Target"] = "", ["TargetType"] = "FILE",
                ["Scope"] = "Server", ["Status"] = "New", ["Project"] = "Tower",
                ["TaskParameters"] = JArray.FromObject(new[] {
                    new { Name = "Source Folder", Value = source }, new { Name = "Destination", Value = "Folder" },
                    new { Name = "Target Folder", Value = target } }.Concat(more.Select(p => new { p.Name, p.Value }))),
            }.ToString());
            return taskFile;
        }

        private static string status(string taskFile) => (string)JObject.Parse(File.ReadAllText(taskFile))["Status"];

        // ConfigurationManager.AppSettings is read-only under Mono and, once read, not refreshed: the setting goes into
        // the .config file, where the service's DllConfig reads it (the file is put back afterwards, so that no later
        // run reads it stale).
        private static void setAppSetting(string key, string value)
        {
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
