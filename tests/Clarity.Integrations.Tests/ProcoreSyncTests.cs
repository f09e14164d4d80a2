/*
 * Runs the ProcoreSync plug-in in SynchronizeFiles mode between a Procore project folder laid out
 * on local disk and a local folder, and checks traffic in both directions. The constructor puts
 * A101.pdf and sub/A102.pdf under the project's Drawings folder, and M201.pdf in _root/local.
 * Dispose deletes the local root and the whole project folder. The task names the remote folder
 * relative to CloudStores.Folder("procore").
 */
using System;
using System.IO;
using Clarity.TaskPlugInUtility;
using Clarity.Tests.Shared;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class ProcoreSyncTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pc_" + Guid.NewGuid().ToString("N"));
        private readonly string _project;
        private readonly string _store;

        public ProcoreSyncTests()
        {
            OnPremServers.Token("Procore");
            // _project keeps the full path so that Dispose can remove the project; the task uses
            // only its last segment.
            _project = Path.Combine(CloudStores.Folder("procore"), "Tower " + Guid.NewGuid().ToString("N"));
            _store = Path.Combine(_project, "Drawings");
            Directory.CreateDirectory(Path.Combine(_store, "sub"));
            File.WriteAllText(Path.Combine(_store, "A101.pdf"), "sheet A101");
            File.WriteAllText(Path.Combine(_store, "sub", "A102.pdf"), "sheet A102");
            Directory.CreateDirectory(Path.Combine(_root, "local"));
            File.WriteAllText(Path.Combine(_root, "local", "M201.pdf"), "markup M201");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_project, true);
        }

        // As the Windows task service runs a sync task: the files of the project's folder (its subfolder's too) arrive
        // in the local folder, and the local folder's own file goes up into the project's folder.
        [Fact]
        public void SynchronizingBringsTheProcoreFilesDownAndTheLocalFileUp()
        {
            var task = BIMTrackBackupTests.NewTask("ProcoreSync",
                ("Synchronize Option", "SynchronizeFiles"), ("Procore Folder", Path.GetFileName(_project) + "/Drawings"),
                ("Local Path", Path.Combine(_root, "local")), ("File Wildcards", "*.pdf"));
            var plugin = BIMTrackBackupTests.Initialized("ProcoreSync", _root);

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(_root, "local", "A101.pdf")));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(_root, "local", "sub", "A102.pdf")));
            // M201.pdf is looked for in _store, the Drawings folder, so the upload has to land in
            // the folder the task names, not in the project root.
            Assert.Equal("markup M201", File.ReadAllText(Path.Combine(_store, "M201.pdf")));
        }
    }
}
