using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.TaskService;
using Clarity.Tests.Shared;
using System.Xml.Linq;
using Xunit;
using Task = Clarity.DistributedTasks.Task;

namespace Clarity.TaskServerCommon.Tests
{
    public class PostTaskActionTests : IDisposable
    {
        private const string OneDriveUpload = "Microsoft OneDrive Upload";
        private readonly string _outputFolder = Path.Combine(Path.GetTempPath(), "pta_" + Guid.NewGuid().ToString("N"));
        private readonly string _driveFolder = "Deliverables/" + Guid.NewGuid().ToString("N");

        public PostTaskActionTests()
        {
            Directory.CreateDirectory(_outputFolder);
            Directory.CreateDirectory(Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder));
            // the central server (its stand-in) names itself by its public name, and holds the project's Office 365 token
            OnPremServers.Write(OnPremServers.Central, "settings/SYSTEM.txt", "Server Public Name=" + OnPremServers.Central.Host);
            OnPremServers.Token("MicrosoftOffice365", "P1", "graph-token", "pat@firm.example");
        }

        public void Dispose()
        {
            Directory.Delete(_outputFolder, true);
            Directory.Delete(Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder), true);
        }

        // As the task servers process a finished task's post action, which the central server holds for it (TaskActions.dll
        // is in PostTaskActions beside Clarity.TaskServerCommon.dll): each output file goes up to the OneDrive folder with
        // the project's token of the central server named by its settings.
        [Fact]
        public void OneDriveUploadSendsTheOutputFilesToTheFolder()
        {
            var task = finishedTask("P1", ("A101.pdf", "sheet A101"), ("Tower.nwc", "model"));
            var handler = newHandler();
            var action = postAction(_driveFolder);

            Assert.True(handler.CanHandle(action));
            Assert.True(handler.Execute(task, action));

            Assert.True(task.ProcessedPostAction);
            var folder = Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder);
            Assert.Equal(new[] { "A101.pdf", "Tower.nwc" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(folder, "A101.pdf")));
        }

        // A folder that OneDrive does not have, or a project whose Office 365 token the central server lacks, fails the
        // configuration test: nothing is uploaded, the task keeps the reason, and the post action is left unprocessed for the host.
        [Theory]
        [InlineData("P1", "/No/Such/Folder", "The selected OneDrive folder cannot be accessed.")]
        [InlineData("P2", "", "You must authenticate Clarity with OneDrive.")]
        public void OneDriveUploadFailsItsConfiguration(string project, string subfolder, string reason)
        {
            var task = finishedTask(project, ("A101.pdf", "sheet A101"));
            var handler = newHandler();

            Assert.False(handler.Execute(task, postAction(_driveFolder + subfolder)));

            Assert.False(task.ProcessedPostAction);
            Assert.Contains(reason, task.ErrorMessage);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder)));
        }

        // A post action of a type that no action of PostTaskActions has is not supported.
        [Fact]
        public void AnUnknownPostActionTypeIsNotSupported()
        {
            Assert.False(new PostTaskActionPlugins(m => { }, null).SupportsAction("DROPBOX UPLOAD"));
        }

        // The handler as the Windows task service makes it, with the central server's task manager.
        private PostTaskActionHandler newHandler()
        {
            return new PostTaskActionHandler(manager(), new PostTaskActionPlugins(m => { }, null),
                                             SecurityUtils.GetSecuritySettings(null, false), _outputFolder, m => { });
        }

        private static ITaskManager manager() => DistributedTasksFactory.GetTaskManager(OnPremServers.Central.Host, "ClarityWindowsTaskServer");

        // The task's post action as the central server hands it over.
        private static TaskPostAction postAction(string folder)
        {
            OnPremServers.Write(OnPremServers.Central, "tasks/77.postaction.xml", new XElement("WebTaskPostAction", new XElement("TypeName", OneDriveUpload),
                new XElement("Parameters", new XElement("WebTaskParameter", new XElement("Name", "targetFolderPath"), new XElement("Value", folder)))).ToString());
            return manager().GetTaskPostAction(77);
        }

        private Task finishedTask(string project, params (string name, string content)[] outputs)
        {
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 77, ""TypeName"": ""RevitFileTask"", ""Target"": ""Tower.rvt"",
                ""TargetType"": ""FILE"", ""Server"": """ + OnPremServers.Central.Host + @""", ""Project"": ""Tower"", ""Scope"": ""File"",
                ""Status"": ""Completed"", ""HasActions"": true,
                ""TaskParameters"": [ { ""Name"": ""Clarity.ProjectExternalId"", ""Value"": """ + project + @""" } ] }");
            foreach (var (name, content) in outputs)
            {
                var file = Path.Combine(_outputFolder, name);
                File.WriteAllText(file, content);
                task.OutputFiles.Add(file);
            }

            return task;
        }
    }
}
