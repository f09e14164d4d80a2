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
    public class BoxDownloadTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "box_" + Guid.NewGuid().ToString("N"));
        private readonly string _store;

        public BoxDownloadTests()
        {
            _ = CloudStores.Server;
            OAuthFileAccessorTokenAccess.OAuthManagerFor = server => new Tokens();
            _store = Path.Combine(CloudStores.Folder("box"), "Projects", "T" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_store, "sub"));
            File.WriteAllText(Path.Combine(_store, "A101.pdf"), "sheet A101");
            File.WriteAllText(Path.Combine(_store, "sub", "A102.pdf"), "sheet A102");
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_store, true);
        }

        // As the Windows task service runs a download task: the Box folder's files, its subfolder's too, arrive in the
        // task's destination folder.
        [Fact]
        public void DownloadOnlyBringsTheBoxFilesIntoTheDestination()
        {
            var task = newTask(("Synchronize Option", "DownloadOnly"), ("BOX Folder", "Projects/" + Path.GetFileName(_store)),
                ("Destination Path", Path.Combine(_root, "target")), ("File Wildcards", "*.*"));
            var plugin = new PluginHelper(m => { }, null).GetPlugins<ITaskProcessor>(pluginsFolder()).Single(p => p.CanProcess("BoxDownload"));
            ((IWindowsPlugIn)plugin).Initialize(new ExecuteContext(_root, null), new PluginExtraData(null, null, CancellationToken.None));

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(_root, "target", "A101.pdf")));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(_root, "target", "sub", "A102.pdf")));
        }

        private static Telsavia.PluginAPI.Task newTask(params (string name, string value)[] parameters)
        {
            var all = new[] { ("CLARITY.PROJECTEXTERNALID", "P1") }.Concat(parameters)
                .Select(p => "{ \"Name\": \"" + p.Item1 + "\", \"Value\": \"" + p.Item2.Replace("\\", "\\\\") + "\" }");
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 43, ""TypeName"": ""BoxDownload"", ""Server"": ""central"", ""Project"": ""Tower"",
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

        // The central server's OAuth tokens: the project's Box token, valid for an hour.
        private sealed class Tokens : IOAuthManager
        {
            public OAuthToken GetOAuthToken(string oAuthType) => new OAuthToken("box-token", DateTime.UtcNow.AddHours(1));
            public OAuthToken GetOAuthTokenForProject(string projectId, string oAuthType) => GetOAuthToken(oAuthType);
            public bool RefreshOAuthToken(string oAuthType) => true;
            public bool RefreshOAuthTokenForProject(string projectId, string oAuthType) => true;
        }
    }
}
