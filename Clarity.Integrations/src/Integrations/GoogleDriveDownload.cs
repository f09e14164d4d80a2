/*
 * Runs the "GoogleDriveSync" task, which moves files between a Google Drive folder and a target
 * that is either a file-system folder or a ProjectWise location. getTaskConfig reads the task
 * parameters into the fields, and validateTargetFolder checks and prepares the target. postFilter
 * narrows candidate files by wildcard and modification date. synchFiles downloads and uploads by
 * each file's sync status, simpleDownload performs a one-way download with an optional zip, and
 * createAllFolders mirrors folder trees. These steps share the per-task fields, so the
 * configuration must be loaded first, and parallel delegates serialize folder creation through
 * _folderCreationLock.
 */
using Clarity.FileAccessor;
using Clarity.FileSync;
using static Clarity.FileSync.SyncEnums;
using Clarity.FileSync.SyncModels;
using Dalrafen.FileSync;
using TaskErrorCodes = Clarity.PluginAPI.TaskErrorCodes;
using Clarity.OAuth;
using Clarity.PluginAPI;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Clarity.Integrations
{
    public partial class GoogleDriveDownload : ITaskProcessor, IWindowsPlugIn
    {

        //overridden by properties
        public enum GoogleDriveSynchOption
        {
            DownloadOnly = 0,
            UploadOnly = 1,
            SynchronizeFiles = 2,
        }
        /// <summary>
        /// Default used until getTaskConfig reads the "Synchronize Option" parameter, which falls
        /// back to this same value.
        /// </summary>
        GoogleDriveSynchOption _synchOption = GoogleDriveSynchOption.SynchronizeFiles;

        /// <summary>
        /// After getTaskConfig this path uses backslashes and always ends with one. String
        /// concatenation in simpleDownload and in the ProjectWise zip upload depends on that
        /// trailing separator.
        /// </summary>
        string _destinationPath = "";

        /// <summary>
        /// getTaskConfig guarantees at least one entry ("*.*" when none are configured), which lets
        /// postFilter read element 0 without a bounds check.
        /// </summary>
        IList<string> _fileWildcards = new List<string>();

        /// <summary>
        /// Only the magnitude is used: postFilter applies Math.Abs, so -30 and 30 give the same
        /// cutoff.
        /// </summary>
        double _numberOfDays = 30.0;

        /// <summary>
        /// Chooses between Parallel.ForEach and a plain loop for both the download pass and the
        /// upload pass in synchFiles. The counters and folder creation are written to tolerate the
        /// parallel case.
        /// </summary>
        bool _inParallel = true;

        private string _artifactFolder;
        /// <summary>
        /// Set in Initialize and read by checkTaskKilled. A default token never signals
        /// cancellation.
        /// </summary>
        private CancellationToken _cancelToken;
        /// <summary>
        /// Read from "Google Drive Folder Type", with RelativeToHome as the default.
        /// </summary>
        private Dalrafen.FileSync.GoogleDriveAPI.GoogleDriveFolderType _folderType;
        /// <summary>
        /// Backslashes are converted to forward slashes, so Drive paths always use '/' as the
        /// separator.
        /// </summary>
        private string _googleDriveFolder;
        private ITokenDataAccess _oAuthTokenAccess;

        /// <summary>
        /// The comparison is case-insensitive because the type name is upper-cased first. A null
        /// taskType throws NullReferenceException.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "GOOGLEDRIVESYNC";
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        private Telsavia.PluginAPI.Task _currentTask;
        /// <summary>
        /// Built lazily on the first postFilter call, and null means not built yet. An empty list
        /// after building means every file name passes the wildcard test.
        /// </summary>
        private List<Regex> _expressions;
        /// <summary>
        /// Keyed by accessor name. For ProjectWise targets, validateTargetFolder requires an entry
        /// under "PROJECTWISE".
        /// </summary>
        private IDictionary<string, Clarity.FileAccessor.IProjectFileAccessor> _projectFileAccessor;
        /// <summary>
        /// A non-null connection switches synchFiles and simpleDownload into ProjectWise mode,
        /// where Drive files are staged in a temporary folder instead of written to
        /// _destinationPath.
        /// </summary>
        private ProjectWiseConnection _projectWiseConnection;
        private bool _versionedFile;
        private bool _createEmptyFolders;
        private bool _includeSubfolders;
        private bool _dateFilter;
        private bool _createZip;
        /// <summary>
        /// getTaskConfig forces this to false whenever _includeSubfolders is false, so subfolders
        /// are only created when subfolders are also searched.
        /// </summary>
        private bool _createSubfolders;

        /// <summary>
        /// The Drive list and the disk list must already carry SyncStatus values. The phases run in
        /// order: download (skipped for UploadOnly), create missing Drive folders, stage
        /// ProjectWise files locally, upload either as one zip or file by file, and finally report
        /// and check for errors. The counters are shared with the delegates, so increments inside
        /// them use Interlocked. When _createZip is set but the option is not UploadOnly, files are
        /// still uploaded one by one.
        /// </summary>
        private void synchFiles(string tmpFolder, Clarity.FileSync.GoogleDriveAPILegacy api,
    IList<GoogleDriveFileFolderData> files, IList<IFileSync> diskFiles)
        {
            //DOWNLOAD FILES FROM GOOGLE DRIVE, UPLOAD FILES TO GOOGLE DRIVE
            int filesToUpload = diskFiles.Count(f => f.Status == SyncStatus.NEWONLOCAL || f.Status == SyncStatus.NEVERSION);
            // Counts the same two statuses that downloadDelegate acts on, so the "Downloaded x/y"
            // report compares like with like.
            int filesToDownload = files.Count(f => f.Status == SyncStatus.NEWONLOCAL || f.Status == SyncStatus.NEVERSION);
            int filesUploaded = 0;
            int filesDownloaded = 0;

            if (_synchOption == GoogleDriveSynchOption.UploadOnly)
            {
                log($"Upload Only: File(s) to Upload: {filesToUpload}", true);
            }
            else
            {
                log($"Synchronization: File(s) to Download: {filesToDownload}, File(s) to Upload: {filesToUpload}", true);
            }

            bool isPW = _projectWiseConnection != null;

            // DOWNLOAD ALL GOOGLE DRIVE LOCATIONS IF NOT uploadOnly
            if (_synchOption != GoogleDriveSynchOption.UploadOnly)
            {
                // Here "folder" ends up holding the full file path, because the relative path
                // includes the file name. For example, base "D:\Dest\" and relative path
                // "/docs/a.pdf" give "D:\Dest\docs\a.pdf". Its parent directory is created, and
                // the file is downloaded to that path.
                var downloadDelegate = new Action<GoogleDriveFileFolderData>(googleFile =>
                {
                    if (googleFile.Status == SyncStatus.NEWONLOCAL || googleFile.Status == SyncStatus.NEVERSION)
                    {
                        string folder = isPW ? tmpFolder : _destinationPath;
                        if (!googleFile.fileRelativePath.IsEmpty())
                        {
                            // The leading backslash is trimmed because Path.Combine returns the
                            // second argument unchanged when it is rooted. Without the trim,
                            // "\docs\a.pdf" would discard the base folder.
                            folder = Path.Combine(folder, googleFile.fileRelativePath.Path.Replace('/', '\\').TrimStart('\\'));

                        }

                        // Rejects relative paths that resolve outside the base folder, for example
                        // through "..". Such files are skipped and not counted.
                        if (!isWithinFolder(isPW ? tmpFolder : _destinationPath, folder))
                        {
                            log($"Skipping Google Drive File: {googleFile.name}. Its path is outside the destination folder.", true);
                            return;
                        }

                        var tmpPath = Path.GetDirectoryName(folder);
                        // The exists-then-create check runs under the shared lock so parallel
                        // downloads into the same new directory do not race each other.
                        lock (_folderCreationLock)
                        {
                            if (!Directory.Exists(tmpPath))
                            {
                                log($"=> Creating subfolder: {tmpPath}", false);
                                try
                                {
                                    Directory.CreateDirectory(tmpPath);
                                }
                                catch (Exception ex)
                                {
                                    // When the task runs under a user SID, the error is rewrapped
                                    // with a hint about that user's access. Otherwise the original
                                    // exception is rethrown with its stack intact.
                                    if (!string.IsNullOrEmpty(this._currentTask.ClarityWindowsUserSid))
                                    {
                                        throw new ApplicationException($"Error creating folder {tmpPath}: {ex.GetType().Name} : {ex.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                    }

                                    throw;
                                }
                            }
                        }

                        log($"Downloading Google Drive File: {googleFile.name} to {folder}({googleFile.size.BytesToString()})", true);
                        api.DownloadFile(googleFile, folder);
                        // Only a file that actually appears on disk is counted. It is stamped with
                        // the Drive modification time so the local copy carries that time.
                        if (File.Exists(folder))
                        {
                            folder.SetLastWriteTimeUtcWithRetry(googleFile.modified_at);
                            Interlocked.Increment(ref filesDownloaded);
                        }
                    }
                });

                if (_inParallel)
                {
                    Parallel.ForEach(files, downloadDelegate);
                }
                else
                {
                    foreach (var googleFile in files)
                    {
                        downloadDelegate.Invoke(googleFile);
                    }
                }
            }

            // Records relative folder paths already checked in Drive, so each folder is created at
            // most once per run. The Contains-then-Add pair runs under _folderCreationLock.
            var foldersUpdated = new ConcurrentBag<string>();

            //ADD ALL FILES TO LIST TO UPLOAD;THEY'RE NOT ACTUALLY DOWNLOADED A SECOND TIME
            var checkFolderDelegate = new Action<IFileSync>(df =>
            {
                if (df.Status == SyncStatus.NEWONLOCAL)
                {
                    string path = df.fileRelativePath.PathWithoutFileName;
                    lock (_folderCreationLock)
                    {
                        if (_createSubfolders && !_createZip && !string.IsNullOrEmpty(path) && !foldersUpdated.Contains(path))
                        {
                            log($"Checking folder exists in Google Drive: {path}", false);
                            api.CheckAndCreateFolder(_googleDriveFolder, path);
                            foldersUpdated.Add(path);
                        }
                    }
                }

            });

            if (!_createZip)
            {

                foreach (var df in diskFiles)
                {
                    checkFolderDelegate.Invoke(df);
                }
            }

            // In ProjectWise mode every disk file is copied into tmpFolder before uploading. A
            // failure on one file is logged and the loop moves on to the next file.
            if (isPW && filesToUpload > 0)
            {

                log($"Downloading {diskFiles.Count} ProjectWise files to a local area for Google Drive upload", true);
                foreach (var df in diskFiles)
                {
                    try
                    {
                        df.GetFileToLocalDiskPath(tmpFolder, false);
                    }
                    catch (Exception ex)
                    {
                        log($"Unable to download from ProjectWise: {ex.Message}. Skipping!", true);
                    }
                }
            }


            //UPLOAD ALL LOCATIONS THAT ARE UP TO DATE OR NEED TO BE UPDATED
            if (_createZip && _synchOption == GoogleDriveSynchOption.UploadOnly)
            {
                // Subfolders combined with a ProjectWise source select
                // SwapProjectWiseDocSequenceParents. Otherwise the choice is Subfolders or None.
                // The single '&' gives the same result as '&&' for these bools.
                var folderOption = _createSubfolders ? CreateSubFolderOption.Subfolders : CreateSubFolderOption.None;
                if (_createSubfolders & isPW)
                {
                    folderOption = CreateSubFolderOption.SwapProjectWiseDocSequenceParents;
                }

                var downloadFolder = FileSyncUtils.CreateUploadZip(
                    diskFiles,
                    tmpFolder,
                    _destinationPath,
                    folderOption,
                    msg => log(msg, false));

                var file = new DiskFile(downloadFolder);
                log($"Uploading a new file to GoogleDrive: {downloadFolder}({file.size.BytesToString()})", true);
                if (api.UploadNewFile(this._googleDriveFolder, file, _createSubfolders))
                {
                    filesUploaded++;
                    // After a successful zip upload, the expected count becomes 1 so the report
                    // and isErrorStatus compare against the single zip. If the upload fails,
                    // filesToUpload keeps the file count and filesUploaded stays 0, which makes
                    // isErrorStatus return true.
                    filesToUpload = 1;
                }
            }
            else
            {
                var uploadDelegate = new Action<IFileSync>(df =>
                {
                    // Files without a local copy, such as a failed ProjectWise staging, are
                    // skipped without counting. They therefore show up as not uploaded.
                    if (!File.Exists(df.fullPath))
                    {
                        return;
                    }

                    if (df.Status == SyncStatus.NEWONLOCAL)
                    {
                        log($"Uploading a new file to GoogleDrive: {df.name}({df.size.BytesToString()})", true);
                        if (api.UploadNewFile(this._googleDriveFolder, df, _createSubfolders))
                        {
                            Interlocked.Increment(ref filesUploaded);
                        }
                    }

                    if (df.Status == SyncStatus.NEVERSION)
                    {
                        log($"Uploading a new version to GoogleDrive of {df.name}({df.size.BytesToString()})", true);
                        // The 'as' cast yields null if the matched file is not a Drive entry, and
                        // that null is passed straight to UploadNewVersion.
                        var cloudFile = df.CorrespondingFile as GoogleDriveFileFolderData;
                        if (api.UploadNewVersion(cloudFile, df))
                        {
                            Interlocked.Increment(ref filesUploaded);
                        }
                    }
                });

                if (_inParallel)
                {
                    Parallel.ForEach(diskFiles, uploadDelegate);
                }
                else
                {
                    foreach (var df in diskFiles)
                    {
                        uploadDelegate.Invoke(df);
                    }
                }
            }

            if (filesToUpload > 0)
            {
                log($"Synchronization - Uploaded: {filesUploaded}/{filesToUpload} file(s) successfully.", true);
            }

            if (filesToDownload > 0 && _synchOption == GoogleDriveSynchOption.SynchronizeFiles)
            {
                log($"Synchronization - Downloaded: {filesDownloaded}/{filesToDownload} file(s) successfully.", true);
            }

            // The download counts are passed only for SynchronizeFiles. For the other options, -1
            // makes isErrorStatus ignore the download side because its checks require a count
            // above 0. For example, 0 of 3 uploaded returns true, and the task fails.
            if (isErrorStatus(filesUploaded, filesToUpload, _synchOption == GoogleDriveSynchOption.SynchronizeFiles ? filesDownloaded : -1, _synchOption == GoogleDriveSynchOption.SynchronizeFiles ? filesToDownload : -1))
            {
                throw new ApplicationException("None of the files were synced!");
            }
        }

        /// <summary>
        /// Does nothing unless _createSubfolders is set. The Drive folder tree under topFolderId is
        /// compared with the disk or ProjectWise folders by SyncController.DetermineSync. Folders
        /// are then created in Drive for the upload-capable options and on disk for the
        /// download-capable options.
        /// </summary>
        private void createAllFolders(Dalrafen.FileSync.GoogleDriveAPI api, string topFolderId)
        {


            if (!_createSubfolders)
            {
                return;
            }

            _currentTask.AddToLog("Retrieving Folders(s) from OneDrive", true);
            // Each item is cast to GoogleDriveFolderSyncData, so an item of another type throws
            // InvalidCastException while the list is converted.
            var googleFolders = api.GetFolders(topFolderId, _includeSubfolders).
                ConvertAll(o => (GoogleDriveFolderSyncData)o);
            if (googleFolders == null)
            {
                throw new InvalidCastException("Wrong type of sync object!");
            }

            _currentTask.AddToLog("Initial folder count: " + googleFolders.Count, false);

            // The folders come from ProjectWise when a connection exists, and from the file system
            // under _destinationPath otherwise. _includeSubfolders controls the search depth in
            // both cases.
            IList<IFolderSync> diskFolders = null;
            if (_projectWiseConnection != null)
            {
                _currentTask.AddToLog("Searching ProjectWise for Folders", false);
                diskFolders = ProjectWiseFileSearch.SearchFolders(_projectWiseConnection, _includeSubfolders);
            }
            else
            {
                _currentTask.AddToLog("Searching file system directory: " + _destinationPath + " for Files", false);
                diskFolders = FileSystemSearch.SearchFolders(_destinationPath, _includeSubfolders);
            }

            _currentTask.AddToLog("Determining synchronization of GoogleDrive/Local folders...", false);
            SyncController.DetermineSync(googleFolders.ToList<IFolderSync>(), diskFolders.ToList(), null);

            // _createEmptyFolders is handed to the helper, which decides from it how to treat
            // folders that hold no files.
            var folderDifferencing = new FolderSyncHelper(_createEmptyFolders);


            if (_synchOption == GoogleDriveSynchOption.UploadOnly || _synchOption == GoogleDriveSynchOption.SynchronizeFiles)
            {
                // The test is an upper-cased "PW:" prefix. Such targets get no Drive folders from
                // this pass unless zipping is on.
                if (_destinationPath.ToUpper().StartsWith("PW:") && !_createZip)
                {
                    _currentTask.AddToLog("ProjectWise Folders are created on upload of file. Empty folder creation is not supported.", false);
                }
                else
                {

                    foreach (var disk in diskFolders)
                    {
                        folderDifferencing.CreateOneDrive(topFolderId, api as IFileSyncApi, disk);
                    }

                }
            }

            if (_synchOption == GoogleDriveSynchOption.DownloadOnly || _synchOption == GoogleDriveSynchOption.SynchronizeFiles)
            {
                if (!_createZip)
                {
                    foreach (var google in googleFolders)
                    {
                        // Disk folders are created under the task's user SID, so permission errors
                        // reflect that user's rights.
                        folderDifferencing.CreateOnDisk(_destinationPath, google, _currentTask.ClarityWindowsUserSid);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads every NEWONLOCAL or NEVERSION Drive file in sequence, checking for
        /// cancellation before each one. Without ProjectWise, files go to _destinationPath, or to
        /// tmpFolder when zipping. With ProjectWise, each file is staged in tmpFolder and then
        /// uploaded. When zipping, the staged files are packed into one dated zip. Finally, partial
        /// failures set an error message, and zero successes out of a nonzero count throws.
        /// </summary>
        private void simpleDownload(Telsavia.PluginAPI.Task t, string tmpFolder, Clarity.FileSync.GoogleDriveAPILegacy api, IList<GoogleDriveFileFolderData> files)
        {
            int index = 0;
            var downloadedFiles = new List<string>();
            int downloaded = 0;
            bool isPW = _projectWiseConnection != null;
            var filesAll = files.Where(f => f.Status == SyncStatus.NEWONLOCAL || f.Status == SyncStatus.NEVERSION).ToList();
            // AMALGAMATED entries are treated as already present locally and are only reported.
            // Any other status is counted under "some other status".
            var filesDownloaded = files.Count(f => f.Status == SyncStatus.AMALGAMATED);
            var filesUnknown = files.Count(f => f.Status != SyncStatus.AMALGAMATED && f.Status != SyncStatus.NEWONLOCAL && f.Status != SyncStatus.NEVERSION);
            log("File(s) to download: " + filesAll.Count, true);
            log("File(s) that are already downloaded: " + filesDownloaded, true);
            if (filesUnknown > 0)
            {
                log("File(s) that are some other status: " + filesUnknown, true);
            }

            if (filesAll.Count > 0)
            {
                foreach (var f in filesAll)
                {
                    checkTaskKilled();

                    index++;
                    log($"=> Downloading File ({index.ToString()}/{filesAll.Count.ToString()}): {f.name}({f.size.BytesToString()})", true);

                    if (isPW == false)
                    {
                        var downloadPath = _createZip ? tmpFolder : _destinationPath;
                        var subFolder = f.fileRelativePath.PathWithoutFileName;
                        if (!string.IsNullOrEmpty(subFolder))
                        {
                            // The subfolder is appended by plain concatenation, which relies on
                            // the base ending with a separator and the subfolder starting with
                            // one. For example, "D:\Dest\" and "/docs/" give "D:\Dest\\docs\".
                            // Windows path handling tolerates the doubled separator.
                            downloadPath = $"{downloadPath}{subFolder.Replace('/', '\\')}";
                        }

                        if (!Directory.Exists(downloadPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(downloadPath);
                            }
                            catch (Exception ex)
                            {
                                if (!string.IsNullOrEmpty(this._currentTask.ClarityWindowsUserSid))
                                {
                                    throw new ApplicationException($"Error creating folder {downloadPath}: {ex.GetType().Name} : {ex.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                }

                                throw;
                            }
                        }
                        var saveTo = Path.Combine(downloadPath, f.name);
                        if (!isWithinFolder(_createZip ? tmpFolder : _destinationPath, saveTo))
                        {
                            log($"Skipping Google Drive File: {f.name}. Its path is outside the destination folder.", true);
                            continue;
                        }

                        // An existing file is deleted before the download. If the delete fails,
                        // the file is skipped and counts as not downloaded.
                        if (File.Exists(saveTo))
                        {
                            try
                            {
                                File.Delete(saveTo);
                            }
                            catch (Exception ex)
                            {
                                log($"Unable to delete existing file: {saveTo}: {ex.GetType().Name}: {ex.Message}");
                                continue;
                            }

                        }
                        api.DownloadFile(f, saveTo);
                        if (File.Exists(saveTo))
                        {
                            saveTo.SetLastWriteTimeUtcWithRetry(f.modified_at);
                            downloaded++;

                            downloadedFiles.Add(saveTo);
                        }

                    }
                    else
                    {
                        //ProjectWise Download
                        var tmpPath = tmpFolder;
                        // For ProjectWise the relative path keeps its '/' separators. Path.Combine
                        // on Windows accepts them, but a leading '/' makes the path rooted and
                        // replaces tmpFolder.
                        if (!f.fileRelativePath.IsEmpty())
                        {
                            tmpPath = Path.Combine(tmpPath, f.fileRelativePath.Path);
                        }

                        // Checks the staging path against tmpFolder so a Drive path with ".."
                        // cannot write outside the staging area.
                        if (!isWithinFolder(tmpFolder, Path.Combine(tmpPath, f.name)))
                        {
                            log($"Skipping Google Drive File: {f.name}. Its path is outside the download folder.", true);
                            continue;
                        }

                        if (!Directory.Exists(tmpPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(tmpPath);
                            }
                            catch (Exception ex)
                            {
                                if (!string.IsNullOrEmpty(this._currentTask.ClarityWindowsUserSid))
                                {
                                    throw new ApplicationException($"Error creating folder {tmpPath}: {ex.GetType().Name} : {ex.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                }

                                throw;
                            }
                        }
                        var tmpFile = Path.Combine(tmpPath, f.name);
                        api.DownloadFile(f, tmpFile);

                        if (File.Exists(tmpFile))
                        {
                            if (_createZip == false)
                            {
                                log($"Uploading {f.name} to ProjectWise...", true);
                                // The destination comes from getDestinationLocation, which keeps
                                // the Drive folder structure only for ProjectWise targets with
                                // subfolders and no zip.
                                var options = new ProjectWiseUploadOptions.ClarityUploadParameters(tmpFile,
                                    getDestinationLocation(f),
                                    _createSubfolders,
                                    _createZip,
                                    _versionedFile);

                                if (!_projectWiseConnection.doProjectWiseFileUpload(t.AddToLog, options))
                                {
                                    log($"Unable to upload {index} - {f.name}.", true);
                                }
                                else
                                {
                                    downloaded++;
                                }

                                // The staged copy is removed after the upload attempt whether or
                                // not it succeeded. Delete errors are ignored so they cannot fail
                                // the task.
                                try
                                {
                                    File.Delete(tmpFile);
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                            else
                            {
                                // When zipping in ProjectWise mode, a staged file counts as done
                                // once it exists, because the upload happens later as part of the
                                // zip.
                                downloaded++;
                            }
                        }
                    }
                }
            }
            else
            {
                log("NOTHING TO DOWNLOAD.", true);
                // Returning here means no output files, no zip and no error check when nothing
                // needs downloading.
                return;
            }

            if (isPW == false)
            {
                if (_createSubfolders)
                {
                    // With subfolders, the output root is set so downstream consumers can resolve
                    // the files relative to _destinationPath.
                    t.OutputFolderRoot = _destinationPath;
                }

                foreach (var o in downloadedFiles)
                {
                    t.OutputFiles.Add(o);
                }
            }

            log($"Downloaded: {downloaded}/{filesAll.Count} file(s) successfully", true);

            // The name carries the local date in year-month-day form, so two runs on the same day
            // use the same name. The pre-existing zip is deleted first.
            var zipName = "GoogleDriveDownload-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip";
            var zipFolderPath = Path.Combine(isPW ? tmpFolder : _destinationPath, zipName);
            if (_createZip)
            {
                log($"Creating zip file: {zipName}", true);

                zipFolderPath.DeleteFileImpersonating("pre-existing zip file", this._currentTask.AddToLog, _currentTask.IsImpersonating());

                // The file list is taken before the zip stream is opened, so a zip placed inside
                // tmpFolder (as in ProjectWise mode) is never added to itself.
                var files1 = Directory.GetFiles(tmpFolder, "*", SearchOption.AllDirectories);

                using (var zipStream = new FileStream(zipFolderPath, FileMode.Create))
                {
                    using (var zipArchive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        foreach (var filePath in files1)
                        {
                            // Entry names are relative to tmpFolder. For example, tmpFolder "C:\T"
                            // and file "C:\T\a\b.txt" give the entry "a\b.txt".
                            string newEntryName = filePath.Replace(tmpFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            zipArchive.CreateEntryFromFile(filePath, newEntryName, System.IO.Compression.CompressionLevel.Optimal);
                        }

                    }
                }

                checkTaskKilled();
                Thread.Sleep(100);

                // CLEAN UP
                // Take them out, because when the uploaded to PW they are pending as created,
                // when the task is the complete  step is published
                foreach (var file1 in downloadedFiles)
                {
                    // The individual downloads are removed after zipping, leaving only the zip as
                    // the result.
                    file1.DeleteFileImpersonating("Created Google Drive download", this._currentTask.AddToLog, t.IsImpersonating());
                }

                if (isPW)
                {
                    log("Uploading to ProjectWise..." + Path.GetFileName(zipFolderPath), true);


                    // The zip upload path is _destinationPath plus the zip's name, which relies on
                    // the trailing backslash added by getTaskConfig.
                    var options = new ProjectWiseUploadOptions.ClarityUploadParameters(zipFolderPath, _destinationPath + Path.GetFileName(zipFolderPath),
                                _createSubfolders,
                                _createZip,
                                _versionedFile);
                    if (!_projectWiseConnection.doProjectWiseFileUpload(t.AddToLog, options))
                    {
                        log($"Unable to upload {index} - {Path.GetFileName(zipFolderPath)}.", true);
                    }

                    zipFolderPath.DeleteIfExists(m =>
                    {
                        _currentTask.AddToLog(m, false);
                    });

                    foreach (var file1 in downloadedFiles)
                    {
                        file1.DeleteIfExists(m =>
                        {
                            _currentTask.AddToLog(m, false);
                        });
                    }
                }



                if (!isPW)
                {
                    // Without ProjectWise, the per-file outputs added earlier are replaced by the
                    // zip path alone.
                    t.OutputFiles.Clear();
                    t.OutputFiles.Add(zipFolderPath);
                }
            }

            // The upload side is disabled with -1. For example, 5 to download with 2 done records
            // "3/5 files were not downloaded" without throwing, while 0 done throws "5 failed to
            // download!".
            if (isErrorStatus(-1, -1, downloaded, filesAll.Count))
            {
                throw new ApplicationException($"{filesAll.Count - downloaded} failed to download!");
            }
        }



        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the capabilities, the configuration XML, the scope, the help topic and the
            // display names that the host shows for this task.
            plugIn.Set(GetCapabilities(),
                GetConfiguration(),
                GetSupportedScopes(),
                "Synchronizes, downloads or uploads files from a Google Drive location to a local folder, using the credentials defined in the Server/OAuth settings. ",
                GetHelpURL(), true, "", null,
                PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented,
                "Synchronization", "Google Drive Sync", true);
        }

        public string[] GetCapabilities()
        {
            return new[] { "GoogleDriveSync" };
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FGoogle_Drive_Sync.htm";
        }

        /// <summary>
        /// Returns the embedded configuration XML. Any failure returns null, including a missing
        /// resource, where StreamReader rejects the null stream.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                string xml;
                using (var streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.GoogleDriveDownloadConfig.xml")))
                {
                    xml = streamReader.ReadToEnd();
                }

                return xml;
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            return "Project";
        }

        #region IWindowsPlugIn Members

        /// <summary>
        /// extraData may be null. In that case there is no file accessor, and a default token that
        /// never cancels is used. context is used without a null check.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            this._projectFileAccessor = extraData?.ProjectFileAccessor;
            this._artifactFolder = context.ArtifactFolder;
            this._cancelToken = extraData?.CancelToken ?? new CancellationToken();
        }

        #endregion

        #region private methods
        /// <summary>
        /// Throws OperationCanceledException once cancellation is requested. simpleDownload calls
        /// it before each file and after building the zip.
        /// </summary>
        private void checkTaskKilled()
        {
            this._cancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath, and the base gets exactly one trailing
        /// separator, with an empty base meaning the current directory. The trailing separator
        /// stops "D:\Destination\x" from matching base "D:\Dest". The second test accepts the base
        /// folder itself. The comparison ignores case. For example, "D:\Dest\..\Other\x" resolves
        /// to "D:\Other\x" and returns false.
        /// </summary>
        private static bool isWithinFolder(string baseFolder, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A negative or zero expected count turns off the check for that side. A shortfall only
        /// records an error message, while a total failure on a side with work returns true and
        /// callers then throw. For example, 1 of 4 uploaded gives the message "3/4 files were not
        /// uploaded" and returns false.
        /// </summary>
        private bool isErrorStatus(int filesUploaded, int filesToUpload, int filesDownloaded, int filesToDownload)
        {
            if (filesToUpload > 0 && filesUploaded < filesToUpload)
            {
                _currentTask.SetErrorMessage($"{filesToUpload - filesUploaded}/{filesToUpload} files were not uploaded");
            }

            if (filesToDownload > 0 && filesDownloaded < filesToDownload)
            {
                _currentTask.SetErrorMessage($"{filesToDownload - filesDownloaded}/{filesToDownload} files were not downloaded", true);
            }

            if (filesToUpload > 0 && filesUploaded == 0)
            {
                return true;
            }

            if (filesToDownload > 0 && filesDownloaded == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// For ProjectWise targets with subfolders and no zip, the Drive relative path is appended
        /// with its slashes converted and its outer backslashes trimmed, for example "/sub/x.pdf"
        /// becomes "sub\x.pdf". Otherwise only the file name is appended to _destinationPath.
        /// </summary>
        private string getDestinationLocation(GoogleDriveFileFolderData model)
        {
            if (_createZip == false && ProjectWiseServerUtils.IsProjectWiseTarget(this._destinationPath) && _createSubfolders)
            {
                return Path.Combine(this._destinationPath,
                    model.fileRelativePath.Path.Replace('/', '\\').Trim('\\'));
            }

            return Path.Combine(this._destinationPath, model.name);
        }

        /// <summary>
        /// Returns true when the name matches any wildcard regex and, with the date filter on, the
        /// file was modified after the cutoff. For example, with 30 days and the date filter on, a
        /// file modified 45 days ago is rejected.
        /// </summary>
        private bool postFilter(IFileSync file)
        {
            if (this._expressions == null)
            {
                this._expressions = new List<Regex>();
                // No regexes are built when the only wildcard is "*.*" or when the first wildcard
                // is "*". In those cases the expression list stays empty and every name passes.
                if (!(this._fileWildcards.Count == 1 && this._fileWildcards[0].Trim() == "*.*"))
                {
                    if (!(this._fileWildcards[0].Trim() == "*"))
                    {
                        foreach (string fileWildcard in this._fileWildcards)
                        {
                            this._expressions.Add(FindFilesByRegex.FindFilesPatternToRegex.Convert(fileWildcard));
                        }
                    }
                }
            }

            var now = DateTime.UtcNow;
            var cutOff = now.AddDays(-1 * Math.Abs(this._numberOfDays));


            if (_expressions.Count > 0)
            {
                bool isMatch = false;

                foreach (var regex in this._expressions)
                {
                    if (regex.IsMatch(file.name))
                    {
                        isMatch = true;
                    }
                }

                if (!isMatch)
                {
                    return false;
                }
            }

            if (_dateFilter && file.modified_at < cutOff)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fails early with a descriptive exception. Empty paths are rejected. File-system targets
        /// must be rooted and unprotected, are created if missing, and must be writable.
        /// ProjectWise targets must be unprotected and need a "PROJECTWISE" accessor.
        /// </summary>
        private void validateTargetFolder()
        {
            if (string.IsNullOrEmpty(this._destinationPath))
            {
                throw new ApplicationException("The Target Folder must be configured as the location to deliver the Google Drive Files.");
            }

            if (!ProjectWiseServerUtils.IsProjectWiseTarget(this._destinationPath))
            {
                if (Path.IsPathRooted(this._destinationPath) == false)
                {
                    throw new ClarityException("The Target Folder must be configured as a full file path.", TaskErrorCodes.ClarityErrorCode.TASK_TARGET_FOLDER_ERROR,
                        Telsavia.PluginAPI.Task.TargetErrorType.FolderDoesNotExist);
                }

                if (SecDefinition.IsBlockedDir(this._destinationPath, m => log(m, false)))
                {
                    throw new ApplicationException("The destination folder: " + this._destinationPath + " is protected. Tasks cannot run against protected folder locations.");
                }

                if (!Directory.Exists(this._destinationPath))
                {
                    try
                    {
                        Directory.CreateDirectory(this._destinationPath);
                    }
                    catch (Exception ex)
                    {
                        // When the task runs under a user SID, the error is rewrapped with a hint
                        // about that user's rights. Otherwise the original exception is rethrown.
                        if (!string.IsNullOrEmpty(this._currentTask.ClarityWindowsUserSid))
                        {
                            throw new ApplicationException($"Error creating folder {this._destinationPath}: {ex.GetType().Name} : {ex.Message}. The task is running in a user security context. Verify the user has access to the path.");
                        }

                        throw;
                    }
                }

                this._destinationPath.TestWritable();
            }
            else
            {
                if (SecDefinition.IsBlockedDir(this._destinationPath, m => log(m, false)))
                {
                    throw new ApplicationException("The destination folder: " + this._destinationPath + " is protected. Tasks cannot run against protected folder locations.");
                }

                if (_projectFileAccessor == null || !_projectFileAccessor.TryGetValue("PROJECTWISE", out IProjectFileAccessor projectWiseFileAccessor))
                {
                    throw new ApplicationException("No ProjectWise file accessor dll found.");
                }
            }
        }

        /// <summary>
        /// Must run before the other steps, because they read the fields set here. The destination
        /// is resolved by TaskUtilities.ParseFolder, then its slashes are normalized and a trailing
        /// backslash is added, so "D:/Out" becomes "D:\Out\". The date filter turns on only for the
        /// exact option text "Modified In the Last Number of Days".
        /// </summary>
        private void getTaskConfig()
        {
            this._synchOption = this._currentTask.GetParameterEnum("Synchronize Option", GoogleDriveSynchOption.SynchronizeFiles);
            this._folderType = this._currentTask.GetParameterEnum("Google Drive Folder Type", Dalrafen.FileSync.GoogleDriveAPI.GoogleDriveFolderType.RelativeToHome);
            this._googleDriveFolder = this._currentTask.GetParameterValue("Google Drive Folder", "");
            this._googleDriveFolder = this._googleDriveFolder.Replace('\\', '/');

            this._includeSubfolders = this._currentTask.GetParameterBool("Include Subfolders", true);
            // Create Subfolders is read only when subfolders are included, and is false otherwise.
            this._createSubfolders = this._includeSubfolders ? this._currentTask.GetParameterBool("Create Subfolders", true) : false;
            this._fileWildcards = this._currentTask.GetParamStringList("File Wildcards");
            if (this._fileWildcards.Count == 0)
            {
                this._fileWildcards.Add("*.*");
            }

            _numberOfDays = this._currentTask.GetParameterDouble("Number of Days", 30.0);
            this._dateFilter = this._currentTask.GetParameterValue("Date Filter", "") == "Modified In the Last Number of Days";
            this._destinationPath = this._currentTask.GetParameterValue("Destination Path", "");
            if (string.IsNullOrEmpty(this._destinationPath))
            {
                throw new ApplicationException("You must specify a destination path!");
            }

            this._destinationPath = TaskUtilities.ParseFolder(this._destinationPath, _currentTask, _artifactFolder);
            this._destinationPath = this._destinationPath.Replace('/', '\\');
            if (!this._destinationPath.EndsWith("\\"))
            {
                this._destinationPath += "\\";
            }

            this._versionedFile = this._currentTask.GetParameterBool("Versioned File", false);
            this._createZip = this._currentTask.GetParameterBool("Zip File(s)", false);
        }

        /// <summary>
        /// Writes nothing when the task has no logger. toTaskLog is passed through and defaults to
        /// true.
        /// </summary>
        private void log(string msg, bool toTaskLog = true)
        {
            if (this._currentTask.TaskLogger != null)
            {
                this._currentTask.AddToLog(msg, toTaskLog);
            }
        }

        #endregion

        /// <summary>
        /// Shared by the download and folder-check delegates in synchFiles, so concurrent delegates
        /// on one plugin instance serialize their folder checks and creation.
        /// </summary>
        private object _folderCreationLock = new object();
    }
}
