using System.Collections.Generic;
using System.Linq;
using Clarity.FileAccessor;
using Clarity.FileSync.SyncModels;
using Clarity.ProjectWiseUtils;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    /// <summary>
    /// Lists the files and folders under a ProjectWise connection's folder through its file accessor,
    /// with paths relative to that folder.
    /// </summary>
    public static class ProjectWiseFileSearch
    {
        /// <summary>The files (in the sub-folders too when recursing), each with its metadata when asked.</summary>
        public static IList<IFileSync> Search(ProjectWiseConnection connection, bool recurse, bool includeMetadata)
        {
            var query = FileAccessorTypeCast.getFileAccessorAndThrow<IProjectFileAccessorQuery>(connection.fileAccessor);
            var found = new List<FileAccessorModelData>();
            query.GetFiles(connection.BasePath, recurse, found);
            return found.Select(md => ProjectWiseFileSyncData.create(md, connection, includeMetadata ? query.GetFileMetadata(md) : "")).ToList();
        }

        public static IList<IFolderSync> SearchFolders(ProjectWiseConnection connection, bool includeSubfolders)
        {
            var query = FileAccessorTypeCast.getFileAccessorAndThrow<IProjectFileAccessorQuery>(connection.fileAccessor);
            var found = new List<FileAccessorModelData>();
            query.GetFolders(connection.BasePath, includeSubfolders, found);
            // the accessor lists the connection's folder itself too, with an empty relative path: only the folders below it are synced
            return found.Where(md => !md.RelativePath.IsEmpty()).Select(md => ProjectWiseFolderSyncData.create(md, connection)).ToList();
        }
    }
}
