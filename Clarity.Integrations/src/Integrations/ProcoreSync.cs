/*
 * Runs a task that moves files between a Procore project folder and a target location, which is
 * either a local or UNC folder or a ProjectWise folder. getTaskConfig reads the task parameters
 * into the instance fields, and validateTargetFolder checks the resolved destination. postFilter
 * narrows candidates by wildcard and modification date. synchFiles then handles two-way or
 * upload-only runs, while simpleDownload handles download-only runs, optionally zipping the
 * result. All of these share state through the fields, so Initialize and getTaskConfig must run
 * before the other methods, and _currentTask must already be set when getTaskConfig reads its
 * parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Clarity.FileSync;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Clarity.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using static Clarity.ProjectWiseUtils.ProjectWiseUploadOptions;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Clarity.FileAccessor;
using Clarity.ProjectWiseUtils;
using static Clarity.SysUtils.FindFilesByRegex;
using static Clarity.FileSync.SyncEnums;
using static Clarity.FileSync.FileSyncLocationConsts;
using TextReplace = Clarity.SysUtils.TextReplace;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.Integrations
{
    public partial class ProcoreSync : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Artifact folder taken from the execute context; TaskUtilities.ParseFolder receives it
        /// when resolving the destination, and parseFolder substitutes it for the [artifactfolder]
        /// keyword.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Resolved "Local Path" parameter. After getTaskConfig it uses backslashes and always ends
        /// with one, which getDestinationLocation and the ProjectWise zip upload rely on when they
        /// concatenate a file name directly onto it.
        /// </summary>
        private string _destinationPath = "";
        /// <summary>
        /// Stays default(CancellationToken) when Initialize receives no extra data; in that case
        /// checkTaskKilled never throws.
        /// </summary>
        private CancellationToken _cancelToken;
        private ProcoreFolderType _folderType;
        /// <summary>
        /// getTaskConfig guarantees at least one entry ("*.*" when the parameter is empty), which
        /// postFilter depends on because it indexes element 0 without a count check.
        /// </summary>
        private IList<string> _fileWildcards = new List<string>();
        /// <summary>
        /// Shared by the parallel download workers and by the upload folder pass, so a directory or
        /// Procore folder existence check and its creation happen as one step and two threads
        /// cannot both try to create the same folder.
        /// </summary>
        private object _folderCreationLock = new object();

        private string _procoreFolder;
        private ProcoreSyncFolder _procoreTargetFolderObj;
        private ProcoreSynchOption _synchOption = ProcoreSynchOption.SynchronizeFiles;
        /// <summary>
        /// postFilter applies Math.Abs, so a configured value of -30 behaves the same as 30.
        /// </summary>
        private double _numberOfDays = 30;
        private ITokenDataAccess _oAuthTokenAccess;
        private Task _currentTask;

        /// <summary>
        /// Built lazily on the first postFilter call and then reused for every later file; an empty
        /// list means no name filtering at all.
        /// </summary>
        private List<Regex> _expressions;
        /// <summary>
        /// validateTargetFolder requires this dictionary to hold a "PROJECTWISE" entry whenever the
        /// destination is a ProjectWise target.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        /// <summary>
        /// When non-null, simpleDownload stages files in the temp folder and delivers them to
        /// ProjectWise, and synchFiles first copies the ProjectWise files to local disk before
        /// uploading them.
        /// </summary>
        private ProjectWiseConnection _projectWiseConnection;
        private bool _versionedFile;
        private bool _includeSubfolders;
        private bool _dateFilter;
        private bool _createZip;
        /// <summary>
        /// Can only be true when _includeSubfolders is also true, because getTaskConfig combines
        /// the two parameters with &amp;&amp;.
        /// </summary>
        private bool _createSubfolders;

        public bool CanProcess(string taskType)
        {
            // Upper-casing makes the match case-insensitive, so "ProcoreSync", "procoresync" and
            // "PROCORESYNC" all qualify.
            return taskType.ToUpper() == "PROCORESYNC";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Decides on the task's type name alone; pluginExtraData is not consulted.
            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Uses the bases and files collections to ensure integrity between Procore values and Files on disk
        /// Will perform uploads and downloads both directions where applicable
        /// </summary>
        /// <param name="project"></param>
        /// <param name="procoreFolder"></param>
        /// <param name="tmpFolder"></param>
        /// <param name="api"></param>
        /// <param name="files"></param>
        /// <param name="diskFiles"></param>
        private void synchFiles(ProcoreProject project, ProcoreSyncFolder procoreFolder, string tmpFolder, ProcoreApi api, IList<ProcoreFolderFile> files, IList<IFileSync> diskFiles)
        {
            // Only add and upVersion entries count as work, in both directions. These totals drive
            // the progress logs, the final summaries and the isErrorStatus check that can abort
            // the task.
            var filesToUpload = diskFiles.Count(f => f.Status == SyncStatus.add || f.Status == SyncStatus.upVersion);
            var filesToDownload = files.Count(f => f.Status == SyncStatus.add || f.Status == SyncStatus.upVersion);


            var filesUploaded = 0;
            var filesDownloaded = 0;

            // True when the disk side is ProjectWise, in which case the files to upload must be
            // copied to tmpFolder before they can be sent.
            bool downloadToPW = _projectWiseConnection != null;

            if (_synchOption == ProcoreSynchOption.UploadOnly)
            {
                _currentTask.AddToLog("Upload Only: File(s) to Upload: " + filesToUpload, true);
            }
            else
            {
                _currentTask.AddToLog("Synchronization: File(s) to Download: " + filesToDownload + ", File(s) to Upload: " + filesToUpload, true);
            }

            //Download
            if (_synchOption != ProcoreSynchOption.UploadOnly)
            {
                // Downloads run concurrently, so filesDownloaded is only changed through
                // Interlocked.Increment. An exception thrown inside the body surfaces from
                // Parallel.ForEach wrapped in an AggregateException.
                Parallel.ForEach(files, (ProcoreFile) =>
                {
                    if (ProcoreFile.Status == SyncStatus.add || ProcoreFile.Status == SyncStatus.upVersion)
                    {
                        string localPath = _destinationPath;

                        // With no relative path the file lands directly in _destinationPath.
                        // Otherwise the leading separator is trimmed, because Path.Combine drops
                        // the first argument when the second one is rooted. For example,
                        // "/Drawings/A.pdf" becomes "Drawings\A.pdf" and then
                        // "C:\Out\Drawings\A.pdf".
                        if (!ProcoreFile.fileRelativePath.IsEmpty())
                        {
                            localPath = Path.Combine(_destinationPath, ProcoreFile.fileRelativePath.Path.Replace('/', '\\').TrimStart('\\'));

                            // Rejects relative paths that resolve outside the destination, such as
                            // one climbing with "..\..". Returning here skips only this file, and
                            // the other workers keep going.
                            if (!isInsideFolder(_destinationPath, localPath))
                            {
                                _currentTask.AddToLog("Skipping Procore File outside of the target folder: " + ProcoreFile.name, true);
                                return;
                            }
                        }

                        string destinationFolder = Path.GetDirectoryName(localPath);
                        // The existence check must stay inside the lock with the create call;
                        // otherwise two workers could both see the folder missing and both try to
                        // create it.
                        lock (_folderCreationLock)     //force the operation to be atomic and synchronized
                        {
                            if (!Directory.Exists(destinationFolder))
                            {
                                _currentTask.AddToLog("=> Creating subfolder: " + destinationFolder, false);
                                try
                                {
                                    Directory.CreateDirectory(destinationFolder);
                                }
                                catch (Exception e)
                                {
                                    // When the task runs under a Windows user SID, the failure is
                                    // rewrapped with a hint to check that user's access. Otherwise
                                    // the original exception is rethrown with its stack intact.
                                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                    {
                                        throw new ApplicationException(
                                        $"Error creating folder {destinationFolder}: {e.GetType().Name} : {e.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                    }
                                    throw;
                                }

                            }
                        }

                        _currentTask.AddToLog($"Downloading Procore File: ({filesDownloaded + 1}/{filesToDownload}): {ProcoreFile.name} to {localPath}" +
                             $"({Formatting.BytesToString(ProcoreFile.size)})", true);
                        api.DownloadFile(ProcoreFile, localPath);

                        // A download counts only if the file exists afterwards. Its last-write
                        // time is then set to Procore's modified_at, so the local timestamp
                        // matches the remote one.
                        if (File.Exists(localPath))
                        {
                            SysIOExtension.SetLastWriteTimeUtcWithRetry(localPath, ProcoreFile.modified_at);
                            Interlocked.Increment(ref filesDownloaded);
                        }
                    }
                });
            }

            // Remembers the relative folder paths already checked in Procore during this run, so
            // each folder is checked once however many new files share it.
            var foldersUpdated = new ConcurrentBag<string>();
            //Upload
            Action<IFileSync> UploadFile = (df) =>
            {
                // Only new files with a relative path need a folder, because upVersion files
                // already have a Procore counterpart to attach to.
                if (df.Status == SyncStatus.add && !df.fileRelativePath.IsEmpty())
                {
                    var path = df.fileRelativePath.PathWithoutFileName;

                    lock (_folderCreationLock)     //force the operation to be atomic and synchronized
                    {
                        // Creating Procore folders here also requires _createSubfolders, so when
                        // that option is off this pass does nothing.
                        if (_createSubfolders && !_createZip)       //If we're going to create a Zip File, then there's no need to create a hierarchy in Procore ad-hoc as it will be uploaded in bulk
                        {
                            if (!string.IsNullOrEmpty(path) && !foldersUpdated.Contains(path))
                            {
                                _currentTask.AddToLog("Checking folder exists in Procore: " + path, false);
                                api.CheckAndCreateFolder(project, _procoreTargetFolderObj, path);
                                foldersUpdated.Add(path);
                            }
                        }
                    }
                }
            };

            // With _createZip set, this folder pass is skipped entirely, so foldersUpdated stays
            // empty and the pause below is also skipped.
            if (!_createZip)                //If there is the zip flag set, then files will be uploaded in bulk
            {
                foreach (IFileSync df in diskFiles)
                {
                    UploadFile(df);
                }
            }

            //If we upload a new folder, sleep 5 seconds.
            if (foldersUpdated.Count > 0)
            {
                // This only runs when the folder pass touched at least one folder, so runs that
                // create no new folders are not delayed.
                Thread.Sleep(5000);
            }

            // Every disk file is copied, not only those marked for upload. A failed copy is logged
            // and the loop moves on, so one unreadable ProjectWise file does not stop the others.
            if (downloadToPW && filesToUpload > 0) //Copy files that need to be uploaded to the Temp folder
            {
                _currentTask.AddToLog($"Downloading {diskFiles.Count} ProjectWise files to a local area for Procore upload", true);
                foreach (IFileSync df in diskFiles)
                {
                    try
                    {
                        df.GetFileToLocalDiskPath(tmpFolder, false);
                    }
                    catch (Exception e)
                    {
                        _currentTask.AddToLog("Unable to download from ProjectWise: " + e.Message + ". Skipping!", true);
                    }
                }
            }

            // Bulk zip upload happens only in UploadOnly mode. With _createZip set in any other
            // mode, the else branch still uploads the files one by one.
            if (_createZip && _synchOption == ProcoreSynchOption.UploadOnly)
            {
                // Zip entries keep their relative directories when subfolders are requested, or
                // are flattened otherwise. StripPWPath replaces the directory option for
                // ProjectWise sources.
                var storeDirectoryName = _createSubfolders ?
                    CreateSubFolderOption.StoreDirectoryNameInZip : CreateSubFolderOption.NoSubFolders;

                if (_createSubfolders && downloadToPW)
                {
                    storeDirectoryName = CreateSubFolderOption.StripPWPath;
                }

                var zip = FileSyncUtils.CreateUploadZip(diskFiles, tmpFolder, _destinationPath, storeDirectoryName, msg => _currentTask.AddToLog(msg, false), LocationType.ProCoreSync);

                var diskFile = new DiskFile(zip);
                _currentTask.AddToLog($"Uploading a new file to Procore: {zip}({Formatting.BytesToString(diskFile.size)})", true);
                // The whole zip counts as a single upload, so on success filesToUpload is reset to
                // 1. For example, 12 zipped files log "Uploaded: 1/1". On failure filesToUpload
                // keeps its original count while filesUploaded stays 0, and isErrorStatus then
                // throws.
                if (api.UploadNewFile(project, _procoreTargetFolderObj, diskFile) != null)
                {
                    filesUploaded++;
                    filesToUpload = 1;
                }
            }
            else
            {
                // Numbers the upload log lines only; filesUploaded is tracked separately and is
                // what isErrorStatus checks.
                var count = 0;

                Parallel.ForEach(diskFiles, (df) =>
                {
                    // Files not present at fullPath are skipped without a log line and so count as
                    // not uploaded.
                    if (!File.Exists(df.fullPath))
                    {
                        return;
                    }
                    if (df.Status == SyncStatus.add)
                    {
                        count++;
                        // The folder part is derived by removing the file name from the relative
                        // path. For example, "Specs/A/a.pdf" yields "Specs/A/", and the folder
                        // object returned by CheckAndCreateFolder is where the file goes.
                        var filename = Path.GetFileName(df.fileRelativePath.Path);
                        var path = df.fileRelativePath.Path.Replace(filename, "");
                        var folderContainer = api.CheckAndCreateFolder(project, _procoreTargetFolderObj, path);
                        _currentTask.AddToLog("Uploading a new file to Procore: (" + count + "/" + filesToUpload + "): " + df.name + "(" + Formatting.BytesToString(df.size) + ")", true);
                        if (api.UploadNewFile(project, folderContainer, df) != null)
                        {
                            Interlocked.Increment(ref filesUploaded);
                        }
                    }

                    if (df.Status == SyncStatus.upVersion)
                    {
                        count++;
                        _currentTask.AddToLog("Uploading a new version to Procore (" + count + " / " + filesToUpload + "): " + df.name +
                            "(" + Formatting.BytesToString(df.size) + ")", true);

                        // An upVersion entry carries its matching Procore file, and the new
                        // version is attached to that file rather than to a folder.
                        ProcoreFolderFile correspondingProcoreFile = df.CorrespondingFile as ProcoreFolderFile;
                        if (api.UploadNewVersion(project, correspondingProcoreFile, df) != null)
                        {
                            Interlocked.Increment(ref filesUploaded);
                        }
                    }
                });
            }

            if (filesToUpload > 0)
            {
                _currentTask.AddToLog($"Synchronization - Uploaded: {filesUploaded}/{filesToUpload} file(s) successfully.", true);
            }

            // The download summary is logged only in SynchronizeFiles mode, matching the download
            // counts that isErrorStatus receives below.
            if (filesToDownload > 0 && _synchOption == ProcoreSynchOption.SynchronizeFiles)
            {
                _currentTask.AddToLog($"Synchronization - Downloaded: {filesDownloaded}/{filesToDownload} file(s) successfully.", true);
            }

            // Passing -1 turns off the download check outside SynchronizeFiles mode, because
            // isErrorStatus only tests a direction whose total is positive. A partial failure only
            // records an error message. For example, 3 of 10 uploaded records "7/10 files were not
            // uploaded", and the task throws only when a direction with work had zero successes.
            if (isErrorStatus(filesUploaded, filesToUpload, _synchOption == ProcoreSynchOption.SynchronizeFiles ? filesDownloaded : -1, _synchOption == ProcoreSynchOption.SynchronizeFiles ? filesToDownload : -1))
            {
                throw new ApplicationException("None of the files were synced!");
            }
        }

        /// <summary>
        /// Downloads Procore Files within the specified project and folder
        /// Puts them in a zip if the option is specified;
        /// delivers them to ProjectWise if downloadToTS is true
        /// </summary>
        /// <param name="t"></param>
        /// <param name="tmpFolder"></param>
        /// <param name="api"></param>
        /// <param name="files"></param>
        private void simpleDownload(Task t, string tmpFolder, ProcoreApi api, IList<ProcoreFolderFile> files)
        {

            // filesDownloaded numbers the attempts for the log, while successes counts files that
            // actually arrived or were delivered; the final check compares successes with the
            // total.
            var filesDownloaded = 0;
            var downloadedFiles = new List<string>();
            var successes = 0;
            var downloadToTS = _projectWiseConnection != null;

            // Only add entries are downloaded. Synched entries are only counted for the log, and
            // every other status (upVersion included) is reported as "some other status" and left
            // alone.
            IList<ProcoreFolderFile> filesToDownload = files.Where(f => f.Status == SyncStatus.add).ToList();

            var alreadySynchedFiles = files.Count(f => f.Status == SyncStatus.synched);
            var unknownStateFiles = files.Count(f => f.Status != SyncStatus.add && f.Status != SyncStatus.synched);

            _currentTask.AddToLog("File(s) to download: " + filesToDownload.Count, true);
            _currentTask.AddToLog("File(s) that are already downloaded: " + alreadySynchedFiles, true);
            if (unknownStateFiles > 0)
            {
                _currentTask.AddToLog("File(s) that are some other status: " + unknownStateFiles, true);
            }
            if (filesToDownload.Count > 0)
            {
                foreach (ProcoreFolderFile ProcoreFile in filesToDownload)
                {
                    // Files are processed one at a time, so cancellation is checked between files
                    // and stops the loop with an OperationCanceledException.
                    checkTaskKilled();
                    filesDownloaded++;
                    _currentTask.AddToLog($"=> Downloading File ({filesDownloaded}/{filesToDownload.Count}): " + ProcoreFile.name + "(" + Formatting.BytesToString(ProcoreFile.size) + ")", true);
                    if (!downloadToTS)
                    {
                        // When zipping, files are first staged in tmpFolder so the whole tree can
                        // be archived later; otherwise they go straight to the destination.
                        string baseFolder = _createZip ? tmpFolder : _destinationPath;
                        string localPath = baseFolder;
                        // A relative path equal to the bare file name (ignoring case) means the
                        // file sits at the folder root, so no subfolder is added. For example,
                        // "Plans/a.pdf" goes under baseFolder\Plans, while "a.pdf" stays in
                        // baseFolder.
                        if (!string.IsNullOrEmpty(ProcoreFile.fileRelativePath.Path) && ProcoreFile.fileRelativePath.Path.ToUpper() != ProcoreFile.name.ToUpper())
                        {
                            localPath = Path.Combine(localPath, ProcoreFile.fileRelativePath.PathWithoutFileName.Replace('/', '\\').Trim('\\'));
                        }

                        // The check uses the final file path, so a name or relative path that
                        // climbs out of baseFolder is skipped rather than written.
                        if (!isInsideFolder(baseFolder, Path.Combine(localPath, ProcoreFile.name)))
                        {
                            _currentTask.AddToLog("Skipping Procore File outside of the target folder: " + ProcoreFile.name, true);
                            continue;
                        }

                        if (!Directory.Exists(localPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(localPath);
                            }
                            catch (Exception e)
                            {
                                if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                {
                                    throw new ApplicationException(
                                        $"Error creating folder {localPath}: {e.GetType().Name} : {e.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                }
                                throw;
                            }
                        }

                        var outputFilePath = Path.Combine(localPath, ProcoreFile.name);

                        // An existing file is removed before downloading. If it cannot be deleted,
                        // the error is logged and the file is skipped, which leaves it out of both
                        // successes and downloadedFiles.
                        if (File.Exists(outputFilePath))
                        {
                            try
                            {
                                File.Delete(outputFilePath);
                            }
                            catch (Exception e)
                            {
                                _currentTask.AddToLog("Unable to delete existing file: " + outputFilePath + ": "+  e.GetType().Name + ": " + e.Message, true);
                                continue;
                            }
                        }
                        api.DownloadFile(ProcoreFile, outputFilePath);

                        if (File.Exists(outputFilePath))
                        {
                            SysIOExtension.SetLastWriteTimeUtcWithRetry(outputFilePath, ProcoreFile.modified_at);
                            successes++;
                        }

                        // Each path is kept for the task's OutputFiles and, when zipping, for
                        // deleting the staged copies after archiving.
                        downloadedFiles.Add(outputFilePath);
                    }
                    else
                    {
                        // The ProjectWise path always stages in tmpFolder, keeping the Procore
                        // relative folder so that uploads or the zip can preserve the structure.
                        string localPath = tmpFolder;
                        if (!ProcoreFile.fileRelativePath.IsEmpty())
                        {
                            localPath = Path.Combine(localPath, ProcoreFile.fileRelativePath.PathWithoutFileName);
                        }

                        if (!isInsideFolder(tmpFolder, Path.Combine(localPath, ProcoreFile.name)))
                        {
                            _currentTask.AddToLog("Skipping Procore File outside of the target folder: " + ProcoreFile.name, true);
                            continue;
                        }

                        if (!Directory.Exists(localPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(localPath);
                            }
                            catch (Exception e)
                            {
                                if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                {
                                    throw new ApplicationException(
                                        $"Error creating folder {localPath}: {e.GetType().Name} : {e.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                }
                                throw;
                            }
                        }

                        var outputFilePath = Path.Combine(localPath, ProcoreFile.name);
                        api.DownloadFile(ProcoreFile, outputFilePath);

                        if (File.Exists(outputFilePath))
                        {
                            // Without zip, each file is uploaded to ProjectWise right away and its
                            // temp copy is deleted whether or not the upload succeeded. With zip,
                            // the staged copy stays for archiving and counts as a success.
                            if (!_createZip)
                            {
                                _currentTask.AddToLog($"Uploading {ProcoreFile.name} to ProjectWise...", true);
                                var opts = new ClarityUploadParameters(outputFilePath,
                                    getDestinationLocation(ProcoreFile), _createSubfolders, _createZip, _versionedFile, "");

                                if (!_projectWiseConnection.doProjectWiseFileUpload(t.AddToLog, opts))
                                {
                                    // The message identifies the file by its attempt number
                                    // (filesDownloaded) and its name.
                                    _currentTask.AddToLog($"Unable to upload {filesDownloaded} - {ProcoreFile.name}.", true);
                                }
                                else
                                {
                                    successes++;
                                }
                                SysIOExtension.DeleteIfExists(outputFilePath, (m) => _currentTask.AddToLog(m, false));
                            }
                            else
                            {
                                successes++;
                            }
                        }
                    }
                }
            }
            else
            {
                _currentTask.AddToLog("NOTHING TO DOWNLOAD.", true);
                // Returning here skips the output registration, the zip step and the error check,
                // so an empty run always succeeds.
                return;
            }

            if (!downloadToTS)
            {
                if (_createSubfolders)
                {
                    // With subfolders, the output root lets the relative layout under
                    // _destinationPath be preserved for OutputFiles.
                    t.OutputFolderRoot = _destinationPath;
                }
                foreach (string file in downloadedFiles)
                {
                    t.OutputFiles.Add(file);
                }
            }

            _currentTask.AddToLog($"Downloaded: {successes}/{filesToDownload.Count} file(s) successfully", true);

            // The name contains only the local date, so a second run on the same day produces the
            // same name, and the delete below replaces the earlier zip.
            var zipName = "ProcoreDownload-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip";
            var zipOutputPath = Path.Combine(downloadToTS ? tmpFolder : _destinationPath, zipName);

            if (_createZip)
            {
                _currentTask.AddToLog("Creating zip file: " + zipName, true);
                SysIOExtension.DeleteFileImpersonating(zipOutputPath, "pre-existing zip file", _currentTask.AddToLog, _currentTask.IsImpersonating());
                // Everything under tmpFolder is archived recursively, not just this run's
                // downloads. Entry names are relative to tmpFolder, so tmpFolder\Plans\a.pdf
                // becomes the entry "Plans\a.pdf" once the leading separator is trimmed.
                var filesToZip = Directory.GetFiles(tmpFolder, "*", SearchOption.AllDirectories);

                using (FileStream zipFile = new FileStream(zipOutputPath, FileMode.Create))
                {
                    using (ZipArchive archive = new ZipArchive(zipFile, ZipArchiveMode.Create))
                    {
                        foreach (var file in filesToZip)
                        {
                            var entryPath = file.Replace(tmpFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            archive.CreateEntryFromFile(file, entryPath, CompressionLevel.Optimal);
                        }
                    }
                }
                // Cancellation is checked again after the archive is closed, before any staged
                // files are deleted.
                checkTaskKilled();
                System.Threading.Thread.Sleep(100);

                // In the disk branch downloadedFiles holds the tmpFolder copies, which are removed
                // now that they are archived. In the ProjectWise branch the list is empty, so this
                // loop does nothing.
                foreach (var file in downloadedFiles)
                {
                    SysIOExtension.DeleteFileImpersonating(file, "Created Procore download", _currentTask.AddToLog, t.IsImpersonating());
                }

                if (downloadToTS)
                {
                    _currentTask.AddToLog("Uploading to ProjectWise..." + Path.GetFileName(zipOutputPath), true);
                    // The destination is formed by appending the zip name directly to
                    // _destinationPath, which relies on the trailing backslash that getTaskConfig
                    // adds.
                    var opts = new ClarityUploadParameters(zipOutputPath, _destinationPath + Path.GetFileName(zipOutputPath), _createSubfolders, _createZip, _versionedFile, "");
                    if (!_projectWiseConnection.doProjectWiseFileUpload(t.AddToLog, opts))
                    {
                        _currentTask.AddToLog($"Unable to upload {filesDownloaded} - {Path.GetFileName(zipOutputPath)}.", true);
                    }
                    SysIOExtension.DeleteIfExists(zipOutputPath, (m) => _currentTask.AddToLog(m, false));
                    foreach (var file in downloadedFiles)
                    {
                        SysIOExtension.DeleteIfExists(file, (m) => _currentTask.AddToLog(m, false));
                    }
                }
                if (!downloadToTS)
                {
                    // The individual staged paths were deleted above, so OutputFiles is replaced
                    // with the single zip.
                    t.OutputFiles.Clear();
                    t.OutputFiles.Add(zipOutputPath);
                }
            }

            // Passing -1 for the upload counts skips the upload check. The task throws only when
            // none of the files succeeded; a partial failure only records the error message.
            if (isErrorStatus(-1, -1, successes, filesToDownload.Count))
            {
                throw new ApplicationException(string.Format("{0} failed to download!", filesToDownload.Count - successes));
            }
        }

        /// <summary>
        /// Registers the plugin's capability name, embedded configuration, Project scope, summary
        /// and help link with the host through plugIn.Set.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            string[] capabilities = GetCapabilities();
            string configuration = GetConfiguration();
            string supportedScopes = GetSupportedScopes();
            string summary = "Synchronizes, downloads or uploads files from an the Procore.com site to a local folder, using the credentials defined in the Server/OAuth settings";
            string defaultWindowsPlatformBeforeOAuthsImplemented = PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented;
            plugIn.Set(capabilities, configuration, supportedScopes, summary, GetHelpURL(), true, "", null, defaultWindowsPlatformBeforeOAuthsImplemented, "Synchronization", "Procore Sync", true, "");
        }

        public string[] GetCapabilities()
        {
            return new string[]
            {
                "ProcoreSync"
            };
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FProcore_Sync.htm";
        }

        public string GetConfiguration()
        {
            // GetManifestResourceStream returns null when the resource is missing, and
            // StreamReader then throws; the catch turns that failure, or any read failure, into a
            // null configuration.
            try
            {
                using (StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.ProcoreSyncConfig.xml")))
                {
                    return streamReader.ReadToEnd();
                }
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

        void IWindowsPlugIn.Initialize(Telsavia.PluginAPI.ExecuteContext context, Telsavia.PluginAPI.PluginExtraData extraData)
        {
            // extraData may be null, in which case there is no file accessor and the cancel token
            // is default. context itself is dereferenced and must not be null.
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = extraData?.CancelToken ?? default(CancellationToken);
        }

        private void checkTaskKilled()
        {
            _cancelToken.ThrowIfCancellationRequested();
        }

        private static bool isInsideFolder(string baseFolder, string path)
        {
            // The separator appended to the normalized root stops sibling folders from matching.
            // For example, base "C:\Out" gives root "C:\Out\", so "C:\Output\x" is rejected while
            // "C:\Out\Sub\x" passes. The comparison ignores case, and GetFullPath resolves ".."
            // segments before it.
            var root = Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Destination location of the folder.
        /// </summary>
        /// <returns></returns>
        private string getDestinationLocation(ProcoreFolderFile model)
        {
            // Only a ProjectWise target with subfolders and no zip keeps the Procore relative
            // path, so "/Plans/a.pdf" maps to "<dest>Plans\a.pdf". Every other combination places
            // the file flat as "<dest>a.pdf".
            var targetLocation = _destinationPath;
            if (!_createZip && ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath) && _createSubfolders)
            {
                return Path.Combine(_destinationPath,
                    model.fileRelativePath.Path.Replace('/', '\\').Trim('\\'));
            }

            return Path.Combine(targetLocation, model.name);
        }

        /// <summary>
        /// Sets Error message when files are not synchronized or downloaded
        /// </summary>
        /// <param name="filesUploaded"></param>
        /// <param name="filesToUpload"></param>
        /// <param name="filesDownloaded"></param>
        /// <param name="filesToDownload"></param>
        /// <returns></returns>
        private bool isErrorStatus(int filesUploaded, int filesToUpload, int filesDownloaded, int filesToDownload)
        {
            // Each direction is tested only when its total is positive, so callers pass -1 to skip
            // one. A shortfall records a message such as "2/5 files were not downloaded". The
            // return value is true only when a direction had work and zero successes.
            const string format = "{0}/{1} files were not {2}";
            if (filesToUpload > 0 && (filesUploaded < filesToUpload))
            {
                _currentTask.SetErrorMessage(string.Format(format, filesToUpload - filesUploaded, filesToUpload, "uploaded"), false);
            }

            if (filesToDownload > 0 && (filesDownloaded < filesToDownload))
            {
                _currentTask.SetErrorMessage(string.Format(format, filesToDownload - filesDownloaded, filesToDownload, "downloaded"), true);
            }

            return ((filesToUpload > 0 && filesUploaded == 0) || (filesToDownload > 0 && filesDownloaded == 0));
        }

        /// <summary>
        /// Returns true when the file passes both filters. The wildcard regexes are built once: a
        /// single "*.*" entry, or any list whose first entry is "*", leaves the list empty and
        /// disables name filtering. A file is kept if any one regex matches its name.
        /// </summary>
        private bool postFilter(IFileSync file)
        {
            if (_expressions == null)
            {
                _expressions = new List<Regex>();
                if (!(_fileWildcards.Count == 1 && _fileWildcards[0].Trim() == "*.*"))
                {
                    if (_fileWildcards[0].Trim() != "*")
                    {
                        foreach (string wildcard in _fileWildcards)
                        {
                            _expressions.Add(FindFilesByRegex.FindFilesPatternToRegex.Convert(wildcard));
                        }
                    }
                }
            }

            // The cutoff is recomputed on every call as UTC now minus the day window; it only
            // matters when _dateFilter is on, and files modified before it are dropped.
            var date = DateTime.UtcNow.AddDays(-1 * Math.Abs(_numberOfDays));
            if (_expressions.Count > 0)
            {
                var shouldInclude = false;
                foreach (var expression in _expressions)
                {
                    if (expression.IsMatch(file.name))
                    {
                        shouldInclude = true;
                    }
                }

                if (!shouldInclude) //Don't include by wildcard
                {
                    return false;
                }
            }

            if (_dateFilter && (file.modified_at < date)) //Skip this file as it's not new enough
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Ensures that the target folder can be used as the Destination path
        /// is ProjectWise, relative path - or whether we have access to resolve the directory.
        /// </summary>
        /// <exception cref="Telsavia.PluginAPI.ClarityException"></exception>
        private void validateTargetFolder()
        {
            // A local destination must be a rooted path; it is created if missing, and it must be
            // writable unless the mode is UploadOnly, which only reads from it. A ProjectWise
            // destination must not be a blocked folder, and a "PROJECTWISE" file accessor must be
            // available.
            if (string.IsNullOrEmpty(_destinationPath))
            {
                throw new ApplicationException("The Target Folder must be configured as the location to deliver the Procore Files.");
            }

            if (!ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
            {
                if (!Path.IsPathRooted(_destinationPath))
                {
                    throw new ClarityException("The Target Folder must be configured as a full file path.",
                        ClarityErrorCode.UnableToResolvePlanSetLocation, Task.TargetErrorType.no_segments);
                }

                if (!Directory.Exists(_destinationPath))
                {
                    try
                    {
                        Directory.CreateDirectory(_destinationPath);
                    }
                    catch (Exception e)
                    {
                        if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                        {
                            throw new ApplicationException(
                            $"Error creating folder {_destinationPath}: {e.GetType().Name} : {e.Message}. The task is running in a user security context. Verify the user has access to the path.");
                        }

                        throw;
                    }
                }

                //If this is not local files only then we care about destination path
                if (_synchOption != ProcoreSynchOption.UploadOnly)
                {
                    //Throws an exception if the folder is not writable
                    _destinationPath.TestWritable();
                }
            }
            else //It is a ProjectWise target
            {
                if (SecDefinition.IsBlockedDir(_destinationPath, m => _currentTask.AddToLog(m, false)))
                {
                    throw new ApplicationException("The destination folder: " + _destinationPath +
                                                   " is protected. Tasks cannot run against protected folder locations.");
                }

                IProjectFileAccessor tmp;
                if (_projectFileAccessor == null || !_projectFileAccessor.TryGetValue("PROJECTWISE", out tmp))
                {
                    throw new ApplicationException("No ProjectWise file accessor dll found.");
                }
            }
        }

        /// <summary>
        /// Retrieves the server and database from the destination folder
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <returns></returns>
        private bool extractServer(string folder, ref string server, ref string database)
        {
            // Requires the form pw:\\server:database\folder. For example, "pw:\\srv:db\Proj\Sub"
            // gives server "srv" and database "db". On no match the ref arguments are left
            // unchanged and false is returned.
            var pwExpr = @"pw:\\\\(.+):([^\\]+)\\(.+)"; //pw:\\server:database\folderpath
            Regex regex = new Regex(pwExpr, RegexOptions.IgnoreCase);

            var match = regex.Match(folder);
            if (match.Success)
            {
                server = match.Groups[1].Value;
                database = match.Groups[2].Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Retrieves the task configuration values from the Task
        /// </summary>
        private void getTaskConfig()
        {
            // Missing enum values fall back to SynchronizeFiles and RelativeToHome. The Procore
            // folder is normalized to forward slashes.
            _synchOption = _currentTask.GetParameterEnum("Synchronize Option", ProcoreSynchOption.SynchronizeFiles);
            _folderType = _currentTask.GetParameterEnum("Procore Folder Type", ProcoreFolderType.RelativeToHome);
            _procoreFolder = _currentTask.GetParameterValue("Procore Folder");
            _procoreFolder = _procoreFolder.Replace('\\', '/');

            _includeSubfolders = _currentTask.GetParameterBool("Include Subfolders", true);
            // Creating subfolders is forced off whenever subfolders are not included, whatever the
            // "Create Subfolders" parameter says.
            _createSubfolders = _includeSubfolders && _currentTask.GetParameterBool("Create Subfolders", true);

            _fileWildcards = _currentTask.GetParamStringList("File Wildcards");

            if (_fileWildcards.Count == 0)
            {
                _fileWildcards.Add("*.*");
            }

            _numberOfDays = _currentTask.GetParameterDouble("Number of Days", 30);
            // The date filter turns on only when the parameter text equals this exact phrase.
            _dateFilter = _currentTask.GetParameterValue("Date Filter", "") == "Modified In the Last Number of Days";

            _destinationPath = _currentTask.GetParameterValue("Local Path", "");

            // An empty Local Path aborts before variable parsing, so later steps can assume a
            // non-empty destination.
            if (string.IsNullOrEmpty(_destinationPath))
            {
                throw new ApplicationException("You must specify a destination path!");
            }

            //Parse any variables in the path
            _destinationPath = TaskUtilities.ParseFolder(_destinationPath, _currentTask, _artifactFolder);
            // Separators are normalized and a trailing backslash is added, so "C:/Out" becomes
            // "C:\Out\". Later code concatenates file names onto this value without a separator.
            _destinationPath = _destinationPath.Replace('/', '\\');

            if (!_destinationPath.EndsWith("\\")) _destinationPath = _destinationPath + "\\";

            _versionedFile = _currentTask.GetParameterBool("Versioned File", false);
            _createZip = _currentTask.GetParameterBool("Zip File(s)", false);
        }

        /// <summary>
        /// Parses the input to get a value to use as output
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        private string parseFolder(string folder, Task t)
        {
            // Replaces [project] with the cleaned project name (default "Project") and [date] with
            // the local date as yyyyMMdd. [artifactfolder] is replaced only when an artifact
            // folder is known; otherwise the keyword stays in the text.
            var finalVal = folder.ReplaceKeyword("[project]", TaskUtilities.CleanFileName(t.GetParameterValue("Clarity.Project", "Project")));
            finalVal = finalVal.ReplaceKeyword("[date]", DateTime.Now.ToString("yyyyMMdd"));

            if (!string.IsNullOrEmpty(_artifactFolder))
            {
                finalVal = finalVal.ReplaceKeyword("[artifactfolder]", _artifactFolder);
            }

            return finalVal;

        }

        /// <summary>
        /// Determines which directions synchFiles runs: UploadOnly skips the download pass and
        /// allows the bulk zip upload. SynchronizeFiles is the only mode whose download counts are
        /// checked for errors.
        /// </summary>
        public enum ProcoreSynchOption
        {
            DownloadOnly,
            UploadOnly,
            SynchronizeFiles
        }

        /// <summary>
        /// Read from the "Procore Folder Type" parameter, defaulting to RelativeToHome.
        /// </summary>
        private enum ProcoreFolderType
        {
            RelativeToHome,
            ProcoreFolderURL
        }
    }
}
