/*
 * Implements a OneDrive sync task that downloads, uploads or two-way synchronizes files between a
 * OneDrive folder and a network or ProjectWise destination, with optional zipping and folder
 * creation. The task's settings are read into instance fields by getTaskConfig, and the other
 * methods work only from those fields, so _currentTask and that configuration must be in place
 * before createAllFolders, synchFiles or simpleDownload run. createAllFolders and synchFiles
 * compare the two sides by the Status each sync item carries and then push or pull accordingly.
 * simpleDownload handles the download-only path and also handles staging, zipping and ProjectWise
 * upload. Shared counters and folder creation are guarded because uploads and downloads can run
 * through Parallel.ForEach.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clarity.FileAccessor;
using System.IO.Compression;
using Clarity.FileSync;
using Dalrafen.FileSync;
using Telsavia.PluginAPI;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Clarity.FileSync.SyncModels;
using System.Threading.Tasks;
using Clarity.OAuth;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.Integrations
{
    public partial class OneDriveDownload : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Selects which directions the task moves data in; it is read from the "Synchronize
        /// Option" parameter and defaults to SynchronizeFiles.
        /// </summary>
        public enum OneDriveSynchOption
        {
            DownloadOnly,
            UploadOnly,
            SynchronizeFiles
        }

        /// <summary>
        /// Base folder for task artifacts, taken from the execute context and used when parsing and
        /// validating the destination path.
        /// </summary>
        private string _artifactFolder;

        private CancellationToken _cancelToken;
        /// <summary>
        /// Initialized to SynchronizeFiles so the field has a usable value even before
        /// getTaskConfig overwrites it.
        /// </summary>
        private OneDriveSynchOption _synchOption = OneDriveSynchOption.SynchronizeFiles;
        private bool _createEmptyFolders;
        private ITokenDataAccess _oAuthTokenAccess;
        private OneDriveApi.OneDriveFolderType _folderType;
        private string _oneDriveFolder;
        private string _destinationPath = "";
        private Task _currentTask;
        /// <summary>
        /// Set to true here, so the upload and download loops in synchFiles go through
        /// Parallel.ForEach rather than the sequential foreach branches.
        /// </summary>
        private readonly bool _inParallel = true;
        private FileSyncFilterSchema _filterSchema;
        /// <summary>
        /// Set from the plug-in extra data during Initialize; may be null if no extra data was
        /// supplied.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        private ProjectWiseConnection _projectWiseConnection;
        private FileSyncLocationConsts.LocationType _destinationType;
        private bool _versionedFile;
        private bool _includeSubfolders;
        private bool _createZip;
        private bool _createSubfolders;
        /// <summary>
        /// Single lock shared by the parallel download workers and the upload folder check, so
        /// directory creation and the folder de-duplication set are touched by one thread at a
        /// time.
        /// </summary>
        private readonly object _folderCreationLock = new object();

        public bool CanProcess(String taskType)
        {
            // Upper-casing makes the match case-insensitive, so "OneDriveSync" and "onedrivesync"
            // both qualify; a null task type would throw here.
            return taskType.ToUpper() == "ONEDRIVESYNC";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return (CanProcess(t.TypeName));
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the task type name, the XML configuration from GetConfiguration, the
            // category, the description and help link, and the display name used in the UI.
            plugIn.Set(
                new String[] { "OneDriveSync" },
                GetConfiguration(),
                "Project",
                "Synchronizes, downloads or uploads files from a One Drive location to a local folder, using the credentials defined " +
                        "in the Server/OAuth settings. " +
                        "NOTE: " +
                        "If trying to access 'Shared Libraries' in OneDrive, you must use the 'Link' folder type.",
                "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FOneDrive_Sync.htm",
                true,
                "",
                null,
                PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented,
                "Synchronization",
                "OneDrive Sync",
                true,
                "");
        }

        /// <summary>
        /// Captures the per-run context: the project file accessors, the artifact folder, and the
        /// cancellation token that checkTaskKilled polls.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            // The null-conditional yields a nullable token, and the explicit cast unwraps it.
            _cancelToken = (CancellationToken)extraData?.CancelToken;
        }

        /// <summary>
        /// Mirrors the folder tree between OneDrive and the destination so that empty folders also
        /// exist on the other side; the file transfer in synchFiles handles folders that contain
        /// files.
        /// </summary>
        private void createAllFolders(OneDriveApi api, string tmpFolder)
        {
            // _createEmptyFolders is only true when "Create Subfolders" is "Yes (Including empty
            // folders)", which also sets _createSubfolders, so in practice this runs only for that
            // option.
            if (!_createSubfolders || !_createEmptyFolders)
            {
                return;
            }

            _currentTask.AddToLog("Retrieving Folders(s) from OneDrive", true);
            // Each folder returned by the API is cast to OneDriveFolder, so an item of another
            // type throws during the conversion.
            var onedriveFolders = api.GetFolders(_oneDriveFolder, _includeSubfolders).ConvertAll(o => (OneDriveFolder)o);
            if (onedriveFolders == null)
            {
                throw new InvalidCastException("Wrong type of sync object!");
            }
            _currentTask.AddToLog("Initial folder count: " + onedriveFolders.Count(), false);

            IList<IFolderSync> diskFolders;
            // With a ProjectWise connection the destination folders come from ProjectWise;
            // otherwise the destination path is scanned on the file system.
            if (_projectWiseConnection != null)
            {
                _currentTask.AddToLog("Searching ProjectWise for Folders", false);
                diskFolders = ProjectWiseFileSearch.SearchFolders(_projectWiseConnection, _includeSubfolders);
            }
            else
            {
                _currentTask.AddToLog("Searching file system directory: " + _destinationPath + " for Folders", false);
                diskFolders = FileSystemSearch.SearchFolders(_destinationPath, _includeSubfolders);
            }

            _currentTask.AddToLog("Determining synchronization of OneDrive/Disk folders...", false);
            // Compares the two folder lists; the counts and creation calls below read the Status
            // values on both lists after this call.
            SyncController.DetermineSync(onedriveFolders.ToList<IFolderSync>(), diskFolders.ToList(), null);

            FolderSyncHelper fsh = new FolderSyncHelper(_createEmptyFolders);

            // Folders needing a pull exist only on OneDrive and must be created on the
            // destination, so this counts destination-side creations.
            var diskFoldersSyncCount = onedriveFolders.Count(f => f.Status == SyncEnums.SyncStatus.SyncPullNeeded);
            // Folders needing a push exist only on the destination and must be created in
            // OneDrive.
            var onedriveFoldersSyncCount = diskFolders.Count(f => f.Status == SyncEnums.SyncStatus.SyncPushNeeded);

            if (_synchOption == OneDriveSynchOption.UploadOnly || _synchOption == OneDriveSynchOption.SynchronizeFiles)
            {
                // When ProjectWise is the target and no zip is being made, folder creation in
                // OneDrive is skipped and only a message is logged.
                if (_destinationType == FileSyncLocationConsts.LocationType.ProjectWise && !_createZip)
                {
                    _currentTask.AddToLog(
                        "ProjectWise Folders are created on upload of file. Empty folder creation is not supported.", false);
                }
                else
                {
                    _currentTask.AddToLog(string.Format("Folders(s) to create in OneDrive : {0}", onedriveFoldersSyncCount), true);
                    // Every destination folder is passed to the helper, and its status is not
                    // filtered here.
                    foreach (var f in diskFolders)
                    {
                        fsh.CreateOneDrive(_oneDriveFolder, api, f);
                    }
                }
            }
            if (_synchOption == OneDriveSynchOption.DownloadOnly ||
                                  _synchOption == OneDriveSynchOption.SynchronizeFiles)
            {
                // Without zipping, folders are created directly under the destination. With
                // zipping, they are created under the temp folder so the zip keeps the same
                // structure.
                if (!_createZip)
                {
                    _currentTask.AddToLog(string.Format("Folders(s) to create in {0} : {1}", _destinationType, diskFoldersSyncCount), true);
                    foreach (var f in onedriveFolders)
                    {
                        fsh.CreateOnDisk(_destinationPath, f, _currentTask.ClarityWindowsUserSid);
                    }
                }
                else
                {
                    _currentTask.AddToLog(string.Format("Folders(s) to create in {0} (temp) : {1}", _destinationType, diskFoldersSyncCount), true);
                    foreach (var f in onedriveFolders)
                    {
                        fsh.CreateOnDisk(tmpFolder, f, _currentTask.ClarityWindowsUserSid);
                    }
                }
            }
        }

        /// <summary>
        /// Performs the two-way or upload-only transfer for files whose Status was already set by a
        /// sync comparison. files holds the OneDrive items and diskFiles holds the destination
        /// items. It throws when FileSyncError reports that nothing succeeded.
        /// </summary>
        private void synchFiles(string tmpFolder, OneDriveApi api, IList<IFileSync> files, IList<IFileSync> diskFiles)
        {
            // SyncVersionNeeded appears in both counts, so a file with that status is counted as
            // both an upload and a download.
            var filesToUploadCount = diskFiles.Count(f => (f.Status == SyncEnums.SyncStatus.SyncPushNeeded || f.Status == SyncEnums.SyncStatus.SyncVersionNeeded));
            var filesToDownloadCount = files.Count(f => (f.Status == SyncEnums.SyncStatus.SyncPullNeeded || f.Status == SyncEnums.SyncStatus.SyncVersionNeeded));

            var filesDownloaded = 0;
            var filesUploaded = 0;

            if (_synchOption == OneDriveSynchOption.UploadOnly)
            {
                _currentTask.AddToLog($"Upload Only: File(s) to Upload: {filesToUploadCount}", true);
            }else{
                _currentTask.AddToLog($"Synchronization: File(s) to Download: {filesToDownloadCount}, File(s) to Upload: {filesToUploadCount}", true);
            }

            // ProjectWise handling needs both a live connection and a destination type detected as
            // ProjectWise; files for such targets are staged in tmpFolder.
            var isPW = _projectWiseConnection != null && _destinationType == FileSyncLocationConsts.LocationType.ProjectWise;

            if (_synchOption != OneDriveSynchOption.UploadOnly)
            {
                // Download files to disk
                Action<IFileSync> downloadAction = OneDriveFile =>
                {

                    // Only items marked for pull or new version are downloaded; all other statuses
                    // pass through untouched.
                    if (OneDriveFile.Status == SyncEnums.SyncStatus.SyncPullNeeded || OneDriveFile.Status == SyncEnums.SyncStatus.SyncVersionNeeded)
                    {
                        var destPath = _destinationPath;
                        if (isPW)
                        {
                            destPath = tmpFolder;
                        }

                        if (!OneDriveFile.fileRelativePath.IsEmpty())
                        {
                            // Forward slashes become backslashes and leading separators are
                            // stripped so Path.Combine does not treat the relative path as rooted.
                            // For example, destination D:\Sync with relative path "/Docs/a.pdf"
                            // gives D:\Sync\Docs\a.pdf.
                            destPath = Path.Combine(destPath, OneDriveFile.fileRelativePath.Path.Replace('/', '\\').TrimStart('\\'));
                        }

                        _currentTask.AddToLog("Downloading OneDrive File: " + OneDriveFile.name + " to " + destPath + "(" + Formatting.BytesToString(OneDriveFile.size) + ")", true);
                        // The relative path includes the file name, so its directory part is the
                        // folder that must exist before the download.
                        string destFolder = Path.GetDirectoryName(destPath);

                        // Lock on folder creation.  It's not necessarily thread safe and causes issues at times
                        lock(_folderCreationLock)
                        {
                            if (!Directory.Exists(destFolder))
                            {
                                _currentTask.AddToLog("=> Creating subfolder: " + destFolder, false);
                                try
                                {
                                    Directory.CreateDirectory(destFolder);
                                }
                                catch (Exception ex)
                                {
                                    // When the task runs under a user's security context, the
                                    // error is rewrapped to point at access rights; otherwise the
                                    // original exception is rethrown unchanged.
                                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                    {
                                        throw new ApplicationException($"Error creating folder {destFolder}: {ex.GetType().Name} : {ex.Message}. " +
                                                                       $"The task is running in a user security context. Verify the user has access to the path.");
                                    }

                                    throw;
                                }
                            }
                        }

                        // The download is done outside the lock so transfers can overlap; only
                        // directory creation is serialized.
                        api.DownloadFile(OneDriveFile, destPath);

                        // A file counts as downloaded only if it exists afterwards. Its timestamp
                        // is set to OneDrive's modified time so the next comparison treats it as
                        // unchanged.
                        if (File.Exists(destPath))
                        {
                            destPath.SetLastWriteTimeUtcWithRetry(OneDriveFile.modified_at);
                            // Interlocked is needed because this lambda may run on several threads
                            // at once under Parallel.ForEach.
                            Interlocked.Increment(ref filesDownloaded);
                        }
                    }
                };

                if (_inParallel)
                {
                    Parallel.ForEach(files, downloadAction);
                }else{
                    foreach (var fileOnOneDrive in files)
                    {
                        downloadAction(fileOnOneDrive);
                    }
                }
            }

            // Records OneDrive folders already checked or created, so a folder shared by many
            // pushed files is handled once.
            ConcurrentBag<string> foldersUpdated = new ConcurrentBag<string>();

            // Before new files are pushed, ensures that each one's parent folder exists in
            // OneDrive, but only when subfolders are wanted and no zip is being made.
            Action<IFileSync> postProcessAction = (df) =>
            {
                if (df.Status == SyncEnums.SyncStatus.SyncPushNeeded)
                {
                    // We want to distinct the folder here so we don't do it multiple times
                    var upFolder = df.fileRelativePath.PathWithoutFileName;

                    // Contains and Add on the bag are done under the same lock, so the
                    // check-then-create sequence cannot run twice for one folder.
                    lock (_folderCreationLock)
                    {
                        if (_createSubfolders && !_createZip && !string.IsNullOrEmpty(upFolder) && !foldersUpdated.Contains(upFolder))
                        {
                            _currentTask.AddToLog("Checking folder exists in OneDrive: " + upFolder, false);
                            api.CheckAndCreateFolder(_oneDriveFolder, upFolder);
                            foldersUpdated.Add(upFolder);
                        }
                    }

                }
            };

            // This loop runs sequentially even though the action is built to tolerate concurrency.
            if (!_createZip)
            {
                foreach (var f in diskFiles)
                {
                    postProcessAction(f);
                }
            }

            // ProjectWise items are not on local disk, so each one is fetched into tmpFolder
            // before the upload step, which checks local existence. A failure is logged and that
            // file is skipped.
            if (isPW && filesToUploadCount > 0)
            {
                _currentTask.AddToLog($"Downloading {diskFiles.Count} ProjectWise files to a local area for OneDrive upload", true);

                foreach (var projectWiseFile in diskFiles)
                {
                    try
                    {
                        // Each ProjectWise file is fetched into tmpFolder so the later upload step
                        // can read it from local disk.
                        projectWiseFile.GetFileToLocalDiskPath(tmpFolder, false);
                    }
                    catch (Exception ex)
                    {
                        _currentTask.AddToLog($"Unable to download from ProjectWise: " + ex.Message + ". Skipping!", true);
                    }
                }
            }

            // The zip path applies only to UploadOnly. The selected destination files are packed
            // into one archive under tmpFolder, and that single archive is uploaded.
            if (_createZip && _synchOption == OneDriveSynchOption.UploadOnly)
            {
                // We aren't pulling down files so we need to zip stuff up locally to a temporary directory and then deliver.
                SyncEnums.CreateSubFolderOption createSubfolders = FileSyncUtils.GetCreateSubFolderOption(_destinationType, _createSubfolders);
                var zipName = FileSyncUtils.CreateUploadZip(diskFiles, tmpFolder, _destinationPath, createSubfolders, (string msg) => _currentTask.AddToLog(msg));

                var diskFile = new DiskFile(zipName);
                _currentTask.AddToLog("Uploading a new file to OneDrive: " + zipName + "(" + Formatting.BytesToString(diskFile.size) + ")", true);
                if (api.UploadNewFile(_oneDriveFolder, diskFile, _createSubfolders))
                {
                    filesUploaded = filesUploaded + 1;
                    // After zipping, the expected upload total becomes one archive, so the summary
                    // reads 1/1 on success rather than comparing with the number of source files.
                    filesToUploadCount = 1;
                }
            }
            else
            {
                Action<IFileSync> uploadAction = df =>
                {
                    // Items with no local file are skipped without logging, for example
                    // ProjectWise files that failed to stage above.
                    if (!File.Exists(df.fullPath))
                    {
                        return;
                    }
                    if (df.Status == SyncEnums.SyncStatus.SyncPushNeeded)
                    {
                        _currentTask.AddToLog("Uploading a new file to OneDrive: " + df.name + "(" + Formatting.BytesToString(df.size) + ")", true);
                        // When empty folders were already created by createAllFolders, the
                        // subfolder flag is passed as false to the API.
                        if (api.UploadNewFile(_oneDriveFolder, df, _createSubfolders && !_createEmptyFolders)) Interlocked.Increment(ref filesUploaded);
                    }

                    if (df.Status == SyncEnums.SyncStatus.SyncVersionNeeded)
                    {
                        _currentTask.AddToLog("Uploading a new version to OneDrive of " + df.name + "(" + Formatting.BytesToString(df.size) + ")", true);
                        // A version upload targets the OneDrive item matched to this destination
                        // file during the comparison.
                        var existingFile = df.CorrespondingFile;
                        if (api.UploadNewVersion(existingFile, df))
                        {
                            Interlocked.Increment(ref filesUploaded);
                        }
                    }
                };

                if (_inParallel)
                {
                    Parallel.ForEach(diskFiles, uploadAction);
                }else{
                    foreach (var diskfile in diskFiles)
                    {
                        uploadAction(diskfile);
                    }
                }
            }

            // Summaries are logged only when there was something to do in that direction. Download
            // results are reported only for full synchronization.
            if (filesToUploadCount > 0)
            {
                _currentTask.AddToLog($"Synchronization - Uploaded: {filesUploaded}/{filesToUploadCount} file(s) successfully.", true);
            }

            if (filesToDownloadCount > 0 && _synchOption == OneDriveSynchOption.SynchronizeFiles)
            {
                _currentTask.AddToLog($"Synchronization - Downloaded: {filesDownloaded}/{filesToDownloadCount} file(s) successfully.", true);
            }

            // Make sure there wasn't some really weird error occur in process to cause the task to error.
            if (FileSyncError.isErrorStatus(
                _currentTask,
                filesUploaded,
                filesToUploadCount,
                _synchOption == OneDriveSynchOption.SynchronizeFiles ? filesDownloaded : -1,
                _synchOption == OneDriveSynchOption.SynchronizeFiles ? filesToDownloadCount : -1
            ))
            {
                throw new ApplicationException("None of the files were synced!");
            }
        }

        /// <summary>
        /// Downloads OneDrive items marked for pull or new version to the destination, a temp
        /// folder, or ProjectWise. It then optionally zips the results and registers output files
        /// on the task. It throws if the error check reports failed downloads.
        /// </summary>
        private void simpleDownload(Task t, string tmpFolder, OneDriveApi api, IList<IFileSync> files)
        {
            var i = 0;
            var outputFiles = new List<string>();
            var filesDownloaded = 0;

            var isPW = _projectWiseConnection != null;

            // A sync API of some variety so we need to first pull down the files and paths that need to be synced.
            IList<OneDriveItem> sResult = files
                .Where(f => f.Status == SyncEnums.SyncStatus.SyncPullNeeded || f.Status == SyncEnums.SyncStatus.SyncVersionNeeded)
                .ToList()
                .ConvertAll(o => (OneDriveItem)o);

            var alreadyDownloaded = files.Count(f => f.Status == SyncEnums.SyncStatus.SyncOK);
            // Counts items in any status other than pull, version or OK, and logs them only when
            // there are some.
            var notDownloaded = files.Count(f => f.Status != SyncEnums.SyncStatus.SyncPullNeeded && f.Status != SyncEnums.SyncStatus.SyncVersionNeeded && f.Status != SyncEnums.SyncStatus.SyncOK);

            _currentTask.AddToLog($"File(s) to download: {sResult.Count}", true);
            _currentTask.AddToLog($"File(s) that are already downloaded: {alreadyDownloaded}", true);
            if (notDownloaded > 0)
            {
                _currentTask.AddToLog($"File(s) that are some other status: {notDownloaded}", true);
            }

            if (sResult.Count > 0)
            {
                foreach (OneDriveItem f in sResult)
                {
                    OneDriveSyncFile downloadedFile = (OneDriveSyncFile)f;

                    // Cancellation is checked before each file, so a kill request stops the run
                    // between downloads rather than in the middle of one.
                    checkTaskKilled();

                    // Finally download the file!
                    i = i + 1;
                    _currentTask.AddToLog($"=> Downloading File ({i}/{sResult.Count}): " + downloadedFile.name + $"({Formatting.BytesToString(downloadedFile.size)})", true);

                    if (!isPW)
                    {
                        // When zipping, files go to tmpFolder first so the archive can be built
                        // from that tree; otherwise they go straight to the destination.
                        var downloadDirectoryPath = _createZip ? tmpFolder : _destinationPath;
                        var folderPath = downloadedFile.fileRelativePath.PathWithoutFileName;
                        if (!string.IsNullOrEmpty(folderPath))
                        {
                            // The folder path is joined by plain concatenation with no separator
                            // added, unlike the ProjectWise branch, which uses Path.Combine.
                            downloadDirectoryPath = string.Format("{0}{1}", downloadDirectoryPath, folderPath);
                        }
                        if (!Directory.Exists(downloadDirectoryPath))
                        {
                            // Create the directory it does not exist.
                            try
                            {
                              Directory.CreateDirectory(downloadDirectoryPath);
                            }
                            catch (Exception ex)
                            {
                                if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                {
                                    throw new ApplicationException($"Error creating folder {downloadDirectoryPath}: {ex.GetType().Name} : {ex.Message}. " +
                                                                   $"The task is running in a user security context. Verify the user has access to the path.");
                                }

                                throw;
                            }
                        }
                        var filePath = Path.Combine(downloadDirectoryPath, downloadedFile.name);
                        // An existing file with the same name is deleted first. If the delete
                        // fails, the file is logged and skipped with continue, so it is not
                        // counted or listed as output.
                        if (File.Exists(filePath))
                        {
                            // The file already exists locally on disk that has the same name.  We need to delete this file first before we download a new one.
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                _currentTask.AddToLog($"Unable to delete existing file: {filePath}: {ex.GetType().Name}: {ex.Message}", true);
                                continue;
                            }
                        }
                        api.DownloadFile(downloadedFile, filePath);

                        // set it to match last modified time of original file
                        if (File.Exists(filePath))
                        {
                            // The local timestamp is matched to OneDrive's modified time, and the
                            // counter rises only when the file exists after the download.
                            filePath.SetLastWriteTimeUtcWithRetry(downloadedFile.modified_at);
                            filesDownloaded = filesDownloaded + 1;
                        }

                        // Output the download to the temp output.
                        outputFiles.Add(filePath);
                    }
                    else
                    {
                        // This is a projectwise target so we need to do a few things here depending on how the task is configured to syncronize to a location.
                        // We could be uploading to a PW location, syncing to it, or creating a zip of the downloaded files and uploading that zip to PW.
                        var localFolder = tmpFolder;
                        if (!downloadedFile.fileRelativePath.IsEmpty())
                        {
                            // A null folder part is treated as empty, so files at the root land
                            // directly in tmpFolder.
                            localFolder = Path.Combine(localFolder, (downloadedFile.fileRelativePath.PathWithoutFileName ?? "").Replace('/', '\\').TrimStart('\\'));
                        }
                        if (!Directory.Exists(localFolder))
                        {
                            // Create the directory it does not exist.
                            try
                            {
                                Directory.CreateDirectory(localFolder);
                            }
                            catch (Exception ex)
                            {
                                if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                {
                                    throw new ApplicationException($"Error creating folder {localFolder}: {ex.GetType().Name} : {ex.Message}. " +
                                                                   $"The task is running in a user security context. Verify the user has access to the path.");
                                }

                                throw;
                            }
                        }
                        var localFile = Path.Combine(localFolder, downloadedFile.name);
                        api.DownloadFile(downloadedFile, localFile);

                        if (File.Exists(localFile))
                        {
                            if (!_createZip)
                            {
                                // Not a zip so we need to individually upload each file to ProjectWise and take it off disk after upload.
                                _currentTask.AddToLog($"Uploading {downloadedFile.name} to ProjectWise...", true);
                                // The ProjectWise target path depends on the zip, subfolder and
                                // destination settings (see getDestinationLocation).
                                var uploadPath = getDestinationLocation(downloadedFile);
                                var uploadOptions = new ProjectWiseUploadOptions.ClarityUploadParameters(localFile, uploadPath, _createSubfolders, _createZip, _versionedFile, descriptionLogic: "");
                                if (!ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, t.AddToLog, uploadOptions))
                                {
                                    _currentTask.AddToLog($"Unable to upload {i} - {downloadedFile.name}.", true);
                                }
                                else
                                {
                                    // On a ProjectWise target, a file counts as downloaded only
                                    // after its upload to ProjectWise succeeds.
                                    filesDownloaded = filesDownloaded + 1;
                                }

                                // Delete the file off local disk.
                                try
                                {
                                    // The staged copy is removed after each upload attempt, and
                                    // any delete error is ignored.
                                    File.Delete(localFile);
                                }
                                catch { }
                            }
                            else
                            {
                                // Is a zip so this isn't necessary to do anything.  Zip creation happens after this "Downloading" step is complete.
                                filesDownloaded = filesDownloaded + 1;
                            }
                        }
                    }
                }
            }
            else
            {
                // Returning here skips the zip step and the final error check when nothing needs
                // downloading.
                _currentTask.AddToLog($"NOTHING TO DOWNLOAD.", true);
                return;
            }

            if (!isPW)
            {
                // Update the output folder so artifacts that have "Create Subfolders" selected don't upload the entire "Temp" structure.
                if (_createSubfolders)
                {
                    // With subfolders, the output root is moved to the destination so artifact
                    // paths stay relative to it rather than to a temp structure.
                    t.OutputFolderRoot = _destinationPath;
                }
                // Add the files downloaded to output
                foreach (var outputItem in outputFiles)
                {
                    t.OutputFiles.Add(outputItem);
                }
            }

            _currentTask.AddToLog($"Downloaded: {filesDownloaded}/{sResult.Count} file(s) successfully", true);

            // ZIP FILES
            var zip = $"OneDriveDownload-{DateTime.Now:yyyy-MM-dd}.zip";
            var zipFile = Path.Combine(isPW ? tmpFolder : _destinationPath, zip);
            if (_createZip)
            {
                _currentTask.AddToLog("Creating zip file: " + zip, true);
                zipFile.DeleteFileImpersonating("pre-existing zip file", _currentTask.AddToLog, _currentTask.IsImpersonating());
                // Everything under tmpFolder is archived, including all subfolders.
                var downloadedFiles = Directory.GetFiles(tmpFolder, "*", SearchOption.AllDirectories);
                using (var archiveStream = new FileStream(zipFile, FileMode.Create))
                using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
                {
                    foreach (string downloadedFile in downloadedFiles)
                    {
                        // Entry names are made relative by removing the tmpFolder prefix and
                        // leading separators. For example, tmpFolder C:\T and file C:\T\Docs\a.pdf
                        // give the entry Docs\a.pdf.
                        var filedest = downloadedFile.Replace(tmpFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        archive.CreateEntryFromFile(downloadedFile, filedest, CompressionLevel.Optimal);
                    }
                }

                // Ensure task is still not killed.
                checkTaskKilled();
                // Sleep 1/10 of a second to ensure enough time has passed for the archive to get written.
                Thread.Sleep(100);

                // Removed downloaded files after zipped and put together
                foreach (string d in outputFiles)
                {
                    // The individual files that were listed as outputs are removed now that they
                    // are inside the archive.
                    d.DeleteFileImpersonating("Created OneDrive download", _currentTask.AddToLog, t.IsImpersonating());
                }

                // Upload zip to PW
                if (isPW)
                {
                    _currentTask.AddToLog("Uploading to ProjectWise..." + Path.GetFileName(zipFile), true);
                    // The ProjectWise target is the destination path with the zip's file name
                    // appended directly.
                    var uploadOptions = new ProjectWiseUploadOptions.ClarityUploadParameters(zipFile, _destinationPath + Path.GetFileName(zipFile), _createSubfolders, _createZip, _versionedFile, descriptionLogic: "");
                    if (!ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, t.AddToLog, uploadOptions))
                    {
                        _currentTask.AddToLog($"Unable to upload {i} - {Path.GetFileName(zipFile)}.", true);
                    }
                    // The local zip and any listed files are removed after the ProjectWise upload
                    // attempt, whatever its result.
                    zipFile.DeleteIfExists(m => _currentTask.AddToLog(m));

                    // Delete files off local disk.
                    foreach (string d in outputFiles)
                    {
                        d.DeleteIfExists(m => _currentTask.AddToLog(m));
                    }
                }

                if (!isPW)
                {
                    // Clear out output files and add the zip file that was created to the output.
                    t.OutputFiles.Clear();
                    t.OutputFiles.Add(zipFile);
                }
            }

            // Upload figures are passed as -1 so only the downloads are judged. On failure, the
            // message reports how many files fell short.
            if (FileSyncError.isErrorStatus(t, -1, -1, filesDownloaded, sResult.Count))
            {
                throw new ApplicationException($"{sResult.Count - filesDownloaded} failed to download!");
            }
        }

        /// <summary>
        /// Loads the task's configuration XML from an embedded resource. Any failure, including a
        /// missing resource, returns null instead of throwing.
        /// </summary>
        private string GetConfiguration()
        {
            string script;
            try
            {
                using (var scriptResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.OneDriveDownloadConfig.xml"))
                using (var scriptReader = new StreamReader(scriptResourceStream))
                {
                    script = scriptReader.ReadToEnd();
                }
                return script;
            }
            catch
            {
                return null;
            }

        }
        private void checkTaskKilled()
        {
            // Throws OperationCanceledException once cancellation has been requested on the token
            // captured in Initialize.
            if (_cancelToken != null)
            {
                _cancelToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Builds the ProjectWise target path for one file. The relative path is kept when
        /// subfolders are wanted, no zip is made and the destination is ProjectWise; otherwise only
        /// the file name is used. For example, destination \\pw\Proj with relative path
        /// "/Docs/a.pdf" gives \\pw\Proj\Docs\a.pdf in the first case and \\pw\Proj\a.pdf in the
        /// second.
        /// </summary>
        private string getDestinationLocation(IFileSync model)
        {
            var baseFolder = _destinationPath;
            if (!_createZip && ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath) && _createSubfolders)
            {
                return Path.Combine(_destinationPath, model.fileRelativePath.Path.Replace('/', '\\').Trim('\\'));
            }

            return Path.Combine(baseFolder, model.name);
        }

        /// <summary>
        /// Reads all task parameters into the instance fields used by the sync methods.
        /// </summary>
        private void getTaskConfig()
        {
            _synchOption = _currentTask.GetParameterEnum<OneDriveSynchOption>("Synchronize Option", OneDriveSynchOption.SynchronizeFiles);

            _folderType = _currentTask.GetParameterEnum<OneDriveApi.OneDriveFolderType>("OneDrive Folder Type", OneDriveApi.OneDriveFolderType.RelativeToHome);
            _oneDriveFolder = _currentTask.GetParameterValue("OneDrive Folder");
            // Backslashes are normalized to forward slashes for the OneDrive path; a missing
            // "OneDrive Folder" parameter value would make this line throw.
            _oneDriveFolder = _oneDriveFolder.Replace('\\', '/');
            _includeSubfolders = _currentTask.GetParameterBool("Include Subfolders", true);
            // Any "Create Subfolders" value other than "No" enables subfolders; only the exact
            // empty-folders wording also enables empty-folder creation.
            _createSubfolders = _currentTask.GetParameterValue("Create Subfolders", "No") != "No";
            _createEmptyFolders = _currentTask.GetParameterValue("Create Subfolders", "No") == "Yes (Including empty folders)";

            var wildcards = _currentTask.GetParamStringList("File Wildcards");
            // An empty wildcard list defaults to "*.*" so the filter matches every file.
            if (wildcards.Count == 0)
            {
                wildcards.Add("*.*");
            }
            var numberofDays = _currentTask.GetParameterDouble("Number of Days", 30);
            // The day count only takes effect when the date filter is set to the
            // modified-in-the-last-days option.
            var modifiedInLastDays = _currentTask.GetParameterValue("Date Filter", "") == "Modified In the Last Number of Days";
            _filterSchema = FileSyncFilterSchema.getFilterSchema(FileSyncFilterSchema.FilterSchemaType.UIString, wildcards, numberofDays, modifiedInLastDays, "");

            // The destination type has to be configured before we can sanity check or create the sync target folder.
            var destinationPath = _currentTask.GetParameterValue("Destination Path", "").ParseFolder(_currentTask, _artifactFolder);
            // The destination type must be known before the path is validated, because
            // validateSyncTarget receives it to decide how to check or create the target.
            _destinationType = ProjectWiseServerUtils.IsProjectWiseTarget(destinationPath) ? FileSyncLocationConsts.LocationType.ProjectWise : FileSyncLocationConsts.LocationType.Network;
            _destinationPath = FileSyncPathUtils.validateSyncTarget(_destinationType, destinationPath, _currentTask, _artifactFolder);
            _versionedFile = _currentTask.GetParameterBool("Versioned File", false);
            _createZip = _currentTask.GetParameterBool("Zip File(s)", false);
        }
    }
}
