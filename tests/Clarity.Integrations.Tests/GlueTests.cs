using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.TaskServerCommon;
using Moq;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class GlueTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gl_" + Guid.NewGuid().ToString("N"));
        private readonly string _glue;

        public GlueTests()
        {
            // the Glue "Server" is a file:// address of the folder that holds the projects, one subfolder each
            _glue = Path.Combine(_root, "glue");
            Directory.CreateDirectory(Path.Combine(_glue, "Tower", "Models", "Deck"));
            File.WriteAllText(Path.Combine(_glue, "Tower", "Models", "Core.nwd"), "core model");
            File.WriteAllText(Path.Combine(_glue, "Tower", "Models", "Deck", "Deck.nwd"), "deck model");
            File.WriteAllText(Path.Combine(_glue, "Tower", "Models", "notes.txt"), "notes");
            Directory.CreateDirectory(Path.Combine(_root, "local"));
            File.WriteAllText(Path.Combine(_root, "local", "Roof.nwd"), "roof model");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        // As the Windows task service runs a Glue download: the project's models arrive in the destination, subfolders kept.
        [Fact]
        public void GlueDownloadBringsTheProjectsModelsToTheDestination()
        {
            var task = newTask("GlueDownloader", ("Include Subfolders", "Yes"), ("Create Subfolders", "Yes"), ("File Wildcards", "*.nwd"),
                ("Destination Path", Path.Combine(_root, "target")));

            var glue = plugin("GlueDownloader");

            Assert.True(glue.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(glue.Execute(task), task.ErrorMessage);

            Assert.Equal("core model", File.ReadAllText(Path.Combine(_root, "target", "Core.nwd")));
            Assert.Equal("deck model", File.ReadAllText(Path.Combine(_root, "target", "Deck", "Deck.nwd")));
            Assert.False(File.Exists(Path.Combine(_root, "target", "notes.txt")));
        }

        // As the Windows task service runs a Glue upload: the local folder's model that Glue lacks arrives in the project.
        [Fact]
        public void GlueUploaderSendsTheNewLocalModelToTheProject()
        {
            var task = newTask("GlueUploader", ("Local Folder", Path.Combine(_root, "local")), ("File Search Pattern", "*.nwd"));

            var glue = plugin("GlueUploader");

            Assert.True(glue.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(glue.Execute(task), task.ErrorMessage);

            Assert.Equal("roof model", File.ReadAllText(Path.Combine(_glue, "Tower", "Roof.nwd")));
        }

        // The plug-in as the loader hands it over, reading the project's Glue settings from the central server.
        private ITaskProcessor plugin(string type)
        {
            var glue = new Dictionary<string, string> { { "UseGlue", "True" }, { "Server", new Uri(_glue).AbsoluteUri }, { "ViewerURL", "" }, { "APIKey", "key" },
                { "SecretKey", "secret" }, { "UserID", "ann" }, { "Password", "pw" }, { "CompanyID", "firm" }, { "ProjectID", "Tower" } };
            var settings = new Mock<IServerSettings>();
            settings.Setup(s => s.LookupProjectSettings("P1", "Glue", It.IsAny<string[]>()))
                    .Returns((string project, string category, string[] names) => names.Select(n => glue[n.TrimEnd('*')]).ToArray());
            var manager = new Mock<ITaskManager>();
            manager.Setup(m => m.GetSettingsMgr()).Returns(settings.Object);

            var plugin = new PluginHelper(m => { }, null).GetPlugins<ITaskProcessor>(BIMTrackBackupTests.PluginsFolder()).Single(p => p.CanProcess(type));
            plugin.GetType().GetField("TaskManagerFor", BindingFlags.Static | BindingFlags.NonPublic)
                  .SetValue(null, (Func<string, Action<string>, ITaskManager>)((server, log) => manager.Object));
            ((IWindowsPlugIn)plugin).Initialize(new ExecuteContext(_root, null), new PluginExtraData(null, null, CancellationToken.None));
            return plugin;
        }

        private static Telsavia.PluginAPI.Task newTask(string type, params (string name, string value)[] parameters)
        {
            var all = new[] { ("Clarity.ProjectExternalId", "P1") }.Concat(parameters).Select(p => "{ \"Name\": \"" + p.Item1 + "\", \"Value\": \"" + p.Item2 + "\" }");
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 45, ""TypeName"": """ + type + @""", ""Server"": ""central"", ""Project"": ""Tower"",
                ""Scope"": ""Project"", ""Status"": ""InProgress"", ""TaskParameters"": [ " + string.Join(", ", all) + " ] }");
            return new Telsavia.PluginAPI.Task(task, null, Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer);
        }
    }
}
