using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Clarity.DistributedTasks;
using Xunit;

namespace ClarityRevitTaskServer.Tests
{
    // Writes the task server's ClarityTaskService.config, as CloudControllerTests does: in that collection.
    [Collection(nameof(CloudControllerTests))]
    public class OnPremControllerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "OnPremControllerTests." + Guid.NewGuid().ToString("N"));
        private readonly string _configFile = TaskConfiguration.DefaultFile;
        private readonly byte[] _savedConfig;
        private readonly string _centralData;
        private readonly string _host;
        private readonly Process _central;

        // The central server's on-premise services (their stand-in, in a process of its own as in CloudControllerTests, on
        // port 80 of a loopback address of its own) and this task server's host entry for it.
        public OnPremControllerTests()
        {
            _centralData = Path.Combine(_folder, "central");
            var random = new Random();
            for (var attempt = 1; _central == null; attempt++)
            {
                _host = $"127.{random.Next(1, 255)}.{random.Next(0, 255)}.{random.Next(1, 255)}";
                var central = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClarityOnPremServer.exe")}\" {_host} \"{_centralData}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                });
                if (central.StandardOutput.ReadLine() != null || attempt == 10) // it says where it listens once it does; it ends when the address is taken
                    _central = central;
            }

            _savedConfig = File.Exists(_configFile) ? File.ReadAllBytes(_configFile) : null;
            var written = Path.Combine(_folder, TaskConfiguration.FileName);
            new TaskConfiguration
            {
                HostConfigs = { new HostConfig { HostName = _host, UserName = "taskserver", Password = "secret" } },
                TempFileLocation = Path.Combine(_folder, "temp"),
                ArtifactFileLocation = Path.Combine(_folder, "artifacts"),
                MaxRevitMemoryConsumptionPercentage = 100,
            }.Serialize(written);
            File.Delete(_configFile);
            File.Move(written, _configFile);
        }

        public void Dispose()
        {
            _central.Kill();
            _central.WaitForExit();
            _central.Dispose();
            if (_savedConfig != null)
                File.WriteAllBytes(_configFile, _savedConfig);
            else
                File.Delete(_configFile);
            Directory.Delete(_folder, true);
        }

        // Behind the licence check, for an on-premise host: the controller signs in to the central server, registers,
        // claims the DWG export that a user put there, runs it in the plug-in of its plugins folder, uploads the task's
        // output to the server's artifacts and the server has the task completed.
        [Fact]
        public void TheControllerRunsAnOnPremiseTaskAndTheServerHasItCompletedWithItsOutput()
        {
            var model = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "models")).FullName, "Tower.rvt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tower.rvt"), model);
            var taskFile = Path.Combine(Directory.CreateDirectory(Path.Combine(_centralData, "tasks")).FullName, "7.xml");
            new XElement("WebTask", new XElement("TypeName", "DWG"), new XElement("Target", "Tower.rvt"), new XElement("AbsoluteTarget", model),
                new XElement("TargetType", "FILE"), new XElement("Scope", "File"), new XElement("Status", "New"), new XElement("ProjectSystem", "2026"),
                new XElement("Project", "Tower"),
                new XElement("TaskParameters", new[] { ("Clarity.ProjectExternalId", "tower"), ("View/Sheet Set To Print", "Level 1"), ("Output Type", "Files") }
                    .Select(p => new XElement("WebTaskParameter", new XElement("Name", p.Item1), new XElement("Value", p.Item2))))).Save(taskFile);

            Telsavia.DllConfig.SetFile("ClarityRevitTaskServer.dll.config");
            CloudControllerTests.Started(_folder, _host).Process();

            var status = XElement.Load(taskFile).Element("Status")?.Value;
            var log = File.ReadAllText(Path.ChangeExtension(taskFile, ".log"));
            Assert.True(status == "Completed", status + ": " + log);
            string[] uploaded() => Directory.Exists(Path.Combine(_centralData, "artifacts")) ? Directory.GetFiles(Path.Combine(_centralData, "artifacts"), "Tower.dwg", SearchOption.AllDirectories) : new string[0];
            System.Threading.SpinWait.SpinUntil(() => uploaded().Length > 0, TimeSpan.FromSeconds(30)); // the outputs are uploaded asynchronously
            var dwg = uploaded().Single();
            Assert.Contains("View 101: Level 1", File.ReadAllText(dwg));
        }
    }
}
