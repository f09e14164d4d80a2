/*
 * Runs an AutoCAD script, in AutoCAD or the Core Console, as a task plugin. The script can run
 * against input files from a disk folder or a ProjectWise folder, and any output files it writes
 * are collected into a disk folder or uploaded to ProjectWise. CanProcessTask checks whether this
 * server can take the task and stores the task. Initialize and getTaskConfig then fill the private
 * fields that every other helper reads, so they must run before input gathering, script
 * preparation and handleOutput. Input gathering and output handling share the same parameters:
 * input folder, file filter, subfolder flag and output mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clarity.CadCommon;
using Clarity.FileAccessor;
using Clarity.FileAccessor.Models;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.ScriptExtPlugins
{
    internal partial class AutoCADScript : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Artifact folder from the execution context, passed to ParseFolder when the script, input
        /// and output paths are resolved.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Set in Initialize, falling back to a default token that is never cancelled when no extra
        /// data is given.
        /// </summary>
        private CancellationToken _cancelToken;
        /// <summary>
        /// The task being handled, stored by CanProcessTask and used by every helper for parameters
        /// and logging.
        /// </summary>
        private Task _currentTask;
        /// <summary>
        /// Accessor map from the plugin's extra data; CanProcessTask looks up the "PROJECTWISE" key
        /// in this same kind of map.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        private ProjectWiseConnection _projectWiseConnection;

        private string _cadProduct;
        private string _cadVersion;
        /// <summary>
        /// True only when "Use AutoCAD Core Console" is exactly "Yes".
        /// </summary>
        private bool _coreConsole = false;
        private string _scriptPath;

        private bool _usesInputFiles = false;
        private string _inputFolder;
        /// <summary>
        /// ProjectWise output folder or URN; it stays empty unless output goes to ProjectWise.
        /// </summary>
        private string _outputProjectWiseFolder;
        /// <summary>
        /// Passed as the last argument of each ProjectWise upload's parameters.
        /// </summary>
        private bool _versionedFile;

        /// <summary>
        /// Disk output folder; it stays empty unless output goes to disk, and NeedsModifiedScript
        /// depends on whether it is set.
        /// </summary>
        private string _outputFolder;

        private IList<string> _customConfigInfo;
        private string _commandLine;
        private bool _turnOnLogging = false;
        /// <summary>
        /// Timeout in minutes, 5.0 when the parameter is absent.
        /// </summary>
        private double _timeout;

        /// <summary>
        /// Filter text for input file names and extensions, applied by FileFiltersModelData to both
        /// disk and ProjectWise listings.
        /// </summary>
        private string _inputFiles;
        private bool _includeSubFolders;

        private bool _producesOutputFiles = false;
        /// <summary>
        /// When output is produced, exactly one of these two flags is true; with no output files,
        /// both stay false.
        /// </summary>
        private bool _outputTypeProjectWise = false;
        private bool _outputTypeDisk = false;
        /// <summary>
        /// When true, handleOutput collects only files written since the timestamp it is given.
        /// </summary>
        private bool _newOutputFilesOnly = false;

        private string _documentPath;

        public bool CanProcess(string taskType)
        {
            // Matches case-insensitively, so "AutoCADScript" and "autocadscript" both pass.
            return taskType.ToUpper() == "AUTOCADSCRIPT";
        }

        /// <summary>
        /// Pre-claim check. It rejects the task when ProjectWise folders are unreachable, when no
        /// AutoCAD is installed, or when the script is missing or untrusted. It also stores the
        /// task in _currentTask.
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            this._currentTask = t;
            var inputFolder = TaskExtension.GetTaskParameterValue(t, "Input Folder (Optional)");
            // The task is rejected only when extra data exists and lacks a "PROJECTWISE" accessor.
            // With null extra data, ?? true makes the negated test false, so the check passes.
            if (!string.IsNullOrEmpty(inputFolder) && ProjectWiseServerUtils.IsProjectWiseTarget(inputFolder) && !(pluginExtraData?.ProjectFileAccessor.ContainsKey("PROJECTWISE") ?? true))
            {
                t.AddOneTimeClaimMessageToLog(Environment.MachineName,
                    "Unable to connect to ProjectWise on this task server: " + Environment.MachineName);
                return false;
            }

            var outputFolder = TaskExtension.GetTaskParameterValue(t, "Output Folder (Optional)");
            if (!string.IsNullOrEmpty(outputFolder) && ProjectWiseServerUtils.IsProjectWiseTarget(outputFolder) && !(pluginExtraData?.ProjectFileAccessor.ContainsKey("PROJECTWISE") ?? true))
            {
                t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Processor replied that it cannot output to ProjectWise on this task server: " + Environment.MachineName + ".. skipping!");
                return false;
            }

            // The configured launch location is resolved through ParseFolder only when it is
            // non-empty. An empty value is passed on unchanged to IsAnyCADAvailable.
            var launchLocation = Clarity.CadCommon.CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config",t.AddToLog);
            if (!string.IsNullOrEmpty(launchLocation))
            {
                launchLocation = TaskUtilities.ParseFolder(launchLocation, t);
            }

            if (!Clarity.CadCommon.CADPlatformFinder.IsAnyCADAvailable(launchLocation))
            {
                t.AddToLog("Unable to find any AutoCAD installed on this task server: " + Environment.MachineName);
                return false;
            }
            string scriptPath = t.GetParameterValue("Script Path");
            // Here the script path is optional. When it is given, it must exist on this server.
            if (!string.IsNullOrEmpty(scriptPath))
            {
                scriptPath = TaskUtilities.ParseFolder(scriptPath, t);
                if (!File.Exists(scriptPath))
                {
                    t.AddToLog("Unable to find the script path on task server: " + Environment.MachineName);
                    return false;
                }
                // A null manifest skips the check, and a null result from the null-conditional
                // call is not equal to false, so only an explicit false rejects the script.
                if (pluginExtraData?.SecurityManifest != null && pluginExtraData?.SecurityManifest.IsPathInTrustedPaths(scriptPath) == false)
                {
                    t.AddToLog("Security Issue: Unable to run script on task server: " + Environment.MachineName +
                               " - it is not in the trusted path Security Context");
                    return false;
                }
            }
            // After all the environment checks pass, the decision falls to the task type name.
            return CanProcess(t.TypeName);
        }

        private bool NeedsModifiedScript()
        {
            // True only when the task has a user name and either at least one custom configuration
            // entry or a disk output folder. For example, user "u" with output folder "C:\out"
            // gives true; with no logon details it is false regardless.
            return _currentTask.UserLogonDetails != null && !string.IsNullOrEmpty(_currentTask.UserLogonDetails.UserName) &&
                   (_customConfigInfo != null && _customConfigInfo.Count > 0
                    || !string.IsNullOrEmpty(_outputFolder));
        }

        /// <summary>
        /// Returns a copy of the scriptpath we can modify without changing any file attributes on the user's
        /// folder.  If we don't need one, it just returns the original scriptPath..
        /// </summary>
        /// <param name="tmpFolder">The working folder</param>
        /// <returns></returns>
        private string getScriptPath(string tmpFolder)
        {
            if (NeedsModifiedScript())
            {
                // The copy keeps the original file name inside tmpFolder. Because File.Copy is
                // called without overwrite, it throws if that name already exists there.
                string modifiedscript = Path.Combine(tmpFolder, Path.GetFileName(this._scriptPath));
                File.Copy(_scriptPath, modifiedscript);
                return modifiedscript;
            }
            return this._scriptPath.GetFileWithLowerCaseExtension();
        }

        private void addUserInfo(CADManager cm)
        {
            // Nothing is copied or logged when the task has no logon details.
            if (_currentTask.UserLogonDetails != null)
            {
                cm.UserLogonDetails = _currentTask.UserLogonDetails;
                this._currentTask.AddToLog("Processing as user: " + this._currentTask.UserLogonDetails.UserName);
            }
        }

        /// <summary>
        /// Collects the script's output files after a run. They come from files written since
        /// beforeExport, or from every file in outputDir. Each file is uploaded to ProjectWise or
        /// flattened into the disk output folder, and disk results are recorded on the task. The
        /// method returns true whenever it does not throw.
        /// </summary>
        private bool handleOutput(string outputDir, DateTime beforeExport)
        {
            if (!this._producesOutputFiles)
            {
                return true;
            }

            if (string.IsNullOrEmpty(outputDir))
            {
                return true;
            }

            int uploadedCount = 0;
            int step = 0;

            List<string> files = null;
            if (this._newOutputFilesOnly)
            {
                files = TaskUtilities.RetrieveFilesSince(outputDir, beforeExport);
            }
            else
            {
                files = TaskUtilities.RetrieveFiles(outputDir);
            }

            // Having no output files is a failure rather than a no-op. The two messages differ
            // only in whether they tell the user to turn on command logs.
            if (files == null || files.Count == 0)
            {
                if (this._turnOnLogging)
                {
                    throw new ApplicationException(
                        "No output files to process! Check command logs for script details and verify any LSP or external program locations are listed in AutoCAD trusted locations.");
                }
                else
                {
                    throw new ApplicationException(
                        "No output files to process! Turn on command logs for script details and verify any LSP or external program locations are listed in AutoCAD trusted locations.");
                }
            }

            foreach (var file in files)
            {
                // Step is pre-incremented, so five files log as "1/5" through "5/5". The suffix
                // depends only on whether the ProjectWise folder is a ProjectWise target.
                _currentTask.AddToLog(string.Format("Processing output file {0}/{1} - {2}{3}", ++step, files.Count, file,
                                          ProjectWiseServerUtils.IsProjectWiseTarget(this._outputProjectWiseFolder) ? "(ProjectWise)" : ""));
                if (this._outputTypeProjectWise && ProjectWiseServerUtils.IsProjectWiseTarget(this._outputProjectWiseFolder))
                {
                    // The upload target is the ProjectWise folder joined with the local file's
                    // name, so subfolder structure is not kept.
                    var target = Path.Combine(this._outputProjectWiseFolder, Path.GetFileName(file));
                    //File should exist
                    if (!File.Exists(file))
                    {
                        // After this log line the upload below is still attempted for the file.
                        _currentTask.AddToLog("Output File " + file + " does not exist and cannot be pushed to ProjectWise!");
                    }

                    var uploadParams = new ProjectWiseUploadOptions.ClarityUploadParameters(file, target, false, false,
                        this._versionedFile);
                    var uploadSuccesful = ProjectWiseUploadUtils.doProjectWiseFileUpload(this._projectWiseConnection, this._currentTask.AddToLog, uploadParams);
                    if (!uploadSuccesful)
                    {
                        _currentTask.AddToLog("Unable to upload " + Path.GetFileName(file) + ".");
                    }
                    else
                    {
                        // Counts successes for the pass/fail check after the loop.
                        ++uploadedCount;
                    }
                }
                else
                {
                    var target = file;
                    // Trailing separators are trimmed before comparing, so "C:\out\" and "C:\out"
                    // count as the same folder. The comparison is an exact, case-sensitive string
                    // match against _outputFolder, not against outputDir.
                    if (Path.GetDirectoryName(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) !=
                        this._outputFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    {
                        _currentTask.AddToLog("Moving Output File " + file + " in subfolder.");

                        // Example: "C:\out\sub\a.dwg" with output folder "C:\out" becomes
                        // "C:\out\a.dwg". Any existing file there is deleted first, and the
                        // original is deleted only after the copy succeeds.
                        target = Path.Combine(this._outputFolder, Path.GetFileName(target));
                        target.DeleteIfExists();
                        File.Copy(file, target, true);
                        file.DeleteIfExists();
                        _currentTask.AddToLog("Cleaning Output File " + Path.GetDirectoryName(file) + " in subfolder.");
                        // The source subfolder is removed only once it holds no files or folders.
                        if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)).Any())
                        {
                            Path.GetDirectoryName(file).DeleteDirectory();
                        }
                    }
                    // Disk results are added to the task's output list, including files that were
                    // already at the top level. ProjectWise uploads are not added.
                    this._currentTask.OutputFiles.Add(target);
                }
            }

            if (this._outputTypeProjectWise)
            {
                // Throws when the folder is not a ProjectWise target or nothing was uploaded. For
                // example, 3 of 5 uploaded logs "3/5 files", while 5 of 5 logs nothing extra.
                if (!ProjectWiseServerUtils.IsProjectWiseTarget(this._outputProjectWiseFolder) || uploadedCount == 0)
                {
                    throw new ApplicationException("No output files could be pushed to ProjectWise!");
                }

                if (uploadedCount > 0 && uploadedCount < files.Count)
                {
                    _currentTask.AddToLog(string.Format("Task Result: {0}/{1} files uploaded to ProjectWise.", uploadedCount, files.Count));
                }
            }

            return true;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the plugin's description with the host: capability name, XML
            // configuration, scopes, help path and description text. It is marked as supporting
            // post-task actions, security-aware, and tied to DWG files.
            plugIn.Set(GetCapabilities(), GetConfiguration(),
                GetSupportedScopes(),
                "Runs a AutoCAD script file in AutoCAD or Acad Core Console." +
                " Script files can optionally run against one or more input file.  If the script produces output files, they can be" +
                " processed in Post Task Actions.", GetHelpURL(),
                supportsPostAction: true, hasUserSpecificResources: "", platformParams: null, platforms: getSupportedPlatforms(),
                category: "Custom", displayName: "AutoCAD Script", isSecurityAware: true, extensions: "DWG");
        }

        private string getSupportedPlatforms()
        {
            return PlugIn.defaultWindowsPlatform;
        }

        public string[] GetCapabilities()
        {
            return new[] { "AutoCADScript" };
        }

        public string GetHelpURL()
        {
            // Help path relative to the help root, with "&" and "/" URL-encoded.
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FAutoCAD_Script_Task.htm";
        }

        public string GetConfiguration()
        {
            try
            {
                // Reads the parameter definition XML embedded in this assembly.
                var assembly = Assembly.GetExecutingAssembly();
                string data;
                using (var sr = new StreamReader(assembly.GetManifestResourceStream(
                    "Clarity.ScriptExtPlugins.AutoCADScriptConfig.xml")))
                {
                    data = sr.ReadToEnd();
                }
                return data;
            }
            catch (Exception)
            {
                // Any failure, including a missing resource that yields a null stream, returns
                // null instead of throwing.
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            // Comma-separated list of the scopes the task can run in.
            return "File, Project";
        }

        /// <summary>
        /// Stores the host context before processing. The context must be non-null, while extraData
        /// may be null, in which case the accessor map is null and the token is the default.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            this._projectFileAccessor = extraData?.ProjectFileAccessor;
            this._artifactFolder = context.ArtifactFolder;
            this._cancelToken = extraData?.CancelToken ?? default (CancellationToken);
            this._documentPath = context.ActiveDocument;
        }

        private void checkTaskKilled()
        {
            // Throws OperationCanceledException once cancellation is requested; with the default
            // token it never throws.
            _cancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Returns the disk input files to run the script on. It returns an empty list when no
        /// input folder is set. A missing folder or a filter that removes everything throws
        /// ClarityException with NoFilesToProcess, and an empty folder throws ApplicationException.
        /// </summary>
        private List<string> gatherFilesFromDisk()
        {
            if (string.IsNullOrEmpty(this._inputFolder))
            {
                return new List<string>();
            }

            if (!Directory.Exists(this._inputFolder))
            {
                throw new ClarityException("Input folder '" + this._inputFolder + "' was not found on disk. Check task parameters.", ClarityErrorCode.NoFilesToProcess);
            }

            // "*.*" lists every file; subfolders are searched only when "Include Input Subfolders"
            // was "Yes".
            var files = Directory.GetFiles(this._inputFolder, "*.*",
                _includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
            {
                throw new ApplicationException("Input folder : " + this._inputFolder + " is empty!");
            }

            FileFiltersModelData filter = new FileFiltersModelData(msg => _currentTask.AddToLog(msg));
            var filteredFiles = filter.filterForExtensionsAndFiles(files.ToList(), this._inputFiles);
            if (filteredFiles.Count == 0)
            {
                throw new ClarityException("All file were filtered out of the input folder! Check task parameters.", ClarityErrorCode.NoFilesToProcess);
            }

            // The read-only flag is cleared so the script can save the inputs. One failure stops
            // clearing the remaining files but is only logged, and the filtered list is still
            // returned.
            try
            {
                foreach (var file in filteredFiles)
                {
                    file.RemoveReadOnly();
                }
            }
            catch (Exception ex)
            {
                this._currentTask.AddToLog("Unable to remove read-only from input files. Details : " + ex.Message + ".");
            }

            return filteredFiles;
        }

        /// <summary>
        /// Lists the ProjectWise input folder, filters it like the disk path, and downloads each
        /// document flat into tmpFolder. It returns only local paths that exist after their
        /// retries; documents that fail are logged and skipped, not thrown.
        /// </summary>
        private List<string> downloadFromProjectWise(string tmpFolder, ProjectWiseConnection pwiseSettings)
        {
            var fileDownload = pwiseSettings.fileAccessor;

            var downloadedDocs = new List<string>();


            this._currentTask.AddToLog("Getting ProjectWise File list...");
            var folderContents = new List<FileAccessorModelData>();
            var query = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(fileDownload);
            // The accessor must support folder queries; otherwise nothing can be listed.
            if (query == null)
            {
                throw new ApplicationException("Unable to query folders or files in ProjectWise!");
            }
            if (!query.GetFiles(this._inputFolder, this._includeSubFolders, folderContents))
            {
                throw new ApplicationException("Unable to get files in ProjectWise download path: " + this._inputFolder + "!  Details: " +
                                               fileDownload.LastErrorMsg);
            }

            if (folderContents.Count == 0)
            {
                throw new ApplicationException("Input folder : " + this._inputFolder + " is empty!");
            }

            FileFiltersModelData filter = new FileFiltersModelData(msg => _currentTask.AddToLog(msg));
            folderContents =
                filter.filterForExtensionsAndFiles(folderContents, this._inputFiles);

            if (folderContents.Count == 0)
            {
                throw new ClarityException("All file were filtered out of the input folder! Check task parameters.", ClarityErrorCode.NoFilesToProcess);
            }

            int step = 0;
            foreach (var doc in folderContents)
            {
                this._currentTask.LogWithTime($"Downloading {++step}/{folderContents.Count} - {doc.Name} document");

                // The empty-name check runs after the progress line, so a nameless entry still
                // counts toward the step numbering.
                if (string.IsNullOrEmpty(doc.Name))
                {
                    this._currentTask.AddToLog("ProjectWise file api returned empty name!  Skipping!");
                    continue;
                }

                // Local files are named by file name only; an existing file with that name in
                // tmpFolder is deleted before downloading.
                var downloadedDoc = Path.Combine(tmpFolder, Path.GetFileName(doc.Name));
                var fromPath = getFromPath(doc, pwiseSettings);
                if (File.Exists(downloadedDoc))
                {
                    downloadedDoc.DeleteIfExists();
                }

                this._currentTask.AddToLog("Downloading " + fromPath + " to " + downloadedDoc);
                // Up to 4 attempts. Any non-empty result ends the loop at once, and the 500 ms
                // wait happens only after an empty result. After 4 empty results, the File.Exists
                // check below decides.
                const int RETRY_MAX = 4;
                for (int count = 1; count <= RETRY_MAX; count++)
                {
                    var allDownloaded = fileDownload.Download(new DownloadData(fromPath, downloadedDoc,
                        null, false, false, null, _currentTask.AddToLog));
                    if (allDownloaded.Count > 0)
                    {
                        //In this case we may have downloaded an xref with the same extension
                        //so we have to rename the file.
                        if (allDownloaded.First.ToUpper() !=
                            downloadedDoc.ToUpper())
                        {
                            if (Path.GetFileName(allDownloaded.First) ==
                                Path.GetFileName(downloadedDoc))
                            {
                                break;
                            }
                            else
                            {
                                downloadedDoc = allDownloaded.First;
                            }

                            break;
                        }

                        // Reached when the first returned path equals the expected one, ignoring
                        // case.
                        this._currentTask.AddToLog(downloadedDoc +
                                                   " file already exists in the downloaded files. Assuming that downloaded file is the same as expected.");

                        break;
                    }

                    System.Threading.Thread.Sleep(500);
                    _currentTask.AddToLog(count + " try downloading from ProjectWise to destination : " + downloadedDoc);
                }

                // A document that is still missing locally is left out of the result, and the
                // remaining documents continue.
                if (!File.Exists(downloadedDoc))
                {
                    this._currentTask.AddToLog(
                        "Downloaded ProjectWise file  :" + downloadedDoc + " doesn't exist!  Skipping script run for this file.");
                    continue;
                }

                downloadedDocs.Add(downloadedDoc);
            }

            // Second pass only logs what was downloaded; it does not change the returned list.
            foreach (var filename in downloadedDocs)
            {
                if (!File.Exists(filename))
                {
                    this._currentTask.AddToLog($"Unable to find downloaded ProjectWise file {Path.GetFileName(filename)}");
                    continue;
                }

                this._currentTask.AddToLog($"Downloaded {Path.GetFileName(filename)}");
            }

            return downloadedDocs;
        }

        private string getFromPath(FileAccessorModelData doc, ProjectWiseConnection pwSettings)
        {
            // Splits the document's folder on the platform separator, ignoring empty segments, so
            // only its first segment is compared below.
            var splitPath = doc.FolderPath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            int pwFolders = 0;

            var pwFolder = "";
            if (pwSettings.FolderPath != null)
            {
                // Builds a prefix from the connection's configured folder segments, collecting
                // them until one equals the document's first folder. Example: configured
                // ["Root","Proj"] with document folder "Proj\Sub" gives prefix "Root\".
                foreach (var folder in pwSettings.FolderPath)
                {
                    pwFolders = 0;
                    if (folder == splitPath[0])
                    {
                        break;
                    }

                    pwFolder += folder + "\\";
                    ++pwFolders;
                }
            }

            // With server "S" and data source "D", the example above becomes
            // "pw:\\S:D\Root\Proj\Sub".
            var linkFromPath = $"pw:\\\\{pwSettings.Server}:{pwSettings.DataSource}\\";
            linkFromPath += pwFolder + doc.FolderPath;

            // The document name is appended only when the link does not already end with it.
            if (linkFromPath.EndsWith(doc.Name))
            {
                return linkFromPath;
            }
            return Path.Combine(linkFromPath, doc.Name);
        }

        private void validateTargetFolder()
        {
            // Only a disk output folder is validated; ProjectWise output skips this.
            if (string.IsNullOrEmpty(this._outputFolder))
            {
                return;
            }

            // Blocked system locations are rejected before the writability test.
            if (SecDefinition.IsBlockedDir(this._outputFolder, (m) => _currentTask.AddToLog(m, false)))
            {
                throw new ApplicationException("The destination folder: " + this._outputFolder + " is protected. Tasks cannot run against protected folder locations.");
            }

            this._outputFolder.TestWritable();
        }

        private void getTaskConfig()
        {
            // Input and output folders are reset to empty first, so branches not taken below leave
            // them empty rather than holding earlier values.
            const string blankEntry = "";
            this._outputFolder = blankEntry;
            this._inputFolder = this._outputProjectWiseFolder = blankEntry;

            this._cadProduct = this._currentTask.GetParameterValue("AutoCAD Product");
            this._cadVersion = this._currentTask.GetParameterValue("AutoCAD Version");
            // Yes/No parameters are compared with "Yes" exactly; any other text counts as No.
            this._coreConsole = this._currentTask.GetParameterValue("Use AutoCAD Core Console", "No") == "Yes";
            this._scriptPath = this._currentTask.GetParameterValue("Script Path");
            // Resolved with the artifact folder, so the script path can refer to artifact
            // locations.
            this._scriptPath = TaskUtilities.ParseFolder(this._scriptPath, this._currentTask, this._artifactFolder);

            this._usesInputFiles = TaskExtension.GetTaskParameterValue(this._currentTask, "Script Uses Input Files", "No") == "Yes";
            if (this._usesInputFiles)
            {
                this._inputFolder = this._currentTask.GetParameterValue("Input Folder");
                this._inputFolder = this._inputFolder.Trim();
                this._inputFolder = TaskUtilities.ParseFolder(this._inputFolder, this._currentTask, this._artifactFolder);
                this._inputFiles = this._currentTask.GetParameterValue("Input File(s)");

                if (!string.IsNullOrEmpty(this._inputFolder))
                {
                    // The subfolder option is read only when an input folder is given; otherwise
                    // it is forced to false.
                    this._includeSubFolders = this._currentTask.GetParameterValue("Include Input Subfolders", "No") == "Yes";
                }
                else
                {
                    this._includeSubFolders = false;
                }
            }

            // One parameter selects the output mode. "No Output Files" (the default) means none,
            // "Output To ProjectWise" means ProjectWise, and any other value means disk.
            this._producesOutputFiles = this._currentTask.GetParameterValue("Script Produces Output Files", "No Output Files") != "No Output Files";
            if (this._producesOutputFiles)
            {
                this._outputTypeProjectWise = this._currentTask.GetParameterValue("Script Produces Output Files", "No Output Files") == "Output To ProjectWise";
                this._outputTypeDisk = !this._outputTypeProjectWise;

                if (this._outputTypeProjectWise)
                {
                    this._outputProjectWiseFolder = this._currentTask.GetParameterValue("ProjectWise Folder Or URN");
                    this._outputProjectWiseFolder = this._outputProjectWiseFolder.Trim();
                    this._outputProjectWiseFolder = TaskUtilities.ParseFolder(this._outputProjectWiseFolder, this._currentTask, this._artifactFolder);
                    this._versionedFile = this._currentTask.GetParameterValue("Versioned File", "No") == "Yes";

                    // The emptiness check runs after ParseFolder, so a value that resolves to
                    // empty is also rejected.
                    if (string.IsNullOrEmpty(this._outputProjectWiseFolder))
                    {
                        throw new ApplicationException("No ProjectWise Output folder specified in the parameters!");
                    }
                }
                else
                {
                    this._outputFolder = this._currentTask.GetParameterValue("Output Folder");
                    this._outputFolder = this._outputFolder.Trim();
                    this._outputFolder = TaskUtilities.ParseFolder(this._outputFolder, this._currentTask, this._artifactFolder);
                    if (string.IsNullOrEmpty(this._outputFolder))
                    {
                        throw new ApplicationException("No Output folder specified in the parameters!");
                    }
                    // The disk output folder is created here, before the script path checks at the
                    // end of this method.
                    this._outputFolder.ExistsOrCreateFolder();
                }

                // The default "New Only" makes handleOutput keep only files written during the
                // run.
                this._newOutputFilesOnly = TaskExtension.GetTaskParameterValue(this._currentTask, "Included Output Files", "New Only") ==
                                      "New Only";
            }

            this._customConfigInfo = this._currentTask.GetParamStringList("Custom Configuration Info (Optional)");
            this._commandLine = TaskExtension.GetTaskParameterValue(this._currentTask, "Command Line (Optional)");
            this._turnOnLogging = TaskExtension.GetTaskParameterValue(this._currentTask, "Turn On Logging", "No") == "Yes";
            // Defaults to 5.0 minutes when the parameter is not given.
            this._timeout = this._currentTask.GetParameterDouble("Timeout (Minutes)", 5.0);

            // The script path is mandatory at run time, unlike in CanProcessTask. The check comes
            // last, so the other fields are already set when it throws.
            if (string.IsNullOrEmpty(this._scriptPath))
            {
                throw new ApplicationException("You must specify a script path!");
            }

            if (!File.Exists(this._scriptPath))
            {
                throw new ApplicationException("Script path: " + this._scriptPath + " doesn't exist!");
            }
        }
        
        /// <summary>
        /// Writes a message to the current task's log, so _currentTask must be set first.
        /// </summary>
        private void log(string msg)
        {
            _currentTask.AddToLog(msg);
        }
    }
}
