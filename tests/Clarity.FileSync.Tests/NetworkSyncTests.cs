/*
 * Tests the network-folder provider. A backup between two local folders is built the way the sync
 * task builds it, a folder is listed through NetworkApi, and a missing source folder is refused.
 * Each instance has its own root under LocalApplicationData, which Dispose deletes. The backup
 * helper stores its snapshot in one file under that root with a fixed task name, so a second
 * backup within a test reads the state the first one saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.FileSync.Engine;
using Clarity.FileSync.Engine.Providers;
using Clarity.FileSync.Engine.SyncSnapshot;
using Clarity.FileSync.SyncModels;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Interfaces;
using Telsavia.PluginAPI;
using Xunit;

namespace Clarity.FileSync.Tests
{
    public class NetworkSyncTests : IDisposable
    {
        // Not under the temp folder (nor beside the assembly, which may lie there): a provider's clean-up removes the folders it finds there.
        private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clarity.FileSync.Tests", "sync-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        /// <summary>
        /// Returns the full path so the test can later change or timestamp that same file.
        /// </summary>
        private string write(string folder, string relativePath, string text)
        {
            var path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // As the sync task sets it going: two providers, their cross demands, the task's snapshot, the engine.
        private SyncEngineResults backup(string source, string target)
        {
            Action<string, bool> log = (m, visible) => { };
            // Only *.txt files pass the filter. With Backup and PropagateDeletes, a file deleted
            // from the source is removed from the target.
            var options = new SyncOptions
            {
                Direction = SyncEngineDirection.Backup,
                IncludeSubFolders = true,
                CreateFolders = true,
                PropagateDeletes = true,
                FilterSchemaRules = FileSyncFilterSchema.getFilterSchema(FileSyncFilterSchema.FilterSchemaType.File, new List<string> { "*.txt" }, 30, false)
            };
            var demands = new CrossProviderDemands(new NetworkProvider(source, ProviderLocation.Source, log),
                new NetworkProvider(target, ProviderLocation.Dest, log), null, options, log);
            // The snapshot file and task name are the same on every call, which lets the second
            // backup compare against the first one's record.
            var snapshot = new SyncSnapshotStorageController(new SyncSnapshotFileStorage(Path.Combine(_root, "snapshot.json")), "backup task 1", log);
            return new SyncEngine(demands.GetSp1(), demands.GetSp2(), snapshot, () => false, options, log).Synchronize();
        }

        [Fact]
        public void Backup_CopiesNewAndChangedFiles_PropagatesDeletes_AndLeavesFilteredFilesOut()
        {
            var source = Path.Combine(_root, "source");
            var target = Path.Combine(_root, "target");
            var a = write(source, "a.txt", "first");
            write(source, Path.Combine("sub", "b.txt"), "second");
            // This file is kept out by the *.txt file filter.
            write(source, Path.Combine("sub", "c.log"), "not a txt");
            write(source, Path.Combine("Revit_Temp", "t.txt"), "left out by the folder rule");

            var first = backup(source, target);

            // Two transfers are expected: a.txt and sub/b.txt. c.log fails the file filter and
            // Revit_Temp/t.txt is left out with its folder.
            Assert.Equal(2, first.transferToDestinationChangesSucceededCount);
            Assert.Equal("first", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(target, "sub", "c.log")));
            Assert.False(Directory.Exists(Path.Combine(target, "Revit_Temp")));

            File.WriteAllText(a, "first, changed");
            // Pushing the write time an hour ahead makes the source copy clearly newer than the
            // target's, whatever the file system's timestamp resolution.
            File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddHours(1));
            File.Delete(Path.Combine(source, "sub", "b.txt"));
            write(source, "d.txt", "new");

            backup(source, target);

            Assert.Equal("first, changed", File.ReadAllText(Path.Combine(target, "a.txt")));
            // sub/b.txt was deleted from the source, so the propagated delete removes it from the
            // target.
            Assert.False(File.Exists(Path.Combine(target, "sub", "b.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "d.txt")));
        }

        [Fact]
        public void GetFiles_ListsTheGivenFolder_MatchingThePattern()
        {
            var source = Path.Combine(_root, "source");
            write(source, "a.txt", "in the base folder");
            write(source, Path.Combine("sub", "b.txt"), "in the subfolder");
            write(source, Path.Combine("sub", "c.log"), "not a txt");

            // Listing starts at the sub folder, not the base folder. So a.txt is not found, c.log
            // fails the pattern, and b.txt's relative path is "b.txt" rather than "sub/b.txt".
            var files = NetworkApi.GetNetworkApi(source, null).GetFiles(new SyncSearchParameters(Path.Combine(source, "sub"), "*.txt", true));

            Assert.Equal(new[] { "b.txt" }, files.Select(f => f.fileRelativePath.Path));
        }

        [Fact]
        public void SourceFolderThatDoesNotExist_IsRefused()
        {
            // The constructor checks the folder straight away, even with a null logger.
            var ex = Assert.Throws<ClarityException>(() => new NetworkProvider(Path.Combine(_root, "missing"), ProviderLocation.Source, null));
            Assert.Equal("Network directory not found!", ex.Message);
        }
    }
}
