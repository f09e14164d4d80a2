using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.Utilities;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Environment = System.Environment;
using System.Text.RegularExpressions;

namespace DalviVia
{
    /// <summary>
    /// Created to do the processing of output files since there is a separate spec for it.
    /// Having this cutout will help when handling the logic for the cloud in future steps.
    /// </summary>
    class ProcessOutputFiles
    {
        private ProcOutputFilesTaskSpecs _ts;
        private string _artifactPath;
        private IList<string> _outputFiles;
        private readonly Action<string, bool> _log;
        private readonly ITaskManager _manager;
        private readonly bool _overrideArchiveWithHostUNC;
        private readonly bool _processOutputFilesWithChunking;
        public bool CleanBeforeUpload { get; set; }

        public ProcessOutputFiles(ProcOutputFilesTaskSpecs ts, ITaskManager mgr, ProcOutputFilesSpecs outputFilesSpecs, Action<string, bool> log)
        {
            _ts = ts;
            _artifactPath = outputFilesSpecs.ArtifactPath;
            _outputFiles = ts.OutputFiles;
            _processOutputFilesWithChunking = outputFilesSpecs.ProcessWithChunking;
            if(_processOutputFilesWithChunking)
            {
                log?.Invoke("Setting is enabled for to split large files into multiple uploaded segments.", false);
            }

            CleanBeforeUpload = ts.CleanUploadFolder;

            _log = log;
            _manager = mgr;
            _overrideArchiveWithHostUNC = outputFilesSpecs.OverrideArchiveWithHost;
        }

        private void logIfPostTaskActionsMightFail()
        {
            // In case we are having trouble with Post Task Actions, tell the user why:
            if (_outputFiles.Count <= 0)
            {
                return;
            }
            if (_outputFiles[0].ToLower().StartsWith(_artifactPath.ToLower()))
            {
                return;
            }
            if (SysIOExtension.IsUnc(_outputFiles[0]))
            {
                return;
            }
            _log("NOTE: Clarity Post Task Actions running on the host may have trouble processing output files that are written to a local folder on " + Environment.MachineName + "." + Environment.NewLine + " Verify the path is either accessible to the Clarity Host machine OR a subdirectory of the Task Server artifact path. Artifact path can be specified by the '[artifactfolder]' keyword", true);
        }

        /// <summary>
        /// If we're backing up to the artifact folder, we need to add that as part of the path for processing output files.
        /// </summary>
        internal void moveOutputFileListToArtifact(Telsavia.PluginAPI.Task t, string newPath)
        {
            List<string> changedPaths = new List<string>();
            foreach (var filePath in _outputFiles)
            {
                if (!File.Exists(filePath))
                {
                    // Output files are already in the artifact, so this is either a directory or some other path
                    // that the plugin published previously
                    string pathInArtifact = Path.Combine(newPath, Path.GetFileName(filePath));
                    changedPaths.Add(pathInArtifact);
                }
                else
                {
                    changedPaths.Add(filePath);
                }
            }

            _outputFiles = changedPaths;
            t.OutputFiles.Clear();
            foreach (string newPathItem in _outputFiles)
            {
                t.OutputFiles.Add(newPathItem);
            }
        }

