/*
 * Copies a task's model from Revit Server into a local folder, using the shared accessor passed to
 * the constructor, and records it in a caller-owned FilesDownloaded list. CopyFile works out the
 * local path and skips sources already recorded. Otherwise it gets the accessor from
 * GetProjectAccessor, which reloads it with the task's project data, and downloads with data from
 * CreateDownloadData, which needs the Revit version given at construction.
 */
using System;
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
    /// class and implements the interface for the ITaskFileAccessorUtil for  the 
    /// RevitServer FileAccessors
    /// </summary>
    public class RevitServerTaskFileAccessorUtil : FileAccessorTaskUtilsBase, IFileAccessorTaskUtils
    {
        /// <summary>
        /// Required for downloads: CreateDownloadData throws when this is null or empty, so no
        /// download can proceed without a version.
        /// </summary>
        private string _appVersion;
        public RevitServerTaskFileAccessorUtil(Task t, IProjectFileAccessor teamsFA, string appVersion) : base(t, teamsFA)
        {
            _appVersion = appVersion;
        }

        public string CopyFile(ProjectTaskModelTarget file, ref FilesDownloaded filesDownloaded, string outputFolder, bool retry = false, bool appendDateToFile = false)
        {
            if (filesDownloaded == null)
                throw new System.ApplicationException("No inputted files downloaded object to fill!");

            ////
            // Set filename
            string filename = FileAccessorTaskUtils.GetTargetFileName(file, outputFolder, appendDateToFile);

            // The check is keyed by the source name. A repeat call returns the path computed for
            // this call without downloading.
            if (filesDownloaded.ContainsFullFile(file.Name))
            {
                _t.AddToLog("  => File " + Path.GetFileName(file.Name) + " has already been downloaded. Ignore.", false);
                return filename;
            }

            ////
            // PROCESS DOWNLOAD
            _t.AddToLog("Downloading Local File from Server: " + _t.Server + " Location: " + file, true);

            // Unlike the BIM 360 path, the list returned by Download is discarded. Whether the
            // file arrived is recorded only through the File.Exists flag below.
            GetProjectAccessor().Download(CreateDownloadData(file.Name, filename, false));

            //Update log that download is complete
            _t.AddToLog("Download complete", false);

            //Link to the downloaded file
            filesDownloaded.Add(file.Name, filename, File.Exists(filename), false);

            //Return the target file
            return filename;
        }


        public DownloadData CreateDownloadData(string fileFrom, string fileTo, bool includeLinks)
        {
            if(String.IsNullOrEmpty(_appVersion))
                throw new ApplicationException("Revit version is needed to create download data in file accessor!");

            // The Revit version goes into the constructor overload that takes it. Links are passed
            // as false whatever includeLinks says.
            return new DownloadData(fileFrom, fileTo, new FileDependenciesNullObject(),  false, false, _appVersion, null, _t.AddToLog);
        }   

        public IProjectFileAccessor GetProjectAccessor(string linkPath = "", string mId = "")
        {
            if (_myFA == null)
                throw new ClarityException("Unable to get Revit Server file accessor instance!", ClarityErrorCode.CLARITY_CORE_MODEL_MISMATCH);

            // linkPath is reduced to its file name, so with the default empty string the project
            // data receives an empty name. Project data is reloaded on every call.
            _myFA.InitializeProjectData(new FileAccessorProjectData(_t.Project, TaskExtension.GetClarityProjectId(_t), System.IO.Path.GetFileName(linkPath)));
            _myFA.DefaultLogFunction = _t.AddToLog;
           
            return _myFA;
        }    
    }
}
