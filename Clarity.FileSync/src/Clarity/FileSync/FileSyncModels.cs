using System;
using Clarity.FileAccessor;
using Clarity.FileSync.Engine;
using Clarity.FileSync.Engine.CheckSumHashing;

namespace Clarity.FileSync
{
    public static class FileSyncLocationConsts
    {
        //Add to the related ENUMS if you add a new item or need the location type in system to be (just) available for naming
        public enum LocationType
        {
            Unknown = -1,
            Network = 0,
            OneDrive = 1,
            ProjectWise = 2,
            Box = 3,
            DropBox = 4,
            ProCoreSync = 5,
            Sharepoint = 6,
            GoogleDrive = 7,
            Egnyte = 8,
            BIM360 = 9,
            Aconex = 10
        };

        public enum SynchOption
        {
            DownloadOnly = 0,
            UploadOnly = 1,
            SynchronizeFiles = 2
        };
    }

    public enum HashingAlgoTypes
    {
        MD5, SHA1, SHA256, SHA384, SHA512, QUICKXOR, CLARITYHASH
    }

    public interface IFileSync
    {
        string name { get; set; }
        string description { get; set; }
        FileSyncRelativeFilePath fileRelativePathCompare { get; set; } //used for metadata comparison (versions, metadataCount, guid). This should not change file path when exporting etc.
        FileSyncRelativeFilePath fileRelativePath { get; set; }
        string fullPath { get; set; }
        long size { get; set; }
        DateTime modified_at { get; set; }
        HashCollection hashes { get; set; }
        long version { get; set; }
        string id { get; set; }
        string versionId { get; set; }
        SyncEnums.SyncStatus Status { get; set; }
        IFileSync CorrespondingFile { get; set; } //This would be the file corresponding to the update or addition i.e. source target references

        SyncEnums.SyncChangeType SyncStatusChangeType { get; set; }

        String AttachedMetadata { get; set; }
    }
}
