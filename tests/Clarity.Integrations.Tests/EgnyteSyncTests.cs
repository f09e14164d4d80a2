/*
 * Runs the EgnyteSync plug-in against a GUID-named folder under the egnyte store folder's "Shared"
 * folder. That folder holds a root PDF and a subfolder PDF, and a local network folder holds a
 * different PDF. One test synchronizes both ways and checks that files landed on each side. The
 * other downloads only, zipped, and checks the entry paths of the single zip written into the
 * network folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Clarity.TaskPlugInUtility;
using Clarity.Tests.Shared;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.Integrations.Tests
{
    public class EgnyteSyncTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "eg_" + Guid.NewGuid().ToString("N"));
        private readonly string _store;

        public EgnyteSyncTests()
        {
            OnPremServers.Token("Egnyte");
            _store = Path.Combine(CloudStores.Folder("egnyte"), "Shared", "T" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_store, "sub"));
            File.WriteAllText(Path.Combine(_store, "A101.pdf"), "sheet A101");
            File.WriteAllText(Path.Combine(_store, "sub", "A102.pdf"), "sheet A102");
            Directory.CreateDirectory(Path.Combine(_root, "local"));
            // M201.pdf exists only locally, so it is the file the two-way sync is expected to
            // upload.
            File.WriteAllText(Path.Combine(_root, "local", "M201.pdf"), "markup M201");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_store, true);
        }

        // As the Windows task service runs a sync task: the Egnyte folder's files (its subfolder's too) arrive in the
        // network folder, and the network folder's own file goes up into the Egnyte folder.
        [Fact]
        public void SynchronizingBringsTheEgnyteFilesDownAndTheLocalFileUp()
        {
            var task = BIMTrackBackupTests.NewTask("EgnyteSync",
                ("Synchronize Option", "SynchronizeFiles"), ("Egnyte Folder", "Shared/" + Path.GetFileName(_store)),
                ("Network Folder", Path.Combine(_root, "local")), ("File Wildcards", "*.pdf"), ("Create Subfolders", "Yes"));
            var plugin = BIMTrackBackupTests.Initialized("EgnyteSync", _root);

            Assert.True(plugin.CanProcessTask(task, new PluginExtraData(null, null)));
            Assert.True(plugin.Execute(task), task.ErrorMessage);

            Assert.Equal("sheet A101", File.ReadAllText(Path.Combine(_root, "local", "A101.pdf")));
            Assert.Equal("sheet A102", File.ReadAllText(Path.Combine(_root, "local", "sub", "A102.pdf")));
            Assert.Equal("markup M201", File.ReadAllText(Path.Combine(_store, "M201.pdf")));
        }

        // A download-only run into one zip: the zip holds the Egnyte folder's files, its subfolder's file under the subfolder.
        [Fact]
        public void DownloadingIntoAZipKeepsTheSubfolderFile()
        {
            var task = BIMTrackBackupTests.NewTask("EgnyteSync",
                ("Synchronize Option", "DownloadOnly"), ("Egnyte Folder", "Shared/" + Path.GetFileName(_store)),
                ("Network Folder", Path.Combine(_root, "local")), ("File Wildcards", "*.pdf"), ("Create Subfolders", "Yes"), ("Zip File(s)", "Yes"));
            var plugin = BIMTrackBackupTests.Initialized("EgnyteSync", _root);

            Assert.True(plugin.Execute(task), task.ErrorMessage);

            // The network folder also still holds M201.pdf from the constructor, but only the zip
            // matching "EgnyteDownload-*.zip" is checked; Assert.Single fails if more than one is
            // written.
            var zip = Assert.Single(Directory.GetFiles(Path.Combine(_root, "local"), "EgnyteDownload-*.zip"));
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "A101.pdf", "sub/A102.pdf" }, archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n));
        }
    }
}
