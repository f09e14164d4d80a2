/*
 * Downloads a task's ProjectWise target into a temporary folder and returns the local path of the
 * first file received, or an empty string when nothing usable came back. Retrieve checks its
 * constructor inputs, sets up the ProjectWise accessor with connection data from the task's
 * project, external id, server and plugin settings, then downloads using a request from
 * GetDownloadData, whose local destination comes from GetTargetFile.
 */
using System;
using Clarity.DistributedTasks;
using Clarity.ProjectWiseUtils;
using Clarity.FileAccessor;
using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Clarity.TaskServerCommon;
using System.Reflection;
using System.Linq;
using log4net;

namespace Clarity.TaskServerWinService
{
    class ProjectWiseDownload : IDownloadAccess
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _downloadTmpLocation;
        private ProjectFileAccessManager _fileAccessMgr;

        public ProjectWiseDownload(string downloadTempLocation, ProjectFileAccessManager fileAccessMgr)
        {
            _downloadTmpLocation = downloadTempLocation;
            _fileAccessMgr = fileAccessMgr;
        }

        public string Retrieve(Clarity.DistributedTasks.Task t)
        {
            // Both checks run before any ProjectWise call, so a missing manager or temp folder
            // fails without contacting the server.
            if (_fileAccessMgr == null)
                throw new NullReferenceException("No file access manager!");

            if (String.IsNullOrEmpty(_downloadTmpLocation))
                throw new FileRetrievalException("No temporary download location!");

            log.Info("Target download ProjectWise file: " + t.Target);

            IProjectFileAccessor prjAccessPw = _fileAccessMgr.GetProjectAccessor("PROJECTWISE");
            // The CLARITY.PROJECTEXTERNALID task parameter, defaulting to empty, is used both for
            // the connection data and for the settings lookup; the null-conditional passes null
            // settings when the server has no settings manager.
            prjAccessPw.InitializeProjectData(ProjectWiseServerUtils.getDataForProjectwiseConnection(t.Project, t.GetTaskParam("CLARITY.PROJECTEXTERNALID", ""), t.Server, t.ProjectExternalDatasource, msg => log.Info(msg),
                DistributedTasksFactory.GetProjectPluginSettingsManager(t.Server)?.GetProjectSettings("PROJECTWISE", t.GetTaskParam("CLARITY.PROJECTEXTERNALID", ""))));

            FilesDownloaded files = prjAccessPw.Download(GetDownloadData(t));   // handles files

            if (files == null)
                log.Info("Returned invalid downloaded files object from ProjectWise");
            
            if (files != null && files.AllFailed)
                log.Info("All files failed to download from ProjectWise. Details: " + prjAccessPw.LastErrorMsg);
            
            if (files != null && files.Count == 0)
                log.Info("No files downloaded from ProjectWise. Details: " + prjAccessPw.LastErrorMsg);
               
            string result = "";
            // Only a non-null result with at least one success and a nonzero count yields a path;
            // each case logged above returns empty.
            if (files != null && !files.AllFailed && files.Count > 0)
            {
                result = files.First;
                log.Info("Target download ProjectWise file received: " + result);
            }
            else
                result = "";

            return result;
        }

        private DownloadData GetDownloadData(Clarity.DistributedTasks.Task t)
        {
            return new DownloadData(t.AbsoluteTarget ?? "", GetTargetFile(t, ""), null, true, false, t.ProjectSystem, null, (msg, b) => log.Info(msg));   // let it throw since no fall back to hack path
        }

        private string GetTargetFile(Clarity.DistributedTasks.Task t, string v)
        {
            // Joins the temp folder, Projects, the project and the target into the local
            // destination.
            return PathExtension.CombinePathWithCatch(_downloadTmpLocation, "Projects", t.Project, t.Target);
        }
    }
}
