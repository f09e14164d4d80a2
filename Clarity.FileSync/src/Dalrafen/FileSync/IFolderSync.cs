using Clarity.FileAccessor;
using Clarity.FileSync;

namespace Dalrafen.FileSync
{
    /// <summary>
    /// Generic object to store a single folder's information
    /// </summary>
    public interface IFolderSync
    {
        // ######################## Data Members ############################
        string name { get; set; }
        int childCount { get; set; }
        FileSyncRelativeDirectoryPath folderRelativePath { get; set; }
        string fullPath { get; set; }
        SyncEnums.SyncStatus Status { get; set; }
    }
}
