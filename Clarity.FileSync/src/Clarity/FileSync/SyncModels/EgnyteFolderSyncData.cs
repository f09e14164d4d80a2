using Clarity.FileAccessor;
using Dalrafen.FileSync;

namespace Clarity.FileSync.SyncModels
{
    public class EgnyteFolderSyncData : EgnyteItem, IFolderSync
    {
        public EgnyteFolderSyncData()
        {
            this.isFolder = true;
        }

        /// <summary>
        /// This totals contents of both files and folders in this object.
        /// </summary>
        public int childCount
        {
            get;
            set;
        }

        public int filesCount
        {
            get;
            set;
        }

        public int foldersCount
        {
            get;
            set;
        }

        public FileSyncRelativeDirectoryPath folderRelativePath { get; set; }
    }
}
