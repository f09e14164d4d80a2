using System;
using System.IO;
using System.Linq;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.Tests.Shared;
using Clarity.TaskPlugInUtility;
using Clarity.TaskServerCommon;
using CloudStoreServer;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    // The BIM 360/ACC download as the Windows task service runs it, against the document store's stand-in: hub "Firm",
    // project "Tower" with the top folders "Project Files" and "Plans".
    public class A360DownloadTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "a360_" + Guid.NewGuid().ToString("N"));
        private readonly string _project;

        public A360DownloadTests()
        {
            _ = CloudStores.Server;
            Directory.CreateDirectory(_root);
            OAuthFileAccessorTokenAccess.OAuthManagerFor = server => new Tokens();
            _project = Path.Combine(CloudStores.Folder("bim360"), "Firm", "Tower");
            write("Project Files/A101.pdf", "sheet A101");
            write("Project Files/notes.txt", "notes");
            write("Project Files/Models/Tower.rvt", "model");
            write("Plans/P1.pdf", "plan");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_project, true);
        }

        // The project's files that match the wildcards are downloaded below the destination in their folders; the
        // Plans folder is never downloaded.
        [Fact]
        public void DownloadsTheMatchingFilesIntoTheirFolders()
        {
            var task = newTask(("File Wildcards", "*.pdf;*.rvt"));
            var download = initialized();

            Assert.True(download.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(download.Execute(task), task.ErrorMessage);

            Assert.Equal(new[] { "Project Files/A101.pdf", "Project Files/Models/Tower.rvt" }, arrived());
            Assert.Equal("model", File.ReadAllText(Path.Combine(_root, "target", "Project Files", "Models", "Tower.rvt")));
            Assert.Equal(2, task.OutputFiles.Count);
        }

        // A root download folder limits the download to that folder; without subfolders the files land side by side.
        [Fact]
        public void DownloadsFromTheRootFolderOnly()
        {
            var task = newTask(("BIM360 Root Download Folder (optional)", "Project Files/Models"), ("Create Subfolders", "No"));

            Assert.True(initialized().Execute(task), task.ErrorMessage);

            Assert.Equal(new[] { "Tower.rvt" }, arrived());
        }

        // A project that the hub does not hold fails the task and downloads nothing.
        [Fact]
        public void AProjectTheHubDoesNotHoldFailsTheTask()
        {
            var task = newTask(("Clarity.SkyscraperProjectName", "Annex"), ("CLARITY.EXTERNALPROJECTID", "b.00"));

            Assert.False(initialized().Execute(task));

            Assert.StartsWith("Unable to find the BIM360/ACC project", task.ErrorMessage);
            Assert.Empty(arrived());
        }

        private void write(string path, string content)
        {
            var file = Path.Combine(_project, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        private string[] arrived()
        {
            var target = Path.Combine(_root, "target");
            return Directory.Exists(target)
                ? Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => f.Substring(target.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        private ITaskProcessor initialized()
        {
            var plugin = new PluginHelper(m => { }, null).GetPlugins<ITaskProcessor>(pluginsFolder()).Single(p => p.CanProcess("A360Download"));
            ((IWindowsPlugIn)plugin).Initialize(new ExecuteContext(_root, null), new PluginExtraData(null, null, CancellationToken.None));
            return plugin;
        }

        private Telsavia.PluginAPI.Task newTask(params (string name, string value)[] parameters)
        {
            var all = new[]
                {
                    ("CLARITY.EXTERNALPROJECTID", "b." + StoreRequest.IdOf("Firm/Tower")),
                    ("Clarity.ProjectExternalId", "P1"), ("Clarity.HubName", "Firm"), ("Clarity.SkyscraperProjectName", "Tower"),
                    ("Destination Path", Path.Combine(_root, "target")), ("File Wildcards", "*.*")
                }.Concat(parameters)
                .GroupBy(p => p.Item1).Select(g => g.Last())
                .Select(p => "{ \"Name\": \"" + p.Item1 + "\", \"Value\": \"" + p.Item2 + "\" }");
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 42, ""TypeName"": ""A360Download"", ""TargetType"": ""BIM360"", ""Server"": ""central"",
                ""Project"": ""Tower"", ""Scope"": ""Project"", ""Status"": ""InProgress"", ""TaskParameters"": [ " + string.Join(", ", all) + " ] }");
            return new Telsavia.PluginAPI.Task(task, null, Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer);
        }

        private static string pluginsFolder()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Clarity.sln")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "018_Clarity", "bin", "Debug", "net48", "plugins");
        }

        // The central server's OAuth tokens: any project's BIM360 token, valid for an hour.
        internal sealed class Tokens : IOAuthManager
        {
            public OAuthToken GetOAuthToken(string oAuthType) => new OAuthToken("bim360-token", DateTime.UtcNow.AddHours(1));
            public OAuthToken GetOAuthTokenForProject(string projectId, string oAuthType) => GetOAuthToken(oAuthType);
            public bool RefreshOAuthToken(string oAuthType) => true;
            public bool RefreshOAuthTokenForProject(string projectId, string oAuthType) => true;
        }
    }
}
