/*
 * Helpers for a file-copy task: obtaining a project accessor, building download data, and copying
 * one model target, with filesDownloaded passed by ref so the copy can update it.
 */
using Clarity.DistributedTasks;
using Clarity.FileAccessor;

namespace Telsavia.RevitTaskPlugins
{
    public interface IFileAccessorTaskUtils
    {
        IProjectFileAccessor GetProjectAccessor(string linkPath = "", string mId = "");
        DownloadData CreateDownloadData(string fileFrom, string fileTo, bool includeLinks);
        string CopyFile(ProjectTaskModelTarget file, ref FilesDownloaded filesDownloaded, string outputFolder, bool retry = false, bool appendDateToFile = false);
    }
}
