using System;
using System.Runtime.ExceptionServices;

using System.IO;
using Clarity.FileAccessor;
using Clarity.DistributedTasks;

using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// A file accessor utility class that inherits from the FileAccessorTaskUtilsBase
    /// class and implements the interface for the ITaskFileAccessorUtil for a local  
    /// FileAccessors
    /// </summary>
    public class FileTaskFileAccessorUtil : FileAccessorTaskUtilsBase, IFileAccessorTaskUtils
    {
        private string _appVersion;
        public FileTaskFileAccessorUtil(Task t, string appVersion) : base(t, null)
        { _appVersion = appVersion; }

        public string CopyFile(ProjectTaskModelTarget file, ref FilesDownloaded filesDownloaded, string outputFolder, bool retry = false, bool appendDateToFile = false)
        {
            if (filesDownloaded == null)
                throw new System.ApplicationException("No inputted files downloaded object to fill!");

            ////
            // Set filename
            string filename = FileAccessorTaskUtils.GetTargetFileName(file, outputFolder, appendDateToFile);

            if (filesDownloaded.ContainsFullFile(file.Name))
            {
                _t?.AddToLog("  => File " + Path.GetFileName(file.Name) + " has already been downloaded. Ignore.", false);
                return filename;
            }

            ////
            // PROCESS DOWNLOAD
            _t?.AddToLog("Copying file from " + file.Name + " to " + filename, true);
            //Retry copying the file if the file is locked
            if (retry)
            {
                copyFileWithRetry(file.Name, filename, 3, 100);
            }
            else //No need to retry, just copy
            {
                System.IO.File.Copy(file.Name, filename, true);
            }

            //Update log that download is complete
            _t?.AddToLog("Download complete", false);

            //Link to the downloaded file.
            filesDownloaded.Add(file.Name, filename, File.Exists(filename), false);

            //Return the target file 
            return filename;
        }   //end copyFile()


        public DownloadData CreateDownloadData(string fileFrom, string fileTo, bool includeLinks)
        {
            return null;
        }


        public IProjectFileAccessor GetProjectAccessor(string linkPath = "", string mId = "")
        {
            return null;
        }
    } //end class
} //end namespace
