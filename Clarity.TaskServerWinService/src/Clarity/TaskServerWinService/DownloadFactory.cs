/*
 * Maps a target type name to the IDownloadAccess object that fetches a task's target file, giving
 * each kind only the settings it uses.
 */
using Clarity.TaskServerCommon;
using Clarity.FileAccessor;
using System;

namespace Clarity.TaskServerWinService
{
    static class DownloadFactory
    {
        internal static IDownloadAccess GetDownload(string targetType, string downloadTempLocation, string centralServer, ProjectFileAccessManager fileAccessMgr, Configuration config)
        {
            // Matching ignores case and surrounding spaces, so " File " selects the file case; a
            // null type throws before any case is tried.
            switch (targetType.Trim().ToLower())
            {
                case "projectwise":
                    return new ProjectWiseDownload(downloadTempLocation, fileAccessMgr);
                case "file":
                    return new FileTypeDownload();  // just provide file path and no download is done/necessary
                case "skyscraper":
                case "bim360docs":
                case "bim360":
                    return new Bim360Download(downloadTempLocation, centralServer, fileAccessMgr, config);
                default:
                    throw new Exception("Unable to find an accessor for: " + targetType);
            }
        }
    }
}
