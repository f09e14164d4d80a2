using System;
using System.Configuration;
using System.IO;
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
        // cloud (its stand-in), takes the FileCopy task a user put there, runs it with the plug-in from its plugins
        // folder, and the task ends Completed on the cloud.
        [Fact]
        public void TheServiceTakesACloudTaskRunsItAndTheCloudHasItCompleted()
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
                    var taskFile = Path.Combine(Directory.CreateDirectory(Path.Combine(cloud.DataFolder, "tasks")).FullName, "12.json");
                    File.WriteAllText(taskFile, new JObject
                    {
                        ["ExternalId"] = Guid.NewGuid().ToString(), ["TypeName"] = "FileCopy", ["Target"] = "", ["TargetType"] = "FILE",
                        ["Scope"] = "Server", ["Status"] = "New", ["Project"] = "Tower",
                        ["TaskParameters"] = JArray.FromObject(new[] {
                            new { Name = "Source Folder", Value = Path.Combine(root, "source") }, new { Name = "Destination", Value = "Folder" },
                            new { Name = "Target Folder", Value = Path.Combine(root, "target") } }),
                    }.ToString());

                    // as ServiceController.Start does behind the licence check, with the service's settings in this assembly's .config
                    Telsavia.DllConfig.SetFile(typeof(CloudTaskServiceTests).Assembly.Location + ".config");
                    new WindowsTaskController("ClarityCloud").Start();

                    // the controller polls PollingMinutes (1) after its start
                    string status() => (string)JObject.Parse(File.ReadAllText(taskFile))["Status"];
                    SpinWait.SpinUntil(() => status() == "Completed" || status() == "Error", TimeSpan.FromMinutes(3));

                    var log = Path.ChangeExtension(taskFile, ".log");
                    var ended = status();
                    Assert.True(ended == "Completed", ended == "Completed" ? "" : ended + ": " + File.ReadAllText(log));
                    Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(root, "target", "A101.pdf")));
                    Assert.Single(Directory.GetFiles(Path.Combine(cloud.DataFolder, "taskservers")));
                    Assert.Single(Directory.GetFiles(Path.Combine(cloud.DataFolder, "tasks", "12.uploads"), "*.zip")); // the task's output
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
