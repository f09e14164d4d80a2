using Telsavia.PluginAPI;

namespace Clarity.FileSync
{
    /// <summary>
    /// The outcome of a sync task's transfers.
    /// </summary>
    public static class FileSyncError
    {
        /// <summary>
        /// Puts the count of files that did not go up or down in the task's error message; true when a direction that
        /// had files moved none of them. A count of -1 leaves that direction out.
        /// </summary>
        public static bool isErrorStatus(Task t, int filesUploaded, int filesToUpload, int filesDownloaded, int filesToDownload)
        {
            if (filesToUpload > 0 && filesUploaded < filesToUpload)
                t.SetErrorMessage($"{filesToUpload - filesUploaded}/{filesToUpload} files were not uploaded");

            if (filesToDownload > 0 && filesDownloaded < filesToDownload)
                t.SetErrorMessage($"{filesToDownload - filesDownloaded}/{filesToDownload} files were not downloaded", true);

            return (filesToUpload > 0 && filesUploaded == 0) || (filesToDownload > 0 && filesDownloaded == 0);
        }
    }
}
