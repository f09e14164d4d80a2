using System.Collections.Generic;
using Clarity.FileAccessor;
using Clarity.FileSync.Engine;
using Clarity.FileSync.SyncModels;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    public interface IFileSyncProviderApi
    {
        /// <summary>
        /// Get a list of the files within a folder. Does not get folders.
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters);

        /// <summary>
        /// get a list of folders.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="includeSubfolders"></param>
        /// <returns></returns>
        List<IFolderSync> GetFolders(string folder, bool includeSubfolders);

        /// <summary>
        ///     Uploads a file as a new version. Utilising the original file to get the id and version meta data.
        /// </summary>
        /// <param name="originalFile"></param>
        /// <param name="uploadFileDetails"></param>
        /// <returns></returns>
        IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails);

        /// <summary>
        /// Uploads a file/document to a folder. Where original version is new (no version id or version number), and requires
        /// the file to be created.
        /// </summary>
        /// <param name="baseFolder"></param>
        /// <param name="uploadFileDetails"></param>
        /// <param name="uploadRelativePath"></param>
        /// <returns></returns>
        IFileSync UploadNewFile(string baseFolder, UploadNewFileDetails uploadFileDetails, FileSyncRelativeFilePath uploadRelativePath);

        /// <summary>
        /// Downloads a file to a local file with the same name. This method does not use the target filename, as only used for preOps.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="targetFilename"></param>
        /// <returns></returns>
        bool DownloadFile(IFileSync file, string targetFilename);

        /// <summary>
        /// Creates a folder, this need to handle the nested aspect and create the parents if needed.
        /// </summary>
        /// <param name="destinationFolderParent"></param>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        bool CheckAndCreateFolder(string destinationFolderParent, string relativePath);

        /// <summary>
        /// Deletes a file from the file system or api
        /// </summary>
        /// <param name="f"></param>
        /// <returns></returns>
        bool DeleteFile(IFileSync f);
    }

    /// <summary>
    /// This is an experimental feature and subject to change.
    /// </summary>
    public interface IFileSyncProviderByteTransferApi
    {
        byte[] DownloadFileBytes(IFileSync file);
    }

    public interface IFileSyncSearchParameters
    {
        /// <summary>
        ///     This is the folder to start search from or unique id to navigate to
        /// </summary>
        string FolderOrId { get; }

        /// <summary>
        ///     Using glob patterns for matching
        /// </summary>
        string SearchPattern { get; }

        /// <summary>
        ///     This enables finding the metadata which may be available on the same stream as the data (product specific e.g.
        ///     sharepoint)
        /// </summary>
        bool IncludeMetadata { get; }

        /// <summary>
        ///     This is so we know to just sync/transfer the single folder or do a hierachical deep dive for the sync.
        /// </summary>
        bool Recurse { get; }
    }
}
