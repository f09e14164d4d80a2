/*
 * Matches files on two sides like SyncController, adding snapshot-based change detection, key
 * options for flattening and extension removal, duplicate-key handling and optional deletion
 * reporting. DetermineSync indexes side 2 under case-insensitive keys and walks side 1 in path
 * order. Each match is judged by the inherited areSame, using the snapshot record found under the
 * file's Key; differing pairs go to this class's setWhichToCopy. That method asks getSnapshotNewer
 * about each side to spot one-sided changes or a conflict, and only then falls back to
 * modification dates. Side 2 entries left over become Deleted or CopyFromThis.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using System;
using System.Collections.Generic;
using System.Linq;
using static Telsavia.PluginAPI.Task;
using Clarity.FileSync.Engine;
using Clarity.FileSync.Engine.SyncSnapshot;

namespace Clarity.FileSync
{
    /// <summary>
    /// All members are static, so this DetermineSync hides the base overloads rather than
    /// overriding them; callers must name this class to get snapshot-aware matching.
    /// </summary>
    public class SyncSnapshotController : SyncController
    {

        /// <summary>
        /// Determines the sync.
        /// Preset 
        /// </summary>
        /// <param name="side1Files">File in location 1</param>
        /// <param name="side2Files">File in location 2</param>
        /// <param name="folderMappings">Optional dictionary of folder mappings {1, 2}</param>
        /// <param name="snapShotOptions">Options used for one side snapshot</param>
        public static void DetermineSync(IList<IFileSync> side1Files, IList<IFileSync> side2Files,
            SnapshotDetermineSyncOptions snapShotOptions,
            ISyncSnapshotStorage metaDataStorage,
            IDictionary<string, string> folderMappings = null,
            Action<string> log = null)
        {

            if (side1Files.Any(x => x.fileRelativePath.IsEmpty()))
            {
                throw new ClarityException("File comparison side1 has invalid relative paths!", ClarityErrorCode.GenericTaskError, TargetErrorType.Source);
            }
            if (side2Files.Any(x => x.fileRelativePath.IsEmpty()))
            {
                throw new ClarityException("File comparison side2 has invalid relative paths!", ClarityErrorCode.GenericTaskError, TargetErrorType.Source);
            }

            // The reset matters because the closing loop only marks side 2 entries still Unknown,
            // and entries marked FlattenedDuplicate never enter the dictionary, so they keep that
            // status.
            foreach (var f1 in side1Files)
            {
                f1.Status = SyncEnums.SyncStatus.Unknown;
            }
            foreach (var f2 in side2Files)
            {
                f2.Status = SyncEnums.SyncStatus.Unknown;
            }

            // We want to handle Flatten and strip file Extensions correctly
            IOrderedEnumerable<IFileSync> sortedSource = side1Files.OrderBy(f => f.fileRelativePath.Path);
            // Flatten is the inverse of CreateFolders. The two option sets differ only in whether
            // folder mappings are applied.
            var side1KeyOptions = new PathKeyOptions()
            {
                Flatten = !snapShotOptions.CreateFolders,
                RemoveExtension = snapShotOptions.RemoveExtension,
                FolderMappings = null
            };
            var side2KeyOptions = new PathKeyOptions()
            {
                Flatten = !snapShotOptions.CreateFolders,
                RemoveExtension = snapShotOptions.RemoveExtension,
                FolderMappings = folderMappings
            };
            // Keys compare without regard to case, so two paths differing only in letter case
            // share one slot.
            var compareDic = new Dictionary<string, IFileSync>(StringComparer.OrdinalIgnoreCase);
            foreach (var sf2 in side2Files)
            {
                string key = sf2.fileRelativePathCompare.GetKey(side1KeyOptions);
                // The first side 2 file with a key keeps the slot. Later files with the same key
                // are left out of matching and marked FlattenedDuplicate, so they are never copied
                // or compared.
                if (compareDic.ContainsKey(key))
                {
                    // not authoritative, but keeps counts consistent 
                    sf2.Status = SyncEnums.SyncStatus.FlattenedDuplicate;
                    if (log != null)
                    {
                        log("Duplicate key in destination: " + sf2.fileRelativePath.Path + " (key: " + key + ")");
                    }
                }
                else
                {
                    compareDic[key] = sf2;
                }
            }

            // if we keep track of deleted files, we store the Files that are not found here to flag
            //  them later as deleted if they are in this list.
            var deleteFiles = getDeleteFiles(side1Files, snapShotOptions.IncludeSourceDeleted ? metaDataStorage : null);

            // Tracks side 1 keys already used. Because side 1 is visited in path order, the first
            // path in that order keeps the key and later ones become FlattenedDuplicate.
            var sourceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in sortedSource)
            {
                string key = file.fileRelativePathCompare.GetKey(side2KeyOptions);
                if (sourceKeys.Contains(key))
                {
                    file.Status = SyncEnums.SyncStatus.FlattenedDuplicate;
                    if (log != null)
                    {
                        log("Duplicate key in source: " + file.fileRelativePath.Path + " (key: " + key + ")");
                    }
                }
                else
                {
                    sourceKeys.Add(key);
                    IFileSync other;
                    if (compareDic.TryGetValue(key, out other))
                    {
                        other.CorrespondingFile = file;
                        file.CorrespondingFile = other;
                        string fileKey = file.fileRelativePath.Key;
                        // The snapshot record is looked up by the file's own Key, not the
                        // comparison key. Without storage it is null, so areSame falls back to
                        // hashes or size.
                        bool same = areSame(file, other, snapShotOptions, metaDataStorage != null ? metaDataStorage.FindPath(fileKey) : null);
                        if (same)
                        {
                            file.Status = SyncEnums.SyncStatus.Same;
                            other.Status = SyncEnums.SyncStatus.Same;
                        }
                        else
                        {
                            // The same snapshot lookup is repeated so the copy direction can use
                            // per-side change evidence.
                            setWhichToCopy(file, other, snapShotOptions, metaDataStorage != null ? metaDataStorage.FindPath(fileKey) : null);
                        }
                    }
                    else
                    {
                        // The change type tells callers the copy is needed because no counterpart
                        // exists, not because content changed.
                        file.SyncStatusChangeType = SyncEnums.SyncChangeType.OtherFileDoesNotExist;
                        file.Status = SyncEnums.SyncStatus.CopyFromThis;
                    }
                }
            }

            // once all files have been determined, the remaining "files" in the compare list need to be marked for copy.
            foreach (var pair in compareDic)
            {
                string fileKey = pair.Value.fileRelativePath.Key;
                // A key listed as deleted from side 1 overrides any status set during the walk,
                // including Same or an Update status, and marks the side 2 file Deleted. When
                // IncludeSourceDeleted is off the list is empty and this branch never applies.
                if (snapShotOptions.IncludeSourceDeleted && deleteFiles.Contains(fileKey))
                {
                    pair.Value.Status = SyncEnums.SyncStatus.Deleted;
                }
                else if (pair.Value.Status == SyncEnums.SyncStatus.Unknown)
                {
                    pair.Value.Status = SyncEnums.SyncStatus.CopyFromThis;
                    pair.Value.SyncStatusChangeType = SyncEnums.SyncChangeType.OtherFileDoesNotExist;
                }
            }
        }

        /// <summary>
        /// Returns the Keys of the snapshot entries that NotFoundIn reports as absent from side 1.
        /// Without storage, or with an empty one, the list is empty and nothing is marked Deleted.
        /// </summary>
        private static IList<string> getDeleteFiles(
            IList<IFileSync> files1,
            ISyncSnapshotStorage metaDataStorage)
        {
            var result = new List<string>();

            if (metaDataStorage == null || metaDataStorage.IsEmpty())
                return result;

            var deletedFiles = metaDataStorage.NotFoundIn(files1);
            return deletedFiles.Select(x => x.fileRelativePath.Key).ToList();
        }

        /// <summary>
        /// Snapshot evidence decides first: a side that changed since its snapshot wins, and if
        /// both sides changed neither wins. Without a snapshot record both flags are false and
        /// dates decide as in the base method, except that equal dates now favour f1.
        /// </summary>
        private static void setWhichToCopy(IFileSync f1,
            IFileSync f2,
            SnapshotDetermineSyncOptions snapShotOptions,
            SyncSnapshotStorage sm)
        {
            bool file1ModifiedAtIsNewer = ((sm != null) && getSnapshotNewer(sm.versionSource, sm.lastModifiedSource, sm.MetadataHashSource, snapShotOptions.SourceReliableSnapshotValues, f1));
            bool file2ModifiedAtIsNewer = ((sm != null) && getSnapshotNewer(sm.versionTarget, sm.lastModifiedTarget, sm.MetadataHashTarget, snapShotOptions.TargetReliableSnapshotValues, f2));

            // set which one should be copied.
            if (file1ModifiedAtIsNewer && file2ModifiedAtIsNewer)
            {
                // Both sides changed since the snapshot, so neither is chosen and both are flagged
                // for the caller to resolve.
                f1.Status = f2.Status = SyncEnums.SyncStatus.BothChangedConflict;
            }
            else if (file1ModifiedAtIsNewer)
            {
                f1.Status = SyncEnums.SyncStatus.UpdateFromThis;
                f2.Status = SyncEnums.SyncStatus.UpdateFromOther;
            }
            else if (file2ModifiedAtIsNewer)
            {
                f1.Status = SyncEnums.SyncStatus.UpdateFromOther;
                f2.Status = SyncEnums.SyncStatus.UpdateFromThis;
            }
            else if (IsValidDateTime(f1.modified_at) && IsValidDateTime(f2.modified_at))
            {
                // The comparison is >= rather than the base's >, so with both dates at 10:00, f1
                // becomes UpdateFromThis.
                if (f1.modified_at >= f2.modified_at)
                {
                    f1.SyncStatusChangeType = SyncEnums.SyncChangeType.DateModified;
                    f1.Status = SyncEnums.SyncStatus.UpdateFromThis;
                    f2.Status = SyncEnums.SyncStatus.UpdateFromOther;
                }
                else
                {
                    f2.SyncStatusChangeType = SyncEnums.SyncChangeType.DateModified;
                    f1.Status = SyncEnums.SyncStatus.UpdateFromOther;
                    f2.Status = SyncEnums.SyncStatus.UpdateFromThis;
                }
            }
            else if (IsValidDateTime(f1.modified_at))
            {
                f1.Status = SyncEnums.SyncStatus.UpdateFromThis;
                f2.Status = SyncEnums.SyncStatus.UpdateFromOther;
            }
            else if (IsValidDateTime(f2.modified_at))
            {
                f1.Status = SyncEnums.SyncStatus.UpdateFromOther;
                f2.Status = SyncEnums.SyncStatus.UpdateFromThis;
            }
            else
            {
                f1.Status = SyncEnums.SyncStatus.UpdateFromThis;
                f2.Status = SyncEnums.SyncStatus.UpdateFromOther;
            }
        }

        /// <summary>
        /// Asks whether one side changed since its snapshot, trying metadata hash, then version
        /// with date, version alone, then date alone; the first determinate answer returns. Unlike
        /// getSnapshotSame, the metadata hash decides on its own and size is never consulted.
        /// </summary>
        static bool getSnapshotNewer(long snapshotVersion, DateTimeOffset snapshotLastModifiedDate, string metadataHash, ReliableSnapshotValues sourceReliableSnapshotValues, IFileSync file)
        {
            // if metadata hash is found, most reliable way to determine newer status
            if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.MetadataHash))
            {
                var metadataIsNewer = isMetadataNewer(file, metadataHash);
                if (metadataIsNewer != SyncEnums.MetadataState.Undetermined)
                {
                    if (metadataIsNewer == SyncEnums.MetadataState.Newer)
                    {
                        file.SyncStatusChangeType = SyncEnums.SyncChangeType.Metadata;
                    }
                    return (metadataIsNewer == SyncEnums.MetadataState.Newer);
                }
            }

            // a combination check can determine newer status has it is the most thorough - although not authoritative - check 
            if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.Version) &&
                sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.DateModified))
            {
                var metadataIsNewer = isFileVersionNewer(file, snapshotVersion);
                var fileUTCModNewer = isFileDateNewer(file, snapshotLastModifiedDate);
                if (metadataIsNewer != SyncEnums.MetadataState.Undetermined && fileUTCModNewer != SyncEnums.MetadataState.Undetermined)
                {
                    if (metadataIsNewer == SyncEnums.MetadataState.Newer)
                    {
                        file.SyncStatusChangeType = SyncEnums.SyncChangeType.FileVersion;
                    }
                    else if (fileUTCModNewer == SyncEnums.MetadataState.Newer)
                    {
                        file.SyncStatusChangeType = SyncEnums.SyncChangeType.DateModified;
                    }
                    // Either kind being Newer is enough. For example, a Same version with a date 5
                    // minutes ahead returns true and records DateModified; when the version is
                    // Newer, FileVersion is recorded instead.
                    return (metadataIsNewer == SyncEnums.MetadataState.Newer || fileUTCModNewer == SyncEnums.MetadataState.Newer);
                }
            }
            // SharePoint, although better than nothing, will mostly not change version number unless the file had a major change such as name 
            // change or moved.
            if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.Version))
            {
                // These ifs are not chained, so an Undetermined combined check still lets version
                // alone, and then date alone, give an answer.
                var metadataIsNewer = isFileVersionNewer(file, snapshotVersion);
                if (metadataIsNewer != SyncEnums.MetadataState.Undetermined)
                {
                    if (metadataIsNewer == SyncEnums.MetadataState.Newer)
                    {
                        file.SyncStatusChangeType = SyncEnums.SyncChangeType.FileVersion;
                    }
                    return (metadataIsNewer == SyncEnums.MetadataState.Newer);
                }
            }

            // least authoritative.  Files are updated with a new modification date when they are uploaded, so this is only used to report the last
            // modification date was the source for a determination of newer.  This is also the least authoritative, as many times files are copied from other 
            // locations and the modification date of the source is maintained.
            if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.DateModified))
            {
                var fileUTCModNewer = isFileDateNewer(file, snapshotLastModifiedDate);
                if (fileUTCModNewer != SyncEnums.MetadataState.Undetermined)
                {
                    if (fileUTCModNewer == SyncEnums.MetadataState.Newer)
                    {
                        file.SyncStatusChangeType = SyncEnums.SyncChangeType.DateModified;
                    }
                    return fileUTCModNewer == SyncEnums.MetadataState.Newer;
                }
            }

            // No determinate evidence means not newer, so setWhichToCopy falls back to comparing
            // modification dates.
            return false;
        }

    }
}
