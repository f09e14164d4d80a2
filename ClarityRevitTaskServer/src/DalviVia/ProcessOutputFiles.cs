using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Task = Telsavia.PluginAPI.Task;
using Environment = System.Environment;

namespace DalviVia
{
    class ProcessOutputFiles
    {
        private ProcOutputFilesTaskSpecs _ts;
        private string _artifactPath;

        private IList<string> _outputFiles;
        private Action<string, bool> _log;
        private ITaskManager _manager;
        private bool _overrideArchiveWithHostUNC;
        private bool _processOutputFilesWithChunking;

        #region CleanBeforeUpload Getter & Setter
        public bool CleanBeforeUpload { get; set; }
        #endregion

        public ProcessOutputFiles(ProcOutputFilesTaskSpecs ts, ITaskManager mgr, ProcOutputFilesSpecs outputFilesSpecs, Action<string, bool> log)
        {
            _ts = ts;
            _artifactPath = outputFilesSpecs.ArtifactPath;
            _outputFiles = ts.OutputFiles;
            _processOutputFilesWithChunking = outputFilesSpecs.ProcessWithChunking;
            if(_processOutputFilesWithChunking){
                log?.Invoke("Setting is enabled for to split large files into multiple uploaded segments.", false);
            }
            CleanBeforeUpload = ts.CleanUploadFolder;
            _log = log;
            _manager = mgr;
            _overrideArchiveWithHostUNC = outputFilesSpecs.OverrideArchiveWithHost;
        }

        /// <summary>
        /// Logs a message to the journal file if filepath indicates an error if Post Task 
        /// Actions might not available to read those file. This function does not affect 
        /// the upload/save of the output files in any way.
        /// </summary>
        private void logIfPostTaskActionsMightFail()
        {
            if (_outputFiles.Count <= 0) return;

            // File paths that start off the Artifact Path working as expected
            if (_outputFiles[0].ToLower().StartsWith(_artifactPath.ToLower())) return;

            // UNC file paths are reachable by the host
            if (SysIOExtension.IsUnc(_outputFiles[0])) return;

            // XOR Post Task Actions can see the file but won't know what to do with it
            _log.Invoke("NOTE: Clarity Post Task Actions running on the host may have trouble processing output files that are written to a local folder on "
                + Environment.MachineName + "." + Environment.NewLine
                 + " Verify the path is either accessible to the Clarity Host machine OR a subdirectory of the Task Server artifact path. Artifact path can be specified by the '[artifactfolder]' keyword", true);
        }

        /// <summary>
        /// Moves file entries for missing (indicating it was already moved into a new location)
        /// </summary>
        /// <param name="t"></param>
        /// <param name="newPath"></param>
        internal void moveOutputFileListToArtifact(Task t, string newPath)
        {
            List<string> newList = new List<string>();
            foreach (string f in _outputFiles)
            {
                if (!File.Exists(f))
                {
                    string movedFile = Path.Combine(newPath, Path.GetFileName(f));
                    newList.Add(movedFile);
                }
                else
                {
                    newList.Add(f);
                }
            }

            _outputFiles = newList;

            t.OutputFiles.Clear();
            foreach (string f in _outputFiles)
            {
                t.OutputFiles.Add(f);
            }
        }

