using System;
using System.IO;
using System.Linq;
using Clarity.FileAccessor;
using Clarity.DistributedTasks;

using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// A file accessor utility class that inherits from the FileAccessorTaskUtilsBase
    /// class and implements the interface for the ITaskFileAccessorUtil for the 
    /// ProjectWise FileAccessors
    /// </summary>
    public class ProjectWiseTaskFileAccessorUtil : FileAccessorTaskUtilsBase, IFileAccessorTaskUtils
    {
        public ProjectWiseTaskFileAccessorUtil(Task t, IProjectFileAccessor teamsFA) : base(t, teamsFA)
        { }

        public string CopyFile(ProjectTaskModelTarget file, ref FilesDownloaded filesDownloaded, string outputFolder, bool retry = false, bool appendDateToFile = false)
        {
            if (filesDownloaded == null)
                throw new System.ApplicationException("No inputted files downloaded object to fill!");

            ////
            // Set filename
            string filename = FileAccessorTaskUtils.GetTargetFileName(file, outputFolder, appendDateToFile);

            if (filesDownloaded.ContainsFullFile(file.Name))
            {
                _t.AddToLog("  => File " + Path.GetFileName(file.Name) + " has already been downloaded. Ignore.", false);
                return filename;
            }

            ////
            // PROCESS DOWNLOAD
            FilesDownloaded files = GetProjectAccessor().Download(CreateDownloadData(file.Name, filename, false));
            _t.AddToLog("ProjectWise download completed. " + files.Count + " files.", false);

            // This should not be necessary here, but it is necessary to comply with the ProjectWise download API signature to retrieve the fully downloaded path
            if (files.First.ToUpper() != filename.ToUpper() && Path.GetFileName(files.First) == Path.GetFileName(filename))
                File.Copy(files.First, filename);

            //Link to the downloaded file.
            filesDownloaded.Add(file.Name, filename, System.IO.File.Exists(filename), false);

            //Return the target file
            return filename;
        }

        public DownloadData CreateDownloadData(string fileFrom, string fileTo, bool includeLinks)
        {
            return new DownloadData(fileFrom, fileTo, new FileDependenciesNullObject(), includeLinks, false, null, _t.AddToLog);
        }

        public IProjectFileAccessor GetProjectAccessor(string linkPath = "", string mId = "")
        {
            if (_myFA == null)
                throw new ClarityException("Unable to get ProjectWise file accessor instance!", ClarityErrorCode.CLARITY_CORE_MODEL_MISMATCH);
            
            _myFA.DefaultLogFunction = _t.AddToLog;

            return _myFA;
        }
    }
}
