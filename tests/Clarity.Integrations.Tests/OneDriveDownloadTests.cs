/*
 * Runs the OneDriveSync plug-in's download option against a OneDrive folder laid out on local
 * disk, and checks which files reach the destination. The constructor builds the folder under
 * CloudStores.Folder("graph")/me with two PDFs (one in a Sheets subfolder) and a text file, and
 * creates an empty local root. Dispose deletes both trees. The test builds the task and plug-in
 * through the BIMTrackBackupTests helpers, then calls CanProcessTask before Execute.
 */
using System;
using System.IO;
using Clarity.TaskPlugInUtility;
using Clarity.Tests.Shared;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class OneDriveDownloadTests : IDisposable
    {
        /// <summary>
        /// Both the local root and the remote folder name carry a fresh GUID, so repeated or
        /// parallel runs use separate folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "od_" + Guid.NewGuid().ToString("N"));
        private readonly string _folder = "Projects " + Guid.NewGuid().ToString("N");
        private readonly string _store;

        public OneDriveDownloadTests()
        {
            OnPremServers.Token("OneDrive");
            // The task's OneDrive Folder parameter carries only _folder, the name below me, not
            // this full path.
            _store = Path.Combine(CloudStores.Folder("graph"), "me", _folder);
            Directory.CreateDirectory(Path.Combine(_store, "Sheets"));
            File.WriteAllText(Path.Combine(_store, "A101.pdf"), "sheet A101");
            File.WriteAllText(Path.Combine(_store, "notes.txt"), "notes");
            File.WriteAllText(Path.Combine(_store, "Sheets", "A102.pdf"), "sheet A102");
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            // The remote tree lives outside _root, so it needs its own recursive delete.
            Directory.Delete(_store, true);
            Directory.Delete(_root, true);
        }

        // As the Windows task service runs a download task: the PDFs of the OneDrive folder (path from My Files) and
        // of its subfolder arrive in the destination, in their subfolders, and become the task's output.
        [Fact]
        public void DownloadBringsTheOneDriveFilesToTheDestination()
        {
            var target = Path.Combine(_root, "target");
            var task = BIMTrackBackupTests.NewTask("OneDriveSync",
                ("Synchronize Option", "DownloadOnly"), ("OneDrive Folder", _folder), ("Destination Path", target), ("File Wildcards", "*.pdf"),
                ("Create Subfolders", "Yes"));
            var plugin = BIMTrackBackupTests.Initialized("OneDriveSync", _root);

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(target, "A101.pdf")));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(target, "Sheets", "A102.pdf")));
            // notes.txt fails the *.pdf wildcard, so the output holds two files: A101.pdf and
            // Sheets/A102.pdf.
            Assert.False(File.Exists(Path.Combine(target, "notes.txt")));
            Assert.Equal(2, task.OutputFiles.Count);
        }
    }
}