        /// <summary>
        /// Creates a dictionary of destination folders and lists of file to upload into them. Then uploads these, uploading all
        /// files in a given folder with a single REST api request
        /// </summary>
        internal void processOutputFiles()
        {
            if (_outputFiles == null || _outputFiles.Count == 0)
                return; // Nothing to process here ... move along ...

            _log.Invoke("There are " + _outputFiles.Count + " output files...", false);
            TaskManager.UploadDestinationEnum destination = _ts.TypeName.ToUpper().Contains("BACKUP")
                ? TaskManager.UploadDestinationEnum.Backup
                : TaskManager.UploadDestinationEnum.Artifact;

            sendRootFolders();
            string curProc = "";
            if (isOnCurrentServer(ref curProc))
                return; // No need to upload, the files are already in place!

            _log.Invoke("Uploading files from " + curProc + " to " + _ts.Server, false);

            // -------------------------------------------------------------------------
            /*  We try to send a chunk of files to be downloaded to a given folder on
                the client at one time. To do that, create a dictionary of <folder> keys,
                with each <folder> containing a list of <files> to sending to the client
                in ONE chunk that the client can receive in a single call.
            */
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
            foreach (string f in _outputFiles)
            {
                if (_overrideArchiveWithHostUNC && SysIOExtension.IsUnc(f))
                {
                    _log.Invoke("Do not need to upload a file overriden by host UNC path: " + f, false);
                    continue;
                }

                if (f.StartsWith("\\\\"))
                {
                    _log.Invoke("Do not need to upload files with UNC path: " + f, false);
                    continue; // If it is a UNC path, it is already in place - we don't need to send it!!
                }
                else // NON UNC - so LOCAL File Path
                {
                    string folder = Path.GetDirectoryName(f);

                    if (destination != TaskManager.UploadDestinationEnum.Backup)
                    {
                        folder = getSubPathRoot(f);

                        Regex backupPathsHasTempGuid = new Regex(@"(" + Regex.Escape(System.IO.Path.GetTempPath()) + "\\\\?[0-9]{18})(.+)");

                        Match matchBackupPathWithTempGuid = backupPathsHasTempGuid.Match(folder);

                        if (matchBackupPathWithTempGuid.Success)
                        {
                            folder = matchBackupPathWithTempGuid.Groups[2].Value; // "path without Environment.Path and GUID"
                        }

                        if (!f.ToLower().StartsWith(_artifactPath.ToLower()) && !matchBackupPathWithTempGuid.Success)
                        {
                            _log.Invoke("Skip file upload for file that is not found in the artifact path: " + f, false);
                            continue;
                        }

                        folder = folder.TrimStart('\\');
                    }
                    else
                    {
                        folder = string.Empty;
                    }

                    if (!dict.ContainsKey(folder))
                        dict.Add(folder, new List<string>());

                    dict[folder].Add(f);
                }
            }

            foreach (KeyValuePair<string, List<string>> p in dict)
            {
                _log.Invoke("Uploading to folder: " + p.Key, false);
                foreach (string f in p.Value)
                    _log.Invoke("  " + f, false);
            }

            if (dict.Count > 0)
            {
                logIfPostTaskActionsMightFail();
            }

            foreach (KeyValuePair<string, List<string>> p in dict)
            {
                string msg = $"Uploading {p.Value.Count} files to {_ts.Server}";
                if (!_ts.HasActions)
                    msg += " (async)";
                _log.Invoke("Uploading " + p.Value.Count + " files to " + p.Key, false);
                _log.Invoke(msg, false);
                if (CleanBeforeUpload && destination != TaskManager.UploadDestinationEnum.Backup)
                    CleanUpload(p);

                // Lets see if we are doing a chunked or unchunked upload
                IUploadOnPrem onPremManager = null;
                if (_manager is IUploadOnPrem)
                {
                    onPremManager = _manager as IUploadOnPrem;
                }

                if (onPremManager == null)
                {
                    throw new ApplicationException("We are in the ProcessOutputFiles for on-prem, but perhaps in a Cloud Task? We shouldn't be here!");
                }

                try
                {
                    if (_ts.HasActions)
                    {
                        if (_processOutputFilesWithChunking)
                        {
                            _log?.Invoke("Process Output in separate pieces if necessary. This output will be used for Task Actions and Delivery.", false);
                            onPremManager.UploadFilesInChunks(destination, p.Value.ToArray(), p.Key);
                        }
                        else
                        {
                            _log?.Invoke("Process Output in one upload with Task Actions. This output will be used for Task Actions and Delivery.", false);
                            onPremManager.UploadFiles(destination, p.Value.ToArray(), p.Key);
                        }
                    }
                    else
                    {
                        if (_processOutputFilesWithChunking)
                        {
                            _log?.Invoke("Process Output in separate pieces if necessary.", false);
                            onPremManager.UploadFilesInChunksAsync(destination, p.Value.ToArray(), p.Key);
                        }
                        else
                        {
                            _log?.Invoke("Process Output in one upload with Task Actions", false);
                            onPremManager.UploadFilesAsync(destination, p.Value.ToArray(), p.Key);
                        }
                    } // if (_ts.HasActions) ... else ...

                }
                catch (Exception e)
                {
                    // If there is an error, we need to catch it...
                    _log.Invoke("Error uploading file folder: " + e.GetType().Name + ": " + e.Message, false);
                    if (e.InnerException != null)
                        _log.Invoke(" ==> Inner: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message, false);
                    _log.Invoke("Stack: " + e.StackTrace, false);
                    string msg2 = $"Error uploading {p.Value.Count} files to {p.Key}";
                    if (_ts.HasActions)
                        msg2 += " for Task Actions";
                    else
                        msg2 += " for Artifact Delivery";
                    msg2 += System.Environment.NewLine + e.Message;
                    throw new ClarityException(msg2, ClarityErrorCode.File_Exporting_Failed, Task.TargetErrorType.File);
                }
            } // foreach  // same as: for (i=0; i<dict.Count; i++)

            ////////////////////////////////////////////////////////////
            // Our work to move the files is done...
            // We retain the _outputFiles, so they are original on the
            // TaskJobTask, and adjust the outputFiles on this TaskInfo
            // to remove the artifact path, so it can communicate the result
            // back to the jobtask with the relative paths for converting to
            // UNC paths.

            if (isOnCurrentServer(ref curProc) && destination == TaskManager.UploadDestinationEnum.Artifact)
                return; // Don't need to fix the file path...

            // Strip the artifact path...
            stripOutputFiles(_artifactPath);
        }

        private void CleanUpload(KeyValuePair<string, List<string>> pair)
        {
            try
            {
                _log.Invoke("Cleaning existing folder: " + pair.Key, false);
                _manager.CleanUploadLocation(TaskManager.UploadDestinationEnum.Artifact, pair.Key);
            }
            catch (Exception e)
            {
                _log.Invoke("Error cleaning folder: " + e.GetType().Name + ": " + e.Message, true);
            }
        }

        /// <summary>
        /// Determines whether the processor same as the server box. The curProc is a reference parameter
        /// and updated with the current processing server.
        /// </summary>
        /// <param name="curProc">The current processing server.</param>
        /// <returns>Whether the processor same as the server box</returns>
        private bool isOnCurrentServer(ref string curProc)
        {
            curProc = Environment.MachineName;
            if(_ts.Processor != null)
            {
                curProc = _ts.Processor;
                if(curProc.Contains("\\")){
                    curProc = curProc.Substring(0, curProc.IndexOf("\\"));
                }
            }

            if (_ts.Server.ToUpper() == curProc.ToUpper())
            {
                _log.Invoke("The files are already on the server - no need to upload.", false);
                stripOutputFiles(_artifactPath);
                return true;
            }
            return false;
        }

        private string getSubPathRoot(string filePath)
        {
            string result = filePath;

            // If it is a file, we should only use the directory name...
            if (File.Exists(filePath))
                result = Path.GetDirectoryName(filePath);

            if (result.StartsWith(_artifactPath, StringComparison.OrdinalIgnoreCase))
            {
                result = result.Substring(_artifactPath.Length);
            }
            else if (!string.IsNullOrEmpty(_ts.OutputFolderRoot) && result.StartsWith(_ts.OutputFolderRoot))
            {
                result = result.Substring(_ts.OutputFolderRoot.Length);
            }

            result = result.TrimStart('\\');
            return result;
        }

        private void sendRootFolders()
        {
            if (_ts.OutputFiles == null || _ts.OutputFiles.Count == 0)
                return;

            _log.Invoke("Sending root folders from " + _ts.OutputFiles.Count + " file path(s)", false);

            // Iterate through the outputFilepath - they are either absolute or relative...
            for (int i = 0; i < _ts.OutputFiles.Count; i++)
            {
                string path = _ts.OutputFiles[i];
                if (!string.IsNullOrEmpty(_ts.OutputFolderRoot))
                {
                    if (path.StartsWith(_artifactPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _manager.SendOutputFolderRoot(_ts.Id, getSubPathRoot(path));
                    }
                    else
                    {
                        _manager.SendOutputFolderRoot(_ts.Id, _ts.OutputFolderRoot);
                        return;
                    }
                }
            }
        }

        private void stripOutputFiles(string artifactPath)
        {
            if (_ts.OutputFiles == null || _ts.OutputFiles.Count == 0)
                return;

            TaskManager.UploadDestinationEnum destination = _ts.TypeName.ToUpper().Contains("BACKUP")
                               ? TaskManager.UploadDestinationEnum.Backup
                               : TaskManager.UploadDestinationEnum.Artifact;

            // Safety check - if it has a trailing backslash...

            artifactPath = artifactPath.TrimEnd('\\');

            string backupPath = _manager.GetSettingsMgr().LookupServerSetting("Backups Location");

            _log.Invoke("Stripping the artifact path from " + _ts.OutputFiles.Count + " file path(s)", false);

            // We might have a case insensitive situation...
            Regex reg = new Regex(Regex.Escape(artifactPath), RegexOptions.IgnoreCase);

            // Iterate through the outputFilepath - they are either absolute or relative...
            for (int i = 0; i < _ts.OutputFiles.Count; i++)
            {

                _log.Invoke("  Before: " + _ts.OutputFiles[i], false);
                if(destination != TaskManager.UploadDestinationEnum.Backup)
                {
                    _ts.OutputFiles[i] = reg.Replace(_ts.OutputFiles[i], ".");
                }
                else
                {
                    _ts.OutputFiles[i] = Path.Combine(backupPath, Path.GetFileName(_ts.OutputFiles[i]));
                }

                _log.Invoke("  After: " + _ts.OutputFiles[i], false);

            }
        }
    }

    public class ProcOutputFilesTaskSpecs
    {
        public string TypeName { get; }
        public string Server { get; }
        public IList<string> OutputFiles { get; }
        public string OutputFolderRoot { get; }
        public bool CleanUploadFolder { get; internal set; }
        public bool HasActions { get; internal set; }
        public string Processor { get; internal set; }
        public int Id { get; internal set; }

        public ProcOutputFilesTaskSpecs(Task t)
        {
            TypeName = t.TypeName;
            Server = t.Server;
            OutputFiles = t.OutputFiles;
            OutputFolderRoot = t.OutputFolderRoot;
            CleanUploadFolder = t.CleanUploadFolder;
            HasActions = t.HasActions;
            Processor = t.Processor;
            Id = t.Id;
        }

        public ProcOutputFilesTaskSpecs(Clarity.DistributedTasks.Task t)
        {
            TypeName = t.TypeName;
            Server = t.Server;
            OutputFiles = t.OutputFiles;
            OutputFolderRoot = "";
            CleanUploadFolder = false;
            HasActions = t.HasActions;
            Processor = t.Processor;
            Id = t.Id;
        }
    }

    public class ProcOutputFilesSpecs
    {
        public ProcOutputFilesSpecs(string artifactPath, bool procWithChunking, bool overrideArchiveWithHost)
        {
            ArtifactPath = artifactPath;
            ProcessWithChunking = procWithChunking;
            OverrideArchiveWithHost = overrideArchiveWithHost;
        }

        public string ArtifactPath { get; }
        public bool ProcessWithChunking { get; }
        public bool OverrideArchiveWithHost { get; }
    }
}
