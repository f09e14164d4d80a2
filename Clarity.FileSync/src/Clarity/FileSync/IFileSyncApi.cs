using System.Collections.Generic;
using System.Runtime.Caching;

namespace Clarity.FileSync
{
    public interface IFileSyncApi
    {
        /// <summary>
        /// Get a list of the files within a folder. Does not get folders.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="includeSubfolders"></param>
        /// <returns></returns>
        List<IFileSync> GetFiles(string folder, bool includeSubfolders);

        /// <summary>
        /// Downloads a file to a local file with the same name. This method does not use the target filename, as only used for preOps.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="targetFilename"></param>
        /// <returns></returns>
        bool DownloadFile(IFileSync file, string targetFilename);

        /// <summary>
        /// Creates a folder. For servers, this will create 1 folder at a time.
        /// </summary>
        /// <param name="destinationFolderParent"></param>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        bool CheckAndCreateFolder(string destinationFolderParent, string relativePath);

        /// <summary>
        /// Uploads a file/document to a folder. Does not create subfolder.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="toUpload"></param>
        /// <param name="createSubfolder">if true, when creating a file, it expects a relative path, so those will be created server side</param>
        /// <returns></returns>
        bool UploadNewFile(string folder, IFileSync toUpload, bool createSubfolder = false);

        /// <summary>
        /// Uploads a file as a new version. Utilising the original file to get the id and version meta data.
        /// </summary>
        /// <param name="originalFile"></param>
        /// <param name="fileToUpload"></param>
        /// <returns></returns>
        bool UploadNewVersion(IFileSync originalFile, IFileSync fileToUpload);

    }

}
