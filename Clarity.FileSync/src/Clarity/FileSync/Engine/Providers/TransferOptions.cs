using Clarity.FileAccessor;
using Clarity.SysUtils;
using System.Collections.Generic;

namespace Clarity.FileSync.Engine.Providers
{
    public class TransferOptions
    {

        public static TransferOptions Default(bool createNewVersion = false)
        {
            return new TransferOptions(false, false, createNewVersion, false);
        }

        internal TransferOptions(bool flatten, bool includeMetadata, bool version, bool forceFileBasedTransfer)
        {
            Flatten = flatten;
            Version = version;
            IncludeMetadata = includeMetadata;
            ForceFileBasedTransfer = forceFileBasedTransfer;
        }

        public TransferOptions(SyncOptions syncOptions, bool forceOverwrite)
        {
            Flatten = !syncOptions.CreateFolders;
            Version = syncOptions.CreateVersions;
            IncludeMetadata = syncOptions.TransferMetadata;
            ForceFileBasedTransfer = syncOptions.ForceFileBasedTransfer;
            ForceOverwrite = forceOverwrite;
            FolderMappings = syncOptions.FolderMappings;
        }

        /// <summary>
        /// This should set flattened if the folder attribute doesn't contain a non 0 value. Otherwise if the attribute is equal to 1,
        /// on Upload and Download, a 'folder name' will be generated based on the file name.
        /// On Synchronization, this will flatten only when pushing/ adding to the target.
        /// </summary>
        internal bool Flatten
        {
            get; set;
        }

        /// <summary>
        /// When true, we will create a new file version. When false, we will replace existing files. Does not apply to downloads.
        /// </summary>
        internal bool Version
        {
            get; set;
        }

        internal bool IncludeMetadata
        {
            get; set;
        }

        /// <summary>
        /// When true, we will prevent using any Byte transfer or products other than the internal FileAccessor (e.g. Network)
        /// </summary>
        public bool ForceFileBasedTransfer
        {
            get; private set;
        }

        internal bool HasMappings
        {
            get { return (FolderMappings != null && FolderMappings.Count > 0); }
        }

        internal IDictionary<string, string> FolderMappings { get; set; }

        public bool ForceOverwrite { get; internal set; }


        //After we have created a new file to be uploaded to target, or just before,  we check for mappings, flattening, 
        // to update the relative path for the new file during sync engine work.
        internal FileSyncRelativeFilePath GetFlattenedOrMappedFilePath(FileSyncRelativeFilePath fileSyncRelativePathWithName)
        {
            if (Flatten)
            {
                return new FileSyncRelativeFilePath(fileSyncRelativePathWithName.FileName);
            }
            else if (HasMappings)
            {
                return relativePathAdjusted(fileSyncRelativePathWithName);
            }
            //else plain and simple
            return fileSyncRelativePathWithName;
        }

        internal IFileSync GetFlattenOrMappedPathedFile(IFileSync fileSync)
        {
            FileSyncRelativeFilePath adjustedPath = GetFlattenedOrMappedFilePath(fileSync.fileRelativePath);

            if (!fileSync.fileRelativePath.Equals(adjustedPath))
            {
                fileSync.fileRelativePath = adjustedPath;
            }
            return fileSync;
        }

        private FileSyncRelativeFilePath relativePathAdjusted(FileSyncRelativeFilePath fileSyncRelativePathWithName)
        {
            return new FileSyncRelativeFilePath(fileSyncRelativePathWithName.GetPath(FolderMappings));
        }

    }
}
