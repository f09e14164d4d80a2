/*
 * Downloads a task's model from BIM 360 Docs into a local output folder and records it in a
 * caller-owned FilesDownloaded list. CopyFile works out the local path and skips sources already
 * recorded. Otherwise it creates the folder, gets the accessor from GetProjectAccessor, and passes
 * it a DownloadData built by CreateDownloadData. GetProjectAccessor reads the cloud connection
 * values from the task and checks that they describe BIM 360 Docs. It then builds project data
 * from an explicit model id or from the task target, and loads that data into the shared accessor
 * given to the constructor. Every download therefore reinitializes that one accessor.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using System.Net.Http;

using Clarity.FileAccessor;
using Clarity.DistributedTasks;
using Clarity.BIM360Utils;

using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// A file accessor utility class that inherits from the FileAccessorTaskUtilsBase
    /// class and implements the interface for the ITaskFileAccessorUtil for the BIM360 
    /// FileAccessors
    /// </summary>
    public class Bim360TaskFileAccessorUtil : FileAccessorTaskUtilsBase, IFileAccessorTaskUtils
    {
        /// <summary>
        /// Taken from the task's Server at construction and passed to both BIM 360 project-data
        /// lookups in GetProjectAccessor.
        /// </summary>
        private readonly string _centralServer;
        public Bim360TaskFileAccessorUtil(Task t, IProjectFileAccessor teamsFA) : base(t, teamsFA)
        {
            _centralServer = t.Server;
        }

        public string CopyFile(ProjectTaskModelTarget file, ref FilesDownloaded filesDownloaded, string outputFolder, bool retry = false, bool appendDateToFile = false)
        {
            // filesDownloaded is both the skip list and the record of results, so a null one is
            // rejected before any file or folder work.
            if (filesDownloaded == null)
                throw new System.ApplicationException("No inputted files downloaded object to fill!");

            ////
            // Set filename
            string filename = FileAccessorTaskUtils.GetTargetFileName(file, outputFolder, appendDateToFile);

            // The check is keyed by the source name, not the local path. A repeat call for the
            // same source returns the path computed for this call without downloading again.
            if (filesDownloaded.ContainsFullFile(file.Name))
            {
                _t.AddToLog("  => File " + Path.GetFileName(file.Name) + " has already been downloaded. Ignore.", false);
                return filename;
            }

            ////
            // PROCESS DOWNLOAD
            string fName = Path.GetFileName(Path.GetFileName(file.Name));

            //Define local target folder
            string target = outputFolder;
            // The output folder is created on demand, so callers need not prepare it.
            var targDir = new DirectoryInfo(target);
            if (!targDir.Exists)
            {
                _t.AddToLog("Creating target folder: " + target, false);
                targDir.Create();
            }

            //Set local target path
            filename = Path.Combine(target, Path.GetFileName(filename));

            // file.ExternalId is passed as the model id, so GetProjectAccessor looks up by that id
            // when it is set and falls back to the task target otherwise. The download source is
            // likewise the external id when present, else the file name. An empty or null result
            // is treated as a failure.
            FilesDownloaded downloadedFiles = GetProjectAccessor(string.Empty, file.ExternalId).Download(CreateDownloadData(String.IsNullOrEmpty(file.ExternalId) ? file.Name : file.ExternalId, filename,false));

            //No downloaded files raise an exception
            if (downloadedFiles == null || downloadedFiles.Count == 0)
                throw new System.ApplicationException("Unable to find download file: " + fName);

            //Update log that download is complete
           _t.AddToLog("Download complete", true);
           
            //Link to the downloaded file.
           filesDownloaded.Add(file.Name, filename, File.Exists(filename), false);

            //Return the target file
            return filename;
        }


        /// <summary>
        /// includeLinks is not used. The argument slot that ProjectWiseTaskFileAccessorUtil fills
        /// with includeLinks is always false here, and dependencies go to the no-op
        /// FileDependenciesNullObject.
        /// </summary>
        public DownloadData CreateDownloadData(string fileFrom, string fileTo, bool includeLinks)
        {
            return new DownloadData(fileFrom, fileTo, new FileDependenciesNullObject(), false, false, null, _t.AddToLog);
        }

        public IProjectFileAccessor GetProjectAccessor(string linkPath = "", string mId = "")
        {
            string RevitModelGuid = "";
            string ProjectNumber = "";
            // Initial value that GetC4RParameters may replace through its ref argument, like the
            // other locals here.
            string distTask_fileLocationType_Id = "projects:autodesk.core:Project";
            
            string RevitiUser_id = "";
            string URN = "";
            string rootID = "";
            string HubId = "";
            
            // All seven values are filled by ref from the task's parameters. Any value the call
            // does not set keeps its initial value above.
            TaskExtension.GetC4RParameters(_t, ref ProjectNumber, ref HubId, ref distTask_fileLocationType_Id, ref URN, ref rootID, ref RevitiUser_id, ref RevitModelGuid);
            
            // Override target model ID if passed
            if(!string.IsNullOrEmpty(mId))
            { RevitModelGuid = mId; }

            // Rejects tasks whose project number and location type do not identify BIM 360 Docs,
            // before the accessor is touched.
            if (!FileAccessorTaskUtils.IsBIM360DOCS(ProjectNumber, distTask_fileLocationType_Id))
                throw new ClarityException("Document does not seem to be BIM360 but is being used in a BIM360 file accessor.", ClarityErrorCode.CLARITY_CORE_MODEL_MISMATCH);

            if (_myFA == null)
                throw new ClarityException("Unable to get BIM360 file accessor instance!", ClarityErrorCode.CLARITY_CORE_MODEL_MISMATCH);
            
            FileAccessorProjectData projData = null;
            // The IsBIM360DOCS test already passed above, so the branch is decided only by whether
            // a model GUID is known, either from mId or from the task parameters.
            if (FileAccessorTaskUtils.IsBIM360DOCS(ProjectNumber, distTask_fileLocationType_Id) && !string.IsNullOrEmpty(RevitModelGuid))
            {
                projData = BIM360FileAccessorProjectData.getDataForBIM360ConnectionModelId(HubId, ProjectNumber, RevitiUser_id, URN, rootID, TaskExtension.GetClarityProjectId(_t), _centralServer, RevitModelGuid);
            }
            else
            {
                // Without a model GUID, the model is located through the task's Target instead.
                projData = BIM360FileAccessorProjectData.getDataForBIM360ConnectionTarget(HubId, ProjectNumber, RevitiUser_id, URN, rootID, TaskExtension.GetClarityProjectId(_t), _centralServer, _t.Target);
            }
           
            if (projData == null)
                throw new ClarityException("Invalid BIM360FileAccessorProjectData object!", ClarityErrorCode.CONNECTIONS_BIM360_CONNECTION_NO_MODELID, Task.TargetErrorType.SYSTEM_ISSUE);

            // The log function and project data are set on the shared accessor on each call, so
            // the settings from the latest call are the ones in effect.
            _myFA.DefaultLogFunction = _t.AddToLog;
            _myFA.InitializeProjectData(projData);

            return _myFA;
        }
    }
}
