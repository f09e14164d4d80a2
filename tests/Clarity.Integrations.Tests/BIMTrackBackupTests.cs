/*
 * Runs the BIMTrack backup plug-in end to end against a project folder laid out on disk, then
 * opens the zip it writes and checks entries by their paths. The constructor writes a config file
 * into the plugins folder under the run's base directory. It then builds a project tree with two
 * model revisions, a sheet, one issue with a viewpoint image, and a users list. Each test builds a
 * task with NewTask, loads the plug-in with Initialized and runs it. Both helpers are internal
 * static, so the other integration test classes reuse them for their own task types.
 */
using System;
using System.IO;
using System.IO.Compression;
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
    public class BIMTrackBackupTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own GUID-named temp folder as the artifact root, so the outputs
        /// of separate runs do not mix; Dispose deletes it recursively.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "bt_" + Guid.NewGuid().ToString("N"));
        private readonly string _project;

        public BIMTrackBackupTests()
        {
            OnPremServers.Token("BIMTrack");
            // the plug-in reads BIMTrack's address from Clarity.Integrations.dll.config in the host's plugins folder
            var plugins = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins")).FullName;
            // The BIMTrackUrl key takes the address CloudStores.Url gives for "bimtrack"; each
            // construction overwrites the file.
            File.WriteAllText(Path.Combine(plugins, "Clarity.Integrations.dll.config"),
                $"<configuration><appSettings><add key=\"BIMTrackUrl\" value=\"{CloudStores.Url("bimtrack")}\"/></appSettings></configuration>");

            // The project folder name gets a GUID suffix, and the task passes only that folder
            // name as the project, which is why the zip search below matches just the "Tower"
            // prefix with a wildcard.
            _project = Path.Combine(CloudStores.Folder("bimtrack"), "Firm", "Tower " + Guid.NewGuid().ToString("N"));
            // The model has two revisions: the backup test expects only revision 2's content,
            // "core rev 2", in the zip, and the geometry file exists only in revision 2.
            write("models/Core/1/Core.ifc", "core rev 1");
            write("models/Core/2/Core.ifc", "core rev 2");
            write("models/Core/2/Core.wexbim", "core geometry");
            write("sheets/A101/1/A101.pdf", "sheet A101");
            write("users.json", "[{\"Email\":\"ann@example.com\"}]");
            // This is one issue whose viewpoint 7 names the image vp7.png, written beside it next;
            // the test looks for the issue title in issues.json and for that image under
            // Issues/Images.
            write("issues/1.json", @"{ ""Id"": 1, ""Number"": 1, ""Title"": ""Clash at grid B"", ""Status"": { ""Name"": ""Open"" }, ""Priority"": { ""Name"": ""High"" },
                ""CreationDate"": ""2026-01-05T10:00:00Z"", ""Author"": { ""Email"": ""ann@example.com"" }, ""LastModificationDate"": ""2026-01-06T10:00:00Z"",
                ""LastModificationAuthor"": { ""Email"": ""ann@example.com"" }, ""DueDate"": ""2026-02-01T00:00:00Z"", ""Viewpoints"": [ { ""Id"": 7, ""Image"": { ""Name"": ""vp7.png"" } } ] }");
            write("issues/vp7.png", "viewpoint image");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_project, true);
        }

        // As the Windows task service runs a backup task: the project's latest model revision, its sheet, issues (as JSON
        // and BCF, with the viewpoint image) and users arrive in one zip in the project artifacts folder.
        [Fact]
        public void BackupZipsTheProjectIntoTheProjectArtifacts()
        {
            var t = NewTask("BIMTrackBackup", ("Newforma Konekt Project", Path.GetFileName(_project)));
            var plugin = Initialized("BIMTrackBackup", _root);

            Assert.True(plugin.CanProcessTask(t, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(t), t.ErrorMessage);

            // Assert.Single fails if the plug-in wrote no matching zip or more than one; the
            // wildcard allows whatever follows "Tower" in the file name.
            var zip = Assert.Single(Directory.GetFiles(Path.Combine(_root, "_ProjectArtifacts"), "BIMTrackBackup-Tower*.zip"));
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Entry names are normalized before comparison: leading slashes and backslashes
                // are trimmed and backslashes become forward slashes, so "\Models\Core.ifc"
                // matches "Models/Core.ifc"; Single throws if no entry or two entries match.
                Func<string, string> read = name => new StreamReader(archive.Entries.Single(e => e.FullName.TrimStart('/', '\\').Replace('\\', '/') == name).Open()).ReadToEnd();
                Assert.Equal("core rev 2", read("Models/Core.ifc"));
                Assert.Equal("core geometry", read("Models/Core.wexbim"));
                Assert.Equal("sheet A101", read("Sheets/A101.pdf"));
                Assert.Equal("viewpoint image", read("Issues/Images/vp7.png"));
                Assert.Contains("Clash at grid B", read("Issues/issues.json"));
                Assert.Contains("ann@example.com", read("Users/users.json"));
                Assert.Contains(archive.Entries, e => e.Name == "Issues.bcfzip");
            }
        }

        // Without the viewpoint images the issues are still kept as BCF beside their JSON.
        [Fact]
        public void BackupWithoutViewpointImagesStillKeepsTheIssuesAsBCF()
        {
            // With "Backup Viewpoint Images" set to "false", this test checks only that
            // Issues.bcfzip is still in the zip.
            var t = NewTask("BIMTrackBackup", ("Newforma Konekt Project", Path.GetFileName(_project)), ("Backup Viewpoint Images", "false"));
            Assert.True(Initialized("BIMTrackBackup", _root).Execute(t), t.ErrorMessage);

            var zip = Assert.Single(Directory.GetFiles(Path.Combine(_root, "_ProjectArtifacts"), "BIMTrackBackup-Tower*.zip"));
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Contains(archive.Entries, e => e.Name == "Issues.bcfzip");
        }

        // The plug-in for the task type as the Windows task service loads it from its plugins folder (where the build puts
        // Clarity.Integrations.dll) and initializes it with the artifact folder.
        internal static ITaskProcessor Initialized(string type, string artifacts)
        {
            // Climbs from the base directory toward the root until a folder holds Clarity.sln; if
            // no ancestor has it, dir becomes null and the next check throws.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Clarity.sln")))
                dir = dir.Parent;
            // Plug-ins load from the Debug net48 output of Clarity.TaskServerWinService, so that
            // project must be built in Debug first; Single requires exactly one loaded plug-in to
            // accept the type name.
            var plugins = Path.Combine(dir.FullName, "Clarity.TaskServerWinService", "bin", "Debug", "net48", "plugins");
            var plugin = new PluginHelper(m => { }, null).GetPlugins<ITaskProcessor>(plugins).Single(p => p.CanProcess(type));
            ((IWindowsPlugIn)plugin).Initialize(new ExecuteContext(artifacts, null), new PluginExtraData(null, null, CancellationToken.None));
            return plugin;
        }

        // A task of the type for the project P1, as the central server (its stand-in) hands it to the Windows task service.
        internal static Telsavia.PluginAPI.Task NewTask(string type, params (string name, string value)[] parameters)
        {
            // Every task carries Clarity.ProjectExternalId "P1" first, then the caller's
            // parameters; backslashes are doubled so Windows paths survive the JSON, e.g. C:\tmp
            // is written as C:\\tmp and parses back to C:\tmp.
            var all = new[] { ("Clarity.ProjectExternalId", "P1") }.Concat(parameters)
                .Select(p => "{ \"Name\": \"" + p.Item1 + "\", \"Value\": \"" + p.Item2.Replace("\\", "\\\\") + "\" }");
            // The Server is the host of OnPremServers.Central; Id 43, project "Tower", Project
            // scope and InProgress status are the same for every task built here.
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 43, ""TypeName"": """ + type + @""", ""Server"": """ + OnPremServers.Central.Host + @""", ""Project"": ""Tower"",
                ""Scope"": ""Project"", ""Status"": ""InProgress"", ""TaskParameters"": [ " + string.Join(", ", all) + " ] }");
            return new Telsavia.PluginAPI.Task(task, null, Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer);
        }

        /// <summary>
        /// Writes content to a path relative to the project folder, creating its parent folders
        /// first; the forward slashes in the paths are accepted by Path.Combine and the Windows
        /// file APIs.
        /// </summary>
        private void write(string path, string content)
        {
            var file = Path.Combine(_project, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }
    }
}
