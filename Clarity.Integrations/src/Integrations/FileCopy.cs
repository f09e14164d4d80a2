/*
 * Implements a file-copy task plugin that the server asks first whether it handles a task type,
 * then whether it can claim a specific task. The claim check needs the source folder to exist and,
 * for plain folder destinations, the target drive to be reachable. Initialize and CanProcessTask
 * store the file accessors, artifact folder and cancellation token in fields that the copy helpers
 * read later. Destination paths keep each file's subfolder under the source only for ProjectWise
 * targets with subfolder creation on; otherwise files go flat into the destination.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Clarity.TaskPlugInUtility;
using Clarity.ProjectWiseUtils;
using Clarity.FileSync;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.Integrations
{
    public partial class FileCopy : ITaskProcessor, IWindowsPlugIn
    {
        string _destinationPath = "";
        Task _t;
        CancellationToken _cancelToken;
        IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        string _artifactFolder;

        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            // If no extra data is passed, the default token is never cancelled, so checkTaskKilled
            // never throws.
            _cancelToken = extraData?.CancelToken ?? default;
        }

        public bool CanProcess(string taskType)
        {
            // The comparison ignores case, so "FileCopy" and "filecopy" both match.
            return taskType.ToUpper() == "FILECOPY";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // The task is stored before the type check so that log can reach its logger
            // afterwards.
            _t = t;
            if (t.TypeName.ToUpper() != "FILECOPY") return false;

            _projectFileAccessor = pluginExtraData?.ProjectFileAccessor;
            string source = t.GetParameterValue("Source Folder");
            if (!Directory.Exists(source))
            {
                _t.AddToLog("Unable to claim task: Source folder '" + source + "' does not exist!", true);
                return false;
            }

            // The destination defaults to "Direct to Post Action", which skips the folder checks
            // and is always claimed.
            string dest = t.GetParameterValue("Destination", "Direct to Post Action");
            if (dest == "Folder")
            {
                string destFolder = t.GetParameterValue("Target Folder");
                // Targets starting with "pw:" skip the drive check.
                if (!destFolder.ToLower().StartsWith("pw:"))
                {
                    if (destFolder.ToUpper() == "%TEMP%")
                    {
                        return true;
                    }

                    // Paths that still contain project parameters are accepted, since their drive
                    // is not yet known.
                    if (TaskUtilities.ContainsProjectParameters(destFolder)) return true;

                    // For "D:\Out" the root is "D:\"; a relative path has an empty root, so the
                    // task is refused.
                    if (Directory.Exists(Path.GetPathRoot(destFolder)) == false)
                    {
                        t.AddToLog("Unable to claim task: Target folder drive '" + Path.GetPathRoot(destFolder) + "' does not exist!", true);
                        return false;
                    }
                }
            }

            return true;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(new string[] { "FileCopy" }, getConfigData(), "PROJECT,SERVER", "Copies files from one location to another, or retrieves the list of files and passes them to a Post Action.",
                "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FFile_Copy.htm",
                true, "", "", PlugIn.defaultWindowsPlatform, "Synchronization", "File Copy", true, "");
        }

        private void log(string msg, bool toHost = false)
        {
            // Messages are dropped silently when the task has no logger.
            if (_t.TaskLogger != null) _t.TaskLogger.Log(msg, toHost);
        }

        private string getDestinationLocation(string filename, string sourcePath, bool createSubFolders)
        {
            if (ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
            {
                if (createSubFolders)
                {
                    // Going to PW. Copy each file to the same relative path between itself and
                    // the source path.
                    string relativeFilename = filename.Remove(0, sourcePath.Length).Replace('/', '\\').Trim(new[] { '\\' });
                    return Path.Combine(_destinationPath, relativeFilename).Replace('/', '\\').Trim(new[] { '\\' });
                }
            }
            // Other targets get the bare file name, so files from different subfolders that share
            // a name map to the same path.
            return Path.Combine(_destinationPath, Path.GetFileName(filename));
        }

        private void checkTaskKilled()
        {
            _cancelToken.ThrowIfCancellationRequested();
        }

        private string getConfigData()
        {
            return TaskProcessorOptions.ReadTaskConfigXML("FileCopy-Config.xml", "Clarity.ClarityIntegrations");
        }

        private void logWithoutHost(string m)
        {
            // Passes the message to log without sending it to the host.
            log(m);
        }

        private void cy(string m)
        {
            log(m);
        }
    }
}
