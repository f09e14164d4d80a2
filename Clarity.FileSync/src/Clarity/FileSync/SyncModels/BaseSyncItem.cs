/*
 * Base file record that many of the provider-specific sync items derive from, holding the
 * IFileSync values compared during a sync. The default constructor gives zero size, version -1, an
 * empty HashCollection, unknown status and the current UTC time. The copy constructor takes its
 * values from any other IFileSync. GetDirectoryFromSyncItem derives a folder path from an item's
 * full path and name.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using Clarity.SysUtils;
using Newtonsoft.Json;
using System;

namespace Clarity.FileSync.SyncModels
{
    public class BaseSyncItem : IFileSync
    {
        public SyncEnums.SyncChangeType SyncStatusChangeType { get; set; } = SyncEnums.SyncChangeType.Unknown;

        public string description { get; set; } = "";
        public BaseSyncItem()
        {
            size = 0;
            version = -1;
            hashes = new HashCollection();
            fileRelativePath = null;
            Status = SyncEnums.SyncStatus.Unknown;
            version = -1;
            modified_at = DateTime.UtcNow;
        }

        /// <summary>
        /// fileRelativePathCompare falls back to the source's fileRelativePath when the source has
        /// none. SyncStatusChangeType and description are not copied and keep their defaults.
        /// </summary>
        public BaseSyncItem(IFileSync fileToCopy)
        {
            this.size = fileToCopy.size;
            this.version = fileToCopy.version;
            this.hashes = fileToCopy.hashes;
            this.fileRelativePath = fileToCopy.fileRelativePath;
            this.fileRelativePathCompare = fileToCopy.fileRelativePathCompare != null ? fileToCopy.fileRelativePathCompare : fileToCopy.fileRelativePath;
            this.name = fileToCopy.name;
            this.fullPath = fileToCopy.fullPath;
            this.modified_at = fileToCopy.modified_at;
            this.versionId = fileToCopy.versionId;
            // The null-conditional call leaves a null id null instead of throwing.
            this.id = fileToCopy.id?.ToString();
            this.Status = fileToCopy.Status;
            this.CorrespondingFile = fileToCopy.CorrespondingFile;
            this.AttachedMetadata = fileToCopy.AttachedMetadata;
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Cuts the name from the end of fullPath, compared case-insensitively, and keeps the
        /// trailing separator. For example, fullPath "C:\Docs\Plan.PDF" with name "plan.pdf" gives
        /// "C:\Docs\". If fullPath does not end with the name, it is returned unchanged. Both
        /// values must be non-null.
        /// </summary>
        internal static string GetDirectoryFromSyncItem(IFileSync syncItem)
        {
            string directory = syncItem.fullPath;
            if (directory.ToLower().EndsWith(syncItem.name.ToLower()))
            {
                directory = directory.Substring(0, directory.Length - syncItem.name.Length);
            }
            return directory;
        }

        /// <summary>
        /// Newtonsoft.Json reads and writes id through StringToLongIdConverter rather than as a
        /// plain string.
        /// </summary>
        [JsonConverter(typeof(StringToLongIdConverter))]
        public string id
        {
            get;
            set;
        }

        public FileSyncRelativeFilePath fileRelativePath
        {
            get;
            set;
        }

        public string name
        {
            get;
            set;
        }

        public string fullPath
        {
            get;
            set;
        }

        public long size
        {
            get;
            set;
        }

        public DateTime modified_at { get; set; }

        public long version
        {
            get;
            set;
        }
        public string versionId
        {
            get;
            set;
        }

        public HashCollection hashes
        {
            get;
            set;
        }

        public IFileSync CorrespondingFile { get; set; }

        public SyncEnums.SyncStatus Status { get; set; }

        public string AttachedMetadata { get; set; }

        public FileSyncRelativeFilePath fileRelativePathCompare { get; set; }
    }
}
