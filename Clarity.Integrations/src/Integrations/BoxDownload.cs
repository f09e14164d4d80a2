/*
 * Moves files between a Box folder and either a local folder or a ProjectWise target, in
 * download-only, upload-only or synchronize mode. getTaskConfig reads the task parameters into the
 * private fields and normalizes the destination, and every other method reads those fields, so it
 * has to run first. validateTargetFolder checks the destination, and postFilter decides which
 * remote entries pass the wildcard and age filters. The transfer methods work on file lists whose
 * Status values are already set: simpleDownload copies files one at a time, while synchFiles
 * downloads and uploads in parallel. Both methods check each computed local path with
 * isInsideFolder before writing, and both log through _currentTask.
 */
using System;
using System.IO;
using System.Data;
using System.Web;
using System.Text;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using Telsavia.PluginAPI;
using Clarity.TaskPlugInUtility;
using Clarity.FileSync;
using Clarity.ProjectWiseUtils;
using Clarity.DistributedTasks;
using Clarity.SysUtils;
using Newtonsoft.Json;
using Clarity.OAuth;
using Clarity.PluginAPI.TaskErrorCodes;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.Integrations
{
    public partial class BoxDownload : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Set in Initialize from the execution context and passed to TaskUtilities.ParseFolder so
        /// that relative destination paths can be resolved.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Taken from the plugin extra data in Initialize. checkTaskKilled throws through it
        /// between files in simpleDownload.
        /// </summary>
        private CancellationToken _cancelToken;
        /// <summary>
        /// 0=Relative to Home, 1 = BoxFolderURl
        /// </summary>
        private enum BoxFolderType { RelativeToHome = 0, BoxFolderURL =1};
        /// <summary>
        /// DL only, UL only or Synchronize
        /// </summary>
        public enum BoxSynchOption {  DownloadOnly =0, UploadOnly=1, SynchronizeFiles=2 }
        /// <summary>
        /// getTaskConfig overwrites this with the task parameter, and SynchronizeFiles stays the
        /// fallback when that parameter is absent.
        /// </summary>
        private BoxSynchOption _synchOption = BoxSynchOption.SynchronizeFiles;
        private BoxFolderType _folderType = BoxFolderType.RelativeToHome;
        /// <summary>
        /// relative path to or url to the Box local folder
        /// </summary>
        private string _boxFolder = "";
        /// <summary>
        /// Destination path for download or synch -- parsed and forced (adds final backslashes)
        /// </summary>
        private string _destinationPath = "";
        /// <summary>
        /// Built lazily on the first postFilter call and then reused for later files. Null means
        /// the list is not built yet, and an empty list means no name filtering is done.
        /// </summary>
        private List<Regex> _expressions = null;
        private ITokenDataAccess _oAuthTokenAccess;
        /// <summary>
        /// Every method reads parameters from this task or logs through it, so it must be assigned
        /// before getTaskConfig or any transfer method runs.
        /// </summary>
        private Task _currentTask;
        /// <summary>
        /// Keyed by accessor name. validateTargetFolder requires a "PROJECTWISE" entry whenever the
        /// destination is a ProjectWise target.
        /// </summary>
        private IDictionary<string, Clarity.FileAccessor.IProjectFileAccessor> _projectFileAccessor;
        /// <summary>
        /// getTaskConfig makes sure this holds at least one entry by adding "*.*" when the
        /// parameter gives none.
        /// </summary>
        private IList<string> _fileWildcards = new List<string>();
        /// <summary>
        /// postFilter takes the absolute value, so -30 and 30 both give a 30-day window.
        /// </summary>
        private double _numberOfDays = 30;
        /// <summary>
        /// When this is non-null, both transfer methods treat ProjectWise as the target
        /// (pwIsTarget) and stage files in the temporary folder instead of the destination path.
        /// </summary>
        private ProjectWiseConnection _projectWiseConnection = null;
        private bool _versionedFile = false;
        /// <summary>
        /// getTaskConfig only allows _createSubfolders to be true when this flag is true.
        /// </summary>
        private bool _includeSubfolders = false;
        private bool _dateFilter = false;
        /// <summary>
        /// Changes both transfer paths. simpleDownload stages downloads in the temporary folder and
        /// bundles them into one archive. synchFiles, in upload-only mode, sends a single archive
        /// instead of individual files.
        /// </summary>
        private bool _createZip = false;
        private bool _createSubfolders = false;
        /// <summary>
        /// Return the value of task type is BoxDownload
        /// </summary>
        /// <param name="taskType">String type of the task</param>
        /// <returns> The value of task type is BoxDownload</returns>
        public bool CanProcess(string taskType)
        {
            // The match ignores case because both sides are upper-cased, and either of the two
            // type names is accepted.
            return taskType.ToUpper() == "BOXDOWNLOAD" || taskType.ToUpper() == "BOXSYNC";
        }
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Decides only on the task's type name; the extra plugin data is not consulted.
            return CanProcess(t.TypeName);
        }
        /// <summary>
        /// Shared by the parallel download bodies and the subfolder check, so that the
        /// Directory.Exists test and the folder creation after it do not race between threads
        /// handling files in the same folder.
        /// </summary>
        private object _folderCreationLock = new object();
        /// <summary>
        /// Perform the sync.
        /// </summary>
        /// <param name="api">API to access Box</param>
        /// <param name="files">List of all Box Files</param>
        private void synchFiles(string tmpFolder, Clarity.FileSync.IFileSyncApi api, IList<Clarity.FileSync.IFileSync> files, IList<Clarity.FileSync.IFileSync> diskFiles)
        {
            // Counts come from the Status values set before this call. A ReplaceTarget entry
            // counts as a download when it is in files and as an upload when it is in diskFiles.
            // For example, 3 DoDownload entries plus 1 ReplaceTarget entry give counterToDownload
            // = 4. Downloads run first, then remote subfolders are ensured, then any ProjectWise
            // sources are fetched locally, then uploads run. The final counts decide whether the
            // method throws.
            int counterToDownload = files.Where(f => f.Status == Clarity.FileSync.SyncEnums.SyncStatus.DoDownload || f.Status == Clarity.FileSync.SyncEnums.SyncStatus.ReplaceTarget).Count();
            int counterToUpload = diskFiles.Where(f => f.Status == Clarity.FileSync.SyncEnums.SyncStatus.DoUpload || f.Status == Clarity.FileSync.SyncEnums.SyncStatus.ReplaceTarget).Count();

            // These are plain Int32 locals so the parallel bodies can update them with
            // Interlocked.Increment by reference.
            Int32 filesUploaded = 0, filesDownloaded = 0;
            bool pwIsTarget = _projectWiseConnection != null;

            if (_synchOption == BoxSynchOption.UploadOnly)
                _currentTask.AddToLog("Upload Only: File(s) to Upload: " + counterToUpload.ToString());
            else
                _currentTask.AddToLog("Synchronization: File(s) to Download: " + counterToDownload.ToString() + ", File(s) to Upload: " + counterToUpload.ToString());

            // Downloads run in both DownloadOnly and SynchronizeFiles modes. The upload stage that
            // follows runs in every mode and depends only on the statuses in diskFiles.
            if (_synchOption != BoxSynchOption.UploadOnly)
            {

                Parallel.ForEach(files, (boxFile) =>
                {
                    if (boxFile.Status == Clarity.FileSync.SyncEnums.SyncStatus.DoDownload || boxFile.Status == Clarity.FileSync.SyncEnums.SyncStatus.ReplaceTarget)
                    {
                        string destinationFile = _destinationPath;
                        if (!string.IsNullOrEmpty(boxFile.fileRelativePath.Path))
                            destinationFile = System.IO.Path.Combine(destinationFile, boxFile.fileRelativePath.Path.Replace('/', '\\').TrimStart(new char[] { '\\' }));

                        // The relative path from the remote entry has '/' converted and leading
                        // backslashes trimmed, so Path.Combine does not treat it as rooted and
                        // drop the destination. A path that still resolves outside
                        // _destinationPath (for example through ".." segments) is skipped; the
                        // return leaves only this file's lambda body.
                        if (!isInsideFolder(_destinationPath, destinationFile))
                        {
                            _currentTask.AddToLog("Skipping Box File: " + boxFile.name + ". Its path is outside the destination folder.");
                            return;
                        }

                        string destinationDir = System.IO.Path.GetDirectoryName(destinationFile);

                        // Parallel.ForEach bodies can reach the same new folder at the same time,
                        // so the existence check and the creation happen together under one lock.
                        lock (_folderCreationLock)
                        {
                            if (!System.IO.Directory.Exists(destinationDir))
                            {
                                _currentTask.AddToLog("=> Creating subfolder: " + destinationDir, false);
                                try
                                {
                                    System.IO.Directory.CreateDirectory(destinationDir);
                                }
                                catch (Exception e)
                                {
                                    // When the task runs under a user SID, the error is rethrown
                                    // with a hint about that user's access. Otherwise the original
                                    // exception is rethrown unchanged. Inside Parallel.ForEach,
                                    // either one surfaces to the caller wrapped in an
                                    // AggregateException.
                                    if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid)) throw new ApplicationException("Error creating folder " + destinationDir + ": " + e.GetType().Name + " : " + e.Message + ". The task is running in a user security context. Verify the user has access to the path.");
                                    else throw;
                                }
                            }
                        }
                        _currentTask.AddToLog("Downloading Box File: " + boxFile.name + " to " + destinationFile + "(" + boxFile.size.BytesToString() + ")");
                        api.DownloadFile(boxFile, destinationFile);
                        // A file counts as downloaded only if it exists on disk afterwards. Its
                        // last-write time is set to the remote modification time so the local copy
                        // carries the same timestamp.
                        if (System.IO.File.Exists(destinationFile))
                        {
                            destinationFile.SetLastWriteTimeUtcWithRetry(boxFile.modified_at);
                            Interlocked.Increment(ref filesDownloaded);
                        }
                    }
                });
            }

            // Records each remote subfolder already checked, so every distinct folder is checked
            // once.
            ConcurrentBag<string> foldersUpdated = new ConcurrentBag<string>();

            // This only ensures that the remote subfolder exists; the actual uploads happen later.
            // It acts only on DoUpload entries with a non-empty relative path, and only when
            // subfolders are being created without zipping.
            Action<Clarity.FileSync.IFileSync> uploadIfNeeded = (Clarity.FileSync.IFileSync df) =>
            {
                if (df.Status == Clarity.FileSync.SyncEnums.SyncStatus.DoUpload && !string.IsNullOrEmpty(df.fileRelativePath.Path))
                {
                    string folder = df.fileRelativePath.PathWithoutFileName;
                    lock (_folderCreationLock)
                    {
                        if (_createSubfolders && !_createZip && !string.IsNullOrEmpty(folder) && !foldersUpdated.Contains(folder))
                        {
                            _currentTask.AddToLog("Checking folder exists in Procore: " + folder, false);
                            api.CheckAndCreateFolder(_boxFolder, folder);
                            foldersUpdated.Add(folder);
                        }
                    }
                }
            };

            // Runs sequentially, before any upload, so folders exist before files are sent into
            // them.
            if (!_createZip)
                foreach (var df in diskFiles) uploadIfNeeded(df);

            if (foldersUpdated.Count > 0)
            {
                // Waits five seconds before uploading, but only when at least one remote folder
                // was checked.
                Thread.Sleep(5000);
            }

            // With a ProjectWise source, every entry in diskFiles (not only those marked for
            // upload) is copied into tmpFolder first. A failed copy is logged and the loop moves
            // on to the next file.
            if (pwIsTarget && counterToUpload > 0)
            {
                // download the files locally from ProjectWise so that they can then be uploaded
                _currentTask.AddToLog(String.Format("Downloading {0} ProjectWise files to a local area for OneDrive upload", diskFiles.Count));
                foreach (var pwFile in diskFiles)
                {
                    try
                    {
                        pwFile.GetFileToLocalDiskPath(tmpFolder, false);
                    }
                    catch (Exception e)
                    {
                        _currentTask.AddToLog("Unable to download from ProjectWise: " + e.Message + ". Skipping!");
                        continue;
                    }
                }
            }

            // A single archive is uploaded only in UploadOnly mode. In the other modes with
            // zipping on, the per-file branch below still runs, even though the subfolder step
            // above was skipped.
            if (_createZip && _synchOption == BoxSynchOption.UploadOnly)
            {

                Clarity.FileSync.SyncEnums.CreateSubFolderOption folderOption = _createSubfolders? Clarity.FileSync.SyncEnums.CreateSubFolderOption.CreateSubfolderTree: Clarity.FileSync.SyncEnums.CreateSubFolderOption.DontCreateSubfolders;
                // A ProjectWise source with subfolders uses the document-based folder option
                // instead of the plain folder tree.
                if (_createSubfolders && pwIsTarget) folderOption = Clarity.FileSync.SyncEnums.CreateSubFolderOption.CreateFolderBasedOnProjectWiseDocuments;

                // The archive of the local files is built in tmpFolder, and its path is returned
                // so it can be wrapped as a DiskFile for upload.
                string zipName =
                    diskFiles.CreateUploadZip(tmpFolder, _destinationPath, folderOption,
                        (msg) =>
                {
                    _currentTask.AddToLog(msg, false);
                });

                // create a new synchfile to the zip file
                Clarity.FileSync.DiskFile zipDF = new Clarity.FileSync.DiskFile(zipName);

                _currentTask.AddToLog("Uploading a new file to BOX: " + zipName + "(" + zipDF.size.BytesToString() + ")");

                if (api.UploadNewFile(_boxFolder, zipDF, false))
                {
                    filesUploaded++;
                    // On success the totals become 1 uploaded out of 1, so the summary and the
                    // error check compare against the single archive instead of the original file
                    // count.
                    counterToUpload = 1;
                }

            }
            else
                Parallel.ForEach(diskFiles, (df) =>
                {
                    // Entries whose file is not on disk are skipped without being counted. Files
                    // marked DoUpload become new remote files, and ReplaceTarget files become a
                    // new version of their matching remote file.
                    if (System.IO.File.Exists(df.fullPath))
                    {
                        if (df.Status == Clarity.FileSync.SyncEnums.SyncStatus.DoUpload)
                        {
                            _currentTask.AddToLog("Uploading a new file to Box: " + df.name + "(" + df.size.BytesToString() + ")");
                            if (api.UploadNewFile(_boxFolder, df, false))
                                Interlocked.Increment(ref filesUploaded);
                        }
                        else if (df.Status == Clarity.FileSync.SyncEnums.SyncStatus.ReplaceTarget)
                        {
                            _currentTask.AddToLog("Uploading a new version to Box of " + df.name + "(" + df.size.BytesToString() + ")");
                            // CorrespondingFile is the remote entry that receives the new version.
                            Clarity.FileSync.IFileSync d = df.CorrespondingFile;
                            if (api.UploadNewVersion(d, df))
                                Interlocked.Increment(ref filesUploaded);
                        }
                    }
                });

            if (counterToUpload > 0)
                _currentTask.AddToLog(string.Format("Synchronization - Uploaded: {0}/{1} file(s) successfully.", filesUploaded, counterToUpload));
            if (counterToDownload > 0)
            {
                // The download tally is logged only in SynchronizeFiles mode, even though
                // downloads also run in DownloadOnly mode.
                if (_synchOption == BoxSynchOption.SynchronizeFiles)
                    _currentTask.AddToLog(string.Format("Synchronization - Downloaded: {0}/{1} file(s) successfully.", filesDownloaded, counterToDownload));
            }
            // verify that at least one file was synched and if not throw an error
            if (Clarity.FileSync.FileSyncError.isErrorStatus(_currentTask, filesUploaded, counterToUpload, _synchOption == BoxSynchOption.SynchronizeFiles ? filesDownloaded : -1, _synchOption == BoxSynchOption.SynchronizeFiles ? counterToDownload : -1))
                throw new ApplicationException("None of the files were synced!");
        }

        /// <summary>
        /// Downloads the DoDownload entries one by one, checking for cancellation before each file.
        /// There are three targets: the destination folder directly, tmpFolder when zipping, or
        /// tmpFolder followed by an upload to ProjectWise. When nothing is to be downloaded, the
        /// method logs that and returns before setting outputs or running the error check.
        /// Afterwards it records local output files, optionally builds one archive from tmpFolder,
        /// and throws if the transferred count is judged a failure.
        /// </summary>
        private void simpleDownload(Task t, string tmpFolder, Clarity.FileSync.IFileSyncApi api, IList<Clarity.FileSync.IFileSync> files)
        {

            Int32 counter = 0;
            List<string> downloadedFiles = new List<string>();
            Int32 filesTransfererd = 0;

            bool pwIsTarget = _projectWiseConnection != null;

            // get download status overall
            IList<Clarity.FileSync.IFileSync> diskFilesToDownload = files.Where(f => f.Status == Clarity.FileSync.SyncEnums.SyncStatus.DoDownload).ToList();

            // These counts are used only for logging: RetainTarget entries are reported as already
            // downloaded, and every other non-download status is reported together.
            Int32 counterAlredyDownloaded = files.Where(f => f.Status == Clarity.FileSync.SyncEnums.SyncStatus.RetainTarget).Count();
            Int32 counterOtherStatus = files.Where(f => f.Status != Clarity.FileSync.SyncEnums.SyncStatus.DoDownload && f.Status != Clarity.FileSync.SyncEnums.SyncStatus.RetainTarget).Count();

            _currentTask.AddToLog("File(s) to download: " + diskFilesToDownload.Count.ToString());
            _currentTask.AddToLog("File(s) that are already downloaded: " + counterAlredyDownloaded.ToString());
            if (counterOtherStatus > 0) _currentTask.AddToLog("File(s) that are some other status: " + counterOtherStatus.ToString());

            if (diskFilesToDownload.Count > 0)
            {
                foreach (Clarity.FileSync.IFileSync boxFile in diskFilesToDownload)
                {
                    // Throws OperationCanceledException when the task is cancelled, leaving files
                    // already written where they are.
                    checkTaskKilled();

                    counter++;

                    _currentTask.AddToLog("=> Downloading File (" + counter.ToString() + "/" + diskFilesToDownload.Count.ToString() + "): " + boxFile.name + "(" + boxFile.size.BytesToString() + ")");

                    if (!pwIsTarget)
                    {
                        // When zipping, files are staged in tmpFolder so the archive is built from
                        // that tree alone.
                        string baseFolder = _createZip ? tmpFolder : _destinationPath;
                        string destinationFolder = baseFolder;
                        // A subfolder is added only when the relative path is more than the file
                        // name itself. For example, a path "a.pdf" with the name "A.PDF" compares
                        // equal ignoring case, so the file goes straight into baseFolder.
                        if (!string.IsNullOrEmpty(boxFile.fileRelativePath.Path) && boxFile.fileRelativePath.Path.ToUpper() != boxFile.name.ToUpper())
                            destinationFolder = System.IO.Path.Combine(destinationFolder, boxFile.fileRelativePath.PathWithoutFileName.Replace('/', '\\').TrimStart('\\'));

                        string destinationFile = System.IO.Path.Combine(destinationFolder, boxFile.name);

                        // Both the folder and the final file path are checked, because the file
                        // name could carry separators or "..".
                        if (!isInsideFolder(baseFolder, destinationFolder) || !isInsideFolder(baseFolder, destinationFile))
                        {
                            _currentTask.AddToLog("Skipping Box File: " + boxFile.name + ". Its path is outside the destination folder.");
                            continue;
                        }

                        if (!System.IO.Directory.Exists(destinationFolder))
                        {
                            try { System.IO.Directory.CreateDirectory(destinationFolder); }
                            catch (Exception e) { if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid)) throw new ApplicationException("Error creating folder " + destinationFolder + ": " + e.GetType().Name + " : " + e.Message + ". The task is running in a user security context. Verify the user has access to the path."); else throw; }
                        }

                        // An existing copy is deleted before downloading. If the delete fails,
                        // this file is skipped entirely: it is neither counted nor added to the
                        // outputs.
                        if (System.IO.File.Exists(destinationFile))
                        {
                            try
                            {
                                System.IO.File.Delete(destinationFile);
                            }
                            catch (Exception ex)
                            {
                                _currentTask.AddToLog("Unable to delete existing file: " + destinationFile + ": " + ex.GetType().Name + ": " + ex.Message);
                                continue;
                            }
                        }

                        api.DownloadFile(boxFile, destinationFile);

                        // The file counts as transferred only if it exists afterwards, and its
                        // timestamp is then set to the remote modification time.
                        if (System.IO.File.Exists(destinationFile))
                        {
                            destinationFile.SetLastWriteTimeUtcWithRetry(boxFile.modified_at);
                            filesTransfererd++;
                        }

                        downloadedFiles.Add(destinationFile);
                    }
                    else
                    {
                        // Create the files in the tmp folder, then upload them to PW
                        string localJunk = tmpFolder;
                        // In the ProjectWise path the local staging folder is built from tmpFolder
                        // and the relative path, and the file name is added to that.
                        if (!string.IsNullOrEmpty(boxFile.fileRelativePath.Path))
                            localJunk = System.IO.Path.Combine(localJunk, boxFile.fileRelativePath.Path);

                        string localFileJunk = System.IO.Path.Combine(localJunk, boxFile.name);

                        if (!isInsideFolder(tmpFolder, localJunk) || !isInsideFolder(tmpFolder, localFileJunk))
                        {
                            _currentTask.AddToLog("Skipping Box File: " + boxFile.name + ". Its path is outside the local work folder.");
                            continue;
                        }

                        if (!System.IO.Directory.Exists(localJunk))
                        {
                            try { System.IO.Directory.CreateDirectory(localJunk); }
                            catch (Exception e) { if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid)) throw new ApplicationException("Error creating folder " + localJunk + ": " + e.GetType().Name + " : " + e.Message + ". The task is running in a user security context. Verify the user has access to the path."); else throw; }
                        }

                        api.DownloadFile(boxFile, localFileJunk);

                        if (System.IO.File.Exists(localFileJunk))
                        {
                            // Without zipping, each file is uploaded to ProjectWise at
                            // getDestinationLocation and then its local copy is deleted. With
                            // zipping, the file stays in tmpFolder for the archive and is counted
                            // right away.
                            if (!_createZip)
                            {
                                _currentTask.AddToLog(string.Format("Uploading {0} to ProjectWise...", boxFile.name));
                                ProjectWiseUploadOptions.ClarityUploadParameters pwParams =
                               new ProjectWiseUploadOptions.ClarityUploadParameters(localFileJunk, getDestinationLocation(boxFile), _createSubfolders,
                               _createZip, _versionedFile, "");

                                // A failed upload is logged with the loop position and the file
                                // name, and it is not counted.
                                if (!ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, (msg, showOnVerboseLoggingOnly) => t.AddToLog(msg, showOnVerboseLoggingOnly), pwParams))
                                    _currentTask.AddToLog(string.Format("Unable to upload {0} - {1}.", counter, boxFile.name));
                                else
                                    filesTransfererd++;

                                localFileJunk.DeleteIfExists((msg) =>
                                {
                                    _currentTask.AddToLog(msg, false);
                                }
                            );
                            }
                            else
                                filesTransfererd++;


                        }

                    }
                } // end of foreach file loop
            }
            else
            {
                // Returning here skips the outputs and the error check, so an empty download set
                // does not fail the task.
                _currentTask.AddToLog("NOTHING TO DOWNLOAD.");
                return;
            }

            // Output files are set only for a local destination. When subfolders are created, the
            // output root points at the destination so the relative structure is kept.
            if (!pwIsTarget)
            {
                if (_createSubfolders) t.OutputFolderRoot = _destinationPath;
                foreach (string filePath in downloadedFiles)
                    t.OutputFiles.Add(filePath);
            }

            _currentTask.AddToLog(string.Format("Downloaded: {0}/{1} file(s) successfully", filesTransfererd, diskFilesToDownload.Count));

            // The archive name carries only the local date in yyyy-MM-dd form, so two runs on the
            // same day target the same name. The pre-existing file is deleted below before the
            // archive is written.
            string zipFile = "BOXDownload-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip";
            // For a ProjectWise target the archive is written inside tmpFolder; otherwise it goes
            // to the destination folder.
            string localZipFile = System.IO.Path.Combine(pwIsTarget ? tmpFolder : _destinationPath, zipFile);

            if (_createZip)
            {
                _currentTask.AddToLog("Creating zip file: " + zipFile);

                localZipFile.DeleteFileImpersonating("pre-existing zip file",(msg, showOnVerboseOnly) =>
                    {
                        _currentTask.AddToLog(msg, showOnVerboseOnly);
                    }
                    , _currentTask.IsImpersonating());

                // The file list is read after the old archive was deleted and before the new one
                // is created, so the archive never includes itself even when it sits inside
                // tmpFolder.
                string[] files_for_zip = System.IO.Directory.GetFiles(tmpFolder, "*", SearchOption.AllDirectories);
                //Zip it
                using (FileStream zipToOpen = new FileStream(localZipFile, FileMode.Create))
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
                {
                    foreach (String fl in files_for_zip)
                    {
                        // Entry names are the paths relative to tmpFolder. For example, with
                        // tmpFolder "C:\T", the file "C:\T\Docs\a.pdf" becomes "\Docs\a.pdf" and
                        // then, after trimming, the entry "Docs\a.pdf".
                        string entryName = fl.Replace(tmpFolder, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        archive.CreateEntryFromFile(fl, entryName, CompressionLevel.Optimal);
                    }
                }

                checkTaskKilled();

                System.Threading.Thread.Sleep(100);
                // The staged copies recorded in downloadedFiles are removed once they are in the
                // archive.
                foreach (string file in downloadedFiles)
                {
                    file.DeleteFileImpersonating("Created BOX download", (msg, showOnVerboseOnly) =>
                        {
                            _currentTask.AddToLog(msg, showOnVerboseOnly);
                        }, t.IsImpersonating());
                }

                if (pwIsTarget)
                {
                    _currentTask.AddToLog("Uploading to ProjectWise..." + System.IO.Path.GetFileName(localZipFile));
                    // Plain concatenation works here because getTaskConfig always ends
                    // _destinationPath with a backslash.
                    ProjectWiseUploadOptions.ClarityUploadParameters pwParams =
                     new ProjectWiseUploadOptions.ClarityUploadParameters(localZipFile, _destinationPath + System.IO.Path.GetFileName(localZipFile), _createSubfolders,
                     _createZip, _versionedFile, "");

                    if (!ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, (msg, showOnVerboseOnly) => t.AddToLog(msg, showOnVerboseOnly), pwParams))
                        _currentTask.AddToLog(string.Format("Unable to upload {0} - {1}.", counter, System.IO.Path.GetFileName(localZipFile)));

                    localZipFile.DeleteIfExists((msg) =>
                    {
                        _currentTask.AddToLog(msg, false);
                    }
                    );

                    foreach (string file in downloadedFiles)
                    {
                        file.DeleteIfExists((msg) =>
                        {
                            _currentTask.AddToLog(msg, false);
                        }
                        );
                    }

                }

                // For a local target, the single archive replaces the individual files as the task
                // output.
                if (!pwIsTarget)
                {
                    t.OutputFiles.Clear();
                    t.OutputFiles.Add(localZipFile);
                }
            }

            // The upload figures are passed as -1, so only the download counts are judged. For
            // example, 10 queued and 7 transferred would report "3 failed to download!" when the
            // check fails.
            if (Clarity.FileSync.FileSyncError.isErrorStatus(_currentTask, -1, -1, filesTransfererd, diskFilesToDownload.Count))
                throw new ApplicationException(string.Format("{0} failed to download!", diskFilesToDownload.Count - filesTransfererd));

        }

        /// <summary>
        /// Registers the capability, the embedded configuration, the scope, the description and the
        /// help link for this plugin.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(
                GetCapabilities(),
                GetConfiguration(),
                GetSupportedScopes(),
                "Synchronizes, downloads or uploads files from an the BOX.com site to a local folder, using the credentials defined in the Server/OAuth settings",
                GetHelpURL(), true, "", null, PlugIn.defaultWindowsPlatformBeforeOAuthsImplemented, "Synchronization", "BOX Sync", true, ""
                );
        }
        public string[] GetCapabilities()
        {
            return new string[] { "BOXSync" };
        }
        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FBox_Synch.htm";
        }
        /// <summary>
        /// Reads the embedded XML configuration resource. Any failure, including a missing resource
        /// (GetManifestResourceStream returns null and StreamReader then throws), yields null
        /// instead of an exception.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                string configuration;
                using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.Integrations.BoxDownloadConfig.xml")))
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
        public string GetSupportedScopes()
        {
            return "Project";
        }

        /// <summary>
        /// Stores the ProjectWise accessors, the artifact folder and the cancellation token for use
        /// by later calls. The accessor map stays null when no extra data is supplied.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            // for ProjectWise          
            _projectFileAccessor = extraData?.ProjectFileAccessor;

            // for relative output locations and templates output
            _artifactFolder = context.ArtifactFolder;

            _cancelToken = (CancellationToken)extraData?.CancelToken;

        }

        /// <summary>
        /// Throws OperationCanceledException once cancellation is requested. A default token never
        /// cancels.
        /// </summary>
        private void checkTaskKilled()
        {
            _cancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, which collapses ".." segments. An empty base means
        /// the current directory, and comparisons ignore case. For example, base "C:\Dest" with
        /// path "C:\Dest\..\Other\x" resolves to "C:\Other\x" and returns false.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string path)
        {
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator keeps "C:\Dest" from matching a sibling such as
            // "C:\Destination".
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            // The base folder itself, given without a trailing separator, counts as inside.
            if (!full.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && string.Equals(full + System.IO.Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
                return true;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With a ProjectWise destination, subfolders on and no zipping, the target is the
        /// destination plus the file's full relative path with its slashes converted and trimmed.
        /// In every other case it is the destination plus the file name alone.
        /// </summary>
        private string getDestinationLocation(Clarity.FileSync.IFileSync model)
        {
            string targetLocation = _destinationPath;

            if (!_createZip
            && ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath) && _createSubfolders)
            {
                return System.IO.Path.Combine(_destinationPath, model.fileRelativePath.Path.Replace('/', '\\').Trim(new char[] { '\\' }));
            }
            else
                return System.IO.Path.Combine(targetLocation, model.name);
        }

        /// <summary>
        /// Returns true only when the name matches at least one wildcard (or no patterns apply)
        /// and, if date filtering is on, the file was modified within the window.
        /// </summary>
        private bool postFilter( Clarity.FileSync.IFileSync file)
        {

            if (_expressions == null)
            {
                // No regexes are built when the only wildcard is "*.*" or when the first wildcard
                // is "*", so every name passes. For example, ["*.pdf","*.dwg"] builds two
                // patterns.
                _expressions = new List<Regex>();

                // tweak to avoid unnecessarily expensive regular expression files
                if (_fileWildcards.Count != 1 || (_fileWildcards[0].Trim() != "*.*"))
                    if (_fileWildcards[0].Trim() != "*")
                        foreach (string wildcard in _fileWildcards)
                            _expressions.Add(FindFilesByRegex.FindFilesPatternToRegex.Convert(wildcard));
            }


            // The cutoff is measured back from the current UTC time. With 30 days, anything
            // modified before now minus 30 days is rejected when the date filter is on.
            DateTime cutoffDate = DateTime.UtcNow.AddDays((-1) * Math.Abs(_numberOfDays));

            if (_expressions.Count > 0)
            {
                bool hasMatch = false;
                // A name passes if any pattern matches, so the wildcards act as alternatives.
                foreach (Regex pattern in _expressions)
                {
                    if (pattern.IsMatch(file.name))
                        hasMatch = true;
                }
                if (!hasMatch) return false;
            }

            // The date filter applies only when the task parameter selected the
            // last-number-of-days option.
            if (_dateFilter && file.modified_at < cutoffDate)
                return false;

            return true;
        }

        /// <summary>
        /// A local destination must be an absolute path; it is created if absent and then tested
        /// for writing. A ProjectWise destination is rejected if it is a protected location, and it
        /// needs the "PROJECTWISE" accessor registered at Initialize.
        /// </summary>
        private void validateTargetFolder()
        {
            // validate target folder
            if (string.IsNullOrEmpty(_destinationPath))
                throw new ApplicationException("The Target Folder must be configured as the location to deliver the Box Files.");

            if (!ProjectWiseServerUtils.IsProjectWiseTarget(_destinationPath))
            {
                if (!System.IO.Path.IsPathRooted(_destinationPath))
                {
                    throw new ClarityException("The Target Folder must be configured as a full file path.", ClarityErrorCode.TaskFolderLinkIssue, Task.TargetErrorType.Local);
                }
                // Creation failures follow the same rule as elsewhere: a user-context run gets a
                // hint about access rights, and other runs rethrow the original exception.
                if (!System.IO.Directory.Exists(_destinationPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(_destinationPath);
                    }
                    catch (Exception e) { if (!string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid)) throw new ApplicationException("Error creating folder " + _destinationPath + ": " + e.GetType().Name + " : " + e.Message + ". The task is running in a user security context. Verify the user has access to the path."); else throw; }
                }
                _destinationPath.TestWritable();
                return;
            }
            else if (_destinationPath.IsBlockedDir(
                (msg) =>
                {
                    _currentTask.AddToLog(msg, false);
                }))
                throw new ApplicationException("The destination folder: " + _destinationPath + " is protected. Tasks cannot run against protected folder locations.");
            else
            {
                Clarity.FileAccessor.IProjectFileAccessor pwAccessor;
                // access the ProjectWise accessor
                if (_projectFileAccessor == null || !_projectFileAccessor.TryGetValue("PROJECTWISE", out pwAccessor))
                    throw new ApplicationException("No ProjectWise file accessor dll found.");

            }
        }

        /// <summary>
        /// Splits a folder such as "pw:\\host:db\Proj" into server "host" and database "db". The
        /// reference arguments are left untouched when the text does not match.
        /// </summary>
        private bool extractServer(string folder, ref string server, ref string database)
        {
            Regex regEx = new Regex(@"pw:\\\\(.+):([^\\]+)\\(.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            Match m = regEx.Match(folder);
            if (m.Success)
            {
                server = m.Groups[1].Value;
                database = m.Groups[2].Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Order matters here: _createSubfolders depends on _includeSubfolders, and the destination
        /// must be non-empty before it is parsed. The destination is normalized to backslashes with
        /// a trailing separator; for example, "C:/Out" becomes "C:\Out\", which later path
        /// concatenation relies on.
        /// </summary>
        private void getTaskConfig()
        {
            //Synchronize Option
            _synchOption = _currentTask.GetParameterEnum<BoxSynchOption>("Synchronize Option", BoxSynchOption.SynchronizeFiles);
            _folderType = _currentTask.GetParameterEnum<BoxFolderType>("Box Folder Type", BoxFolderType.RelativeToHome);
            _boxFolder = _currentTask.GetParameterValue("BOX Folder");
            // The Box folder is stored with forward slashes whichever separator was configured.
            _boxFolder = _boxFolder.Replace('\\', '/');

            _includeSubfolders = _currentTask.GetParameterBool("Include Subfolders", true);
            // Creating subfolders is only possible when subfolders are included.
            _createSubfolders = _includeSubfolders && _currentTask.GetParameterBool("Create Subfolders", true);

            //File Wildcard for filtering
            _fileWildcards = _currentTask.GetParamStringList("File Wildcards");
            // An empty wildcard list means every file, so postFilter can always read the first
            // entry.
            if (_fileWildcards.Count == 0)
                _fileWildcards.Add("*.*");

            _numberOfDays = _currentTask.GetParameterDouble("Number of Days", 30);

            // date filtering
            _dateFilter = _currentTask.GetParameterValue("Date Filter", "") == "Modified In the Last Number of Days";

            // output destination file path
            _destinationPath = _currentTask.GetParameterValue("Destination Path", "");

            // validate enough data was given to consume
            if (string.IsNullOrEmpty(_destinationPath))
                throw new ApplicationException("You must specify a destination path!");

            // Relative destinations and placeholders are resolved against the task and the
            // artifact folder before the separators are normalized.
            _destinationPath = TaskUtilities.ParseFolder(_destinationPath, _currentTask, _artifactFolder);

            _destinationPath = _destinationPath.Replace('/', '\\');
            if (!_destinationPath.EndsWith("\\")) _destinationPath += "\\";

            _versionedFile = _currentTask.GetParameterBool("Versioned File", false);

            // Read last, and used by both transfer methods and by getDestinationLocation.
            _createZip = _currentTask.GetParameterBool("Zip File(s)", false);
        }

    }
}
