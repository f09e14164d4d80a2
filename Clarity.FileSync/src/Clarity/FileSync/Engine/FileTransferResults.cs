/*
 * Pairs a transfer outcome with the synced item it concerns, and stamps the downloaded metadata
 * onto that item when built. UpdatedFile hides the item whenever the action is NoAction.
 */
using System;

namespace Clarity.FileSync.Engine
{
    class FileTransferResults
    {
        public enum FileTransferAction
        {
            NoAction,
            AddedFile,
            UpdatedFile
        }

        private IFileSync _updatedFile;
        private FileTransferAction _fileAction;

        public FileTransferResults(FileTransferAction action, IFileSync fileSyncVersion, String downloadedMetadata)
        {
            _fileAction = action;
            _updatedFile = fileSyncVersion;
            // The metadata is set on the item object passed in, not on a separate copy held here;
            // a null fileSyncVersion throws a NullReferenceException at this line.
            _updatedFile.AttachedMetadata = downloadedMetadata;
        }

        internal static FileTransferResults GetResults(FileTransferAction action, IFileSync fileSyncVersion, String downloadedMetadata)
        {
            return new FileTransferResults(action, fileSyncVersion, downloadedMetadata);
        }

        public FileTransferAction Action
        { get { return _fileAction; } }

        public IFileSync UpdatedFile
        {
            get
            {
                // NoAction yields null even though the item was stored and given metadata in the
                // constructor.
                if (_fileAction == FileTransferAction.NoAction)
                    return null;

                return _updatedFile;
            }
        }
    }
}
