/*
 * Folder record from a Dropbox listing that, besides the IFolderSync values, keeps the item's id
 * in an internal field.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
        internal class DropboxFolder : IFolderSync
        {
                internal string id;

                public string name { get; set; }
                public int childCount { get; set; }
                public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }
                public string fullPath { get; set; }
                public SyncEnums.SyncStatus Status { get; set; }
        }
}
