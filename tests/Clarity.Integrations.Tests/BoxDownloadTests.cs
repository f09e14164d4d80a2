/*
 * Runs the Box download plug-in through the shared BIMTrackBackupTests helpers against a
 * GUID-named folder under the "box" store folder. That folder holds one file at its root and one
 * in a subfolder. The test checks that both arrive in the destination with the subfolder kept.
 */
using System;
using System.IO;
using Clarity.TaskPlugInUtility;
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
            OnPremServers.Token("Box");
            // The GUID suffix keeps runs apart; the task names this folder as "Projects/" plus its
            // name, relative to the store folder.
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
            // "*.*" matches both PDFs; the Destination Path is absolute, under _root.
            var task = BIMTrackBackupTests.NewTask("BoxDownload", ("Synchronize Option", "DownloadOnly"),
                ("BOX Folder", "Projects/" + Path.GetFileName(_store)), ("Destination Path", Path.Combine(_root, "target")), ("File Wildcards", "*.*"));
            var plugin = BIMTrackBackupTests.Initialized("BoxDownload", _root);

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(_root, "target", "A101.pdf")));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(_root, "target", "sub", "A102.pdf")));
        }
    }
}
