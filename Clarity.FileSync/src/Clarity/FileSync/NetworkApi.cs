/*
 * Provides the sync provider interface over a local or network file system. Folder and file
 * creation or deletion resolve relative paths against the base directory given at construction.
 * Listing uses FileSystemSearch on the folder supplied by the caller as it stands. Download and
 * upload operations throw NotSupportedException. Progress and errors go through an optional
 * logging callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.FileAccessor;
using Clarity.FileSync.SyncModels;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    public class NetworkApi : IFileSyncProviderApi
    {
        #region privates

        /// <summary>
        /// Windows extended-length path prefix, which lets file APIs accept paths beyond the usual
        /// length limit.
        /// </summary>
        private readonly string LongPathPrefix = @"\\?\";
        private readonly Action<string, bool> _logFunc;
        private readonly string _baseDirectory;

        /// <summary>
        /// The log callback may be null, because log() checks for that before invoking it.
        /// </summary>
        private NetworkApi(string baseDir, Action<string, bool> log = null)
        {
            _logFunc = log;
            _baseDirectory = baseDir;
        }

        internal static NetworkApi GetNetworkApi(string baseDir, Action<string, bool> logF)
        {
            return new NetworkApi(baseDir, logF);
        }

        #endregion


        public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
        {
            log("Network API: GetFiles", false);
            // Unlike the folder and file methods below, the search uses FolderOrId directly and
            // does not combine it with _baseDirectory.
            return FileSystemSearch.Search(searchParameters.FolderOrId, searchParameters.Recurse, searchParameters.SearchPattern).ToList<IFileSync>();
        }

        public List<IFolderSync> GetFolders(string folder, bool includeSubfolders)
        {
            log("Network API: GetFolders", false);
            return FileSystemSearch.SearchFolders(folder, includeSubfolders).ToList<IFolderSync>();
        }

        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            throw new NotSupportedException();
        }

        public byte[] DownloadFileBytes(IFileSync file)
        {
            throw new NotSupportedException();
        }

        public bool CheckAndCreateFolder(string fromTopFolder, string relativePath)
        {

            // The relative path is normalised to directory-style slashes before being joined to
            // the base directory, so mixed separators in relativePath resolve to one local folder.
            string newFolder = Path.Combine(_baseDirectory,
                FileSyncRelativePathBase.CleanAndFormatPathToSlashType(relativePath,
                    FileSyncRelativePathBase.PathSlashType.DirectoryPath));

            log($"Network Provider: CreateFolder: '{newFolder}'", false);
            try
            {
                // An existing folder returns true at once, before the final existence check.
                if (Directory.Exists(newFolder))
                {
                    log($"Network Provider: Returning existing folder: '{newFolder}'", false);
                    return true;
                }

                log($"Network Provider: Creating folder '{newFolder}'", false);

                Directory.CreateDirectory(newFolder);
            }
            catch (PathTooLongException)
            {
                try
                {
                    // Retries with the prefix, e.g. "C:\data\x" becomes "\\?\C:\data\x". A second
                    // length failure is only logged, and the result is then decided by the
                    // existence check below.
                    newFolder = LongPathPrefix + newFolder;
                    log($"Network Provider: Path was too long. Using '{newFolder}'", false);
                    Directory.CreateDirectory(newFolder);
                }
                catch (PathTooLongException)
                {
                    log($"Network Provider: Path is too long for network download: {newFolder}", true);
                }
            }
            catch (Exception e)
            {
                log($"Network Provider: Error creating folder: {newFolder} : {e.GetType()} - {e.Message}", true);
                // Any failure other than path length ends the method with false and skips the
                // final check.
                return false;
            }
            if (Directory.Exists(newFolder))
            {
                log($"Network Provider: Successful Folder Creation '{newFolder}'", false);
            }
            else
            {
                log($"Network Provider: Failed Folder Creation '{newFolder}'", false);
            }
            // The outcome is whether the folder, possibly under its prefixed path, exists
            // afterwards, rather than whether creation threw.
            return Directory.Exists(newFolder);
        }

        public IFileSync UploadNewFile(string folder, UploadNewFileDetails uploadFileDetails, FileSyncRelativeFilePath toUploadRelativePath)
        {
            throw new NotSupportedException();
        }

        public IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails)
        {
            throw new NotSupportedException();
        }

        private string UploadNewVersion(string fileId, UploadExistingFileDetails uploadFileDetails)
        {
            throw new NotSupportedException();
        }

        public bool DeleteFile(IFileSync f)
        {
            // A file that is already absent counts as deleted, so repeated calls for the same file
            // keep returning true.
            string fullPath = Path.Combine(_baseDirectory, f.fileRelativePath.CleanAndFormatPathToSlashType());
            if (!File.Exists(fullPath))
            {
                return true;
            }
            try
            {
                File.Delete(fullPath);
            }
            catch
            {
                // Any exception, such as a locked file or denied access, is turned into false.
                return false;
            }
            return true;
        }

        internal bool DeleteFolder(string folder, string relativePath)
        {
            string targetFolder = Path.Combine(_baseDirectory,
                FileSyncRelativePathBase.CleanAndFormatPathToSlashType(relativePath,
                    FileSyncRelativePathBase.PathSlashType.DirectoryPath));
            try
            {
                // Deletion is recursive, so all contents go too. A missing folder makes
                // Directory.Delete throw, which yields false here, unlike DeleteFile.
                Directory.Delete(targetFolder, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The isProminent flag is passed through unchanged. Errors set it to true, and routine
        /// progress messages use false.
        /// </summary>
        private void log(string msg, bool isProminent)
        {
            _logFunc?.Invoke(msg, isProminent);
        }
    }
}
