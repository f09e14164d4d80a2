/*
 * Generic IFolderSync record holding a folder's name, relative and full path, modified time, sync
 * status and child count, with every value assigned by the code that builds it.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using System;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
    internal class BaseSyncFolder : IFolderSync
    {
        public string name { get; set; }
        public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }
        public string fullPath { get; set; }

        public DateTime modified_at { get; set; }
        public SyncEnums.SyncStatus Status { get; set; }

        public int childCount { get; set; }
    }
}