        internal void processOutputFiles()
        {
            if (_outputFiles == null || _outputFiles.Count == 0)
            {
                // NO OUTPUT FILES!!!
                return;
            }

            _log("There are " + _outputFiles.Count.ToString() + " output files...", false);

            TaskManager.UploadDestinationEnum ud = _ts.TypeName.ToUpper().Contains("BACKUP") ? TaskManager.UploadDestinationEnum.Backups : TaskManager.UploadDestinationEnum.Artifact;

            // Send the root folder so we can force the new output root folder to be the originally specified folder
            // instead of artifactpath\GUID it might be on the processing computer.
            sendRootFolders();

            // For some reason the backups are not where they are expected to be.
            // If the processor is the same as the AO server, no need
            // to redo it.
            string curProc = "";
            if (isOnCurrentServer(out curProc))
            {
                // no need to repackage and upload on the same machine
                return;
            }

            _log("Uploading files from " + curProc + " to " + _ts.Server, false);

            // if they are not all going to the same location, or they are chunking, we have to batch them up into folders
            var pathToFilesMap = new Dictionary<string, List<string>>();

            foreach (var f in _outputFiles)
            {
                if(_overrideArchiveWithHostUNC && f.IsUnc())
                {
                    _log("Do not need to upload a file overriden by host UNC path: " + f, false);
                    continue;
                }

                if (f.StartsWith(@"\\"))
                {
                    _log("Do not need to upload files with UNC path: " + f, false);
                    continue;
                }

                var folder = Path.GetDirectoryName(f);

                if (ud == TaskManager.UploadDestinationEnum.Artifact)
                {
                    folder = getSubPathRoot(f);

                    // need to deal with the ArtifactSubOutputFolder stuff
                    var re = new Regex(@"(" + Regex.Escape(Path.GetTempPath()) + @"[0-9]{18})(.+)");
                    var m = re.Match(folder);
                    if (m.Success)
                    {
                        folder = m.Groups[2].Value;
                    }

                    // BUG!  Output files are not always in the artifact folder.  Only upload if the file is there.
                    // We can't know exactly where to put the files if they are not in the output folder root, so just skip
                    // those files for now and let the publish plugin handle it some other way.

                    // This is happening with the large file chunks. They are not directly in the artifact folder. 
                    // We SHOULD allow it to proceed and have these files copy BUT NOT have any path root functionality for them.
                    if (!f.ToLower().StartsWith(_artifactPath.ToLower()) && !m.Success)
                    {
                        // This could be the problem described in https://kb.autodesk.com/support/clarity/sfdcarticles/#!KCS_Article/Clarity-Advanced-DWF-Output-RvtLink-Files-Each-Output-File-Gets-Separate-Subfolder
                        _log("Skip file upload for file that is not found in the artifact path: " + f, false);
                        continue;
                    }


                    // No matter how the output files were specified, we need to make sure to strip the leading path slash, otherwise we get
                    // folders combined as something like:
                    // '\2012_42341_008_114171b4-9df6-4d58-8566-a9b2aca2fc9b\2012_42341_008_A212.dwg'
                    // instead of
                    // '2012_42341_008_A212.dwg'
                    folder = folder.TrimStart(new char[] { '\\' });
                }
                else
                {
                    // Instead of using the subproot/folder structure, put all backups in the root backups folder
                    folder = String.Empty;
                }

                if (!pathToFilesMap.ContainsKey(folder))
                {
                    pathToFilesMap.Add(folder, new List<string>());
                }
                pathToFilesMap[folder].Add(f);
            }

            // Report
            foreach (KeyValuePair<string, List<string>> pair in pathToFilesMap)
            {
                _log("Uploading to folder: " + pair.Key, false);
                foreach (string s in pair.Value)
                {
                    _log("  " + s, false);
                }
            }

            // Check to see if we are running some plugin post task actions, if so, tell the user what is likely to go wrong!
            if (pathToFilesMap.Count > 0)
            {
                logIfPostTaskActionsMightFail();
            }

            foreach (KeyValuePair<string, List<string>> pair in pathToFilesMap)
            {
                string t = string.Format("Uploading {0} files to {1}", pair.Value.Count, _ts.Server);
                if (!_ts.HasActions)
                {
                    t += " (async)";
                }
                _log("Uploading " + pair.Value.Count + " files to " + pair.Key, false);
                _log(t, false);
                // clean upload folder first, if not backups
                if (CleanBeforeUpload && ud != TaskManager.UploadDestinationEnum.Backups)
                {
                    CleanUpload(pair);
                }
                // If there are actions, i.e. widgets or links, we want to wait for the upload to complete, 
                // because the host will attempt to push the link/widget to the user immediately
                // and if the files aren't there yet, the link will break.

                // If no actions, do an async upload.

                // Start upload
                // Check if the manager type is UploadOnPrem
                IUploadOnPrem uploadManager = null;
                if (_manager is IUploadOnPrem)
                {
                    uploadManager = _manager as IUploadOnPrem;
                }

                if (uploadManager == null)
                {
                    throw new ApplicationException("We are in the ProcessOutputFiles for on-prem, but perhaps in a Cloud Task? We shouldn't be here!");
                }

                try
                {
                    if (_ts.HasActions)
                    {
                        if(_processOutputFilesWithChunking)
                        {
                            _log?.Invoke("Process Output in separate pieces if necessary. This output will be used for Task Actions and Delivery.", false);
                            uploadManager.UploadFilesInChunks(ud, pair.Value.ToArray(), pair.Key);
                        }
                        else
                        {
                            _log?.Invoke("Process Output in one upload with Task Actions. This output will be used for Task Actions and Delivery.", false);

                            uploadManager.UploadFiles(ud, pair.Value.ToArray(), pair.Key);
                        }
                    }
                    else
                    {
                        if (_processOutputFilesWithChunking)
                        {
                            _log?.Invoke("Process Output in separate pieces if necessary.", false);
                            uploadManager.UploadFilesInChunksAsync(ud, pair.Value.ToArray(), pair.Key);
                        }
                        else
                        {
                            _log?.Invoke("Process Output in one upload with Task Actions", false);
                            uploadManager.UploadFilesAsync(ud, pair.Value.ToArray(), pair.Key);

                        }
                    }
                }
                catch (Exception ex)
                {
                    _log("Error uploading file folder: " + ex.GetType().Name + ": " + ex.Message, false);
                    if (ex.InnerException != null)
                    {
                        _log(" ==> Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, false);
                    }
                    _log("Stack: " + ex.StackTrace, false);
                    string newEx = string.Format("Error uploading {0} files to {1}", pair.Value.Count, pair.Key);
                    if (_ts.HasActions)
                    {
                        newEx += " for Task Actions";
                    }
                    else
                    {
                        newEx += " for Artifact Delivery";
                    }
                    newEx = newEx + Environment.NewLine + ex.Message;
                    throw new ClarityException(newEx, ClarityErrorCode.FolderStructureBroken, Telsavia.PluginAPI.Task.TargetErrorType.MainFile);
                }
            }
            if (isOnCurrentServer(out curProc) && ud == TaskManager.UploadDestinationEnum.Artifact)
            {
                return;
            }

            // Clean up the filelist since we don't need that information to send to the clients
            stripOutputFiles(_artifactPath);
        }

        /// <summary>
        /// Attempts to cleanup the path we are about to output the files to.  If this fails, log a note, and keep going.
        /// </summary>
        /// <param name="pair"></param>
        private void CleanUpload(KeyValuePair<string, List<string>> pair)
        {
            // This operation may fail, so note it and move on!
            try
            {
                _log("Cleaning existing folder: " + pair.Key, false);
                _manager.CleanUploadLocation(TaskManager.UploadDestinationEnum.Artifact, pair.Key);
            }
            catch (Exception ex)
            {
                _log("Error cleaning folder: " + ex.GetType().Name + ": " + ex.Message, true);
            }
        }

        private bool isOnCurrentServer(out string curProc)
        {
            // This will work for the Revit plugin at least. AO doesn't specify the Processor
            curProc = Environment.MachineName;
            if (_ts.Processor != null)
            {
                curProc = _ts.Processor;
                if (curProc.Contains(@"\"))
                {
                    curProc = curProc.Substring(0, curProc.IndexOf(@"\"));
                }
            }

            if (_ts.Server.ToUpper() == curProc.ToUpper())
            {
                _log("The files are already on the server - no need to upload.", false);
                stripOutputFiles(_artifactPath);
                return true;
            }
            return false;
        }

        private string getSubPathRoot(string filePath)
        {
            string folder = filePath;
            if (File.Exists(filePath))
            {
                folder = Path.GetDirectoryName(filePath);
            }

            if (folder.StartsWith(_artifactPath))
            {
                folder = folder.Substring(_artifactPath.Length);
            }
            else if (!string.IsNullOrEmpty(_ts.OutputFolderRoot) && folder.StartsWith(_ts.OutputFolderRoot))
            {
                folder = folder.Substring(_ts.OutputFolderRoot.Length);
            }

            folder = folder.TrimStart(new char[] { '\\' });
            return folder;
        }

        private void sendRootFolders()
        {
            if (_ts.OutputFiles == null || _ts.OutputFiles.Count == 0)
            {
                return;
            }

            // Look for the common root in all files and send it over...
            // BACKGROUND: the issue is where there is one output at the top level and another in a subfolder, the temp root gets skipped 
            // and the files get shuffled
            _log("Sending root folders from " + _ts.OutputFiles.Count.ToString() + " file path(s)", false);
            for (int i = 0; i < _ts.OutputFiles.Count; i++)
            {
                string p = _ts.OutputFiles[i];
                // If the OutputFolderRoot is not specified there's no need to re-create a subfolder structure (so the path root is exactly same as output folder root)
                if (!string.IsNullOrEmpty(_ts.OutputFolderRoot))
                {
                    if (p.StartsWith(_artifactPath))
                    {
                        _manager.SendOutputFolderRoot(_ts.Id, getSubPathRoot(p));
                    }
                    else
                    {
                        // schema-based tasks use different output root folders, which is ok, no need to resort them.
                        _manager.SendOutputFolderRoot(_ts.Id, _ts.OutputFolderRoot);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Once we've copied the files to the prod share, we have to remove the leading path from the file name in the TASK
        /// If we don't, when the client connects and gets the de-duplicated files list, it'll have paths like /2012_42341_008_2012_42341_008_TestPanel1_100.2012-06-01_C5C41C5C-5C19-4E8A-A867-B9710EDB6BF4.pdf
        /// instead of having paths like 2012_42341_008_TestPanel1_100.2012-06-01_C5C41C5C-5C19-4E8A-A867-B9710EDB6BF4.pdf</summary>
        private void stripOutputFiles(string artifactPath)
        {
            if (_ts.OutputFiles == null || _ts.OutputFiles.Count == 0)
            {
                return;
            }

            TaskManager.UploadDestinationEnum ud = _ts.TypeName.ToUpper().Contains("BACKUP") ? TaskManager.UploadDestinationEnum.Backups : TaskManager.UploadDestinationEnum.Artifact;
            string artifactPathTrimmed = artifactPath.TrimEnd(new char[] { '\\' });
            string backupPath = _manager.GetSettingsMgr().LookupServerSetting("Backups Location");
            _log("Stripping the artifact path from " + _ts.OutputFiles.Count.ToString() + " file path(s)", false);
            Regex re = new Regex(Regex.Escape(artifactPathTrimmed), RegexOptions.IgnoreCase);
            // Calculate the output path root in terms of the folder, which is the output root, AND all folders in the root!
            for (int i = 0; i < _ts.OutputFiles.Count; i++)
            {
                _log("  Before: " + _ts.OutputFiles[i], false);
                if (ud == TaskManager.UploadDestinationEnum.Artifact)
                {
                    _ts.OutputFiles[i] = re.Replace(_ts.OutputFiles[i], @".");
                }
                else
                {
                    _ts.OutputFiles[i] = Path.Combine(backupPath, Path.GetFileName(_ts.OutputFiles[i]));
                }
                _log("  After: " + _ts.OutputFiles[i], false);
            }
        }
    }
}
