using System;
using System.IO;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.Tests.Shared;
using Clarity.TaskPlugInUtility;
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
            Directory.CreateDirectory(_root);
            OnPremServers.Token("BIM360");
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
            // The wildcards replace the default "*.*". A101.pdf and Models/Tower.rvt match, and
            // notes.txt does not. Plans/P1.pdf matches but sits in the Plans folder, which is
            // never downloaded.
            var task = newTask(("File Wildcards", "*.pdf;*.rvt"));
            var download = BIMTrackBackupTests.Initialized("A360Download", _root);

            // CanProcessTask is checked first, with empty extra data. If Execute fails, the task's
            // ErrorMessage becomes the assert message.
            Assert.True(download.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(download.Execute(task), task.ErrorMessage);

            Assert.Equal(new[] { "Project Files/A101.pdf", "Project Files/Models/Tower.rvt" }, arrived());
            Assert.Equal("model", File.ReadAllText(Path.Combine(_root, "target", "Project Files", "Models", "Tower.rvt")));
            // There is one output file for each of the two downloaded files.
            Assert.Equal(2, task.OutputFiles.Count);
        }

        // A project that the hub does not hold fails the task and downloads nothing.
        [Fact]
        public void AProjectTheHubDoesNotHoldFailsTheTask()
        {
            // These override the default project name and external id, so the task asks for
            // project Annex, which hub Firm does not hold.
            var task = newTask(("Clarity.SkyscraperProjectName", "Annex"), ("CLARITY.EXTERNALPROJECTID", "b.00"));

            Assert.False(BIMTrackBackupTests.Initialized("A360Download", _root).Execute(task));

            Assert.StartsWith("Unable to find the BIM360/ACC project", task.ErrorMessage);
            Assert.Empty(arrived());
        }

        private void write(string path, string content)
        {
            var file = Path.Combine(_project, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        /// <summary>
        /// Returns the target's files as ordinal-sorted relative paths. It returns an empty array
        /// when the target folder was never created, so the failing test can assert emptiness
        /// without an exception.
        /// </summary>
        private string[] arrived()
        {
            var target = Path.Combine(_root, "target");
            return Directory.Exists(target)
                ? Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => f.Substring(target.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        /// <summary>
        /// Defaults come first, then the given parameters. GroupBy followed by Last keeps the final
        /// value for each name, so an override replaces its default; for example, "*.pdf;*.rvt"
        /// replaces "*.*".
        /// </summary>
        private Telsavia.PluginAPI.Task newTask(params (string name, string value)[] parameters)
        {
            var all = new[]
                {
                    ("CLARITY.EXTERNALPROJECTID", "b." + StoreRequest.GuidOf("Firm/Tower")),
                    ("Clarity.ProjectExternalId", "P1"), ("Clarity.HubName", "Firm"), ("Clarity.SkyscraperProjectName", "Tower"),
                    ("Destination Path", Path.Combine(_root, "target")), ("File Wildcards", "*.*")
                }.Concat(parameters)
                .GroupBy(p => p.Item1).Select(g => g.Last())
                .Select(p => "{ \"Name\": \"" + p.Item1 + "\", \"Value\": \"" + p.Item2 + "\" }");
            // The task JSON fixes id 42, type A360Download, target BIM360, project Tower and
            // status InProgress, and points at the central server's host.
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 42, ""TypeName"": ""A360Download"", ""TargetType"": ""BIM360"", ""Server"": """ + OnPremServers.Central.Host + @""",
                ""Project"": ""Tower"", ""Scope"": ""Project"", ""Status"": ""InProgress"", ""TaskParameters"": [ " + string.Join(", ", all) + " ] }");
            // The deserialized task is wrapped for the WindowsTaskServer environment.
            return new Telsavia.PluginAPI.Task(task, null, Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer);
        }
    }
}
