using System;
using System.IO;
using System.Linq;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.TaskPlugInUtility;
using Clarity.TaskServerCommon;
using Clarity.Tests.Shared;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class OneDriveDownloadTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "od_" + Guid.NewGuid().ToString("N"));
        private readonly string _folder = "Projects " + Guid.NewGuid().ToString("N");
        private readonly string _store;

        public OneDriveDownloadTests()
        {
            _ = CloudStores.Server;
            OAuthFileAccessorTokenAccess.OAuthManagerFor = server => new Tokens();
            _store = Path.Combine(CloudStores.Folder("graph"), "me", _folder);
            Directory.CreateDirectory(Path.Combine(_store, "Sheets"));
            File.WriteAllText(Path.Combine(_store, "A101.pdf"), "sheet A101");
            File.WriteAllText(Path.Combine(_store, "notes.txt"), "notes");
            File.WriteAllText(Path.Combine(_store, "Sheets", "A102.pdf"), "sheet A102");
        }

        public void Dispose()
        {
            Directory.Delete(_store, true);
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        // As the Windows task service runs a download task: the PDFs of the OneDrive folder (path from My Files) and
        // of its subfolder arrive in the destination, in their subfolders, and become the task's output.
        [Fact]
        public void DownloadBringsTheOneDriveFilesToTheDestination()
        {
            var target = Path.Combine(_root, "target");
            var task = newTask(("Synchronize Option", "DownloadOnly"), ("OneDrive Folder", _folder), ("Destination Path", target),
                ("File Wildcards", "*.pdf"), ("Create Subfolders", "Yes"));
            var plugin = new PluginHelper(m => { }, null).GetPlugins<ITaskProcessor>(pluginsFolder()).Single(p => p.CanProcess("OneDriveSync"));
            Directory.CreateDirectory(_root);
            ((IWindowsPlugIn)plugin).Initialize(new ExecuteContext(_root, null), new PluginExtraData(null, null, CancellationToken.None));

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(target, "A101.pdf")));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(target, "Sheets", "A102.pdf")));
            Assert.False(File.Exists(Path.Combine(target, "notes.txt")));
            Assert.Equal(2, task.OutputFiles.Count);
        }

        private static Telsavia.PluginAPI.Task newTask(params (string name, string value)[] parameters)
        {
            var all = new[] { ("CLARITY.PROJECTEXTERNALID", "P1") }.Concat(parameters)
                .Select(p => "{ \"Name\": \"" + p.Item1 + "\", \"Value\": \"" + p.Item2.Replace("\\", "\\\\") + "\" }");
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 43, ""TypeName"": ""OneDriveSync"", ""Server"": ""central"", ""Project"": ""Tower"",
                ""Scope"": ""Project"", ""Status"": ""InProgress"", ""TaskParameters"": [ " + string.Join(", ", all) + " ] }");
            return new Telsavia.PluginAPI.Task(task, null, Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer);
        }

        private static string pluginsFolder()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Clarity.sln")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "018_Clarity", "bin", "Debug", "net48", "plugins");
        }

        // The central server's OAuth tokens: the project's OneDrive token, valid for an hour.
        private sealed class Tokens : IOAuthManager
        {
            public OAuthToken GetOAuthToken(string oAuthType) => new OAuthToken("graph-token", DateTime.UtcNow.AddHours(1));
            public OAuthToken GetOAuthTokenForProject(string projectId, string oAuthType) => GetOAuthToken(oAuthType);
            public bool RefreshOAuthToken(string oAuthType) => true;
            public bool RefreshOAuthTokenForProject(string projectId, string oAuthType) => true;
        }
    }
}
