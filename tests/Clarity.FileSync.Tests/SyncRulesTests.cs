/*
 * Unit tests of the sync decision rules on in-memory items: pairing two lists without a snapshot,
 * detecting a conflict against a snapshot, and the folder-exclusion filter. The file helper builds
 * each item with id, compare path and relative path all equal to the given path, with an optional
 * sha1 and a version that defaults to -1.
 */
using System;
using System.Collections.Generic;
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using Clarity.FileSync.Engine.SyncSnapshot;
using Clarity.FileSync.Filtering;
using Clarity.FileSync.SyncModels;
using Xunit;
using static Clarity.FileSync.SyncEnums;

namespace Clarity.FileSync.Tests
{
    public class SyncRulesTests
    {
        /// <summary>
        /// A fixed UTC base time lets each item's modified time differ by exact offsets.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static IFileSync file(string path, long size, DateTime modified, string sha1 = null, long version = -1)
        {
            return new BaseSyncItem
            {
                id = path, name = System.IO.Path.GetFileName(path), size = size, modified_at = modified, version = version,
                fileRelativePath = new FileSyncRelativeFilePath(path), fileRelativePathCompare = new FileSyncRelativeFilePath(path),
                hashes = new HashCollection { sha1 = sha1 }
            };
        }

        [Fact]
        public void DetermineSync_PairsByPathKey_HashDecidesSameness_NewerSideIsCopied()
        {
            // a.txt pairs with A.TXT despite the case difference. Hashes AA and BB differ, so the
            // left copy, an hour newer, wins. same.txt is Same because "cc" and "CC" are taken as
            // equal hashes, even though the right copy is a day newer. "left only.txt" has no
            // partner, so it is copied across.
            var left = new List<IFileSync> { file("a.txt", 10, T0.AddHours(1), "AA"), file("same.txt", 3, T0, "cc"), file("left only.txt", 5, T0) };
            var right = new List<IFileSync> { file("A.TXT", 10, T0, "BB"), file("same.txt", 3, T0.AddDays(1), "CC") };

            SyncController.DetermineSync(left, right);

            Assert.Equal(SyncStatus.UpdateFromThis, left[0].Status);
            Assert.Equal(SyncStatus.UpdateFromOther, right[0].Status);
            Assert.Equal(SyncStatus.Same, left[1].Status);
            Assert.Equal(SyncStatus.CopyFromThis, left[2].Status);
        }

        [Fact]
        public void SnapshotSync_BothSidesChangedSinceTheSnapshotIsAConflict()
        {
            var snapshot = new SyncSnapshotFileStorage("unused.json");
            // The snapshot records doc.txt at version 1, size 10, on both sides.
            snapshot.UpdateFileSnapshot(file("doc.txt", 10, T0, version: 1), file("doc.txt", 10, T0, version: 1));
            var left = new List<IFileSync> { file("doc.txt", 12, T0.AddHours(1), version: 2) };
            var right = new List<IFileSync> { file("doc.txt", 11, T0.AddHours(2), version: 2) };

            // Both sides are now at version 2 with sizes 12 and 11, so each differs from the
            // snapshot, and both items are marked as a conflict.
            SyncSnapshotController.DetermineSync(left, right, new SnapshotDetermineSyncOptions { IncludeSourceDeleted = true, CreateFolders = true }, snapshot);

            Assert.Equal(SyncStatus.BothChangedConflict, left[0].Status);
            Assert.Equal(SyncStatus.BothChangedConflict, right[0].Status);
        }

        [Fact]
        public void FolderFilter_ExcludedPatternsReplaceTheDefaultRule()
        {
            // An empty list, like null on the next line, keeps the default rule, which ignores a
            // Model_backup folder but not Models. Once "archive*" is given, it matches "Archive
            // 2020" regardless of case, and Revit_Temp is no longer ignored.
            Assert.True(FolderSyncFilter.ShouldIgnoreFolders(@"Project\Model_backup\x", new List<string>()));
            Assert.False(FolderSyncFilter.ShouldIgnoreFolders("Project/Models", null));
            Assert.True(FolderSyncFilter.ShouldIgnoreFolders(@"Project\Archive 2020\Sheets", new List<string> { "archive*" }));
            Assert.False(FolderSyncFilter.ShouldIgnoreFolders("Project/Revit_Temp", new List<string> { "archive*" }));
        }
    }
}
