/*
 * Loads every plug-in from the task service's plugins folder in the constructor, which xUnit runs
 * for each test. It exercises FileCopy on a temp source folder holding two PDFs (one in a
 * subfolder) and a text file. Each test builds a task with newTask, gets FileCopy freshly
 * initialized through initialized, and checks its claim, its copies or the output files it
 * reports. The loader test also checks the number of integration plug-ins, and that each fills in
 * valid options whose config is XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.TaskServerCommon;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class IntegrationPluginTests : IDisposable
    {
        /// <summary>
        /// This GUID-named temp root holds the source folder, the target and the artifact folder,
        /// and Dispose deletes it recursively.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fc_" + Guid.NewGuid().ToString("N"));
        private readonly ITaskProcessor[] _plugins;

        public IntegrationPluginTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "source", "sub"));
            File.WriteAllText(Path.Combine(_root, "source", "A101.pdf"), "sheet A101");
            File.WriteAllText(Path.Combine(_root, "source", "notes.txt"), "notes");
            File.WriteAllText(Path.Combine(_root, "source", "sub", "A102.pdf"), "sheet A102");
            // The logging callback discards messages; every loaded plug-in is kept, not only those
            // from Clarity.Integrations.
            _plugins = new PluginHelper(m => { }, null).GetPlugins<ITaskProcessor>(pluginsFolder());
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        // The build puts Clarity.Integrations.dll into the plugins folder beside Clarity.TaskServerWinService.dll (beside
        // the CAD plug-ins); the loader finds every integration plug-in there, each with its task form, and FileCopy is
        // the one for its type.
        [Fact]
        public void LoaderFindsThePluginsAndTheOneForFileCopy()
        {
            var integrations = _plugins.Where(p => p.GetType().Assembly.GetName().Name == "Clarity.Integrations").ToList();
            // The assembly-name filter leaves out plug-ins from other assemblies in the same
            // folder; the expected 12 has to change whenever a plug-in is added to or removed from
            // Clarity.Integrations.
            Assert.Equal(12, integrations.Count);
            foreach (var p in integrations)
            {
                // A fresh options object per plug-in keeps one plug-in's options out of the next
                // check; the type name is the assertion message, so a failure names the plug-in.
                var options = new PlugIn("1.0");
                p.GetPlugInOptions(options);
                Assert.True(options.IsValid(), p.GetType().Name);
                Assert.StartsWith("<?xml", options.Config);
            }
            // CanProcess gets "filecopy" here and "FileCopy" in initialized, so the lookup is
            // expected to match the type name without regard to case.
            var fileCopy = _plugins.Single(p => p.CanProcess("filecopy"));
            Assert.Equal("Clarity.Integrations.FileCopy", fileCopy.GetType().FullName);
        }

        // As the Windows task service runs a task: the plug-in is initialized, asked to claim the task, then run on it.
        [Fact]
        public void FileCopyCopiesTheMatchingFilesToTheTargetFolder()
        {
            var task = newTask(("Destination", "Folder"), ("Target Folder", Path.Combine(_root, "target")), ("File Wildcards", "*.pdf"), ("Include Subfolders", "Yes"));
            var fileCopy = initialized();

            Assert.True(fileCopy.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(fileCopy.Execute(task), task.ErrorMessage);

            // Directory.GetFiles without a search option lists only the target's top level, so
            // A102.pdf from the source subfolder is expected to be flattened beside A101.pdf.
            Assert.Equal(new[] { "A101.pdf", "A102.pdf" }, Directory.GetFiles(Path.Combine(_root, "target")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(_root, "target", "A102.pdf")));
            Assert.Equal(2, task.OutputFiles.Count);
        }

        // Sent directly to the post-task actions, the local files are copied into the task's output folder of the
        // artifact folder and become the task's output.
        [Fact]
        public void FileCopyHandsTheFilesToThePostTaskActions()
        {
            // The task gives only a wildcard and no destination, so the plug-in is expected to
            // hand the files to the post-task actions instead of copying them to a target folder.
            var task = newTask(("File Wildcards", "*.txt"));

            Assert.True(initialized().Execute(task), task.ErrorMessage);

            // The output folder name joins task Id 41 from newTask and the type name, giving
            // 41_FileCopy.
            var copy = Path.Combine(_root, "artifacts", "TemporaryTaskOutput", "41_FileCopy", "notes.txt");
            Assert.Equal(new[] { copy }, task.OutputFiles);
            Assert.True(File.Exists(copy));
        }

        // Run again, the task's output folder already holds the copies from the first run; they are replaced.
        [Fact]
        public void FileCopyHandsTheFilesToThePostTaskActionsAgainOnARerun()
        {
            // The first run fills the output folder; changing the source file afterwards lets the
            // second run's copy be told apart from the first.
            Assert.True(initialized().Execute(newTask(("File Wildcards", "*.txt"))));
            File.WriteAllText(Path.Combine(_root, "source", "notes.txt"), "notes rev B");
            var task = newTask(("File Wildcards", "*.txt"));

            Assert.True(initialized().Execute(task), task.ErrorMessage);

            // Assert.Single requires exactly one output file, and it must hold the changed text.
            Assert.Equal("notes rev B", File.ReadAllText(Assert.Single(task.OutputFiles)));
        }

        // A task whose source folder is not on this server is not claimed.
        [Fact]
        public void FileCopyDoesNotClaimATaskWithoutItsSourceFolder()
        {
            // This replaces the default Source Folder with one that is never created.
            var task = newTask(("Source Folder", Path.Combine(_root, "missing")));

            Assert.False(initialized().CanProcessTask(task, new PluginExtraData(null, null)));
        }

        private ITaskProcessor initialized()
        {
            var p = _plugins.Single(x => x.CanProcess("FileCopy"));
            // The artifact folder is created before Initialize, which receives it through
            // ExecuteContext.
            Directory.CreateDirectory(Path.Combine(_root, "artifacts"));
            ((IWindowsPlugIn)p).Initialize(new ExecuteContext(Path.Combine(_root, "artifacts"), null), new PluginExtraData(null, null, CancellationToken.None));
            return p;
        }

        private Telsavia.PluginAPI.Task newTask(params (string name, string value)[] parameters)
        {
            // The default Source Folder comes first and GroupBy keeps the last value per name, so
            // a caller's Source Folder replaces it; groups stay in the order their names first
            // appear.
            var all = new[] { ("Source Folder", Path.Combine(_root, "source")) }.Concat(parameters)
                .GroupBy(p => p.Item1).Select(g => g.Last())
                .Select(p => "{ \"Name\": \"" + p.Item1 + "\", \"Value\": \"" + p.Item2.Replace("\\", "\\\\") + "\" }");
            // Id 41 is what names the output folder checked in the post-task tests.
            var task = TaskSerializer.DeSerialize(@"{ ""Id"": 41, ""TypeName"": ""FileCopy"", ""Server"": ""central"", ""Project"": ""Tower"",
                ""Scope"": ""Project"", ""Status"": ""InProgress"", ""TaskParameters"": [ " + string.Join(", ", all) + " ] }");
            return new Telsavia.PluginAPI.Task(task, null, Telsavia.PluginAPI.Task.EnvironmentType.WindowsTaskServer);
        }

        /// <summary>
        /// Does the same search as BIMTrackBackupTests.Initialized: it climbs to the folder holding
        /// Clarity.sln and points at the Debug net48 plugins output of
        /// Clarity.TaskServerWinService.
        /// </summary>
        private static string pluginsFolder()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Clarity.sln")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "Clarity.TaskServerWinService", "bin", "Debug", "net48", "plugins");
        }
    }
}
