using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.TaskService;
using Clarity.Tests.Shared;
using Moq;
using TaskActionAPI;
using Xunit;
using Task = Clarity.DistributedTasks.Task;

namespace Clarity.TaskServerCommon.Tests
{
    public class PostTaskActionTests : IDisposable
    {
        private const string OneDriveUpload = "Microsoft OneDrive Upload";
        private readonly string _outputFolder = Path.Combine(Path.GetTempPath(), "pta_" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IOAuthManager> _oauth = new Mock<IOAuthManager>();
        private readonly string _driveFolder = "Deliverables/" + Guid.NewGuid().ToString("N");
        private string _tokenServer;

        public PostTaskActionTests()
        {
            Directory.CreateDirectory(_outputFolder);
            Directory.CreateDirectory(Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder));
            _oauth.Setup(o => o.GetOAuthTokenForProject("P1", "MicrosoftOffice365"))
                  .Returns(new OAuthToken("graph-token", DateTime.UtcNow.AddHours(1)) { AuthenticatedBy = "pat@firm.example" });
            TaskActionConfig.OAuthManagerFor = server => { _tokenServer = server; return _oauth.Object; };
        }

        public void Dispose()
        {
            Directory.Delete(_outputFolder, true);
            Directory.Delete(Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder), true);
        }

        // As the task servers process a finished task's post action (TaskActions.dll is in PostTaskActions beside
        // Clarity.TaskServerCommon.dll): each output file goes up to the OneDrive folder with the project's token
        // of the central server named by its settings.
        [Fact]
        public void OneDriveUploadSendsTheOutputFilesToTheFolder()
        {
            var task = finishedTask(("A101.pdf", "sheet A101"), ("Tower.nwc", "model"));
            var handler = newHandler();
            var action = postAction(_driveFolder);

            Assert.True(handler.CanHandle(action));
            Assert.True(handler.Execute(task, action));

            Assert.True(task.ProcessedPostAction);
            Assert.Equal("central.example", _tokenServer);
            var folder = Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder);
            Assert.Equal(new[] { "A101.pdf", "Tower.nwc" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(folder, "A101.pdf")));
        }

        // A folder that OneDrive does not have fails the configuration test: nothing is uploaded, the
        // task keeps the reason, and the post action is left unprocessed for the host.
        [Fact]
        public void OneDriveUploadToAMissingFolderFailsItsConfiguration()
        {
            var task = finishedTask(("A101.pdf", "sheet A101"));
            var handler = newHandler();

            Assert.False(handler.Execute(task, postAction(_driveFolder + "/No/Such/Folder")));

            Assert.False(task.ProcessedPostAction);
            Assert.Contains("The selected OneDrive folder cannot be accessed.", task.ErrorMessage);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(CloudStores.Folder("graph"), "me", _driveFolder)));
        }

        // A post action of a type that no action of PostTaskActions has is not supported.
        [Fact]
        public void AnUnknownPostActionTypeIsNotSupported()
        {
            Assert.False(new PostTaskActionPlugins(m => { }, null).SupportsAction("DROPBOX UPLOAD"));
        }

        private PostTaskActionHandler newHandler()
        {
            var settings = new Mock<IServerSettings>();
            settings.Setup(s => s.GetServerSettings(It.IsAny<string>(), It.IsAny<bool>()))
                    .Returns((string category, bool logAsError) => category == "SYSTEM"
                        ? new List<SystemSetting> { new SystemSetting("Server Public Name", "central.example") }
                        : new List<SystemSetting>());
            var manager = new Mock<ITaskManager>();
            manager.Setup(m => m.GetDisabledPostTaskActions()).Returns(new List<string>());
            manager.Setup(m => m.GetSettingsMgr()).Returns(settings.Object);

            return new PostTaskActionHandler(manager.Object, new PostTaskActionPlugins(m => { }, null),
                                             SecurityUtils.GetSecuritySettings(null, false), _outputFolder, m => { });
        }

        private static TaskPostAction postAction(string folder)
        {
            return new TaskPostAction(new WebTaskPostAction
            {
                TypeName = OneDriveUpload,
                Parameters = new[] { new WebTaskParameter { Name = "targetFolderPath", Value = folder } }
            });
        }

        private Task finishedTask(params (string name, string content)[] outputs)
        {
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 77, ""TypeName"": ""RevitFileTask"", ""Target"": ""Tower.rvt"",
                ""TargetType"": ""FILE"", ""Server"": ""central"", ""Project"": ""Tower"", ""Scope"": ""File"",
                ""Status"": ""Completed"", ""HasActions"": true,
                ""TaskParameters"": [ { ""Name"": ""Clarity.ProjectExternalId"", ""Value"": ""P1"" } ] }");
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
