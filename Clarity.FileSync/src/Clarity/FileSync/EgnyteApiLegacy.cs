/*
 * Adapts the IFileSyncApi calls onto one EgnyteApi instance created at construction. Most methods
 * pass their arguments straight through, while the upload methods first wrap them in detail
 * objects. The uploads reduce the inner call's result to a bool, where a non-null result means
 * success.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    public class EgnyteApiLegacy : IFileSyncApi
    {
        /// <summary>
        /// Set once in the constructor; every method forwards to this instance.
        /// </summary>
        private readonly Clarity.FileSync.EgnyteApi _egnyteAPI;

        /// <summary>
        /// Private, so instances are obtained through GetEgnyteApiLegacy.
        /// </summary>
        private EgnyteApiLegacy(ITokenDataAccess oAuthTokenAccess, Action<string, bool> log)
        {
            _egnyteAPI = Clarity.FileSync.EgnyteApi.GetEgnyteAPI(oAuthTokenAccess, log);
        }

        public static EgnyteApiLegacy GetEgnyteApiLegacy(ITokenDataAccess oAuthTokenAccess, Action<string, bool> log)
        {
            return new EgnyteApiLegacy(oAuthTokenAccess, log);
        }

        public bool UploadNewVersion(IFileSync originalFile, IFileSync fileToUpload)
        {
            // The original file is passed both directly and inside the details object, and the
            // returned object is dropped after the null check.
            return _egnyteAPI.UploadNewVersion(originalFile, new UploadExistingFileDetails(originalFile, fileToUpload)) != null;
        }

        public List<IFileSync> GetFiles(string baseFolder, bool includeSubfolders)
        {
            // Folder and subfolder flag are bundled into a search-parameters object for the inner
            // call.
            return _egnyteAPI.GetFiles(new SyncSearchParameters(baseFolder, includeSubfolders));
        }

        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            return _egnyteAPI.DownloadFile(file, targetFilename);
        }

        public bool CheckAndCreateFolder(string destinationFolderParent, string relativePath)
        {
            return _egnyteAPI.CheckAndCreateFolder(destinationFolderParent, relativePath);
        }

        public bool UploadNewFile(string folder, IFileSync toUpload, bool createSubfolder = false)
        {
            // The details carry the file's full path and modified time, and its relative path is
            // passed separately.
            return _egnyteAPI.UploadNewFile(folder, new UploadNewFileDetails(toUpload.fullPath, toUpload.modified_at), toUpload.fileRelativePath) != null;
        }

        public bool IsRootFolder(string egnyteFolder)
        {
            return _egnyteAPI.IsRootFolder(egnyteFolder);
        }

        public List<IFolderSync> GetFolders(string egnyteFolder, bool includeSubfolders)
        {
            return _egnyteAPI.GetFolders(egnyteFolder, includeSubfolders);
        }
    }
}
