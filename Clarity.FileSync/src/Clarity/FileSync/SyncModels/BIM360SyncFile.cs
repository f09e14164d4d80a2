/*
 * Holds IFileSync values filled in by the caller, plus GetUniqueCompareKey, which picks the key of
 * fileRelativePath that the two sides of a sync are matched on. The constructor sets unknown
 * status, version -1, an empty hash set and empty metadata. Name, paths, size, id and
 * StorageLocation start unset.
 */
using Clarity.FileAccessor;
using System;
using Clarity.FileSync.Engine.CheckSumHashing;
using SyncComparisonLookupDetails = Clarity.FileAccessor.PathKeyOptions;

namespace Clarity.FileSync.SyncModels
{
    internal class BIM360SyncFile : IFileSync
    {
        public string description { get; set; } = "";

        public SyncEnums.SyncChangeType SyncStatusChangeType { get; set; } = SyncEnums.SyncChangeType.Unknown;

        public BIM360SyncFile()
        {
            version = -1;
            hashes = new HashCollection();
            Status = SyncEnums.SyncStatus.Unknown;
            CorrespondingFile = null;
            AttachedMetadata = "";
        }

        public string name { get; set; }

        public FileSyncRelativeFilePath fileRelativePath { get; set; }
        public FileSyncRelativeFilePath fileRelativePathCompare { get; set; }

        public string fullPath { get; set; }

        public long size { get; set; }

        public DateTime modified_at { get; set; }

        public HashCollection hashes { get; set; }

        public long version { get; set; }

        public string id { get; set; }

        public string versionId { get; set; }

        public SyncEnums.SyncStatus Status { get; set; }

        public IFileSync CorrespondingFile { get; set; }

        public string AttachedMetadata { get; set; }

        public string StorageLocation { get; internal set; }

        /// <summary>
        /// Two flags give four cases. Flatten uses only the file-name key and ignores folders,
        /// while the other branch builds the full key through FolderMappings. RemoveExtension picks
        /// the extension-free form in either branch. fileRelativePath must be set before this is
        /// called.
        /// </summary>
        public string GetUniqueCompareKey(SyncComparisonLookupDetails syncComparisonLookupDetails)
        {
            FileSyncRelativeFilePath rf = fileRelativePath;
            string ret = "";
            if (syncComparisonLookupDetails.RemoveExtension)
            {
                ret = syncComparisonLookupDetails.Flatten ? rf.FileNameKeyNoExtension : rf.GetKeyWithoutExtension(syncComparisonLookupDetails.FolderMappings);
            }
            else
            {
                ret = syncComparisonLookupDetails.Flatten ? rf.FileNameKey : rf.GetKey(syncComparisonLookupDetails.FolderMappings);
            }
            return ret;
        }
    }
}
