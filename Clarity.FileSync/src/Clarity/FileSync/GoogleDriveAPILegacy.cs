/*
 * Adapts the IFileSyncApi interface onto a GoogleDriveAPI instance by forwarding each call,
 * reshaping the arguments into the parameter and detail objects that GoogleDriveAPI expects and
 * turning its returned objects into booleans. The three search classes are plain property bags
 * whose lowercase names mirror the fields of a Drive files-list response. Instances are built only
 * through the static factory, which also obtains the wrapped API from GoogleDriveAPI's own factory
 * with the same token access and log callback.
 */
using System.Collections.Generic;
using System.IO;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    public class GoogleFolderSearch
    {
        public string kind { get; set; }
        public bool incompleteSearch { get; set; }
        public List<GoogleDriveFolderSyncData> files { get; set; }
    }
    public class GoogleFileSearchItem
    {
        public string mimeType { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string size { get; set; }
        public string sha1Checksum { get; set; }
        public string modifiedTime { get; set; }
        public string webContentLink { get; set; }
    }
    public class GoogleFileSearch
    {
        public string kind { get; set; }
        public bool incompleteSearch { get; set; }
        /// <summary>
        /// Drive includes a page token only when more results remain, so an empty value here means
        /// this was the last page.
        /// </summary>
        public string nextPageToken { get; set; }
        public string nextLink { get; set; }
        public List<GoogleFileSearchItem> files { get; set; }
    }

    public class GoogleDriveAPILegacy : IFileSyncApi
    {
        private GoogleDriveAPI _googleDriveApi;

        /// <summary>
        /// Private so that GetGoogleDriveAPILegacy is the only way to build one, with the token
        /// access and logger passed straight through to the wrapped API.
        /// </summary>
        private GoogleDriveAPILegacy(ITokenDataAccess access, System.Action<string, bool> logFunc)
        {
            _googleDriveApi = GoogleDriveAPI.GetGoogleDriveAPI(access, logFunc);
        }

        public static GoogleDriveAPILegacy GetGoogleDriveAPILegacy(ITokenDataAccess oAuthTokenAccess,
            System.Action<string, bool> logF)
        {
            return new GoogleDriveAPILegacy(oAuthTokenAccess, logF);
        }

        public FileSyncLocationConsts.LocationType Type => FileSyncLocationConsts.LocationType.GoogleDrive;

        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            return _googleDriveApi.DownloadFile(file, targetFilename);
        }

        public bool CheckAndCreateFolder(string destinationFolderParent, string relativePath)
        {
            return _googleDriveApi.CheckAndCreateFolder(destinationFolderParent, relativePath);
        }

        public List<IFileSync> GetFiles(string folderId, bool includeSubfolders)
        {
            // The folder id and recursion flag are packed into a SyncSearchParameters, which
            // carries no search pattern here.
            return _googleDriveApi.GetFiles(new SyncSearchParameters(folderId, includeSubfolders));
        }

        public bool UploadNewVersion(IFileSync originalFile, IFileSync fileToUpload)
        {
            // The local source file is checked before anything is sent, and a missing file throws
            // instead of returning false, so callers must expect an exception as well as a false
            // result.
            FileInfo fileInfo = new FileInfo(fileToUpload.fullPath);
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException($"Was expecting a real file for {fileToUpload.fullPath} but it does not exist!");
            }
            // A null result from the wrapped upload is reported as false, and any returned file
            // object counts as success.
            return _googleDriveApi.UploadNewVersion(originalFile, new UploadExistingFileDetails(originalFile, fileToUpload)) != null;
        }

        public bool UploadNewFile(string folder, IFileSync toUpload, bool createSubfolder = false)
        {
            // Only the full path and modification time go into the upload details, with the
            // relative path passed separately; a null result becomes false.
            return _googleDriveApi.UploadNewFile(folder, new UploadNewFileDetails(toUpload.fullPath, toUpload.modified_at), toUpload.fileRelativePath) != null;
        }

        public string InitializeBaseLocation(string googleDriveFolder, GoogleDriveAPI.GoogleDriveFolderType folderType)
        {
            return _googleDriveApi.InitializeBaseLocation(googleDriveFolder, folderType);
        }

        public IList<GoogleDriveFileFolderData> GetFilesByFolderId(string folderId, bool includeSubfolders)
        {
            return _googleDriveApi.GetFilesByFolderId(folderId, includeSubfolders, "");
        }
    }
}
