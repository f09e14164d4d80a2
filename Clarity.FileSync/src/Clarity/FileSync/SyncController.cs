/*
 * Decides, for files or folders present on two sides of a sync, which items match and which side
 * should be copied or updated, writing the outcome into each item's Status (and, for files,
 * CorrespondingFile and SyncStatusChangeType). Each DetermineSync overload rejects empty relative
 * paths, resets every status to Unknown, indexes side 2 by path key, then walks side 1 in path
 * order and looks up the same key. Matched files go through areSame, which tries shared content
 * hashes, then snapshot values via getSnapshotSame, then size; differing pairs go to
 * setWhichToCopy. Side 2 entries still Unknown after the walk had no match and become
 * CopyFromThis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using Clarity.FileSync.Engine;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync.Engine.SyncSnapshot;
using Clarity.FileAccessor;
using Clarity.PluginAPI.TaskErrorCodes;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    /// <summary>
    /// Compares two lists of IFileSync to determine which files are stale and which should be copied and if so in which direction.
    /// </summary>
    public class SyncController
    {
        /// <summary>
        /// Determines the sync.
        /// Preset 
        /// </summary>
        /// <param name="files1">File in location 1</param>
        /// <param name="files2">File in location 2</param>
        /// <param name="folderMappings">Optional dictionary of folder mappings {1, 2}</param>
        public static void DetermineSync(IList<IFileSync> files1, IList<IFileSync> files2, IDictionary<string,string> folderMappings = null)
        {
            // Both sides are validated before any status is changed, so a bad path on either side
            // throws and leaves every item's status as it was.
            if(files1.Any(x => x.fileRelativePath.IsEmpty()))
            {
                throw new ClarityException("File comparison side1 has invalid relative paths!", ClarityErrorCode.GenericTaskError, TargetErrorType.Source);
            }
            if (files2.Any(x => x.fileRelativePath.IsEmpty()))
            {
                throw new ClarityException("File comparison side2 has invalid relative paths!", ClarityErrorCode.GenericTaskError, TargetErrorType.Source);
            }

            // The reset is required because the final pass over side 2 reads Unknown as "never
            // matched"; a status left over from an earlier run would survive and hide a file that
            // needs copying.
            foreach (var f1 in files1)
            {
                f1.Status = SyncEnums.SyncStatus.Unknown;
            }


            foreach (var f2 in files2)
            {
                f2.Status = SyncEnums.SyncStatus.Unknown;
            }

            // Sorting only fixes the order in which side 1 is visited; matching itself is done by
            // dictionary lookup, so the order does not change which pairs are found.
            IOrderedEnumerable<IFileSync> sortedSource = files1.OrderBy(f => f.fileRelativePath.Path);
            var compareDic = new Dictionary<string, IFileSync>();
            foreach (var sf2 in files2)
            {
                // Side 2 keys come from GetKey with the folder mappings, while side 1 keys below
                // come from the Key property. If two side 2 files yield the same key, the later
                // one replaces the earlier in the dictionary, so the earlier one is never compared
                // and is also skipped by the final pass, leaving it Unknown.
                compareDic[sf2.fileRelativePath.GetKey(folderMappings)] = sf2;
            }

            foreach (var file in sortedSource)
            {
                string key = file.fileRelativePath.Key;
                if (compareDic.ContainsKey(key))
                {
                    // The two files are linked to each other before the comparison, so the pair
                    // can be reached from either side whatever the outcome.
                    compareDic[key].CorrespondingFile = file;
                    file.CorrespondingFile = compareDic[key];
                    // No snapshot arguments are passed, so only shared hashes or, failing those,
                    // equal sizes decide sameness here.
                    bool same = areSame(file, compareDic[key]);
                    if (same)
                    {
                        file.Status = SyncEnums.SyncStatus.Same;
                        compareDic[key].Status = SyncEnums.SyncStatus.Same;
                    }
                    else
                    {
                        // The pair differs, so modification dates decide which side is the source;
                        // both files get an Update status.
                        setWhichToCopy(file, compareDic[key]);
                    }
                }
                else
                {
                    // No side 2 file has this key, so this file is to be copied to side 2; its
                    // CorrespondingFile is not touched here.
                    file.Status = SyncEnums.SyncStatus.CopyFromThis;
                }
            }

            // Matched side 2 entries already hold Same or an Update status, so only those still
            // Unknown, which had no side 1 partner, are marked for copying to side 1.
            foreach (var pair in compareDic)
            {
                if (pair.Value.Status == SyncEnums.SyncStatus.Unknown)
                {
                    pair.Value.Status = SyncEnums.SyncStatus.CopyFromThis;
                }
            }
        }

        /// <summary>
        /// Determines the sync.
        /// Preset 
        /// </summary>
        /// <param name="folders1">File in location 1</param>
        /// <param name="folders2">File in location 2</param>
        /// <param name="folderMappings">Optional dictionary of folder mappings {1, 2}</param>
        public static void DetermineSync(IList<IFolderSync> folders1, IList<IFolderSync> folders2, IDictionary<string, string> folderMappings = null)
        {
            if (folders1.Any(x => x.folderRelativePath.IsEmpty()))
            {
                throw new ClarityException("Folder comparison side1 has invalid relative paths!", ClarityErrorCode.GenericTaskError, TargetErrorType.Source);
            }
            if (folders2.Any(x => x.folderRelativePath.IsEmpty()))
            {
                throw new ClarityException("Folder comparison side2 has invalid relative paths!", ClarityErrorCode.GenericTaskError, TargetErrorType.Source);
            }

            foreach (var f1 in folders1)
            {
                f1.Status = SyncEnums.SyncStatus.Unknown;
            }
            foreach (var f2 in folders2)
            {
                f2.Status = SyncEnums.SyncStatus.Unknown;
            }

            // Folders have no content to compare: a key found on both sides is simply Same and
            // every other folder is CopyFromThis, using the same reset, index and leftover steps
            // as the file overload.
            IOrderedEnumerable<IFolderSync> sortedSource = folders1.OrderBy(f => f.folderRelativePath.Path);
            var compareDic = new Dictionary<string, IFolderSync>();
            foreach (var sf2 in folders2)
            {
                compareDic[sf2.folderRelativePath.GetKey(folderMappings)] = sf2;
            }

            foreach (var folder in sortedSource)
            {
                string key = folder.folderRelativePath.Key;
                if (!compareDic.ContainsKey(key))
                {
                    folder.Status = SyncEnums.SyncStatus.CopyFromThis;
                }
                else
                {
                    folder.Status = SyncEnums.SyncStatus.Same;
                    compareDic[key].Status = SyncEnums.SyncStatus.Same;
                }
            }

            foreach (var pair in compareDic)
            {
                if (pair.Value.Status == SyncEnums.SyncStatus.Unknown)
                {
                    pair.Value.Status = SyncEnums.SyncStatus.CopyFromThis;
                }
            }
        }


        /// <summary>
        /// File Comparison algorithm
        /// </summary>
        /// <param name="f1"></param>
        /// <param name="f2"></param>
        /// <returns></returns>
        protected static bool areSame(IFileSync f1, IFileSync f2, 
            SnapshotDetermineSyncOptions snapShotOptions = null,
            SyncSnapshotStorage syncSnapshotStorage = null)
        {
            // Hash kinds are tried in a fixed order (sha1, quickXorHash, clarityHash), and the
            // first kind non-empty on both files decides outright. ToUpper makes the comparison
            // case-insensitive, so "ab12" and "AB12" match. If the hashes objects exist but share
            // no kind, control falls through to the snapshot or size checks.
            if (f1.hashes != null && f2.hashes != null)
            {
                if (!string.IsNullOrEmpty(f1.hashes.sha1) && !string.IsNullOrEmpty(f2.hashes.sha1))
                {
                    return f1.hashes.sha1.ToUpper() == f2.hashes.sha1.ToUpper();
                }
                if (!string.IsNullOrEmpty(f1.hashes.quickXorHash) && !string.IsNullOrEmpty(f2.hashes.quickXorHash))
                {
                    return f1.hashes.quickXorHash.ToUpper() == f2.hashes.quickXorHash.ToUpper();
                }
                if (!string.IsNullOrEmpty(f1.hashes.clarityHash) && !string.IsNullOrEmpty(f2.hashes.clarityHash))
                {
                    return f1.hashes.clarityHash.ToUpper() == f2.hashes.clarityHash.ToUpper();
                }
            }

            // With a snapshot record the answer depends only on it: each side is checked against
            // its own stored values and the pair is the same only when both sides look unchanged.
            // If either side looks changed, the result is false even when the sizes are equal.
            if (syncSnapshotStorage != null)
            {
                bool snapshotSourceSame = getSnapshotSame(syncSnapshotStorage.versionSource,
                    syncSnapshotStorage.lastModifiedSource, 
                    syncSnapshotStorage.lastSizeSource, 
                    syncSnapshotStorage.MetadataHashSource,
                    snapShotOptions.SourceReliableSnapshotValues,
                    f1);
                bool snapshotTargetSame = getSnapshotSame(syncSnapshotStorage.versionTarget, 
                    syncSnapshotStorage.lastModifiedTarget, 
                    syncSnapshotStorage.lastSizeTarget,
                    syncSnapshotStorage.MetadataHashTarget,
                    snapShotOptions.TargetReliableSnapshotValues,
                    f2);

                if (snapshotSourceSame && snapshotTargetSame)
                {
                    return true;
                }
                return false;
            }
            // Reached only without a shared hash and without a snapshot record; equal sizes then
            // count as the same file.
            return f1.size == f2.size;

        }

        /// <summary>
        /// A stored size of zero or less is treated as not recorded and never matches, so it always
        /// reports a size change.
        /// </summary>
        private static bool isFileSizeSame(IFileSync f1, long metadataLastSize)
        {
            if (metadataLastSize <= 0)
                return false;

            return metadataLastSize == f1.size;
        }

        /// <summary>
        /// A negative version on either side counts as not recorded and gives Undetermined.
        /// Otherwise the file's version is compared with the snapshot's: file 5 against snapshot 3
        /// gives Newer, 2 against 3 gives Older, and 3 against 3 gives Same.
        /// </summary>
        protected static SyncEnums.MetadataState isFileVersionNewer(IFileSync file, long metadataVersion)
        {
            if (metadataVersion < 0)
                return SyncEnums.MetadataState.Undetermined;

            if (file.version < 0)
                return SyncEnums.MetadataState.Undetermined;

            if (file.version != metadataVersion)
            {
                if (file.version <= metadataVersion)
                    return SyncEnums.MetadataState.Older;
                return SyncEnums.MetadataState.Newer;
            }
            return SyncEnums.MetadataState.Same;
        }

        protected static SyncEnums.MetadataState isFileDateNewer(IFileSync file, DateTimeOffset metadataLastModified)
        {
            // The extreme DateTimeOffset values mark a stored date that was never set, so no
            // ordering is attempted.
            if (metadataLastModified <= DateTimeOffset.MinValue)
                return SyncEnums.MetadataState.Undetermined;

            if (metadataLastModified >= DateTimeOffset.MaxValue)
                return SyncEnums.MetadataState.Undetermined;

            // protect against converting dates to local time which would turn min/max dates into invalid ones
            if (file.modified_at.Kind == DateTimeKind.Unspecified)
            {
                // The bounds sit one day inside DateTime's range, which is wider than any local
                // UTC offset, so the conversion to DateTimeOffset further down cannot leave the
                // valid range.
                if (file.modified_at < new DateTime(1, 1, 2) || file.modified_at > new DateTime(9999, 12, 30))
                    return SyncEnums.MetadataState.Undetermined;
            }

            if (file.modified_at == DateTime.MinValue || file.modified_at == DateTime.MaxValue)
                return SyncEnums.MetadataState.Undetermined;

            // The implicit conversion reads Utc values at offset zero and Local or Unspecified
            // values at the machine's local offset, so the comparisons below work on absolute
            // instants.
            DateTimeOffset fileModifiedAtUtc = file.modified_at;
            // Differences of up to 30 seconds either way count as Same; for example, file and
            // snapshot 20 s apart give Same.
            if (Math.Abs((fileModifiedAtUtc - metadataLastModified).TotalSeconds) <= 30)
            {
                return SyncEnums.MetadataState.Same;
            }
            // Newer needs the file to be more than three minutes ahead of the snapshot. Anything
            // else falls to Older, including being 31 s to 3 min ahead or any amount behind. For
            // example, 2 minutes ahead gives Older and 5 minutes ahead gives Newer.
            if ((fileModifiedAtUtc > metadataLastModified) && (fileModifiedAtUtc - metadataLastModified > TimeSpan.FromMinutes(3)))
            {
                return SyncEnums.MetadataState.Newer;
            }
            return SyncEnums.MetadataState.Older;
        }

        /// <summary>
        /// A hash has no ordering, so any difference from the stored hash is reported as Newer and
        /// never as Older. A missing stored hash or a file without a hashes object gives
        /// Undetermined.
        /// </summary>
        protected static SyncEnums.MetadataState isMetadataNewer(IFileSync file, string metadataHash)
        {
            if (string.IsNullOrEmpty(metadataHash))
                return SyncEnums.MetadataState.Undetermined;

            if (file.hashes == null)
                return SyncEnums.MetadataState.Undetermined;

            if (file.hashes.metadataHash == metadataHash)
            {
                return SyncEnums.MetadataState.Same;
            }
            return SyncEnums.MetadataState.Newer;
        }

        /// <summary>
        /// Tests whether one side's file still matches its snapshot, using only the value kinds
        /// flagged as reliable. Groups are tried in priority order: metadata hash with version,
        /// then date with version, version alone or date alone, then size. The first group with a
        /// determinate answer returns; Undetermined results fall through to the next group. Any
        /// change found is recorded in the file's SyncStatusChangeType.
        /// </summary>
        protected static bool getSnapshotSame(long snapshotVersion, 
            DateTimeOffset snapShotModDate, 
            long snapShotSize, 
            string metadataHash,
            ReliableSnapshotValues sourceReliableSnapshotValues,
            IFileSync f1)
        {
            if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.MetadataHash))
            {
                SyncEnums.MetadataState metadataIsNewer = SyncEnums.MetadataState.Undetermined;
                var metadataState = isMetadataNewer(f1, metadataHash);
                // The metadata hash alone is never enough here: if Version is not also flagged,
                // metadataIsNewer stays Undetermined and this block cannot return.
                if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.Version))
                {
                    metadataIsNewer = isFileVersionNewer(f1, snapshotVersion);
                }
                if (metadataState != SyncEnums.MetadataState.Undetermined &&
                    (metadataIsNewer != SyncEnums.MetadataState.Undetermined))
                {
                    if (metadataState == SyncEnums.MetadataState.Newer)
                    {
                        f1.SyncStatusChangeType = SyncEnums.SyncChangeType.Metadata;
                    }
                    if (metadataIsNewer == SyncEnums.MetadataState.Newer)
                    {
                        // Assigned after Metadata, so when both the hash and the version changed,
                        // FileVersion is the recorded change type.
                        f1.SyncStatusChangeType = SyncEnums.SyncChangeType.FileVersion;
                    }
                    return (metadataState == SyncEnums.MetadataState.Same && metadataIsNewer == SyncEnums.MetadataState.Same);
                }
            }

            // When both Date and Version are flagged, the single-kind branches below are
            // alternatives of this if. If either value is Undetermined, those branches are skipped
            // and control goes straight to the size check.
            if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.DateModified) &&
                sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.Version))
            {
                SyncEnums.MetadataState fileUTCModNewer = isFileDateNewer(f1, snapShotModDate);
                SyncEnums.MetadataState metadataIsNewer = isFileVersionNewer(f1, snapshotVersion);

                if ((metadataIsNewer != SyncEnums.MetadataState.Undetermined) &&
                   (fileUTCModNewer != SyncEnums.MetadataState.Undetermined))
                {
                    if (fileUTCModNewer == SyncEnums.MetadataState.Newer)
                    {
                        f1.SyncStatusChangeType = SyncEnums.SyncChangeType.DateModified;
                    }
                    if (metadataIsNewer == SyncEnums.MetadataState.Newer)
                    {
                        f1.SyncStatusChangeType = SyncEnums.SyncChangeType.FileVersion;
                    }
                    // Both the version and the date must be Same; a date that is Older (for
                    // example, 2 minutes ahead) still makes the file count as changed.
                    return ((metadataIsNewer == SyncEnums.MetadataState.Same && fileUTCModNewer == SyncEnums.MetadataState.Same));
                }
            }
            else if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.Version))
            {
                var metadataIsNewer = isFileVersionNewer(f1, snapshotVersion);
                if (metadataIsNewer != SyncEnums.MetadataState.Undetermined)
                {
                    if (metadataIsNewer == SyncEnums.MetadataState.Newer)
                    {
                        f1.SyncStatusChangeType = SyncEnums.SyncChangeType.FileVersion;
                    }
                    return (metadataIsNewer == SyncEnums.MetadataState.Same);
                }
            }
            else if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.DateModified))
            {
                var fileUTCModNewer = isFileDateNewer(f1, snapShotModDate);
                if (fileUTCModNewer != SyncEnums.MetadataState.Undetermined)
                {
                    if (fileUTCModNewer == SyncEnums.MetadataState.Newer)
                    {
                        f1.SyncStatusChangeType = SyncEnums.SyncChangeType.DateModified;
                    }
                    return (fileUTCModNewer == SyncEnums.MetadataState.Same);
                }
            }

            // Size is the last fallback. A mismatch records FileSize and then falls through to
            // false.
            if (sourceReliableSnapshotValues.ReliableValues.HasFlag(ReliableSnapshotValues.TypesOfSnapshotValues.Size))
            {
                var fileSize = isFileSizeSame(f1, snapShotSize);
                if (fileSize)
                {
                    return true;
                }
                else
                {
                    f1.SyncStatusChangeType = SyncEnums.SyncChangeType.FileSize;
                }
            }

            // No reliable value gave an answer, so an undetermined state counts as not the same.
            return false;
        }

        /// <summary>
        /// This assigns the files as is newer or older
        /// </summary>
        /// <param name="f1"></param>
        /// <param name="f2"></param>
        private static void setWhichToCopy(IFileSync f1, IFileSync f2)
        {
            // set which one should be copied.
            if (IsValidDateTime(f1.modified_at) && IsValidDateTime(f2.modified_at))
            {
                // The strictly later date wins. Equal dates take the else branch, so with both at
                // 10:00, f2 becomes UpdateFromThis.
                if (f1.modified_at > f2.modified_at)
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
                // Only f1 has a usable date, so it is preferred without any change type being
                // recorded.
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
                // Neither date is usable, so side 1 is the source by default.
                f1.Status = SyncEnums.SyncStatus.UpdateFromThis;
                f2.Status = SyncEnums.SyncStatus.UpdateFromOther;
            }
        }

        /// <summary>
        /// Determines whether [is valid date time] is valid date..
        /// </summary>
        /// <param name="dt">The date/time.</param>
        /// <returns>Boolean, True if date is valid, false if not</returns>
        protected static bool IsValidDateTime(DateTime dt)
        {
            // Only the two sentinel extremes are rejected; every other value, including dates
            // close to the range ends, counts as valid.
            return (dt != DateTime.MinValue) && (dt != DateTime.MaxValue);
        }


    }
}
