/*
 * Implements a plugin task that moves files between an Egnyte folder and either a network folder
 * or a ProjectWise location, in synchronize, upload-only or download-only mode. Initialize
 * captures the cancel token and artifact folder, and getTaskConfig turns the current task's
 * parameters into the fields that createAllFolders, synchFiles and simpleDownload read, so
 * _currentTask must be set and getTaskConfig run before those methods. The sync methods act on
 * file and folder lists whose Status values come from the sync comparison, and they may stage
 * downloads in a temporary folder before zipping or pushing to ProjectWise. When _inParallel is
 * set, per-file work runs concurrently, so counters use Interlocked and folder creation goes
 * through _folderCreationLock.
 */
using Telsavia.PluginAPI;
using Clarity.FileAccessor;
using Clarity.FileSync;
using Dalrafen.FileSync;
using TaskErrorCodes = Clarity.PluginAPI.TaskErrorCodes;
using Clarity.PluginAPI;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Clarity.Integrations
{
    partial class EgnyteSync : Telsavia.PluginAPI.ITaskProcessor, Telsavia.PluginAPI.IWindowsPlugIn
    {

        /// <summary>
        /// Artifact folder from the execute context, passed to destination parsing and validation
        /// in getDestinationPath and getTaskConfig.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Destination root after FileSyncPathUtils.validateSyncTarget: a network folder, or a
        /// ProjectWise path or URN, depending on _destinationType.
        /// </summary>
        private string _destinationPath;
        /// <summary>
        /// Egnyte folder normalized to forward slashes with no leading or trailing slash, e.g.
        /// "\Projects\A\" becomes "Projects/A".
        /// </summary>
        private string _egnyteFolder;
        private FileSyncLocationConsts.LocationType _destinationType;
        /// <summary>
        /// Token read by checkTaskKilled; cancellation surfaces as an exception thrown out of the
        /// running sync.
        /// </summary>
        private CancellationToken _cancelToken;
        /// <summary>
        /// Defaults to SynchronizeFiles when the task has no "Synchronize Option" parameter.
        /// </summary>
        private FileSyncLocationConsts.SynchOption _synchOption;
        /// <summary>
        /// Task whose parameters drive the configuration and whose log receives every progress
        /// message.
        /// </summary>
        private Telsavia.PluginAPI.Task _currentTask;
        private OAuth.ITokenDataAccess _oAuthTokenAccess;
        /// <summary>
        /// Filter built in getTaskConfig from the wildcards and the date filter; both filter
        /// helpers at the end apply this same schema.
        /// </summary>
        private FileSyncFilterSchema _filterSchema;

        /// <summary>
        /// Taken from the plugin extra data in Initialize; null when no extra data is supplied.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;

        /// <summary>
        /// A non-null connection switches the sync methods onto their ProjectWise branches;
        /// synchFiles also requires the destination type to be ProjectWise.
        /// </summary>
        private ProjectWiseConnection _projectWiseConnection = null;

        /// <summary>
        /// When true, both the Egnyte listing and the destination search recurse into subfolders.
        /// </summary>
        private bool _includeSubfolders;
        /// <summary>
        /// Zip mode: downloads are staged in the temporary folder and packed into one archive, and
        /// upload-only runs send a single zip to Egnyte.
        /// </summary>
        private bool _createZip;
        /// <summary>
        /// True for any "Create Subfolders" value other than "No".
        /// </summary>
        private bool _createSubfolders;
        /// <summary>
        /// When true, per-file lambdas run through Parallel.ForEach instead of a plain loop.
        /// </summary>
        private bool _inParallel;
        /// <summary>
        /// True only for "Yes (Including empty folders)", so it is never true while
        /// _createSubfolders is false.
        /// </summary>
        private bool _createEmptyFolders;
        #region IMPLEMENT Telsavia.PluginAPI.TaskProcessor

        /// <summary>
        /// Matches case-insensitively by upper-casing, so "EgnyteSync" and "egnytesync" both
        /// qualify.
        /// </summary>
        bool Telsavia.PluginAPI.ITaskProcessor.CanProcess(string taskType)
        {
            return taskType.ToUpper() == "EGNYTESYNC";
        }

        /// <summary>
        /// Implements the <c>CanProcessTask</c> method.
        /// </summary>
        /// <param name="t">The task to process.</param>
        /// <param name="pluginExtraData">Extra data for the plugin.</param>
        /// <returns></returns>
        bool Telsavia.PluginAPI.ITaskProcessor.CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            // Decides only on the task's type name; the plugin extra data plays no part.
            return ((Telsavia.PluginAPI.ITaskProcessor)this).CanProcess(t.TypeName);
        }

        /// <summary>
        /// The configuration XML comes from GetConfiguration, which yields null when the embedded
        /// resource can't be read.
        /// </summary>
        void Telsavia.PluginAPI.ITaskProcessor.GetPlugInOptions(Telsavia.PluginAPI.PlugIn plugIn)
        {
            plugIn.Set(new string[] { "EgnyteSync" }
                , GetConfiguration()
                , "Project"
                , "Synchronizes, downloads or uploads files from a Egnyte location to a local folder."
                , "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FEgnyte_Sync.htm"
                , true
                , ""
                , null
                , PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented
                , "Synchronization"
                , "Egnyte Sync"
                , true
                , "");
        }

        #endregion

        #region IMPLEMENT Telsavia.PluginAPI.IWindowsPlugIn

        /// <summary>
        /// pluginExtraData must be non-null: the null-conditional yields a null token, and calling
        /// Value on a null Nullable throws InvalidOperationException.
        /// </summary>
        void Telsavia.PluginAPI.IWindowsPlugIn.Initialize(Telsavia.PluginAPI.ExecuteContext context, Telsavia.PluginAPI.PluginExtraData pluginExtraData)
        {
            _projectFileAccessor = pluginExtraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = (pluginExtraData?.CancelToken).Value;
        }

        #endregion IMPLEMENT Telsavia.PluginAPI.IWindowsPlugIn

        /// <summary>
        /// Mirrors folder structure, including empty folders, between Egnyte and the destination,
        /// and runs only when both subfolder flags are set. Egnyte folders are listed, destination
        /// folders are searched in ProjectWise or on disk, the sync comparison sets statuses, and
        /// folders are then created in Egnyte (upload or synchronize) and on disk or in the temp
        /// folder (download or synchronize).
        /// </summary>
        private void createAllFolders(EgnyteApiLegacy api, string tmpFolder)
        {
            if (!_createSubfolders || !_createEmptyFolders)
                return;

            _currentTask.AddToLog($"Retrieving Folders(s) from Egnyte : {_egnyteFolder}");

            // A null list from the Egnyte API is reported as an InvalidCastException.
            List<IFolderSync> sourceFolders = api.GetFolders(_egnyteFolder, _includeSubfolders);
            if (sourceFolders == null)
                throw new InvalidCastException("Wrong type of sync object!");

            IList<IFolderSync> destinationFolders = null;
            if (_projectWiseConnection != null)
            {
                _currentTask.AddToLog("Searching ProjectWise for Folders", false);
                destinationFolders = ProjectWiseFileSearch.SearchFolders(_projectWiseConnection, _includeSubfolders);
            }
            else
            {
                _currentTask.AddToLog($"Searching file system directory: {_destinationPath} for Folders", false);
                destinationFolders = FileSystemSearch.SearchFolders(_destinationPath, _includeSubfolders);
            }

            _currentTask.AddToLog("Determining synchronization of Egnyte/Disk folders...", false);
            // ToList makes new lists holding the same folder objects, so the Status values counted
            // below are the ones the comparison set on them.
            SyncController.DetermineSync(sourceFolders.ToList(), destinationFolders.ToList());

            //Create folders
            var folderHelper = new FolderSyncHelper(_createEmptyFolders);
            // Both counts feed only the log messages; the creation loops hand every folder to the
            // helper, not just the Missing ones.
            var numberOfSourceFolders = sourceFolders.Count(f => f.Status == SyncEnums.SyncStatus.Missing);
            var numberofDestinationFolders = destinationFolders.Count(f => f.Status == SyncEnums.SyncStatus.Missing);

            // Create any needed folders in Egnyte
            if (_synchOption == FileSyncLocationConsts.SynchOption.UploadOnly || _synchOption == FileSyncLocationConsts.SynchOption.SynchronizeFiles)
            {
                // With a ProjectWise destination and no zip, no Egnyte folders are created here
                // and only a notice is logged.
                if (_destinationType == FileSyncLocationConsts.LocationType.ProjectWise &&
                    !_createZip) //ProjectWise folders are created on file upload
                    _currentTask.AddToLog("ProjectWise Folders are created on upload of file. Empty folder creation is not supported.", false);
                else
                {
                    _currentTask.AddToLog($"Folders(s) to create in Egynte : {numberofDestinationFolders}");
                    foreach (var folder in destinationFolders)
                        folderHelper.CreateEgnyte(_egnyteFolder, api, folder);
                }
            }

            // Create any needed folders on disk
            if (_synchOption == FileSyncLocationConsts.SynchOption.DownloadOnly || _synchOption == FileSyncLocationConsts.SynchOption.SynchronizeFiles)
            {
                // Without zip, folders go straight under the destination; in zip mode they go
                // under tmpFolder so the archive keeps the hierarchy.
                if (!_createZip)
                {
                    _currentTask.AddToLog($"Folders(s) to create in {_destinationType.ToString()} : {numberOfSourceFolders}");
                    foreach (var folder in sourceFolders)
                        folderHelper.CreateOnDisk(_destinationPath, folder, _currentTask.ClarityWindowsUserSid);
                }
                else
                {
                    _currentTask.AddToLog($"Folders(s) to create in {_destinationType.ToString()} (temp) : {numberOfSourceFolders}");
                    foreach (var folder in sourceFolders)
                        folderHelper.CreateOnDisk(tmpFolder, folder, _currentTask.ClarityWindowsUserSid);
                }
            }
        }

        /// <summary>
        /// Serializes directory checks and creation across parallel download lambdas, and Egnyte
        /// folder checks in the upload preparation pass.
        /// </summary>
        object _folderCreationLock = new object(); 
        /// <summary>
        /// Two-way file sync over lists whose statuses are already set: files is the Egnyte side
        /// and diskFiles the destination side. It downloads, makes sure Egnyte subfolders exist,
        /// stages ProjectWise files locally, uploads files or a single zip, logs totals, and throws
        /// when FileSyncError.isErrorStatus reports failure.
        /// </summary>
        void synchFiles(string tmpFolder
                        , EgnyteApiLegacy api 
                        , List<IFileSync> files
                        , IList<IFileSync> diskFiles)
        {
            // Files counted as needing transfer are those Missing or NewerLocally; statuses
            // Missing, NewerLocally and Ok give a count of 2.
            var numberofDiskFiles = diskFiles.Count(f => f.Status == SyncEnums.SyncStatus.Missing || f.Status == SyncEnums.SyncStatus.NewerLocally);
            var numberOfSourceFiles = files.Count(f => f.Status == SyncEnums.SyncStatus.Missing || f.Status == SyncEnums.SyncStatus.NewerLocally);
            var filesUploaded = 0;
            var filesDownloaded = 0;

            if (_synchOption == FileSyncLocationConsts.SynchOption.UploadOnly)
                _currentTask.AddToLog($"Upload Only: File(s) to Upload: {numberofDiskFiles.ToString()}");
            else
                _currentTask.AddToLog($"Synchronization: File(s) to Download: {numberOfSourceFiles.ToString()}, File(s) to Upload: {numberofDiskFiles.ToString()}");

            // ProjectWise handling needs both a live connection and the ProjectWise destination
            // type.
            var isPW = _projectWiseConnection != null && _destinationType == FileSyncLocationConsts.LocationType.ProjectWise;

            // download all missing/newer on source
            if (_synchOption != FileSyncLocationConsts.SynchOption.UploadOnly)
            {
                // Downloads one Egnyte file when it is Missing or NewerLocally; files for a
                // ProjectWise destination land in tmpFolder instead of the destination path.
                Action<IFileSync> taskToRunOnWin = (EgnyteFile) =>
                {
                    if (EgnyteFile.Status == SyncEnums.SyncStatus.Missing || EgnyteFile.Status == SyncEnums.SyncStatus.NewerLocally)
                    {
                        var path = isPW ? tmpFolder : _destinationPath;
                        //create hierarchy for files
                        if (!EgnyteFile.fileRelativePath.IsEmpty())
                            path = Path.Combine(path, EgnyteFile.fileRelativePath.Path.Replace('/', '\\').TrimStart('\\'));

                        _currentTask.AddToLog($"Downloading Egnyte File: {EgnyteFile.name} to {path}({Formatting.BytesToString(EgnyteFile.size)})");
                        //make sure directory exists (in case of missing directory entry in Egnyte metadata)
                        var subFolderTarget = Path.GetDirectoryName(path);
                        // Holding the lock keeps parallel downloads from racing on the same
                        // Exists/CreateDirectory pair.
                        lock (_folderCreationLock)
                        {
                            if (!Directory.Exists(subFolderTarget))
                            {
                                _currentTask.AddToLog($"=> Creating subfolder: {subFolderTarget}", false);
                                try
                                {
                                    Directory.CreateDirectory(subFolderTarget);
                                }
                                catch (Exception ex)
                                {
                                    // Under a user security context the failure is rewrapped with
                                    // an access hint; otherwise the original exception is rethrown
                                    // with its stack.
                                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                        throw new ApplicationException($"Error creating folder {subFolderTarget}: {ex.GetType().Name} : {ex.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                    else
                                        throw;
                                }
                            }
                        }

                        api.DownloadFile(EgnyteFile, path);
                        // A download counts only if the file exists afterwards, and its write time
                        // is set to the Egnyte modified time to match the source.
                        if (File.Exists(path))
                        {
                            //set the last modified date of this file to match the source
                            path.SetLastWriteTimeUtcWithRetry(EgnyteFile.modified_at);
                            Interlocked.Increment(ref filesDownloaded);
                        }
                    }
                };

                if (_inParallel)
                    Parallel.ForEach(files, taskToRunOnWin);
                else
                    foreach (var ef in files)
                        taskToRunOnWin.Invoke(ef);
            }

            // Records Egnyte subfolders already checked in this call so each one is checked at
            // most once.
            var foldersUpdated = new ConcurrentBag<string>();
            Action<IFileSync> taskToRunOnDisk = (DiskFile) =>
            {
                if (DiskFile.Status == SyncEnums.SyncStatus.Missing)
                {
                    // The relative folder with its trailing backslash removed, e.g. "A\B\" becomes
                    // "A\B".
                    var subFolder = DiskFile.fileRelativePath.PathWithoutFileName.TrimEnd('\\');
                    lock (_folderCreationLock)
                    {
                        // Only Missing disk files with subfolder creation on and zip off cause an
                        // Egnyte folder check; the check and the bag update happen under the lock.
                        if (_createSubfolders && !_createZip && !string.IsNullOrEmpty(subFolder) && !foldersUpdated.Contains(subFolder))
                        {
                            _currentTask.AddToLog($"Checking folder exists in OneDrive: {subFolder}", false);
                            api.CheckAndCreateFolder(_egnyteFolder, subFolder);
                            foldersUpdated.Add(subFolder);
                        }
                    }
                }
            };
            // This preparation pass runs sequentially and is skipped entirely in zip mode.
            if (!_createZip)
                foreach (var f in diskFiles)
                    taskToRunOnDisk.Invoke(f);

            //DownloadFiles from ProjectWise to a local folder
            if (isPW && numberofDiskFiles > 0)
            {
                // The logged figure is the full diskFiles count, not just the files needing
                // upload.
                _currentTask.AddToLog($"Downloading {diskFiles.Count} ProjectWise files to a local area for Egnyte upload");
                foreach (var pwFile in diskFiles)
                {
                    try
                    {
                        pwFile.GetFileToLocalDiskPath(tmpFolder);
                    }
                    catch (Exception ex)
                    {
                        _currentTask.AddToLog($"Unable to download from ProjectWise: {ex.Message}. Skipping!");
                    }
                }
            }

            //Create ZIP
            if (_createZip && _synchOption == FileSyncLocationConsts.SynchOption.UploadOnly)
            {
                // The zip is built from diskFiles in tmpFolder, and its path is wrapped as a
                // DiskFile so its size can be logged and uploaded.
                var createSubfolderOption = FileSyncUtils.GetCreateSubFolderOption(_destinationType, _createSubfolders) ;
                var modelPath = FileSyncUtils.CreateUploadZip(diskFiles
                                                             , tmpFolder
                                                             , _destinationPath
                                                             , createSubfolderOption
                                                             , (msg) => _currentTask.AddToLog(msg, false)
                                                             , FileSyncLocationConsts.LocationType.Sharepoint);
                var modelPathItem = new DiskFile(modelPath);

                //Now upload the created zip
                _currentTask.AddToLog($"Uploading a new file to Egnyte: {modelPath}({Formatting.BytesToString(modelPathItem.size)})");
                if (api.UploadNewFile(_egnyteFolder, modelPathItem, _createSubfolders))
                { 
                    filesUploaded++;
                    // After a successful zip upload, the expected count becomes 1, so 40 zipped
                    // files report "Uploaded: 1/1"; on failure the original count stays with zero
                    // uploaded.
                    numberofDiskFiles = 1;
                }
            }
            else // Upload any missing/newer to the source
            {
                Action<IFileSync> taskToRun = (DiskFile) =>
                {
                    // Files absent on disk, such as failed ProjectWise copies, are skipped without
                    // counting.
                    if (!File.Exists(DiskFile.fullPath))
                        return;

                    if (DiskFile.Status == SyncEnums.SyncStatus.Missing)
                    {
                        _currentTask.AddToLog($"Uploading a new file to Egnyte: {DiskFile.name}({Formatting.BytesToString(DiskFile.size)})");
                        // The folder flag passed is false in empty-folder mode, the mode in which
                        // createAllFolders creates Egnyte folders ahead of uploads.
                        if (api.UploadNewFile(_egnyteFolder, DiskFile, _createSubfolders && !_createEmptyFolders))
                            Interlocked.Increment(ref filesUploaded);
                    }

                    if (DiskFile.Status == SyncEnums.SyncStatus.NewerLocally)
                    {
                        _currentTask.AddToLog($"Uploading a new version to Egnyte of {DiskFile.name}({Formatting.BytesToString(DiskFile.size)})");
                        // A NewerLocally file is uploaded as a new version of its matched Egnyte
                        // file rather than as a new file.
                        var sourceFile = DiskFile.CorrespondingFile;

                        if (api.UploadNewVersion(sourceFile, DiskFile))
                            Interlocked.Increment(ref filesUploaded);
                    }
                };

                if (_inParallel)
                    Parallel.ForEach(diskFiles, taskToRun);
                else
                    foreach (var df in diskFiles)
                        taskToRun.Invoke(df);
            }


            if (numberofDiskFiles > 0)
                _currentTask.AddToLog($"Synchronization - Uploaded: {filesUploaded}/{numberofDiskFiles} file(s) successfully.");

            // The download total is logged only when synchronizing, matching the -1 values passed
            // to the error check in other modes.
            if (numberOfSourceFiles > 0 && _synchOption == FileSyncLocationConsts.SynchOption.SynchronizeFiles)
                _currentTask.AddToLog($"Synchronization - Downloaded: {filesDownloaded}/{numberOfSourceFiles} file(s) successfully.");

            // Passing -1 for the download pair leaves it out of the check outside synchronize
            // mode.
            if (FileSyncError.isErrorStatus(_currentTask, filesUploaded, numberofDiskFiles,
                _synchOption == FileSyncLocationConsts.SynchOption.SynchronizeFiles ? filesDownloaded : -1,
                _synchOption == FileSyncLocationConsts.SynchOption.SynchronizeFiles ? numberOfSourceFiles : -1))
                throw new ApplicationException("None of the files were synced!");
        }

        /// <summary>
        /// Download-only path: Missing or NewerLocally Egnyte files go to the destination, or to
        /// tmpFolder in zip mode. For ProjectWise, each file is staged in tmpFolder and then
        /// uploaded and deleted, unless zip mode defers the upload to a single archive.
        /// </summary>
        void simpleDownload(Telsavia.PluginAPI.Task t
                            , string tmpFolder
                            , EgnyteApiLegacy api
                            , List<IFileSync> files)
        {
            int fileIndex = 0;

            List<string> filesDownloaded = new List<string>();
            var completedDownload = 0;
            // Empty input, or nothing needing download, returns before any output or error check.
            if (files.Count == 0)
                return;

            var filesToDownload = files.Where(f => f.Status == SyncEnums.SyncStatus.Missing || f.Status == SyncEnums.SyncStatus.NewerLocally).ToList();
            if (filesToDownload.Count == 0)
                return;

            var isPW = _projectWiseConnection != null;

            // Files are bucketed for the log: Ok counts as already downloaded, and anything
            // besides Missing, NewerLocally and Ok as other.
            var numberOfFilesSkipped = files.Count(f => f.Status == SyncEnums.SyncStatus.Ok);
            var numberOfOtherFiles   = files.Count(f => f.Status != SyncEnums.SyncStatus.Missing && f.Status != SyncEnums.SyncStatus.NewerLocally && f.Status != SyncEnums.SyncStatus.Ok);

            _currentTask.AddToLog($"File(s) to download: {filesToDownload.Count}");
            _currentTask.AddToLog($"File(s) that are already downloaded: {numberOfFilesSkipped}");
            if (numberOfOtherFiles > 0)
                _currentTask.AddToLog($"File(s) that are some other status: {numberOfOtherFiles}");


            if (filesToDownload.Count > 0)
            {
                foreach (var item in filesToDownload)
                {
                    if (item != null)
                    {
                        // Cancellation is checked before each file, so a kill stops between
                        // downloads, not in the middle of one.
                        checkTaskKilled();
                        // One-based progress index, also quoted in ProjectWise upload failure
                        // messages.
                        fileIndex++;
                        _currentTask.AddToLog($"=> Downloading File ({fileIndex}/{filesToDownload.Count}): {item.name}({Formatting.BytesToString(item.size)})");

                        if (!isPW)
                        {
                            //Adjust the folder to handle pre-existing subFolders
                            var downloadFolder = _createZip ? tmpFolder : _destinationPath;
                            // The relative subfolder is appended, e.g. destination "D:\out" and
                            // "A\B\" give "D:\out\A\B".
                            if (!string.IsNullOrEmpty(item.fileRelativePath.PathWithoutFileName))
                                downloadFolder = Path.Combine(downloadFolder, item.fileRelativePath.PathWithoutFileName);

                            if (!Directory.Exists(downloadFolder))
                            {
                                try
                                {
                                    _currentTask.AddToLog($"Creating folder : {downloadFolder}", false);
                                    Directory.CreateDirectory(downloadFolder);
                                }
                                catch (Exception ex)
                                {
                                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                        throw new ApplicationException($"Error creating folder {downloadFolder}: {ex.GetType().Name} : {ex.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                    throw;
                                }
                            }

                            var localFile = Path.Combine(downloadFolder, item.name);
                            api.DownloadFile(item, localFile);
                            if (File.Exists(localFile))
                            {
                                localFile.SetLastWriteTimeUtcWithRetry(item.modified_at);
                                completedDownload++;
                            }
                            filesDownloaded.Add(localFile);
                        }
                        else
                        {
                            var pwFolder = tmpFolder;
                            if (!item.fileRelativePath.IsEmpty())
                                pwFolder = Path.Combine(pwFolder, item.fileRelativePath.PathWithoutFileName);

                            if (!Directory.Exists(pwFolder))
                            {
                                try
                                {
                                    Directory.CreateDirectory(pwFolder);
                                }
                                catch (Exception ex)
                                {
                                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                        throw new ApplicationException($"Error creating folder {pwFolder}: {ex.GetType().Name} : {ex.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                    throw;
                                }
                            }

                            var localFile = Path.Combine(pwFolder, item.name);
                            api.DownloadFile(item, localFile);
                            // Success counts only once the file exists locally and, without zip,
                            // once the ProjectWise upload returns true.
                            if (File.Exists(localFile))
                            {
                                if (!_createZip)
                                {
                                    _currentTask.AddToLog($"Uploading {item.name} to ProjectWise...");
                                    // Target location comes from getDestinationLocation, which
                                    // keeps the Egnyte subfolder path when subfolders are
                                    // requested.
                                    var uploadParameters = new ProjectWiseUploadOptions.ClarityUploadParameters(localFile, getDestinationLocation(item), _createSubfolders, _createZip);
                                    if (!ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, t.AddToLog, uploadParameters))
                                        _currentTask.AddToLog($"Unable to upload {fileIndex} - {item.name}.");
                                    else
                                        completedDownload++;

                                    // The staged copy is deleted after the upload attempt,
                                    // successful or not.
                                    localFile.DeleteIfExists(m => _currentTask.AddToLog(m, false));
                                }
                                else
                                    completedDownload++;
                            }
                        }
                    }
                }
            }
            else
            {
                _currentTask.AddToLog("NOTHING TO DOWNLOAD.");
                return;
            }

            //Add the download folder to the output, if pcf is a PC
            if (!isPW)
            {
                // With subfolders, the destination root is reported so output files keep their
                // relative layout.
                if (_createSubfolders)
                    t.OutputFolderRoot = _destinationPath;

                foreach (var fileDownloaded in filesDownloaded)
                {
                    t.OutputFiles.Add(fileDownloaded);
                }
            }

            _currentTask.AddToLog($"Downloaded: {completedDownload}/{filesToDownload.Count} file(s) successfully");

            //Create Zip if indicated
            var fileName = $"EgnyteDownload-{DateTime.Now.ToString("yyyy-MM-dd")}.zip";
            // A ProjectWise zip is built in tmpFolder for upload; otherwise it lands in the
            // destination folder.
            var zipFile = Path.Combine(isPW ? tmpFolder : _destinationPath, fileName);
            if (_createZip)
            {
                _currentTask.AddToLog("Creating zip file: " + fileName);
                zipFile.DeleteFileImpersonating("pre-existing zip file", _currentTask.AddToLog, _currentTask.IsImpersonating());
                // Every file under tmpFolder, at any depth, goes into the archive.
                var createdFiles = Directory.GetFiles(tmpFolder, "*", SearchOption.AllDirectories);
                using (var archive = new FileStream(zipFile, FileMode.Create))
                {
                    using (var zip = new ZipArchive(archive, ZipArchiveMode.Create))
                    {
                        foreach (var createdFile in createdFiles)
                        {
                            // The entry name is the path relative to tmpFolder: "C:\tmp\A\x.pdf"
                            // with tmpFolder "C:\tmp" gives "A\x.pdf".
                            var relativePath = createdFile.Replace(tmpFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); //Use raw egnyte path for zip
                            zip.CreateEntryFromFile(createdFile, relativePath, CompressionLevel.Optimal);
                        }
                    }
                }

                checkTaskKilled();
                Thread.Sleep(100);

                //delete files
                foreach (var fileDownloaded in filesDownloaded)
                    fileDownloaded.DeleteFileImpersonating("Created Egnyte download", _currentTask.AddToLog, t.IsImpersonating());

                //Upload Zip if procesing a PW family
                if (isPW)
                {
                    _currentTask.AddToLog($"Uploading to ProjectWise...{Path.GetFileName(zipFile)}");
                    //setup upload parameters for task
                    var zipUploadParameters = new ProjectWiseUploadOptions.ClarityUploadParameters(zipFile, _destinationPath + Path.GetFileName(zipFile), _createSubfolders, _createZip);
                    if (!ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, t.AddToLog, zipUploadParameters))
                        _currentTask.AddToLog($"Unable to upload {fileIndex} - {Path.GetFileName(zipFile)}.");

                    //Remove Local Files
                    zipFile.DeleteIfExists(m => _currentTask.AddToLog(m, false));
                    foreach (var finishedTask in filesDownloaded)
                        finishedTask.DeleteIfExists(m => _currentTask.AddToLog(m, false));
                }

                if (!isPW)
                {
                    // For non-ProjectWise runs the individual outputs are replaced by the single
                    // zip.
                    t.OutputFiles.Clear();
                    t.OutputFiles.Add(zipFile); //Clear the files and just download the ZIP
                }
            }

            // -1 for the upload pair restricts the check to downloads; failure reports how many
            // files were not completed.
            if (FileSyncError.isErrorStatus(t, -1, -1, completedDownload, filesToDownload.Count))
                throw new ApplicationException($"{filesToDownload.Count - completedDownload} failed to download!");

        }

        #region Misc Methods

        /// <summary>
        /// Reads the embedded task configuration XML; any failure, including a missing resource,
        /// returns null.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                string configuration;
                using (StreamReader reader = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.EgnyteSync-Config.xml")))
                {
                    configuration = reader.ReadToEnd();
                }
                return configuration;
            }
            catch
            {
                return null;
            }
        }

        private void checkTaskKilled()
        {
            _cancelToken.ThrowIfCancellationRequested();
        }

        #endregion


        private void getTaskConfig()
        {
            _synchOption = _currentTask.GetParameterEnum<FileSyncLocationConsts.SynchOption>("Synchronize Option", FileSyncLocationConsts.SynchOption.SynchronizeFiles);
            _egnyteFolder = _currentTask.GetParameterValue("Egnyte Folder");
            // Backslashes become forward slashes and outer slashes are trimmed; a missing value
            // would fail here.
            _egnyteFolder = _egnyteFolder.Replace('\\', '/').Trim('/');

            var destinationTypeRaw = _currentTask.GetParameterValue("Destination Type", "Network Folder");
            // Any value other than "ProjectWise Folder" selects a network destination.
            _destinationType = destinationTypeRaw == "ProjectWise Folder" ? FileSyncLocationConsts.LocationType.ProjectWise : FileSyncLocationConsts.LocationType.Network;
            _includeSubfolders = _currentTask.GetParameterBool("Include Subfolders", true);
            _createSubfolders = _currentTask.GetParameterValue("Create Subfolders", "No") != "No";
            _createEmptyFolders = _currentTask.GetParameterValue("Create Subfolders", "No") == "Yes (Including empty folders)";
            
            // get filtering options
            var wildcardList = _currentTask.GetParamStringList("File Wildcards");
            // No wildcards means every file matches "*.*".
            if (wildcardList.Count == 0)
                wildcardList.Add("*.*");
            // The day count, default 30, applies only when the date filter equals "Modified In the
            // Last Number of Days".
            var numberOfDays = _currentTask.GetParameterDouble("Number of Days", 30);
            var isIncludeNum = (_currentTask.GetParameterValue("Date Filter", "") == "Modified In the Last Number of Days");
            _filterSchema = FileSyncFilterSchema.getFilterSchema(FileSyncFilterSchema.FilterSchemaType.File, wildcardList, numberOfDays, isIncludeNum);

            // Requires _destinationType to be set first, since the raw path parameter and its
            // validation depend on it.
            _destinationPath = FileSyncPathUtils.validateSyncTarget(_destinationType, getDestinationPath(_destinationType), _currentTask, _artifactFolder);
            _createZip = _currentTask.GetParameterBool("Zip File(s)", false);
        }


        /// <summary>
        /// With a ProjectWise destination, subfolders on and no zip, the target keeps the relative
        /// path: "\\pw\P" and "/A/b.dwg" give "\\pw\P\A\b.dwg". Otherwise only the file name is
        /// appended, giving "\\pw\P\b.dwg".
        /// </summary>
        private string getDestinationLocation(IFileSync model)
        {
            var destinationFolder = _destinationPath;
            if (!_createZip && _destinationType == FileSyncLocationConsts.LocationType.ProjectWise && _createSubfolders)
                return Path.Combine(_destinationPath, model.fileRelativePath.Path.Replace('/', '\\').Trim('\\'));

            return Path.Combine(destinationFolder, model.name);
        }

        /// <summary>
        /// Network paths are resolved through ParseFolder with the task and artifact folder;
        /// ProjectWise values are returned as entered; any other type throws a general
        /// ClarityException.
        /// </summary>
        internal string getDestinationPath(FileSyncLocationConsts.LocationType destinationType)
        {
            switch (destinationType)
            {
                case FileSyncLocationConsts.LocationType.Network: return _currentTask.GetParameterValue("Network Folder").ParseFolder(_currentTask, _artifactFolder);
                case FileSyncLocationConsts.LocationType.ProjectWise: return _currentTask.GetParameterValue("ProjectWise Path or Urn");
            }
            throw new ClarityException($"Invalid destination type : {destinationType}", TaskErrorCodes.ClarityErrorCode.General);
        }

        /// <summary>
        /// Source and destination files pass through the same schema, so both sides are filtered
        /// alike.
        /// </summary>
        private bool filterSourceFile(IFileSync f) => FileSyncFilter.postFilter(f, _filterSchema);

        private bool filterDestinationFile(IFileSync d) => FileSyncFilter.postFilter(d, _filterSchema);
    }
}
