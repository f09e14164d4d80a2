/*
 * Connects the sync engine to one folder inside a Procore project. The constructor resolves the
 * company, then the project, then the base folder through ProcoreApi, and throws ClarityException
 * if any is missing or the project is inactive. Enumeration lists everything under the base folder
 * and keeps the results for the life of the instance: the recursive and flat listings are stored
 * separately, and the folder list is stored too. Relative paths come from removing the base
 * folder's name_with_path from each item's path. Deletes look up their target in the base Cache
 * first and fall back to a full recursive enumeration. The constructor has to finish first,
 * because BaseFolder, GetFolder and CacheFolders read _baseProcoreFolder without a null check.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrafen.FileSync;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class ProcoreProvider
        : BaseProvider,
            ISyncProvider,
            IFileSyncProviderByteTransferApi,
            ISyncProviderBytes
    {
        /// <summary>
        /// Created once in the constructor; every Procore call in this class goes through it, and
        /// SetCurrentCompany is called on it before the project is looked up.
        /// </summary>
        private ProcoreApi _api;
        /// <summary>
        /// Folders below the base folder, each with its relative path set. It stays null until a
        /// recursive EnumerateFolderItems builds it; after that, that method returns it without
        /// refetching. GetFolder searches it before calling the API, and CreateFolder appends new
        /// folders to it.
        /// </summary>
        private IList<ProcoreSyncFolder> _foldersFound;
        /// <summary>
        /// Once set, GetProject returns this value without comparing it to the id it is given.
        /// </summary>
        private ProcoreProject _procoreProject;
        private ProcoreSyncFolder _baseProcoreFolder;
        /// <summary>
        /// Listings kept separately for recurse true and false; nothing in this class resets them,
        /// so later calls get the first listing fetched.
        /// </summary>
        private List<ProcoreFolderFile> _allItemsRecursed;
        private List<ProcoreFolderFile> _allItemsFlat;

        public ProcoreProvider(
            ITokenDataAccess _oAuthTokenAccess,
            ProviderLocation location,
            ProviderOptions options,
            ProcoreProviderDetails providerDetails,
            Action<string, bool> logF
        )
            : base(location, options, logF)
        {
            _api = ProcoreApi.GetProcoreAPI(
                _oAuthTokenAccess,
                logF,
                options.EnableVerboseLogging
            );

            // Negative ids count as unset; zero passes this check.
            if (providerDetails.ProjectId < 0)
                throw new ClarityException(
                    "No procore project specified!",
                    ClarityErrorCode.EXTERNAL_ENTITY_ACCESS_ERROR,
                    TargetErrorType.INPUT
                );
            if (providerDetails.CompanyId < 0)
                throw new ClarityException(
                    "No procore company specified!",
                    ClarityErrorCode.EXTERNAL_ENTITY_ACCESS_ERROR,
                    TargetErrorType.INPUT
                );

            // Set before any lookup, because GetProject and GetBaseFolder read CompanyId,
            // ProjectId and Folder from this property.
            ProcoreProviderDetails = providerDetails;

            logF("Initializing connection to Procore company/project/folder...", false);

            // The company must be one returned for the OAuth user of the token access; it is
            // matched by id.
            ProcoreCompany company = _api.GetCompanies()
                .FirstOrDefault(c => c.id == ProcoreProviderDetails.CompanyId);
            if (company == null)
                throw new ClarityException(
                    $"The procore company previously configured {ProcoreProviderDetails.CompanyId} is not available to the current OAuth user?",
                    ClarityErrorCode.CONFIGURATION_ERROR,
                    TargetErrorType.INPUT
                );

            _api.SetCurrentCompany(company.id);
            // _procoreProject is still null at this point, so this call goes to the API for the
            // projects of CompanyId, and the result is kept for every later call.
            _procoreProject = GetProject(ProcoreProviderDetails.ProjectId);

            if (_procoreProject == null)
                throw new ClarityException(
                    "No procore project located!",
                    ClarityErrorCode.EXTERNAL_ENTITY_ACCESS_ERROR,
                    TargetErrorType.INPUT
                );

            // A project that is found but not active is rejected too.
            if (!_procoreProject.active)
                throw new ClarityException(
                    "Procore project is inactive!",
                    ClarityErrorCode.EXTERNAL_ENTITY_ACCESS_ERROR,
                    TargetErrorType.INPUT
                );

            // GetBaseFolder catches its own exceptions, logs them and returns null, so a missing
            // folder is reported by the exception below.
            _baseProcoreFolder = GetBaseFolder();

            if (_baseProcoreFolder == null)
                throw new ClarityException(
                    "Procore base folder not found!",
                    ClarityErrorCode.EXTERNAL_ENTITY_ACCESS_ERROR,
                    TargetErrorType.INPUT
                );
        }

        public bool OverrideModificationDate => false;

        public override FileSyncLocationConsts.LocationType LocationType =>
            FileSyncLocationConsts.LocationType.ProCoreSync;

        /// <summary>
        /// Full Procore path of the base folder; the relative paths in this class are built by
        /// removing this string from item paths.
        /// </summary>
        public override string BaseFolder => _baseProcoreFolder.name_with_path;

        /// <summary>
        /// Tells the engine that both modified date and size can be trusted when comparing
        /// snapshots.
        /// </summary>
        public ReliableSnapshotValues ReliableSnapshotValuesTypes =>
            new ReliableSnapshotValues(
                ReliableSnapshotValues.TypesOfSnapshotValues.DateModified
                    | ReliableSnapshotValues.TypesOfSnapshotValues.Size
            );

        public ProcoreProviderDetails ProcoreProviderDetails { get; internal set; }

        /// <summary>
        /// Uploads come only from a file on disk, since PutFile builds a DiskFile from a file name;
        /// downloads work as bytes through DownloadFileBytes or as a file through GetFile.
        /// </summary>
        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        /// <summary>
        /// Walks the segments of relativePath below the base folder and creates only the ones that
        /// are missing, each inside the last folder that was found or created. Example: base
        /// "Docs", path "A/B", A exists: "Docs/A" is found, "Docs/A/B" is not, so B is created
        /// under A's id. Folders created before a failure stay in place, and the method then
        /// returns false.
        /// </summary>
        override public bool CreateFolder(FileSyncRelativeDirectoryPath relativePath)
        {
            try
            {
                string[] parts = relativePath.Split;
                ProcoreProject project = GetProject(ProcoreProviderDetails.ProjectId);
                ProcoreSyncFolder procoreFolder = GetBaseFolder();
                ProcoreSyncFolder currentProcoreFolder = procoreFolder;
                ProcoreSyncFolder folderCreatedProcoreFolder = null;
                // Candidate paths are built with "/" and checked by GetFolder, first in
                // _foldersFound (case-insensitive), then through the API.
                string folderPathCheck = procoreFolder.name_with_path;
                foreach (string folder in parts)
                {
                    folderPathCheck += "/" + folder;
                    _logF?.Invoke($"Testing PROCORE directory exists {folderPathCheck}", false);
                    ProcoreSyncFolder folderCreated = GetFolder(folderPathCheck);
                    if (folderCreated != null)
                    {
                        currentProcoreFolder = folderCreated;
                        _logF?.Invoke(
                            $"PROCORE directory already exists {folderCreated.name_with_path}",
                            false
                        );
                        continue;
                    }

                    folderCreatedProcoreFolder = _api.CreateFolder(
                        project,
                        currentProcoreFolder.GetID(),
                        folder
                    );

                    if (folderCreatedProcoreFolder == null)
                        throw new ApplicationException(
                            $"Error trying to create foldr {folderPathCheck}"
                        );

                    _logF?.Invoke($"PROCORE directory created {folder}", false);
                    // Added only when the folder cache already exists, so a later recursive
                    // EnumerateFolderItems, which returns that cache as it is, includes the new
                    // folder.
                    _foldersFound?.Add(folderCreatedProcoreFolder);
                    // The next segment is created inside this folder.
                    currentProcoreFolder = folderCreatedProcoreFolder;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logF?.Invoke(
                    $"Error trying to create folder: {relativePath.Path} : {ex.GetType()} - {ex.Message}",
                    true
                );
                if (ex.InnerException != null)
                {
                    _logF?.Invoke(
                        "=> Inner Exception: "
                            + ex.InnerException.GetType().Name
                            + ": "
                            + ex.InnerException.Message,
                        true
                    );
                }
                // Failures are logged with any inner exception and reported as false instead of
                // being thrown.
                return false;
            }
        }

        /// <summary>
        /// Without recurse, asks the API for the base folder's direct subfolders on every call.
        /// With recurse, builds the folder cache from the listing once and then returns it.
        /// </summary>
        public override IList<IFolderSync> EnumerateFolderItems(bool recurse)
        {
            ProcoreProject project = GetProject(ProcoreProviderDetails.ProjectId);
            if (project == null)
            {
                throw new ArgumentException(
                    string.Format("Project with id: {0} was not found.", ProcoreProviderDetails.ProjectId)
                );
            }

            if (!recurse)
            {
                var procoreFolder = GetBaseFolder();
                var subFolders = _api.GetFolderWithContents(project, procoreFolder.GetID()).folders;
                subFolders.ForEach(x =>
                {
                    // Example: base "/Docs", subfolder "/Docs/A" gives "/A". Replace removes every
                    // occurrence of the base path, not only the leading one.
                    x.folderRelativePath = new FileSyncRelativeDirectoryPath(
                        x.name_with_path.Replace(procoreFolder.name_with_path, "")
                    );
                });

                _logF?.Invoke($"PROCORE Enumerate FOLDER Items (no recurse): {subFolders.Count} : {string.Join(";", subFolders.Select(x => x.folderRelativePath.Path))}", false);

                return subFolders.ToList<IFolderSync>();
            }

            // Once built, or extended by CreateFolder, the cache is returned without asking the
            // API again.
            if (_foldersFound != null)
                return _foldersFound.ToList<IFolderSync>();

            var folder = GetBaseFolder();
            // Keeps only listing entries that stand for folders.
            var items = getAllItems(recurse, folder)
                .Where(x => x.Folder != null)
                .ToList();
            // CacheFolders leaves out the base folder itself and drops repeated relative paths.
            CacheFolders(folder, items);
            _logF?.Invoke($"PROCORE Enumerate FOLDER Items (recurse): {_foldersFound.Count} : {string.Join(";", _foldersFound.Select(x => x.folderRelativePath.Path))}", false);
            return _foldersFound.ToList<IFolderSync>();
        }

        /// <summary>
        /// Keeps the file entries of the listing, gives each a relative path and a string id, and
        /// passes them through the base class PostEnumerateItems. Whatever that returns is put into
        /// Cache, which FindFile checks first, and is returned.
        /// </summary>
        public override IList<IFileSync> EnumerateItems(bool recurse)
        {
            if (ProcoreProviderDetails == null)
            {
                throw new ArgumentException("No Procore Provider Details provided");
            }

            ProcoreProject project = GetProject(ProcoreProviderDetails.ProjectId);
            ProcoreSyncFolder procoreFolder = GetBaseFolder();
            var items = getAllItems(recurse, procoreFolder)
                .Where(x => x.File != null)
                .ToList();
            
            items.ForEach(x =>
            {
                // These entries are the objects held in the listing, so this rewrites the same
                // values on each call. Example: base "/Docs", fullPath "/Docs/A/x.pdf" gives
                // "/A/x.pdf".
                x.fileRelativePath = new FileSyncRelativeFilePath(x.fullPath.Replace(procoreFolder.name_with_path, ""));
                // Procore's numeric id is stored as text; PutFile parses it back with long.Parse.
                x.id = x.File.id.ToString();
            });
            
            IList<IFileSync> result;
            var filteredItems = items.Select(i => (IFileSync)i).ToList();
            result = PostEnumerateItems(filteredItems);

            _logF?.Invoke(
                $"PROCORE Enumerate Items: {result.Count} : {string.Join(";", result.Select(x => x.name))}",
                false
            );

            Cache.SetCache(result);
            return result;
        }

        /// <summary>
        /// Finds the file through FindFile, deletes it through the API, then removes it from Cache.
        /// A file that is not found raises an exception inside the try, so the caller sees false
        /// and a log entry.
        /// </summary>
        public override bool FindFileAndRemove(IFileSync file)
        {
            try
            {
                if (ProcoreProviderDetails == null)
                {
                    throw new ArgumentException("No Procore Provider Details provided");
                }

                ProcoreProject project = GetProject(ProcoreProviderDetails.ProjectId);
                IFileSync found = FindFile(file);
                if (found == null)
                {
                    throw new ApplicationException("File " + file.name + " was not found.");
                }

                _api.DeleteFile(project, found);

                Cache.RemoveDocument(file);
                return true;
            }
            catch (Exception ex)
            {
                _logF?.Invoke(
                    $"{LocationType} Error removing File: {file.name} : {ex.GetType()} - {ex.Message}",
                    true
                );

                if (ex.InnerException != null)
                {
                    _logF?.Invoke(
                        "=> Inner Exception: "
                            + ex.InnerException.GetType().Name
                            + ": "
                            + ex.InnerException.Message,
                        true
                    );
                }
                return false;
            }
        }

        public override byte[] GetBytes(IFileSync file)
        {
            return DownloadFileBytes(file);
        }

        /// <summary>
        /// Errors are logged with the error flag false, and null is returned in place of bytes.
        /// </summary>
        public byte[] DownloadFileBytes(IFileSync file)
        {
            try
            {
                return _api.DownloadBytes(file as ProcoreFolderFile);
            }
            catch (Exception ex)
            {
                _logF?.Invoke(
                    $"{LocationType}: Error downloading Bytes: {file.name} : {ex.GetType()} - {ex.Message}",
                    false
                );
                return null;
            }
        }

        /// <summary>
        /// Downloads to the path given by getFileDestination. The existence check turns a download
        /// that silently wrote nothing into an exception. Any failure is logged and an empty string
        /// is returned.
        /// </summary>
        public string GetFile(IFileSync file)
        {
            try
            {
                string destination = getFileDestination(file);

                _api.DownloadFile(file as ProcoreFolderFile, destination);
                if (!System.IO.File.Exists(destination))
                    throw new ClarityException(
                        $@"{LocationType} Download to {destination} failed!",
                        ClarityErrorCode.FILE_ACCESS_ERROR
                    );
                return destination;
            }
            catch (Exception ex)
            {
                _logF?.Invoke(
                    $@"{LocationType}  Error downloading File: {file.name} : {ex.GetType()} - {ex.Message}",
                    true
                );
                if (ex.InnerException != null)
                {
                    _logF?.Invoke(
                        "=> Inner Exception: "
                            + ex.InnerException.GetType().Name
                            + ": "
                            + ex.InnerException.Message,
                        true
                    );
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Uploads the local file fileName to the folder that matches the mapped relative path. The
        /// folder must already exist; this method does not create it. If findExistingFile finds a
        /// file at that path, a new version of it is uploaded; otherwise a new file is created. A
        /// successful result is added to Cache.
        /// </summary>
        public override IFileSync PutFile(
            string fileName,
            IFileSync file,
            DateTime? modifiedDate,
            TransferOptions options
        )
        {
            // Computed outside the try so the catch can log path.FileName; an exception here
            // reaches the caller.
            FileSyncRelativeFilePath path = options.GetFlattenedOrMappedFilePath(file.fileRelativePath);

            try
            {
                if (ProcoreProviderDetails == null)
                {
                    throw new ArgumentException($"No {LocationType} Provider Details provided");
                }

                ProcoreProject project = GetProject(ProcoreProviderDetails.ProjectId);
                // The file's size, dates and name are read from the local file and copied into the
                // ProcoreSyncFile below.
                IFileSync newLocalFile = new DiskFile(fileName) { FileRelativePath = path };
                // Built with "\\" between the base path and the folder part of the target path.
                ProcoreSyncFolder folderPath = GetFolder(
                    _baseProcoreFolder.name_with_path + "\\" + path.PathWithoutFileName
                );
                if (folderPath == null)
                {
                    throw new ClarityException(
                        $"The specified {LocationType} folder: {ProcoreProviderDetails.Folder} was not found.",
                        ClarityErrorCode.EXTERNAL_ENTITY_ACCESS_ERROR,
                        TargetErrorType.INPUT
                    );
                }

                var newProcoreSyncFile = new ProcoreSyncFile()
                {
                    name = newLocalFile.name,
                    Status = newLocalFile.Status,
                    versionId = newLocalFile.versionId,
                    size = newLocalFile.size,
                    fullPath = newLocalFile.fullPath,
                    fileRelativePath = newLocalFile.fileRelativePath,
                    modified_at = newLocalFile.modified_at
                };

                IFileSync existing = findExistingFile(file, false);

                IFileSync createFile = null;

                if (existing != null)
                {
                    // Parses because ids set by EnumerateItems are Procore's numeric ids written
                    // as text.
                    newProcoreSyncFile.id = long.Parse(existing.id);
                    // if the file exists we need to set the Id, because we don't have an ID yet for new files that don't exist
                    newLocalFile.id = existing.id;
                    // Keeps the existing fullPath so the new version is filed under the existing
                    // document.
                    newProcoreSyncFile.fullPath = existing.fullPath;

                    // this is how we create a new file. We just create an exisiting file (below) with all requested props
                    // and then upload a new version of it
                    var procoreExistingFile = new ProcoreFolderFile(
                        folderPath,
                        newProcoreSyncFile
                    );
                    createFile = _api.UploadNewVersion(project, procoreExistingFile, newLocalFile);
                }
                else
                {
                    createFile = _api.UploadNewFile(project, folderPath, newLocalFile);
                }

                // If the API returns no file, null is returned and Cache is left unchanged.
                if (createFile != null)
                {
                    Cache.PutDocument(createFile);
                    return createFile;
                }

                return null;
            }
            catch (Exception ex)
            {
                _logF?.Invoke(
                    $"Error trying to create File: {path.FileName} : {ex.GetType()} - {ex.Message}",
                    true
                );

                if (ex.InnerException != null)
                {
                    _logF?.Invoke(
                        "=> Inner Exception: "
                            + ex.InnerException.GetType().Name
                            + ": "
                            + ex.InnerException.Message,
                        true
                    );
                }
                return null;
            }
        }
        
        /// <summary>
        /// Runs a full recursive enumeration and returns the first file whose name matches,
        /// ignoring case. Folders are not compared, so when the same name appears in two folders
        /// the first match wins.
        /// </summary>
        private IFileSync GetFile(string name)
        {
            IList<IFileSync> items = EnumerateItems(true);
            if (items != null && items.Any())
            {
                return items.FirstOrDefault(f =>
                    f.name.Equals(name, StringComparison.CurrentCultureIgnoreCase)
                );
            }
            _logF?.Invoke("Error trying to find File: " + name + ".", true);
            return null;
        }

        /// <summary>
        /// Cache is asked first only when it holds documents; on a miss, or an empty cache, the
        /// lookup falls back to a path search over a full enumeration.
        /// </summary>
        private IFileSync FindFile(IFileSync file)
        {
            IFileSync found;
            if (Cache.HasDocuments())
            {
                found = Cache.GetDocument(file);
                if (found == null)
                {
                    found = FindFileByPath(file);
                }
            }
            else
            {
                found = FindFileByPath(file);
            }

            return found;
        }

        private IFileSync FindFileByPath(IFileSync file)
        {
            // Leading separators are trimmed on both sides and case is ignored, so "/A/x.pdf"
            // matches "A/X.PDF".
            string wanted = file.fileRelativePath?.Path?.TrimStart('/', '\\');
            IList<IFileSync> items = EnumerateItems(true);
            IFileSync match = items?.FirstOrDefault(f =>
                f.fileRelativePath != null
                && string.Equals(
                    f.fileRelativePath.Path?.TrimStart('/', '\\'),
                    wanted,
                    StringComparison.CurrentCultureIgnoreCase
                )
            );
            if (match == null)
                _logF?.Invoke("Error trying to find File: " + file.name + ".", true);
            return match;
        }

        /// <summary>
        /// After the first lookup the stored project is returned, whatever procoreProjectId is
        /// passed.
        /// </summary>
        private ProcoreProject GetProject(long procoreProjectId)
        {
            if (_procoreProject != null)
                return _procoreProject;

            _procoreProject = _api.GetProjects(ProcoreProviderDetails.CompanyId)
                .FirstOrDefault(p => p.id == procoreProjectId);

            return _procoreProject;
        }

        /// <summary>
        /// Sets folderRelativePath to the full name_with_path, not to an empty path. When the
        /// lookup throws, or finds nothing, the error is logged and null is returned.
        /// </summary>
        private ProcoreSyncFolder GetBaseFolder()
        {
            if (_baseProcoreFolder != null)
                return _baseProcoreFolder;
            
            ProcoreSyncFolder folder = null;
            try
            {
                folder = _api.GetFolderByPath(
                    GetProject(ProcoreProviderDetails.ProjectId),
                    ProcoreProviderDetails.Folder
                );

                if (folder == null)
                    throw new ClarityException(
                        $@"Folder: {ProcoreProviderDetails.Folder} was not found",
                        ClarityErrorCode.EXTERNAL_ENTITY_ACCESS_ERROR,
                        TargetErrorType.INPUT
                    );

                folder.folderRelativePath = new FileSyncRelativeDirectoryPath(
                    folder.name_with_path
                );
                _baseProcoreFolder = folder;
                return _baseProcoreFolder;
            }
            catch (Exception ex)
            {
                _logF?.Invoke(
                    $"Unable to find Procore Base Folder by path: {ProcoreProviderDetails.Folder}. Error: {ex}",
                    false
                );
                if (ex.InnerException != null)
                {
                    _logF?.Invoke(
                        "=> Inner Exception: "
                            + ex.InnerException.GetType().Name
                            + ": "
                            + ex.InnerException.Message,
                        true
                    );
                }
                return folder;
            }
        }

        /// <summary>
        /// A match in _foldersFound compares upper-cased paths and avoids an API call. API errors
        /// are logged and give null. A folder that is found gets fileRelativePath set to its path
        /// minus the base path; folderRelativePath is not changed here.
        /// </summary>
        private ProcoreSyncFolder GetFolder(string folderPath)
        {
            ProcoreSyncFolder folder = null;

            if (_foldersFound != null)
                folder = _foldersFound.FirstOrDefault(x =>
                    x.name_with_path.ToUpper() == folderPath.ToUpper()
                );

            if (folder == null)
            {
                try
                {
                    folder = _api.GetFolderByPath(
                        GetProject(ProcoreProviderDetails.ProjectId),
                        folderPath
                    );
                }
                catch (ApplicationException appex)
                {
                    _logF?.Invoke(
                        $"Unable to find Procore Folder by path: {folderPath}. Error: {appex}",
                        false
                    );
                }
                catch (Exception ex)
                {
                    _logF?.Invoke(
                        $"Unable to find Procore Folder by path: {folderPath}. Error: {ex}",
                        false
                    );
                }
            }

            if (folder != null)
            {
                FileSyncRelativeFilePath pathname = new FileSyncRelativeFilePath(
                    folder.name_with_path.Replace(_baseProcoreFolder.name_with_path, "")
                );
                folder.fileRelativePath = pathname;
            }

            return folder;
        }

        /// <summary>
        /// Rebuilds _foldersFound from the listing entries, which all carry a folder. Example: base
        /// "/Docs", folder "/Docs/A/B" gives "A/B".
        /// </summary>
        private void CacheFolders(
            ProcoreSyncFolder ProcoreRoot,
            List<ProcoreFolderFile> items
        )
        {
            _foldersFound = new List<ProcoreSyncFolder>();

            foreach (var item in items)
            {
                var folder = item.Folder;
                // The base folder itself is left out, compared without regard to case.
                if (
                    folder.name_with_path.ToUpper() == _baseProcoreFolder.name_with_path.ToUpper()
                )
                    continue;
                string pathExtractedWithoutBasePath =
                    folder.name_with_path.Replace(_baseProcoreFolder.name_with_path, "")
                        .TrimStart('/', '\\');
                // Entries whose path reduces to nothing once the base path and leading separators
                // are removed are skipped.
                if (string.IsNullOrEmpty(pathExtractedWithoutBasePath))
                    continue;
                var path = new FileSyncRelativeFilePath(pathExtractedWithoutBasePath);
                if (path.IsEmpty())
                    continue;
                // When two entries reduce to the same relative path, the first one is kept.
                if (_foldersFound.FirstOrDefault(x => x.fileRelativePath.Equals(path)) != null)
                    continue;
                folder.fileRelativePath = path;
                folder.folderRelativePath = new FileSyncRelativeDirectoryPath(path.Path);
                _foldersFound.Add(folder);
            }
        }

        /// <summary>
        /// Both callers pass the base folder, and the listing is fetched from GetBaseFolder() in
        /// either case. Each recurse value is fetched once and then served from its own field.
        /// </summary>
        private List<ProcoreFolderFile> getAllItems(
            bool recurse,
            ProcoreSyncFolder procoreFolder
        )
        {
            ProcoreProject project = GetProject(ProcoreProviderDetails.ProjectId);
            if (recurse)
            {
                if (_allItemsRecursed == null)
                    _allItemsRecursed = _api.GetFiles(
                        project,
                        GetBaseFolder(),
                        recurse,
                        true
                    ).ToList();
                return _allItemsRecursed;
            }

            if (_allItemsFlat == null)
                _allItemsFlat = _api.GetFiles(
                    project,
                    GetBaseFolder(),
                    recurse,
                    true
                ).ToList();
            return _allItemsFlat;
        }
    }
}
