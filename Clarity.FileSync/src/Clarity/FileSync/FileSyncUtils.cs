using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Clarity.FileSync
{
    /// <summary>
    /// The zip that the sync plug-ins upload in one piece instead of the files themselves.
    /// </summary>
    public static class FileSyncUtils
    {
        /// <summary>
        /// Folders in the zip as below the searched folder, or every file at the top of the zip.
        /// </summary>
        public static SyncEnums.CreateSubFolderOption GetCreateSubFolderOption(FileSyncLocationConsts.LocationType destinationType, bool createSubfolders)
        {
            if (!createSubfolders)
                return SyncEnums.CreateSubFolderOption.NoSubFolders;
            return destinationType == FileSyncLocationConsts.LocationType.ProjectWise
                ? SyncEnums.CreateSubFolderOption.CreateFolderBasedOnProjectWiseDocuments
                : SyncEnums.CreateSubFolderOption.CreateAsDirectory;
        }

        /// <summary>
        /// Zips the files that are to go up (new or newer here, and on disk) into tmpFolder, named after the destination
        /// folder and the date; returns the zip's path.
        /// </summary>
        public static string CreateUploadZip(this IList<IFileSync> files, string tmpFolder, string destinationPath, SyncEnums.CreateSubFolderOption folderOption,
            Action<string> log, FileSyncLocationConsts.LocationType uploadTo = FileSyncLocationConsts.LocationType.Unknown)
        {
            var toUpload = files.Where(f => (f.Status == SyncEnums.SyncStatus.CopyFromThis || f.Status == SyncEnums.SyncStatus.UpdateFromThis) && File.Exists(f.fullPath)).ToList();
            var folderName = destinationPath.Replace('\\', '/').TrimEnd('/');
            folderName = folderName.Substring(folderName.LastIndexOf('/') + 1).Replace(":", "");
            var zipFile = Path.Combine(tmpFolder, (folderName.Length == 0 ? "Upload" : folderName) + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip");
            log?.Invoke($"Creating zip file {zipFile} of {toUpload.Count} file(s) to upload to {uploadTo}");

            if (File.Exists(zipFile))
                File.Delete(zipFile);
            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var f in toUpload)
                {
                    var entry = folderOption == SyncEnums.CreateSubFolderOption.NoSubFolders || f.fileRelativePath == null || f.fileRelativePath.IsEmpty()
                        ? f.name
                        : f.fileRelativePath.Path.Replace('\\', '/').TrimStart('/');
                    zip.CreateEntryFromFile(f.fullPath, entry, CompressionLevel.Optimal);
                }
            }
            return zipFile;
        }
    }
}
