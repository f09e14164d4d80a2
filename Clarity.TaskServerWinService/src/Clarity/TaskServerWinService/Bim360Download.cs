/*
 * Gets a local copy of a task's BIM360 target file. The Desktop Connector is tried first: an
 * interactive session drives its API directly, and the Windows service asks the task tray over a
 * pipe. When that yields no file, the expected workspace path on the Desktop Connector drive is
 * used. Configuration flags decide whether a failure instead returns an empty name, and an empty
 * or missing file makes Retrieve download the published file with the BIM360DOCS project accessor
 * into the temp folder. Project, hub and region come from task parameters through
 * getC4RParameters.
 */
using Clarity.BIM360Utils.DesktopConnector;
using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using Clarity.TaskServerCommon;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProjectWiseUtils;
using Clarity.ProcessUtils.Utilities;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Clarity.TaskServerWinService
{
    class Bim360Download : IDownloadAccess
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string _downloadTmpLocation;
        private ProjectFileAccessManager _fileAccessMgr;
        private Configuration _configuration;
        private string _centralServer;
        private Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects.AutodeskSelectProjectManager _selectProjectManager;
        /// <summary>
        /// Retrieve sets this field, so log can add entries to the log of the task being processed.
        /// </summary>
        private Clarity.DistributedTasks.Task _t = null;

        public Bim360Download(string downloadTempLocation, string centralServer, ProjectFileAccessManager fileAccessMgr, Configuration config)
        {
            _downloadTmpLocation = downloadTempLocation;
            _centralServer = centralServer;
            _fileAccessMgr = fileAccessMgr;
            _configuration = config;
            // The selection manager may also be created later, at 588 or 633, when it is null and
            // project adjustment is enabled.
            _selectProjectManager = Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects.AutodeskSelectProjectManager.Factory.getTaskExecuteSelectProjectMgr(true, (m, b) => { log(m, b); });
        }

        /// <summary>
        /// Only use this method while we are processing this task on this server
        /// </summary>
        private void log(string m, bool b = false)
        {
            // A message goes into the task's event log only when b is true and a task is set;
            // every message goes to log4net.
            if (b && _t != null && _t.LogEntries != null)
                _t.LogEntries.Add(new Clarity.DistributedTasks.Proxies.TaskEventLogEntry { Message = m, TimeStamp = DateTime.Now });
        
            if (_log!= null)
                _log.Info(m);
        }

        public string Retrieve(Clarity.DistributedTasks.Task t)
        {
            _t = t;
            // retrieveLocal returns "" to ask for the API download, or a path that may not exist
            // on disk.
            string filename = retrieveLocal(t);

            if (!string.IsNullOrEmpty(filename) && System.IO.File.Exists(filename))
            {
                return filename;
            }

            log("Unable to download from desktop connector. Trying Forge API", true);

            // this branch stays to try the bim360 download using autodesk forge from clarity
            // users who download the bim360 content with a 3rd party connector
            // i.e. vault/bim360 connector will not have the files synced here

            if (_fileAccessMgr == null)
                throw new NullReferenceException("No file access manager!");

            // These checks apply only on the API path; a file found through the Desktop Connector
            // needs neither a server nor a temp location.
            if (String.IsNullOrEmpty(_centralServer))
                throw new FileRetrievalException("No central server!");

            if (String.IsNullOrEmpty(_downloadTmpLocation))
                throw new FileRetrievalException("No temporary download location!");

            string file = "";

            // DST targets are rejected only here, after the Desktop Connector attempt has failed.
            if (t.Target.ToUpper().EndsWith("DST"))  // Sheet Set Manager DST file
                throw new ClarityException(@"Sheet Set Manager (DST) tasks are only supported with File-Based Clarity Project types!", ClarityErrorCode.TaskAssignment);

            // The download goes under the temp location's Projects\<project> folder, at the
            // target's relative path.
            FilesDownloaded files = getProjectAccessor(t).Download(getDownloadData(t, _log));

            // Only the first file is used, and only when at least one file exists and not all
            // downloads failed.
            if (files != null && !files.AllFailed && files.Count > 0)
            {
                file = files.First;
            }
            else
            {
                file = "";
            }

            if (String.IsNullOrEmpty(file))
                throw new FileRetrievalException("Unable to download the file from BIM360: " + t.AbsoluteTarget + "- check the BIM360 OAuth Credentials");

            return file;
        }

        /// <summary>
        /// Handle downloading a file from desktop connector
        /// </summary>
        private string retrieveLocal(Clarity.DistributedTasks.Task t)
        {
            string projName = "projects:autodesk.core:Project";
            string proj = "";   // ensure we set it from the self project param
            string hub = "";
            string hubId = "";
            string region = "";
            string modelId = "";
            string url = "";

            // Values are assigned by position in getC4RParameters, so here url receives the
            // external project id, proj the project name parameter, projName the hub type and hub
            // the hub name.
            getC4RParameters(t, ref url, ref proj, ref projName, ref hub, ref hubId, ref region, ref modelId);

            // Sync project to the desktop connector
            log("Trying to sync a local copy of " + t.Target + " from desktop connector", false);

            // Is DC installed
            if (!DesktopConnectorWrapper.IsDesktopConnectorInstalled())
                return handleDCError("Desktop connector is not installed.", hub, proj, t.Target);

            // Is DC running
            if (!DesktopConnUtils.IsDesktopConnectorRunning(Environment.UserInteractive))
                return handleDCError("Desktop connector is not running.", hub, proj, t.Target);

            // The result stays empty when neither branch below finds a file.
            string filename = "";

            // Get a bool to determine whether to download all of project or current project
            bool allOfProject = getAllOfProject(t.Target);

            // An interactive process can call the Desktop Connector API itself; the service has to
            // go through the task tray.
            if (Environment.UserInteractive)
            {
                Clarity.DesktopConnectorService.DesktopConnector.DesktopConnectorWrapper apiWrapper = new Clarity.DesktopConnectorService.DesktopConnector.DesktopConnectorWrapper(m => log(m));

                try
                {
                    // This covers project adjustment being switched on while the process runs,
                    // after the constructor's manager came back null.
                    if (_selectProjectManager == null && _configuration.AdjustDesktopConnectorProjects)  // handle re-adjust existing configuration during runtime
                    {
                        _selectProjectManager = Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects.AutodeskSelectProjectManager.Factory.getTaskExecuteSelectProjectMgr(true, (m, b) => { log(m, b); });
                    }
                    // A project is selected only when adjustment is enabled, selection is
                    // possible, and the manager reports that the hub and project are not yet
                    // selected as needed. A failed selection is logged and the sync still runs.
                    if (_configuration.AdjustDesktopConnectorProjects
                        && AutodeskSelectProjectManager.CanSelectProjects(m => log(m))
                        && _selectProjectManager.NeedsUISelectionChanges(t.GetBIM360HubName(), t.GetBIM360ProjectName()))
                    {
                        log("User Interactive: Select ACC Project In Revit:  HUB=" + t.GetBIM360HubName() + "  PROJECT=" + t.GetBIM360ProjectName() + ".");

                        if (!_selectProjectManager.SelectProject(t.GetBIM360HubName(), t.GetBIM360ProjectName(), false))
                            log("User Interactive: Unable to select BIM360/ACC project " + t.GetBIM360ProjectName() + " needed for task to run! BIM360 files might not resolve correctly.", true);
                    }

                    log("User Interactive: Local Desktop connector api downloading " + (allOfProject ? "'All of Project'" : "'Current Project'") + " files.");
                    // An empty folder syncs the whole project; otherwise only the target's folder
                    // is synced, filtered to the target's extension.
                    IList<string> downloadedFiles = apiWrapper.EnsureFolderIsSynced(DesktopConnectorWrapper.DriveType.BIM360, hub, proj, allOfProject ? "" : Path.GetDirectoryName(t.Target), true, Path.GetExtension(t.Target));
                    log(string.Format("User Interactive: Local Desktop connector api downloaded {0} files: {1}", downloadedFiles.Count, string.Join(",", downloadedFiles)));
                    // The first synced file whose name matches the target's name, ignoring case,
                    // is chosen. The result is null when none matches.
                    filename = (from x in downloadedFiles where string.Equals(Path.GetFileName(x), Path.GetFileName(t.Target), StringComparison.OrdinalIgnoreCase) select x).FirstOrDefault();
                    log("User Interactive: Local Desktop Connector api returned synced file: " + filename, true);

                    if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                    {
                        return filename;
                    }
                }
                catch (Exception ex2)
                {
                    // Any API error is only logged, and the fallbacks below still run.
                    log("User Interactive: Desktop connector api did not download. Details " + ex2.Message);
                }
            }
            else            // we are in task server, try to communicate with task tray application
            {
                WindowsToTaskTrayPipeClient pipeClient = new WindowsToTaskTrayPipeClient();

                if (pipeClient != null)
                {
                    // The pipe client waits as long as the configured Desktop Connector sync time.
                    pipeClient.WaitTimeInSeconds = _configuration.WaitTimeInSecondsForDesktopConnectorSync;

                    // With pipe selection, the task tray selects the project; otherwise this
                    // service uses the selection manager as in the interactive branch.
                    if (_configuration.UsePipeSelection)
                    {
                        if (pipeClient.SelectProjectFromDesktopConnector(hub, proj))  // can only select if revit in focus
                            log("Windows Task Service: Pipe Desktop Connector client selected project: " + proj, true);
                    }
                    else
                    {
                        if (_selectProjectManager == null && _configuration.AdjustDesktopConnectorProjects)  // handle re-adjust existing configuration during runtime
                        {
                            _selectProjectManager = Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects.AutodeskSelectProjectManager.Factory.getTaskExecuteSelectProjectMgr(true, (m, b) => { log(m, b); });
                        }

                        if (_configuration.AdjustDesktopConnectorProjects
                            && AutodeskSelectProjectManager.CanSelectProjects(m => log(m))
                            && _selectProjectManager.NeedsUISelectionChanges(t.GetBIM360HubName(), t.GetBIM360ProjectName()))
                        {
                            log("Windows Task Service: Select ACC Project In Revit:  HUB=" + t.GetBIM360HubName() + "  PROJECT=" + t.GetBIM360ProjectName() + ".");

                            // Clarity compatible DC Version?
                            if (!_selectProjectManager.SelectProject(t.GetBIM360HubName(), t.GetBIM360ProjectName(), true))
                            {
                                var version = DesktopConnectorVersion.GetDesktopConnectorVersion();
                                log("Windows Task Service: Unable to select BIM360/ACC project " + t.GetBIM360ProjectName() + " needed for task to run! BIM360 files might not resolve correctly. Check that the version is supported by Clarity: "+ version +"!", true);
                            }
                        }
                    }

                    // The pipe download gets the folder, or "" for the whole project, plus the
                    // file name and the published-DWG flag.
                    if (pipeClient.DownloadFromDesktopConnector(hub, proj, allOfProject ? "" : Path.GetDirectoryName(t.Target), Path.GetFileName(t.Target), _configuration.DownloadPublishedDWGIfNoSync))
                    {
                        filename = pipeClient.DownloadedFile;
                        log("Windows Task Service: Pipe Desktop Connector client returned file: " + filename, true);

                        if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                        {
                            return filename;
                        }
                    }
                }
            }

            // A non-empty filename that does not exist on disk skips this branch and goes on to
            // the workspace path below.
            if (_configuration.DownloadPublishedDWGIfNoSync && string.IsNullOrEmpty(filename))  // if desktop connector failed, get from api if config says so
            {
                log("Sync with desktop connector failed, published model will be downloaded for task.", true);
                return "";   // give back nothing so that we fallback to the default
            }

            // The workspace path is returned even when the file is missing; Retrieve then moves on
            // to the API download.
            filename = getDefaultDCFilename(hub, proj, t.Target);

            log("Sync with desktop connector failed, will try to load local workspace Desktop Connector File: " + filename, true);
            return filename;
        }

        /// <summary>
        /// Get the file path to the desktop connector Autodesk file
        /// </summary>
        private string getDefaultDCFilename(string hubName, string projName, string target)
        {
            // The API lookup is tried only in an interactive session. The user-folder lookup
            // follows when it yields nothing.
            string localFile = "";

            if (Environment.UserInteractive)
            {
                localFile = new Clarity.DesktopConnectorService.DesktopConnector.DesktopConnectorWrapper(m => log(m)).GetDesktopConnectorPath(DesktopConnectorWrapper.DriveType.BIM360, Environment.UserInteractive ? Environment.UserName : getUserNameFromTaskTray(), hubName, projName, target);
                log("Desktop connector local workspace file from API:  " + localFile);
            }
            
            if (string.IsNullOrEmpty(localFile))
            {
                // The service has no user of its own, so it uses the account that owns the task
                // tray process. That name is "" when the tray is not running.
                localFile = DesktopConnectorWrapper.GetDesktopConnectorPathFromUserLocation(Environment.UserInteractive ? Environment.UserName : getUserNameFromTaskTray(), hubName, projName, target, log);
                log("Desktop connector local workspace file from User Location:  " + localFile);
            }

            if (!string.IsNullOrEmpty(localFile))
            {
                if (File.Exists(localFile))
                {
                    return localFile;
                }
                else
                {
                    string dcErrorMsg = "Desktop connector local workspace file " + localFile + " does not exist on disk!";

                    // The hints about the task tray and an open Services console are added only
                    // when project adjustment is enabled. Otherwise the message suggests enabling
                    // it.
                    if (_configuration.AdjustDesktopConnectorProjects)
                    {
                        if (Process.GetProcessesByName("ClarityTaskTray").Length == 0)
                            dcErrorMsg += " Clarity Task Tray is not running. This is required to complete 'Auto-Select Desktop Connector Projects'.";

                        if (Process.GetProcessesByName("mmc").Any(p => p.MainWindowTitle.Contains("Services")))      // Is the windows services dialog open
                            dcErrorMsg += " Windows Services dialog is displayed on the task server and can interfere in the 'Auto-Select Desktop Connector Projects'. Please close it to allow the task to run.";
                    }
                    if (!_configuration.AdjustDesktopConnectorProjects)
                        dcErrorMsg += " The Task tray option to 'Auto-Select Desktop Connector Projects' is not enabled. Use this option and Autodesk Desktop Connector to sync the project data.";
                    
                    log(dcErrorMsg, true);
                    // A missing path is still returned so the caller can try it and report it;
                    // Retrieve then falls back to the API download.
                    return localFile;   // try the virtual drive even though it doesn't exist, gives a better error message
                }
            }
            else
            {
                // With no path and no permission to download the published file, the task fails
                // here instead of falling back.
                if (!_configuration.DownloadPublishedDWGIfNoSync)
                {
                    string errorMsg = "Desktop connector local workspace file is empty!";

                    if (_configuration.AdjustDesktopConnectorProjects)
                    {
                        if (Process.GetProcessesByName("ClarityTaskTray").Length == 0)
                            errorMsg += " Clarity Task Tray is not running. This is required to complete 'Auto-Select Desktop Connector Projects'.";

                        if (Process.GetProcessesByName("mmc").Any(p => p.MainWindowTitle.Contains("Services")))      // Is the windows services dialog open
                            errorMsg += " Windows Services dialog is displayed on the task server and can interfere in the 'Auto-Select Desktop Connector Projects'. Please close it to allow the task to run.";
                    }

                    if (!_configuration.AdjustDesktopConnectorProjects)
                        errorMsg += " The Task tray option to 'Auto-Select Desktop Connector Projects' is not enabled. Use this option and Autodesk Desktop Connector to sync the project data.";

                    throw new FileRetrievalException(errorMsg);
                }

                log("Desktop connector local workspace file for target '" + target + "' was not found!", true);
                // An empty name makes Retrieve use the API download.
                return "";  // handle below in case where task target not found
            }
        }

        /// <summary>
        /// Get the user name from the task tray process
        /// </summary>
        /// <returns></returns>
        private string getUserNameFromTaskTray()
        {
            // The first process whose name starts with ClarityTaskTray is used; "" when none is
            // running.
            Process taskTray = Process.GetProcesses().FirstOrDefault(pp => pp.ProcessName.StartsWith("ClarityTaskTray"));
            if (taskTray == null)
                return "";
            return Clarity.ProcessUtils.Utilities.ProcessUtils.GetProcessOwner(taskTray.Id).Split('\\').LastOrDefault();
        }

        /// <summary>
        /// Get whether the task indicates whether the download is to download entire project or just specified files
        /// </summary>
        private bool getAllOfProject(string target)
        {
            // With the flag on, "Plan.dwg" gives true and "Model.rvt" gives false. The extension
            // is upper-cased before the test, so case is ignored.
            return _configuration.DownloadAllDWGFilesInProject && Path.GetExtension(target).ToUpper().EndsWith(".DWG");
        }

        private DownloadData getDownloadData(Clarity.DistributedTasks.Task t, ILog log)
        {
            string prjSub = PathExtension.CombinePathWithCatch(_downloadTmpLocation, "Projects", t.Project);
            string prjLoc = PathExtension.CombinePathWithCatch(_downloadTmpLocation, prjSub);

            // When the combined path does not start with the temp location, it is rebuilt by plain
            // concatenation of the temp location and the project part.
            if (!prjLoc.StartsWith(_downloadTmpLocation))
                prjLoc = _downloadTmpLocation + prjSub;                        // fall back to previous method without threat of cannot construct path

            // The local path is the project folder combined with the target's relative path.
            // Messages go to log4net only, not to the task log.
            return new DownloadData(t.Target, PathExtension.CombinePathWithCatch(prjLoc, t.Target), false, true, (msg, b) => log.Info(msg));       // leave fallback reliable as well
        }

        private string handleDCError(string errorMsg, string hub, string proj, string target)
        {
            // With the published-DWG option on, "" sends Retrieve straight to the API download.
            // Otherwise the expected workspace path is tried, which may throw.
            if (_configuration.DownloadPublishedDWGIfNoSync)
            {
                log(errorMsg + " Using Forge API to get a published model downloaded", true);
                return "";   // give back nothing so that we fallback to the default
            }

            log(errorMsg + " @ill try to load local workspace Desktop Connector file for task.", true);
            return getDefaultDCFilename(hub, proj, target);
        }

        private IProjectFileAccessor getProjectAccessor(Clarity.DistributedTasks.Task t)
        {
            if (_fileAccessMgr == null)
                throw new NullReferenceException("No bim360 docs file access manager for download!");

            string projName = "projects:autodesk.core:Project";
            string proj = "";   // ensure we set it from the self project param
            string hub = "";
            string hubId = "";
            string region = "";
            string modelId = "";
            string url = "";

            getC4RParameters(t, ref url, ref proj, ref projName, ref hub, ref hubId, ref region, ref modelId);
            string prjLoc = PathExtension.CombinePathWithCatch(_downloadTmpLocation, "Projects", t.Project);

            // The BIM360DOCS accessor serves every target type here. A missing accessor is
            // reported with the task's target type.
            IProjectFileAccessor prjAccessor = _fileAccessMgr.GetProjectAccessor("BIM360DOCS");
            if (prjAccessor == null)
            {
                throw new ClarityException("Where is the " + t.TargetType + " file accessor?", ClarityErrorCode.FileAccessProblem);
            }

            // The project's external id is read from its own task parameter and passed together
            // with the values from getC4RParameters.
            string extId = t.GetTaskParam("CLARITY.PROJECTEXTERNALID", "");

            var data = BIM360FileAccessorProjectData.getDataForBIM360ConnectionModelId(proj, url, region, hub, hubId, extId, _centralServer, modelId);

            // The accessor's log writes go through log, so entries flagged true also reach the
            // task's log.
            prjAccessor.DefaultLogFunction = new Action<string, bool>(log);
            prjAccessor.InitializeProjectData(data); // we account for the path and file name delimitors

            return prjAccessor;
        }

        /// <summary>
        /// Every argument is overwritten with a task parameter value. Only the project id and the
        /// region have non-empty defaults: the task's ExternalProjectId and "US".
        /// </summary>
        private void getC4RParameters(Clarity.DistributedTasks.Task t, ref string projId, ref string projName, ref string hubType, ref string hubName, ref string hubId, ref string region, ref string modelId)
        {
            projId = t.GetTaskParam("CLARITY.EXTERNALPROJECTID", t.ExternalProjectId);
            projName = t.GetTaskParam("CLARITY.SKYSCRAPERPROJECTNAME", "");
            hubType = t.GetTaskParam("CLARITY.HUBTYPE", "");
            hubId = t.GetTaskParam("CLARITY.HUBID", "");
            hubName = t.GetTaskParam("CLARITY.HUBNAME", "");
            modelId = t.GetTaskParam("CLARITY.MODELEXTERNALID", "");
            region = t.GetTaskParam("CLARITY.BIM360REGION", "US");
        }

    }
}
