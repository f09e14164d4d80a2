using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Text;
using Clarity.DistributedTasks;
using Clarity.Tasks.Helpers;
using Clarity.Tests.Shared;
using Xunit;

namespace Clarity.TaskServerWinService.Tests
{
    public class OnPremTaskServiceTests
    {
        // Behind the licence check, as ServiceController starts it for an on-premise host: the controller signs in to the
        // central server (its stand-in), registers, takes the FileCopy task whose source folder it has and runs it: the
        // task ends Completed with its log and its output (the copies, in the artifact folder) uploaded; the task whose
        // source folder is missing is not claimed, and its log says why. As it starts, it clears the server's alert that it is missing.
        // On ProjectWise (its bridge's stand-in: datasource "<server folder>:Design"), logged in with the project's PROJECTWISE
        // settings on the central server (the password stored encrypted), a FileCopy task uploads into a ProjectWise folder,
        // and a task on a ProjectWise document has it downloaded first (with the server's "Override ProjectWise Local Path", into the
        // temp folder: a FileCopy from there puts the document's copy in the task's own artifact folder for its post-task actions).
        [Fact]
        public void TheServiceTakesTheOnPremiseTasksItCanRunAndTheServerHasThemCompleted()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "onpremtask_" + Guid.NewGuid().ToString("N"))).FullName;
            var configFile = TaskConfiguration.DefaultFile;
            var savedConfig = File.Exists(configFile) ? File.ReadAllBytes(configFile) : null;
            try
            {
                using (var central = OnPremServers.Start(Path.Combine(root, "central")))
                {
                    new TaskConfiguration
                    {
                        HostConfigs = { new HostConfig { HostName = central.Host, UserName = "taskserver", Password = "secret" } },
                        ArtifactFileLocation = Path.Combine(root, "artifacts"),
                        TempFileLocation = Path.Combine(root, "temp"),
                    }.Serialize(configFile);
                    Directory.CreateDirectory(Path.Combine(root, "source"));
                    File.WriteAllText(Path.Combine(root, "source", "A101.pdf"), "sheet A101");
                    var target = Path.Combine(root, "artifacts", "Tower", "copies");
                    var copy = OnPremServers.Write(central, "tasks/12.xml", fileCopy(Path.Combine(root, "source"), target));
                    var missing = OnPremServers.Write(central, "tasks/13.xml", fileCopy(Path.Combine(root, "no-such-folder"), target));
                    var pwServer = Path.Combine(root, "pwserver");
                    Directory.CreateDirectory(Path.Combine(pwServer, "Design", "Documents", "Tower", "Levels"));
                    File.WriteAllText(Path.Combine(pwServer, "Design", "Documents", "Tower", "Levels", "L1.dwg"), "level one");
                    Directory.CreateDirectory(Path.Combine(pwServer, "Design", ".projectwise"));
                    File.WriteAllText(Path.Combine(pwServer, "Design", ".projectwise", "users"), "alice=secret");
                    string key = string.Concat(new[] { "Default_A", "Default_Z" }.Select(k => Encoding.UTF8.GetString(Convert.FromBase64String(ConfigurationManager.AppSettings[k]))));
                    OnPremServers.Write(central, "projects/prj-1/settings/PROJECTWISE.txt", "Username=alice\nPassword=___aescr|||" + EncryptionHelper.Encrypt("secret", key));
                    var toProjectWise = OnPremServers.Write(central, "tasks/14.xml", fileCopy(Path.Combine(root, "source"), $@"pw:\\{pwServer}:Design\Documents\Tower", pwServer));
                    OnPremServers.Write(central, "settings/ProjectWise.txt", "Override ProjectWise Local Path=True");
                    var downloads = Directory.CreateDirectory(Path.Combine(root, "temp", "Projects", "Tower")).FullName;
                    var fromProjectWise = OnPremServers.Write(central, "tasks/15.xml", fileCopy(downloads, null, pwServer, @"Documents\Tower\Levels\L1.dwg"));
                    var alert = OnPremServers.Write(central, "alerts/1.json", "{ \"categoryId\": 2, \"typeId\": 3, \"context\": \"" +
                        (Environment.MachineName + "\\ClarityWindowsTaskServer").Replace("\\", "\\\\") + "\", \"message\": \"The task server is missing\" }");

                    // as ServiceController.Start does behind the licence check, with the service's settings in this assembly's .config
                    Telsavia.DllConfig.SetFile(typeof(OnPremTaskServiceTests).Assembly.Location + ".config");
                    new WindowsTaskController(central.Host).Start();

                    // the controller polls PollingMinutes (1) after its start
                    string status(string file) => XElement.Load(file).Element("Status")?.Value;
                    SpinWait.SpinUntil(() => new[] { copy, toProjectWise, fromProjectWise }.All(t => status(t) == "Completed" || status(t) == "Error"), TimeSpan.FromMinutes(3));

                    var log = File.ReadAllText(Path.ChangeExtension(copy, ".log"));
                    Assert.True(status(copy) == "Completed", status(copy) + ": " + log);
                    Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(target, "A101.pdf")));
                    Assert.Contains("Copied 1/1 file(s)", log);
                    var uploaded = Path.Combine(central.DataFolder, "artifacts", "Tower", "copies", "A101.pdf");
                    SpinWait.SpinUntil(() => File.Exists(uploaded), TimeSpan.FromSeconds(30)); // the outputs are uploaded asynchronously
                    Assert.Equal("sheet A101", File.ReadAllText(uploaded));
                    Assert.Equal("New", status(missing));
                    Assert.Null(XElement.Load(missing).Element("Processor"));
                    Assert.Contains("does not exist", File.ReadAllText(Path.ChangeExtension(missing, ".log")));
                    Assert.False(File.Exists(alert)); // the service cleared its "task server missing" alert as it started
                    foreach (var task in new[] { toProjectWise, fromProjectWise })
                        Assert.True(status(task) == "Completed", status(task) + ": " + File.ReadAllText(Path.ChangeExtension(task, ".log")));
                    Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(pwServer, "Design", "Documents", "Tower", "A101.pdf")));
                    Assert.Equal("level one", File.ReadAllText(Path.Combine(root, "artifacts", "Projects", "Tower", "L1.dwg", "TemporaryTaskOutput", "15_FileCopy", "L1.dwg")));
                }
            }
            finally
            {
                if (savedConfig != null)
                    File.WriteAllBytes(configFile, savedConfig);
                else
                    File.Delete(configFile);
                Directory.Delete(root, true);
            }
        }

        // A user kills a running task on the central server: the server's hub sends the task servers the kill message, and the
        // service cancels the task, which copies no more files. (Its source files are pipes: the copy of the first waits for
        // a writer, so the task is still running when the message comes.)
        [Fact]
        public void AKillMessageFromTheCentralServerCancelsTheRunningTask()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "onpremkill_" + Guid.NewGuid().ToString("N"))).FullName;
            var configFile = TaskConfiguration.DefaultFile;
            var savedConfig = File.Exists(configFile) ? File.ReadAllBytes(configFile) : null;
            var pipes = new[] { "one.pdf", "two.pdf" }.Select(n => Path.Combine(root, "source", n)).ToList();
            var writers = new System.Collections.Generic.List<Thread>();
            try
            {
                using (var central = OnPremServers.Start(Path.Combine(root, "central")))
                {
                    new TaskConfiguration
                    {
                        HostConfigs = { new HostConfig { HostName = central.Host, UserName = "taskserver", Password = "secret" } },
                        ArtifactFileLocation = Path.Combine(root, "artifacts"),
                        TempFileLocation = Path.Combine(root, "temp"),
                    }.Serialize(configFile);
                    Directory.CreateDirectory(Path.Combine(root, "source"));
                    foreach (var pipe in pipes)
                        System.Diagnostics.Process.Start("mkfifo", "\"" + pipe + "\"").WaitForExit();
                    var task = OnPremServers.Write(central, "tasks/21.xml", fileCopy(Path.Combine(root, "source"), Path.Combine(root, "target")));

                    Telsavia.DllConfig.SetFile(typeof(OnPremTaskServiceTests).Assembly.Location + ".config");
                    new WindowsTaskController(central.Host).Start();
                    string status() => XElement.Load(task).Element("Status")?.Value;
                    SpinWait.SpinUntil(() => status() == "InProgress", TimeSpan.FromMinutes(3));
                    Assert.Equal("InProgress", status());

                    // the user's kill, as the central server sends it to the task servers
                    OnPremServers.Write(central, "hub/outbox/kill.json", "{ \"Method\": \"KillTask2\", \"Arguments\": [ 21, 0, \"" +
                        Environment.MachineName.Replace("\\", "\\\\") + "\\\\ClarityWindowsTaskServer\" ] }");
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(central.DataFolder, "hub", "sent", "kill.json")), TimeSpan.FromSeconds(30)));
                    Thread.Sleep(2000);
                    foreach (var pipe in pipes) // the copy of the first file ends
                    {
                        var writer = new Thread(() => File.WriteAllText(pipe, "sheet")) { IsBackground = true };
                        writer.Start();
                        writers.Add(writer);
                    }
                    SpinWait.SpinUntil(() => status() != "InProgress", TimeSpan.FromSeconds(60));

                    Assert.NotEqual("InProgress", status());
                    Assert.NotEqual("Completed", status());
                    Assert.True(Directory.GetFiles(Path.Combine(root, "target")).Length < 2);
                }
            }
            finally
            {
                foreach (var pipe in pipes.Where((p, i) => i < writers.Count && writers[i].IsAlive))
                    File.ReadAllText(pipe); // lets the writer that waits end
                if (savedConfig != null)
                    File.WriteAllBytes(configFile, savedConfig);
                else
                    File.Delete(configFile);
                Directory.Delete(root, true);
            }
        }

        // A FileCopy task (with no target folder, to its post-task actions); of a project on the ProjectWise server given, on the
        // ProjectWise document given (to download first).
        private static string fileCopy(string source, string target, string pwServer = null, string pwDocument = null)
        {
            return new XElement("WebTask", new XElement("TypeName", "FileCopy"), new XElement("Target", Path.GetFileName(pwDocument?.Replace('\\', '/') ?? "")),
                new XElement("AbsoluteTarget", pwDocument), new XElement("TargetType", pwDocument != null ? "ProjectWise" : "FILE"),
                new XElement("Scope", pwDocument != null ? "File" : "Server"), new XElement("Status", "New"), new XElement("Project", "Tower"),
                new XElement("ProjectExternalDatasource", pwServer == null ? null : pwServer + ":Design"),
                new XElement("TaskParameters", new[] { ("Source Folder", source), ("Destination", target == null ? null : "Folder"), ("Target Folder", target), ("Clarity.ProjectExternalId", pwServer == null ? null : "prj-1") }
                    .Where(p => p.Item2 != null).Select(p => new XElement("WebTaskParameter", new XElement("Name", p.Item1), new XElement("Value", p.Item2))))).ToString();
        }
    }
}
