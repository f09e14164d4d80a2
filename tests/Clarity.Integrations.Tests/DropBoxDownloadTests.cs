/*
 * Runs the DropBoxSync plug-in in two modes against a GUID-named folder inside the Dropbox root.
 * DownloadOnly must bring the PDFs down and leave notes.txt behind, and SynchronizeFiles must push
 * newer local files back up. Each test builds its task and plug-in with the BIMTrackBackupTests
 * helpers; the constructor seeds the Dropbox folder, and Dispose removes both it and the local
 * temp root.
 */
using System;
using System.Configuration;
using System.IO;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Clarity.Tests.Shared;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class DropBoxDownloadTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "db_" + Guid.NewGuid().ToString("N"));
        private readonly string _dropboxFolder = "T" + Guid.NewGuid().ToString("N");
        private readonly string _store;

        public DropBoxDownloadTests()
        {
            OnPremServers.Token("DropBox");
            // the Dropbox stand-in keeps the Dropbox in DropboxRootFolder, else in %TEMP%/Dropbox
            _store = Path.Combine(ConfigurationManager.AppSettings["DropboxRootFolder"] ?? Path.Combine(Path.GetTempPath(), "Dropbox"), _dropboxFolder);
            Directory.CreateDirectory(Path.Combine(_store, "sub"));
            File.WriteAllText(Path.Combine(_store, "A101.pdf"), "sheet A101");
            File.WriteAllText(Path.Combine(_store, "sub", "A102.pdf"), "sheet A102");
            File.WriteAllText(Path.Combine(_store, "notes.txt"), "notes");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_store, true);
        }

        // As the Windows task service runs a download task: the Dropbox folder's PDFs (its subfolder's too) arrive in the
        // destination folder, the subfolder kept.
        [Fact]
        public void DownloadBringsTheMatchingDropboxFilesToTheDestination()
        {
            var task = BIMTrackBackupTests.NewTask("DropBoxSync", ("Synchronize Option", "DownloadOnly"), ("DropBox Folder", _dropboxFolder),
                ("File Wildcards", "*.pdf"), ("Destination Path", Path.Combine(_root, "target")));
            var plugin = BIMTrackBackupTests.Initialized("DropBoxSync", _root);

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(_root, "target", "A101.pdf")));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(_root, "target", "sub", "A102.pdf")));
            // notes.txt is in the Dropbox folder but does not match "*.pdf", so the wildcard must
            // keep it out of the destination.
            Assert.False(File.Exists(Path.Combine(_root, "target", "notes.txt")));
        }

        // Synchronized, files changed locally replace their Dropbox files, in the root and in a subfolder.
        [Fact]
        public void SyncUploadsTheLocallyChangedFilesToTheirDropboxFiles()
        {
            // The local copies hold "rev B" and get a last-write time a day ahead, so they are
            // newer than the Dropbox files written in the constructor; that difference is what the
            // sync is expected to act on.
            Directory.CreateDirectory(Path.Combine(_root, "target", "sub"));
            foreach (var name in new[] { "A101.pdf", Path.Combine("sub", "A102.pdf") })
            {
                var local = Path.Combine(_root, "target", name);
                File.WriteAllText(local, "rev B");
                File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddDays(1));
            }
            var task = BIMTrackBackupTests.NewTask("DropBoxSync", ("Synchronize Option", "SynchronizeFiles"), ("DropBox Folder", _dropboxFolder),
                ("File Wildcards", "*.pdf"), ("Destination Path", Path.Combine(_root, "target")));

            Assert.True(BIMTrackBackupTests.Initialized("DropBoxSync", _root).Execute(task), task.ErrorMessage);

            Assert.Equal("rev B", File.ReadAllText(Path.Combine(_store, "A101.pdf")));
            Assert.Equal("rev B", File.ReadAllText(Path.Combine(_store, "sub", "A102.pdf")));
            // Checks that the subfolder file went back to sub/A102.pdf and not into a nested
            // sub/sub folder.
            Assert.False(Directory.Exists(Path.Combine(_store, "sub", "sub")));
        }
    }
}
