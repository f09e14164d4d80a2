/*
 * Runs a task plugin that moves files between a DropBox folder and a destination that is either a
 * local folder or a ProjectWise location. getTaskConfig reads the task parameters into the
 * instance fields, validateTargetFolder checks the destination, and postFilter decides which
 * listed files pass the wildcard and date filters. synchFiles then downloads and uploads in both
 * directions, while simpleDownload only fetches new files, optionally zipping them or pushing them
 * on to ProjectWise. Both transfer methods log through _currentTask, which must be set before they
 * run, and both finish with isErrorStatus, which records partial failures on the task and reports
 * whether nothing at all was transferred.
 */
using Telsavia.PluginAPI;
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Clarity.OAuth;
using Clarity.FileAccessor;
using System.Threading;
using Clarity.SysUtils;
using Clarity.FileSync;
using System.Linq;
using System.Text.RegularExpressions;
using static Clarity.SysUtils.FindFilesByRegex;
using Clarity.ProjectWiseUtils;
using System.Threading.Tasks;
using Clarity.TaskPlugInUtility;
using Clarity.PluginAPI.TaskErrorCodes;
using System.IO.Compression;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.Integrations
{
    public partial class DropBoxDownload : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// getTaskConfig reads this from the task by name; every value except UploadOnly causes
        /// synchFiles to download.
        /// </summary>
        public enum DropBoxSynchOption { DownloadOnly = 0, UploadOnly = 1, SynchronizeFiles = 2 }

        /// <summary>
        /// Artifact folder from the execution context, passed to ParseFolder when the destination
        /// path is resolved.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Falls back to the default token when no extra data is supplied; a default token is never
        /// cancelled, so checkTaskKilled then never throws.
        /// </summary>
        private CancellationToken _cancelToken;
        private DropBoxSynchOption _synchOption = DropBoxSynchOption.SynchronizeFiles;
        private string _dropBoxFolder;
        /// <summary>
        /// After getTaskConfig this uses backslashes and always ends with a backslash.
        /// </summary>
        private string _destinationPath = "";
        /// <summary>
        /// getTaskConfig adds "*.*" when no wildcard is configured, so postFilter can read the
        /// first entry.
        /// </summary>
        private IList<string> _fileWildcards = new List<string>();
        /// <summary>
        /// Only the absolute value is used when postFilter computes its cutoff.
        /// </summary>
        private double _numberOfDays = 30;
        private ITokenDataAccess _oAuthTokenAccess;
        private Task _currentTask;
        /// <summary>
        /// Built lazily on the first postFilter call; an empty list means every file name passes.
        /// </summary>
        private List<Regex> _expressions;

        /// <summary>
        /// Serializes the exists-then-create check on folders while synchFiles downloads in
        /// parallel.
        /// </summary>
        private object _folderCreationLock = new object();

        /// <summary>
        /// Keyed by accessor name; validateTargetFolder requires a "PROJECTWISE" entry for
        /// ProjectWise targets.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;

        /// <summary>
        /// A non-null connection switches synchFiles and simpleDownload to their ProjectWise paths.
        /// </summary>
        private ProjectWiseConnection _projectWiseConnection;

        private bool _versionedFile = false;
        private bool _includeSubfolders = false;
        private bool _dateFilter = false;
        private bool _createZip = false;
        /// <summary>
        /// getTaskConfig only lets this be true when _includeSubfolders is true.
        /// </summary>
        private bool _createSubfolders = false;


        public bool CanProcess(string taskType)
        {
            // Comparison is case-insensitive through ToUpper, and two type names are accepted.
            return taskType.ToUpper() == "DROPBOXDOWNLOAD" || taskType.ToUpper() == "DROPBOXSYNC";
        }



        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Only the type name matters; the extra data is not consulted.
            return CanProcess(t.TypeName);
        }



        /// <summary>
        /// files holds the DropBox entries and diskFiles the local entries, each tagged with a sync
        /// status; Outdated and NewFile entries are the ones that get transferred.
        /// </summary>
        private void synchFiles(string tmpFolder, Clarity.FileSync.DropBoxApiLegacy api, IList<IFileSync> files, IList<IFileSync> diskFiles)
        {
            // Counted before any transfer so they act as the denominators in the summary and in
            // isErrorStatus.
            int localFilesToUpload = diskFiles.Count(f => (f.Status == SyncEnums.SyncStatus.Outdated || f.Status == SyncEnums.SyncStatus.NewFile));
            int filesToDownload = files.Count(f => (f.Status == SyncEnums.SyncStatus.Outdated || f.Status == SyncEnums.SyncStatus.NewFile));

            int filesUploaded = 0;
            int filesDownloaded = 0;

            bool isProjWiseInput = _projectWiseConnection != null;

            if (_synchOption == DropBoxSynchOption.UploadOnly)
            {
                _currentTask.AddToLog("Upload Only: File(s) to Upload: " + localFilesToUpload.ToString(), true);
            }
            else
            {
                _currentTask.AddToLog("Synchronization: File(s) to Download: " + filesToDownload.ToString() + ", File(s) to Upload: " + localFilesToUpload.ToString(), true);
            }

            _currentTask.AddToLog("Synchronization: File(s) to Download: " + filesToDownload.ToString() + " File(s) to Upload: " + localFilesToUpload.ToString(), true);

            // DownloadOnly and SynchronizeFiles both take this branch.
            if (_synchOption != DropBoxSynchOption.UploadOnly)
            {
                // Runs downloads concurrently, so the success counter is changed with Interlocked
                // and folder creation is locked.
                Parallel.ForEach(files, dropBoxFile =>
                {
                    if (dropBoxFile.Status == SyncEnums.SyncStatus.Outdated || dropBoxFile.Status == SyncEnums.SyncStatus.NewFile)
                    {
                        string sourceFile = _destinationPath;

                        // create directory structure if mission
                        if (!dropBoxFile.fileRelativePath.IsEmpty())
                        {
                            // The DropBox relative path is switched to backslashes and its leading
                            // backslash trimmed, because Path.Combine would otherwise treat it as
                            // rooted and drop the destination; for example "/a/b.txt" becomes
                            // "a\b.txt" under _destinationPath.
                            sourceFile = Path.Combine(sourceFile, dropBoxFile.fileRelativePath.Path.Replace('/', '\\').TrimStart('\\'));
                        }

                        // Rejects relative paths whose ".." segments would resolve outside the
                        // destination.
                        if (!isInsideFolder(_destinationPath, sourceFile))
                        {
                            _currentTask.AddToLog("Skipping DropBox file outside the destination folder: " + dropBoxFile.name, true);
                            return;
                        }

                        var folder = System.IO.Path.GetDirectoryName(sourceFile);

                        // The lock has no braces, so it covers just the following if statement,
                        // which includes the folder creation.
                        lock (_folderCreationLock)

                            if (!Directory.Exists(folder))
                            {
                                _currentTask.AddToLog("=> Creating subfolder: " + folder);
                                try
                                {
                                    Directory.CreateDirectory(folder);
                                }
                                catch (Exception e)
                                {
                                    // When a user SID is set the failure is rewrapped with a hint
                                    // about user access; otherwise the original exception is
                                    // rethrown unchanged.
                                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid))
                                    {
                                        throw new ApplicationException($"Error creating folder {folder}: {e.GetType().Name} : {e.Message}. The task is running in a user security context. Verify the user has access to the path.");
                                    }
                                    throw;
                                }
                            }

                        // overwrite destination dir path
                        _currentTask.AddToLog("Downloading DropBox File: " + dropBoxFile.name + " to " + sourceFile + "(" + dropBoxFile.size.BytesToString() + ")", true);

                        // Blocks the worker thread; an exception here escapes the parallel loop
                        // and ends the synchronization.
                        api.DownloadFileAsync(dropBoxFile, sourceFile).Wait();

                        // Only a file that exists after the download is counted, and it is stamped
                        // with the DropBox modification time.
                        if (System.IO.File.Exists(sourceFile))
                        {
                            sourceFile.SetLastWriteTimeUtcWithRetry(dropBoxFile.modified_at);
                            Interlocked.Increment(ref filesDownloaded);
                        }


                    }

                });
            }


            // ProjectWise files are first copied to tmpFolder; a failed copy is logged and
            // skipped, and the File.Exists check in the upload loop then leaves that file out.
            if (isProjWiseInput && localFilesToUpload > 0)
            {
                _currentTask.AddToLog($"Downloading {diskFiles.Count} ProjectWise files to a local area for OneDrive upload", true);

                foreach (var df in diskFiles)
                {
                    try
                    {
                        IFileSyncHelper.GetFileToLocalDiskPath(df, tmpFolder, false);
                    }
                    catch (Exception e)
                    {
                        _currentTask.AddToLog($"Unable to download from ProjectWise: {e.Message}. Skipping!", true);
                    }
                }
            }

            Parallel.ForEach(diskFiles, df =>
            {
                // Files that are missing locally are not counted as uploaded, so they show up as
                // failures in the totals.
                if (File.Exists(df.fullPath) == false)
                {
                    return;
                }

                if (df.Status == SyncEnums.SyncStatus.NewFile)
                {
                    _currentTask.AddToLog("Uploading a new file to DropBox: " + df.name + "(" + df.size.BytesToString() + ")", true);

                    // New files go into the configured DropBox root folder.
                    var t = api.UploadFileAsync(_dropBoxFolder, df);
                    t.Wait();

                    if (t.Result)
                    {
                        Interlocked.Increment(ref filesUploaded);
                    }
                }

                if (df.Status == SyncEnums.SyncStatus.Outdated)
                {
                    _currentTask.AddToLog("Uploading a new version to DropBox of " + df.name + "(" + df.size.BytesToString() + ")", true);
                    // An outdated file is uploaded to the folder of its DropBox counterpart.
                    var udpateFile = df.CorrespondingFile;

                    // Cuts the relative path and its separator off the full path: if fullPath is
                    // "/Team/Docs/a.txt" (16) and the relative path "Docs/a.txt" (10), the result
                    // is 5, giving "/Team"; a root file such as "/a.txt" with "a.txt" gives 0,
                    // which Math.Max raises to 1 so the folder is "/".
                    int lastSlash = udpateFile.fullPath.Length - udpateFile.fileRelativePath.Path.Length - 1;
                    var folder = udpateFile.fullPath.Substring(0, Math.Max(1, lastSlash));

                    var t = api.UploadFileAsync(folder, df);
                    t.Wait();

                    if (t.Result)
                    {
                        Interlocked.Increment(ref filesUploaded);
                    }


                }
            });

            _currentTask.AddToLog("Synchronization Completed.", true);

            if (localFilesToUpload > 0)
            {
                _currentTask.AddToLog($"Synchronization - Uploaded: {filesUploaded}/{localFilesToUpload} file(s) successfully.", true);
            }

            // Download totals are logged only in SynchronizeFiles mode.
            if (filesToDownload > 0 && _synchOption == DropBoxSynchOption.SynchronizeFiles)
            {
                _currentTask.AddToLog($"Synchronization - Downloaded: {filesDownloaded}/{filesToDownload} file(s) successfully.", true);
            }

            // Passing -1 for the download figures turns off the download check, so outside
            // SynchronizeFiles only the upload counts can cause the exception.
            if (isErrorStatus(filesUploaded, localFilesToUpload, _synchOption == DropBoxSynchOption.SynchronizeFiles ? filesDownloaded : -1,
                    _synchOption == DropBoxSynchOption.SynchronizeFiles ? filesToDownload : -1))
            {
                throw new ApplicationException("None of the files were synced!");
            }


        }

        /// <summary>
        /// Downloads only the NewFile entries, one at a time, either into the local destination,
        /// into tmpFolder for zipping, or into tmpFolder for a following ProjectWise upload.
        /// </summary>
        private void simpleDownload(Task t, string tmpFolder, Clarity.FileSync.DropBoxApiLegacy api, IList<IFileSync> files)
        {
            int numberOfFiles = 0;
            var storagePathList = new List<string>();
            int downloadedReallyFiles = 0;
            bool isProjWiseInput = _projectWiseConnection != null;

            // Entries with any other status are only counted for the log.
            var simpleDownloadFiles = files.Where(f => f.Status == SyncEnums.SyncStatus.NewFile).ToList();

            var alreadyDownloadedFiles = files.Count(f => f.Status == SyncEnums.SyncStatus.AlreadyType);
            var otherFilesNotProcessed = files.Count(f => (f.Status != SyncEnums.SyncStatus.NewFile) && (f.Status != SyncEnums.SyncStatus.AlreadyType));

            _currentTask.AddToLog("File(s) to download: " + simpleDownloadFiles.Count.ToString(), false);
            _currentTask.AddToLog("File(s) that are already downloaded: " + alreadyDownloadedFiles.ToString(), false);

            if (otherFilesNotProcessed > 0)
            {
                _currentTask.AddToLog("File(s) that are some other status: " + otherFilesNotProcessed.ToString(), false);
            }

            // This if has no braces and governs the whole foreach; its else logs and returns, so
            // an empty selection produces no outputs and no error.
            if (simpleDownloadFiles.Count > 0)

                foreach (IFileSync dropBoxFile in simpleDownloadFiles)
                {
                    numberOfFiles++;
                    _currentTask.AddToLog("=> Downloading File (" + numberOfFiles.ToString() + "/" + simpleDownloadFiles.Count + "): " + dropBoxFile.name + "(" + dropBoxFile.size.BytesToString() + ")", true);

                    if (isProjWiseInput == false)
                    {
                        // With zipping on, files are staged in tmpFolder and zipped afterwards
                        // instead of landing in the destination.
                        string baseFolder = _createZip ? tmpFolder : _destinationPath;
                        string directoryPath = baseFolder;
                        // create directory structure if mission
                        if (dropBoxFile.fileRelativePath.IsEmpty() == false)
                        {
                            directoryPath = Path.Combine(directoryPath, dropBoxFile.fileRelativePath.PathWithoutFileName.Replace('/', '\\').TrimStart('\\'));
                        }

                        string storagePath = Path.Combine(directoryPath, dropBoxFile.name);

                        // Both the folder and the full file path must resolve inside the base
                        // folder, so ".." in the relative path or in the name is caught.
                        if (!isInsideFolder(baseFolder, directoryPath) || !isInsideFolder(baseFolder, storagePath))
                        {
                            _currentTask.AddToLog("Skipping DropBox file outside the destination folder: " + dropBoxFile.name, true);
                            continue;
                        }

                        if (Directory.Exists(directoryPath) == false)
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        // If an existing file can't be deleted the entry is skipped and never
                        // counted as downloaded.
                        if (File.Exists(storagePath))
                        {
                            try
                            {
                                File.Delete(storagePath);
                            }
                            catch (Exception e)
                            {
                                _currentTask.AddToLog("Unable to delete existing file: " + storagePath + ": " + e.GetType().Name + ": " + e.Message, false);
                                continue;
                            }
                        }

                        api.DownloadFileAsync(dropBoxFile, storagePath).Wait();

                        if (File.Exists(storagePath))
                        {
                            storagePath.SetLastWriteTimeUtcWithRetry(dropBoxFile.modified_at);
                            downloadedReallyFiles++;
                        }

                        // Recorded even when the download produced no file, so it can appear in
                        // the outputs.
                        storagePathList.Add(storagePath);
                    }
                    else
                    {

                        // ProjectWise target: every file is staged in tmpFolder, and the relative
                        // path is combined here without separator conversion.
                        string directoryPath = tmpFolder;
                        // create directory structure if mission
                        if (dropBoxFile.fileRelativePath.IsEmpty() == false)
                        {
                            directoryPath = Path.Combine(directoryPath, dropBoxFile.fileRelativePath.PathWithoutFileName);
                        }

                        string storagePath = Path.Combine(directoryPath, dropBoxFile.name);

                        if (!isInsideFolder(tmpFolder, directoryPath) || !isInsideFolder(tmpFolder, storagePath))
                        {
                            _currentTask.AddToLog("Skipping DropBox file outside the download folder: " + dropBoxFile.name, true);
                            continue;
                        }

                        if (Directory.Exists(directoryPath) == false)
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        api.DownloadFileAsync(dropBoxFile, storagePath).Wait();

                        if (File.Exists(storagePath))
                        {
                            // Without zipping, each staged file is uploaded to ProjectWise at once
                            // and its local copy deleted; with zipping it stays in tmpFolder for
                            // the archive.
                            if (!_createZip)
                            {
                                _currentTask.AddToLog("Uploading " + dropBoxFile.name + " to ProjectWise...", true);

                                var cpup = new ProjectWiseUploadOptions.ClarityUploadParameters(
                                            storagePath /*uploadFile*/, getDestinationLocation(dropBoxFile) /*upToProjectWise*/,
                                            _createSubfolders /*createSubFolders*/,
                                            _createZip /*createZip*/,
                                            _versionedFile /*isVersionedFile*/,
                                            "" /*folder*/);

                                // A false result means the upload failed, and details were already
                                // written through t.AddToLog.
                                if (ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, t.AddToLog, cpup) == false)
                                {
                                    // exceptions are sent to the log
                                    _currentTask.AddToLog($"Unable to upload {numberOfFiles} - {dropBoxFile.name}.", true);
                                }
                                else
                                {
                                    downloadedReallyFiles++;
                                }

                                // A failed delete is ignored, which leaves the staged copy in
                                // tmpFolder.
                                try
                                {
                                    File.Delete(storagePath);
                                }
                                catch
                                {

                                }
                            }
                            else
                            {
                                downloadedReallyFiles++;
                            }
                        }
                    }
                }
            else
            {
                _currentTask.AddToLog("NOTHING TO DOWNLOAD.", false);
                return;
            }


            // Outputs are registered only for local targets.
            if (!isProjWiseInput)
            {

                if (_createSubfolders)
                {
                    t.OutputFolderRoot = this._destinationPath;
                }
                foreach (var download in storagePathList)
                {
                    t.OutputFiles.Add(download);
                }

            }



            _currentTask.AddToLog($"Downloaded: {downloadedReallyFiles}/{simpleDownloadFiles.Count} file(s) successfully", true);

            // The name carries only the local date, so a second run on the same day reuses it, and
            // the pre-existing file is deleted first.
            var zipFileName = $"DropBoxDownload-{DateTime.Now:yyyy-MM-dd}.zip";
            var zipFullName = Path.Combine(isProjWiseInput ? tmpFolder : _destinationPath, zipFileName);

            if (_createZip == true)
            {
                _currentTask.AddToLog("Creating zip file: " + zipFileName, true);
                zipFullName.DeleteFileImpersonating("pre-existing zip file", _currentTask.AddToLog, _currentTask.IsImpersonating());

                // Every file under tmpFolder, at any depth, becomes a zip entry.
                var files2 = System.IO.Directory.GetFiles(tmpFolder, "*", System.IO.SearchOption.AllDirectories);

                using (var zipToCreate = new System.IO.FileStream(zipFullName, System.IO.FileMode.Create))
                using (var zipStream = new System.IO.Compression.ZipArchive(zipToCreate, System.IO.Compression.ZipArchiveMode.Create))
                {
                    foreach (var f in files2)
                    {
                        // The entry name is the path relative to tmpFolder, for example
                        // "C:\tmp\x\sub\a.txt" under "C:\tmp\x" becomes "sub\a.txt".
                        string fileNameInZip = f.Replace(tmpFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zipStream, f, fileNameInZip, System.IO.Compression.CompressionLevel.Optimal);
                    }
                }

                System.Threading.Thread.Sleep(100);

                // In the ProjectWise branch storagePathList is never filled, so this loop only
                // deletes the staged local files.
                foreach (var file in storagePathList)
                {
                    file.DeleteFileImpersonating("Created DropBox download", _currentTask.AddToLog, t.IsImpersonating());
                }

                if (isProjWiseInput)
                {

                    _currentTask.AddToLog("Uploading to ProjectWise..." + Path.GetFileName(zipFullName), true);

                    // _destinationPath ends with a backslash, so appending the file name places
                    // the zip inside that folder.
                    var cpup = new ProjectWiseUploadOptions.ClarityUploadParameters(
                                zipFullName /*uploadFile*/, _destinationPath + Path.GetFileName(zipFullName) /*upToProjectWise*/,
                                _createSubfolders /*createSubFolders*/,
                                _createZip /*createZip*/,
                                _versionedFile /*isVersionedFile*/,
                                "" /*folder*/);

                    if (ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, t.AddToLog, cpup) == false)
                    {
                        // exceptions are sent to the log
                        _currentTask.AddToLog($"Unable to upload {numberOfFiles} - {Path.GetFileName(zipFullName)}.", true);
                    }

                    zipFullName.DeleteIfExists(m => _currentTask.AddToLog(m));
                    foreach (var file in storagePathList)
                    {
                        file.DeleteIfExists(m => _currentTask.AddToLog(m));
                    }
                }


                // The individual file outputs are replaced by the single zip.
                if (!isProjWiseInput)
                {
                    // clear the already output zip
                    t.OutputFiles.Clear();
                    t.OutputFiles.Add(zipFullName);
                }


            }

            // Upload figures are disabled with -1; a partial failure only sets an error message,
            // for example 3 of 5 downloaded records "2/5", while 0 of 5 also throws "5 failed to
            // download!".
            if (isErrorStatus(-1, -1, downloadedReallyFiles, simpleDownloadFiles.Count))
            {
                throw new ApplicationException($"{simpleDownloadFiles.Count - downloadedReallyFiles} failed to download!");
            }


        }

        /// <summary>
        /// Returns the plug in options available to the user.
        /// </summary>
        /// <param name="plugIn">Plugin to define</param>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // option defintion

            var caps = GetCapabilities();
            // The configuration XML is an embedded resource, read by GetConfiguration.
            var config = GetConfiguration();
            var scopes = GetSupportedScopes();
            var description = "Synchronizes, downloads or uploads files from an the DropBox.com site to a local folder, using the credentials defined in the Server/OAuth settings";

            string defaultWindowsPlatform = PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented;

            // populate this object with the respective params
            plugIn.Set(caps, config, scopes, description, GetHelpURL(), true, "", null,
                defaultWindowsPlatform, "Synchronization", "DropBox Download", true, "");


        }

        public string[] GetCapabilities()
        {
            return new string[] { "DropBoxSync" };
        }

        public string GetHelpURL()
        {
            return @"index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FDropBox_Sync.htm";
        }

        public string GetConfiguration()
        {
            try
            {
                // A missing resource or a read error makes this return null instead of throwing.
                using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.DropBoxDownloadConfig.xml")))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            // Project security only
            return "Project";
        }

        /// <summary>
        /// extraData may be null, in which case there is no file accessor and the cancel token is
        /// the default one.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = extraData?.CancelToken ?? default;

        }


        /// <summary>
        /// Builds the upload path for one file: a ProjectWise target with subfolders keeps the
        /// file's relative path, otherwise the file lands flat under the destination by name.
        /// </summary>
        private string getDestinationLocation(IFileSync model)
        {
            string destination = _destinationPath;

            if (!_createZip && ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath) && _createSubfolders)
            {
                return Path.Combine(_destinationPath, model.fileRelativePath.Path.Replace('/', '\\').Trim(new char[] { '\\' }));
            }

            return Path.Combine(destination, model.name);
        }

        /// <summary>
        /// Returns true to keep a listed file, false to drop it.
        /// </summary>
        private bool postFilter(IFileSync file)
        {

            DateTime cutOff;

            if (_expressions == null)
            {
                _expressions = new List<Regex>();

                // A single "*.*", or "*" as the first wildcard, leaves the list empty so every
                // name matches; otherwise each wildcard becomes one regex.
                if (_fileWildcards.Count == 1 && _fileWildcards[0].Trim() == "*.*") { } else
                if (_fileWildcards[0].Trim() == "*") { } else

                    foreach (string wild in _fileWildcards)
                    {
                        _expressions.Add(FindFilesPatternToRegex.Convert(wild));
                    }

            }

            // The cutoff is recomputed on every call from the current UTC time; the sign of the
            // day count is ignored, so -30 and 30 both mean 30 days back.
            cutOff = DateTime.UtcNow.AddDays(-1.00 * Math.Abs(_numberOfDays));

            if (_expressions.Count > 0)
            {
                bool found = false;

                // A name is kept if any one of the expressions matches it.
                foreach (Regex exp in _expressions)
                {
                    if (exp.IsMatch(file.name))
                    {
                        found = true;
                    }
                }

                // only send through matching Wild Cards
                if (found == false)
                {
                    return false;
                }
            }

            if (this._dateFilter)
            {

                // Files modified exactly at the cutoff pass.
                if (file.modified_at < cutOff)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Local destinations must be rooted, are created when absent and must be writable;
        /// ProjectWise destinations must not be blocked and need a ProjectWise file accessor.
        /// </summary>
        private void validateTargetFolder()
        {
            if (String.IsNullOrEmpty(_destinationPath))
            {
                throw new ApplicationException("The Target Folder must be configured as the location to deliver the Box Files.");
            }

            if (!ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
            {
                if (!Path.IsPathRooted(_destinationPath))
                {
                    throw new ClarityException("The Target Folder must be configured as a full file path.", ClarityErrorCode.Target_Is_Not_Rooted);

                }

                if (!Directory.Exists(_destinationPath))
                {
                    Directory.CreateDirectory(_destinationPath);
                }

                _destinationPath.TestWritable();

                return;

            }

            // validate target folder is not protected
            if (_destinationPath.IsBlockedDir(m => _currentTask.AddToLog(m)))
            {
                throw new ApplicationException("The destination folder: " + _destinationPath + " is protected. Tasks cannot run against protected folder locations.");
            }

            IProjectFileAccessor fileAccessOut;

            if (_projectFileAccessor == null || !_projectFileAccessor.TryGetValue("PROJECTWISE", out fileAccessOut))
            {
                throw new ApplicationException("No ProjectWise file accessor dll found.");
            }
        }

        private void checkTaskKilled()
        {
            _cancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Resolves both paths and compares them case-insensitively: base "C:\dest\" gives root
        /// "C:\dest", so "C:\dest\..\other\a.txt" fails, and the trailing separator makes
        /// "C:\destination\a" fail too. An empty base means the current directory.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd('\\', '/');
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads every task parameter into the fields; it throws when no destination path is given.
        /// </summary>
        private void getTaskConfig()
        {
            // determine the action to perform
            _synchOption = _currentTask.GetParameterEnum<DropBoxSynchOption>("Synchronize Option", DropBoxSynchOption.SynchronizeFiles);

            // get the folder id to sync
            _dropBoxFolder = _currentTask.GetParameterValue("DropBox Folder");
            _dropBoxFolder = _dropBoxFolder.Replace('\\', '/');

            if (_dropBoxFolder.StartsWith("https://www.dropbox.com"))
            {
                _dropBoxFolder = _dropBoxFolder.Replace("https://www.dropbox.com/home", "");
                _dropBoxFolder = _dropBoxFolder.Replace("https://www.dropbox.com/work", "");
            }


            _dropBoxFolder = System.Web.HttpUtility.UrlDecode(_dropBoxFolder);

            if (!_dropBoxFolder.StartsWith("/"))
            {
                _dropBoxFolder = "/" + _dropBoxFolder;
            }


            _includeSubfolders = _currentTask.GetParameterBool("Include Subfolders", true);
            // Subfolders are only created when subfolders are included.
            _createSubfolders = _includeSubfolders && _currentTask.GetParameterBool("Create Subfolders", true);

            // get download file wild cards
            _fileWildcards = _currentTask.GetParamStringList("File Wildcards");
            if (_fileWildcards.Count == 0)
            {
                _fileWildcards.Add("*.*");

            }

            _numberOfDays = _currentTask.GetParameterDouble("Number of Days", 30);

            // Only this exact text turns the date filter on; any other value leaves it off.
            _dateFilter = _currentTask.GetParameterValue("Date Filter", "") == "Modified In the Last Number of Days";

            _destinationPath = _currentTask.GetParameterValue("Destination Path", "");

            if (String.IsNullOrEmpty(_destinationPath))
            {
                throw new ApplicationException("You must specify a destination path!");
            }

            // parse destination path
            _destinationPath = _destinationPath.ParseFolder(_currentTask, _artifactFolder);

            // folder separators must match
            _destinationPath = _destinationPath.Replace('/', '\\');

            // The trailing backslash lets later code append a file name directly.
            if (!_destinationPath.EndsWith("\\"))
            {
                _destinationPath = _destinationPath + "\\";
            }

            _versionedFile = _currentTask.GetParameterBool("Versioned File", false);

            _createZip = _currentTask.GetParameterBool("Zip File(s)", false);
        }


        /// <summary>
        /// Records a message on the task for any shortfall and returns true only when files were
        /// due in a direction and none moved; passing -1 as a total turns that direction's check
        /// off.
        /// </summary>
        bool isErrorStatus(int filesUploaded, int filesToUpload, int filesDownloaded, int filesToDownload)
        {
            if (filesToUpload > 0 && filesUploaded < filesToUpload)
            {
                _currentTask.SetErrorMessage($"{filesToUpload - filesUploaded}/{filesToUpload} files were not uploaded", false);

            }

            if (filesToDownload > 0 && filesDownloaded < filesToDownload)
            {
                _currentTask.SetErrorMessage($"{filesToDownload - filesDownloaded}/{filesToDownload} files were not downloaded", true);

            }
            return (filesToUpload > 0 && filesUploaded == 0) || (filesToDownload > 0 && filesDownloaded == 0);

        }

    }



}
