/*
 * Base class for a sync provider that wraps an API object returned by the overridable
 * GetProviderApi (the base returns null) and adds a per-instance document cache, a download folder
 * and logging. Enumeration fetches files through the API, attaches metadata and compare paths, and
 * then replaces the cache. Later lookups, uploads and deletes read and update that cache. An
 * upload pushes a new version when an existing file is found and a new file otherwise. Every log
 * line is prefixed with LocationTypeString. Dispose removes the instance's temp folder once.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Clarity.FileSync.Engine.DocumentCache;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync.SyncModels;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using Clarity.FileSync;
using Clarity.FileSync.Engine.Providers;
using CheckSumHashing = Clarity.FileSync.Engine.CheckSumHashing;
using Validators = Clarity.FileSync.Engine.Validators;

#endregion

namespace Dalrafen.FileSync.Engine.Providers;

public class BaseProvider : IDisposable
{
    #region Fields

    /// <summary>
    /// Set only by the constructor and exposed read-only through ProviderLocation.
    /// </summary>
    protected ProviderLocation _location = default;

    /// <summary>
    /// Log sink: the bool is true for warnings (LogWarning) and false for info (LogInfo); null
    /// silences all logging.
    /// </summary>
    protected Action<string, bool> _logF = null;

    protected bool _enableVerboseLoggingOfRequestApis = false;

    /// <summary>
    /// Per-instance folder under the system temp path. It stays null if creation failed in the
    /// constructor, is the fallback for DestinationDir, and is deleted in Dispose.
    /// </summary>
    protected string _tempDir = null;

    /// <summary>
    /// Null until SetOverrideDirectory is called; a non-empty Destination replaces _tempDir in
    /// DestinationDir, and Flat makes getFileDestination drop subfolders.
    /// </summary>
    protected OverrideDestination _overrideDestination = null;

    protected readonly MetadataMappingLocator _metadataMappingsLocator = null;
    
    /// <summary>
    /// Latch so the temp folder deletion in Dispose(bool) runs at most once, whether reached from
    /// Dispose or from the finalizer.
    /// </summary>
    bool disposed = false;

    public bool ENABLE_STREAMTEST => false;

    #region Constructors

    /// <summary>
    /// options must be non-null because it is dereferenced at once. The cache is created before the
    /// temp folder, so it exists even when folder creation fails. LogWarning calls the virtual
    /// LocationTypeString, which runs a subclass override before that subclass's constructor body.
    /// </summary>
    public BaseProvider(ProviderLocation location, ProviderOptions options, Action<string, bool> logF)
    {
        _location = location;
        _logF = logF;
        _enableVerboseLoggingOfRequestApis = options.EnableVerboseLogging;
        _metadataMappingsLocator = options.MetadataMappingLocator;
        Cache = new ProviderCachedDocuments(logF);
        try
        {
            // Appending DateTime.Now.Ticks gives providers created at different ticks separate
            // folders. On an exception _tempDir stays null and only a warning is logged.
            _tempDir = Path.GetTempPath().CombineAndCreate("DalrafenSyncProvider" + DateTime.Now.Ticks);
        }
        catch (Exception ex)
        {
            LogWarning("Unable to create temp folder! Reason: " + ex.GetType()?.ToString() + ":" + ex.Message);
        }
    }

    /// <summary>
    /// Runs only if Dispose was never called (Dispose suppresses finalization), so the temp folder
    /// is still removed for leaked instances.
    /// </summary>
    ~BaseProvider()
    {
        Dispose(false);
    }
    #endregion

    #endregion

    #region Properties

    /// <summary>
    /// With no override, or an override whose Destination is null or empty, this is _tempDir; with
    /// an override of "D:\out" it is "D:\out".
    /// </summary>
    public string DestinationDir => _overrideDestination == null || String.IsNullOrEmpty(_overrideDestination.Destination) ? _tempDir : _overrideDestination.Destination;

    protected virtual IFileSyncProviderApi GetProviderApi()
    {
        return null;
    }

    /// <summary>
    /// Built lazily from _identityMapping on first call and then reused, so a later
    /// SetIdentityMapping does not change the cached generator.
    /// </summary>
    protected virtual IComparePathGenerator GetComparePathGenerator()
    {
        if (_comparePathGenerator == null)
        {
            _comparePathGenerator = FilePathCompareGenerator.getGeneralComparer(_identityMapping, _logF);
        }
        return _comparePathGenerator;
    }

    /// <summary>
    /// Returns the provider API only when it also implements the byte-transfer interface, otherwise
    /// null; GetBytes relies on its own try/catch to turn that into a null result.
    /// </summary>
    protected virtual IFileSyncProviderByteTransferApi GetProviderBytesApi()
    {
        IFileSyncProviderApi soProviderApi = GetProviderApi();
        if (typeof(IFileSyncProviderByteTransferApi).IsAssignableFrom(soProviderApi.GetType()))
        {
            return (IFileSyncProviderByteTransferApi)soProviderApi;
        }
        else
        {
            return null;
        }

    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when the mapping is MappedMetadata or
    /// whenever IsTransferringMetadata is true, even if _identityMapping is null.
    /// </summary>
    protected bool EnumerateWithMetadata
    {
        get
        {
            //if  provider supports obtaining metadata from files and the transfer options require it so sync direction do we enable it.
            return _identityMapping != null && _identityMapping.MappingType == ProviderIdentifierMapping.UniqueIdentifierMapping.MappedMetadata || IsTransferringMetadata;
        }
    }

    public virtual String Url => BaseFolder.ToLower().StartsWith("http") ? BaseFolder : null;

    /// <summary>
    /// Assigned once in the constructor; filled by EnumerateItems, updated by PutBytes/PutFile and
    /// FindFileAndRemove, and read by findExistingFile.
    /// </summary>
    protected ProviderCachedDocuments Cache { get; private set; }

    /// <summary>
    /// Overridable defaults. SearchQuery goes into the search parameters of EnumerateItems, and
    /// IsTransferringMetadata switches on metadata enumeration.
    /// </summary>
    protected virtual bool IsFlat => false;
    protected virtual bool HasExtension => true;
    protected virtual bool AlwaysCreateNew => false;
    protected virtual string SearchQuery => "";
    protected virtual bool IsTransferringMetadata => false;

    /// <summary>
    /// Identity in the base; subclasses can rewrite metadata text.
    /// </summary>
    protected virtual string NormalizeMetadata(string metadata)
    {
        return metadata;
    }

    /// <summary>
    /// Returns null in the base, so enumeration sets AttachedMetadata and metadataHash to null
    /// unless a subclass overrides this.
    /// </summary>
    protected virtual MetadataInfo GetMetadata(IFileSync file)
    {
        return null;
    }

    /// <summary>
    /// Null whenever GetMetadata returns null.
    /// </summary>
    protected virtual string GetMetadataHash(IFileSync file)
    {
        return GetMetadata(file)?.Hash;
    }

    /// <summary>
    /// BIM360 is shown as "ACC/BIM360"; every other type uses its enum name.
    /// </summary>
    public virtual string LocationTypeString => LocationType == FileSyncLocationConsts.LocationType.BIM360 ? "ACC/BIM360" : LocationType.ToString();

    public virtual FileSyncLocationConsts.LocationType LocationType => FileSyncLocationConsts.LocationType.Unknown; //Override on child class;;

    public ProviderLocation ProviderLocation => _location;

    public string GetRequests => String.Empty;

    /// <summary>
    /// Read by EnumerateWithMetadata, PostEnumerateItems and the first GetComparePathGenerator
    /// call; replaced through SetIdentityMapping.
    /// </summary>
    protected ProviderIdentifierMapping _identityMapping = ProviderIdentifierMapping.Default;

    /// <summary>
    /// Root passed to every folder, enumeration and new-file upload call on the provider API; empty
    /// in the base.
    /// </summary>
    public virtual string BaseFolder => "";

    protected IComparePathGenerator _comparePathGenerator;

    #endregion

    #region Public Methods

    /// <summary>
    /// Deletes DestinationDir only when it lies under the system temp path, so an override such as
    /// "D:\out" is never removed here. Deletion failures are logged as info and not rethrown.
    /// </summary>
    public virtual void Cleanup()
    {
        //Removes the tempDir from within a temp folder
        if (!String.IsNullOrEmpty(DestinationDir) && // dirs are not empty
            DestinationDir.StartsWith(Path.GetTempPath()) && // is inside a temp folder
            Directory.Exists(DestinationDir)) // and the directory exists
        {
            try
            {
                LogInfo("Cleaning up destination directory in temp folder '" + DestinationDir + "'.");
                DestinationDir.DeleteDirectory();
            }
            catch (Exception e)
            {
                LogInfo("Unable to delete temp folder '" + DestinationDir + "' (" + e.Message + ").");
            }
        }
    }

    /// <summary>
    /// Replaces any earlier override.
    /// </summary>
    public virtual void SetOverrideDirectory(string overrideDir, bool flat = false)
    {
        _overrideDestination = new OverrideDestination { Destination = overrideDir, Flat = flat };
    }

    /// <summary>
    /// Call this before anything triggers GetComparePathGenerator, because the generator captures
    /// the mapping once.
    /// </summary>
    public virtual void SetIdentityMapping(ProviderIdentifierMapping identityMapping)
    {
        _identityMapping = identityMapping;
    }

    /// <summary>
    /// The base accepts every direction.
    /// </summary>
    public virtual bool SupportsSyncDirection(SyncEngineDirection syncDirection)
    {
        return true;
    }


    /// <summary>
    /// Any API failure is logged and reported as false.
    /// </summary>
    public virtual bool CreateFolder(FileSyncRelativeDirectoryPath relativePath)
    {
        try
        {
            return GetProviderApi().CheckAndCreateFolder(BaseFolder, relativePath.Path);
        }
        catch (Exception ex)
        {
            LogAggregate(ex, "Error trying to create folder: " + relativePath.Path);
            return false;
        }
    }

    /// <summary>
    /// The lookup uses only the cache (no deep dive), so the file must have come from an earlier
    /// enumeration or upload. A null file or a cache miss throws inside the try, is logged, and
    /// yields false. The cache entry is removed only after the API delete succeeds.
    /// </summary>
    public virtual bool FindFileAndRemove(IFileSync file)
    {
        try
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            IFileSync ProviderFile = findExistingFile(file);
            if (ProviderFile == null)
            {
                throw new ApplicationException("File " + file.fileRelativePath.Path + " was not found so we are unable to delete.");
            }
            GetProviderApi().DeleteFile(ProviderFile);
            Cache.RemoveDocument(file);
            return true;
        }
        catch (Exception e)
        {
            LogAggregate(e, "Error deleting File: " + file?.name);
            return false;
        }
    }

    #region EnumerateDocuments

    /// <summary>
    /// When the cache is empty, existingItems is returned as is; otherwise the cache merges it.
    /// Metadata is then re-fetched for each item on every call.
    /// </summary>
    public IList<IFileSync> EnumerateItemsFromCache(IList<IFileSync> existingItems)
    {
        IList<IFileSync> items = existingItems;
        if (Cache.HasDocuments()) // have we cached any items
        {
            items = Cache.MergeCache(existingItems);
        }
        if (EnumerateWithMetadata)
        {
            foreach (IFileSync item in items)   //enumerate with metadata so get metadata.
            {
                try
                {
                    MetadataInfo info = GetMetadata(item);
                    string metadata = info?.Metadata;
                    item.AttachedMetadata = metadata;

                    // A hash collection is created on demand so metadataHash can be stored; a
                    // failing item keeps whatever values it had.
                    if (item.hashes == null)
                    {
                        item.hashes = new CheckSumHashing.HashCollection();
                    }
                    item.hashes.metadataHash = info?.Hash;
                }
                catch (Exception ex)
                {
                    LogInfo("Unable to get metadata for cached document: " + item.name + ", Reason:" + ex.Message + ". Skipping");
                    continue;
                }
            }
        }
        return items;
    }

    /// <summary>
    /// A null result from the API yields an empty list and leaves the cache untouched. Otherwise
    /// the items are post-processed, logged, and replace the cache.
    /// </summary>
    public virtual IList<IFileSync> EnumerateItems(bool recurse)
    {
        List<IFileSync> items = GetProviderApi().GetFiles(new SyncSearchParameters(BaseFolder, SearchQuery, recurse, EnumerateWithMetadata));  //If enumerateWithMetadata we need to call method

        if (items == null)
        {
            return new List<IFileSync>();
        }
        // Any override of PostEnumerateItems must return a List<IFileSync>; any other IList makes
        // this cast throw, and nothing here catches it.
        items = (List<IFileSync>)PostEnumerateItems(items);

        LogEnumeration(items);

        Cache.SetCache(items);
        return items;
    }

    /// <summary>
    /// Mutates the items in place and returns the same list. The mapping type is logged only when
    /// it differs from RelativeFilePath.
    /// </summary>
    public virtual IList<IFileSync> PostEnumerateItems(List<IFileSync> items)
    {
        if (_identityMapping.MappingType != ProviderIdentifierMapping.UniqueIdentifierMapping.RelativeFilePath)
        {
            LogInfo(String.Format("Post Enumerate Items Identity Type: {0}", _identityMapping.MappingType));
        }
        foreach (IFileSync item in items)   //If enumerateWithMetadata we need to call method
        {
            if (EnumerateWithMetadata)
            {
                try
                {
                    MetadataInfo info = GetMetadata(item);
                    string metadata = info?.Metadata;

                    item.AttachedMetadata = metadata;
                    if (item.hashes == null)
                    {
                        item.hashes = new CheckSumHashing.HashCollection();
                    }
                    item.hashes.metadataHash = info?.Hash;
                }
                catch (Exception ex)
                {
                    LogInfo("Post Enumerate Items: Unable to get metadata for document: " + item.name + ", Reason:" + ex.Message + ". Skipping");
                    // Because of continue, an item whose metadata fails also skips the
                    // compare-path step below.
                    continue;
                }
            }
            // A compare path is recomputed when it is missing or still equals the relative path
            // (e.g. both "a/b.txt"); a distinct value set earlier is kept.
            if (item.fileRelativePathCompare == null || item.fileRelativePathCompare.Path == item.fileRelativePath.Path)
            {
                item.fileRelativePathCompare = new FileSyncRelativeFilePath(GetComparePathGenerator()?.GetComparePath(item));
            }
        }
        return items;
    }

    /// <summary>
    /// Folders are validated and logged but, unlike files, never cached.
    /// </summary>
    public virtual IList<IFolderSync> EnumerateFolderItems(bool recurse)
    {
        List<IFolderSync> items = GetProviderApi().GetFolders(BaseFolder, recurse);
        if (items == null)
        {
            return new List<IFolderSync>();
        }
        Validators.ValidateSyncItem.Validate(items);
        LogEnumerateFolders(items);

        return items;
    }
    #endregion

    #region Put / Upload Bytes and Files

    /// <summary>
    /// The mapping call outside the try is not caught here. If fileSource already has a
    /// CorrespondingFile, fileSource itself is used as the existing file; otherwise the cache is
    /// searched. Any failure inside the try returns null.
    /// </summary>
    public virtual IFileSync PutBytes(byte[] data, IFileSync fileSource, DateTime? modifiedDate, TransferOptions options)
    {
        FileSyncRelativeFilePath destinationFilePath = options.GetFlattenedOrMappedFilePath(fileSource.fileRelativePath);
        try
        {
            IFileSync existingFile = fileSource.CorrespondingFile != null ? fileSource : findExistingFile(fileSource);
            IFileSync newFile = null;
            if (existingFile != null)   //destination has a corresponding file so update that.
            {
                // The version is uploaded against the corresponding original when there is one,
                // and the destination path is mapped from that file.
                IFileSync fileToReplace = existingFile.CorrespondingFile ?? existingFile;    //Need to get the original file to upload version too.
                IFileSync allignedRelativePath = options.GetFlattenOrMappedPathedFile(fileToReplace);
                LogInfo("Updating existing file " + fileSource.fileRelativePath.Path);
                IFileSync replaceResult = GetProviderApi().UploadNewVersion(existingFile, new UploadExistingFileDetails(data, allignedRelativePath, modifiedDate));
                if (replaceResult == null)
                {
                    LogWarning("Unable to updated existing file: " + fileSource.fileRelativePath.Path);
                    return null;
                }
                // The result keeps the existing id, fullPath and name, takes size, version and
                // modified time from the upload result, and sets both paths to the mapped
                // destination so later comparisons see the destination path.
                newFile = new BaseSyncItem
                {
                    id = existingFile.id,
                    fullPath = existingFile.fullPath,
                    fileRelativePath = allignedRelativePath.fileRelativePath,
                    fileRelativePathCompare = allignedRelativePath.fileRelativePath,
                    modified_at = replaceResult.modified_at,
                    size = replaceResult.size,
                    version = replaceResult.version,
                    name = existingFile.name
                };
            }
            else
            {
                FileSyncRelativeFilePath filePath = options.GetFlattenedOrMappedFilePath(fileSource.fileRelativePath);
                LogInfo("Updating new file " + fileSource.fileRelativePath.Path);
                // New files are created under BaseFolder at the flattened or mapped path.
                newFile = GetProviderApi().UploadNewFile(BaseFolder, new UploadNewFileDetails(fileSource.fileRelativePath.Path, data, modifiedDate), filePath);
                if (newFile == null)
                {
                    LogWarning("Unable to upload new file: " + fileSource.fileRelativePath.Path);
                    return null;
                }
            }
            // Caching the result lets later findExistingFile calls treat this file as existing and
            // upload versions instead of duplicates.
            Cache.PutDocument(newFile);
            return newFile;
        }
        catch (Exception ex)
        {
            LogAggregate(ex, "Error trying to create File: " + fileSource.fileRelativePath.FileName);
            return null;
        }
    }

    /// <summary>
    /// Same flow as PutBytes, but it uploads from a local file path and logs the resulting paths.
    /// </summary>
    public virtual IFileSync PutFile(string fileToUpload, IFileSync fileSource, DateTime? modifiedDate, TransferOptions options)
    {
        FileSyncRelativeFilePath destinationFilePath = options.GetFlattenedOrMappedFilePath(fileSource.fileRelativePath);
        try
        {
            IFileSync existingFile = fileSource.CorrespondingFile != null ? fileSource : findExistingFile(fileSource);

            IFileSync newFile = null;

            if (existingFile != null)   //destination has a corresponding file so update that.
            {
                IFileSync fileToReplace = existingFile.CorrespondingFile ?? existingFile;    //Need to get the original file to upload version too.
                IFileSync allignedRelativePath = options.GetFlattenOrMappedPathedFile(fileToReplace);
                LogInfo("Updating existing file " + fileSource.fileRelativePath.Path);
                IFileSync replaceResult = GetProviderApi().UploadNewVersion(existingFile, new UploadExistingFileDetails(fileToUpload, allignedRelativePath, modifiedDate));
                if (replaceResult == null)
                {
                    LogWarning("Unable to updated existing file: " + fileSource.fileRelativePath.Path);
                    return null;
                }
                BaseSyncItem newFileUpdated = new BaseSyncItem
                {
                    id = existingFile.id,
                    fullPath = existingFile.fullPath,
                    fileRelativePath = allignedRelativePath.fileRelativePath,
                    fileRelativePathCompare = allignedRelativePath.fileRelativePath,
                    modified_at = replaceResult.modified_at,
                    size = replaceResult.size,
                    version = replaceResult.version,
                    name = existingFile.name
                };
                LogInfo("Uploaded new version: " + newFileUpdated.fileRelativePath.Path + ", " + newFileUpdated.fullPath);
                newFile = newFileUpdated;
            }
            else
            {
                FileSyncRelativeFilePath filePath = options.GetFlattenedOrMappedFilePath(fileSource.fileRelativePath);
                LogInfo("Updating new file " + fileSource.fileRelativePath.Path);
                newFile = GetProviderApi().UploadNewFile(BaseFolder, new UploadNewFileDetails(fileToUpload, modifiedDate), filePath);
                if (newFile == null)
                {
                    LogWarning("Unable to upload new file: " + fileSource.fileRelativePath.Path);
                    return null;
                }
                LogInfo("Uploaded new file: " + newFile.fileRelativePath.Path + ", " + newFile.fullPath);
            }
            Cache.PutDocument(newFile);
            return newFile;
        }
        catch (Exception ex)
        {
            LogAggregate(ex, "Error trying to create File: " + fileSource.fileRelativePath.FileName);
            return null;
        }
    }


    #endregion

    #region Get Bytes and Files
    /// <summary>
    /// Returns null when the API lacks byte transfer or the download throws; both cases are logged
    /// as warnings.
    /// </summary>
    public virtual byte[] GetBytes(IFileSync file)
    {
        try
        {
            return GetProviderBytesApi().DownloadFileBytes(file);
        }
        catch (Exception ex)
        {
            LogWarning($"Error downloading Bytes: {file.name} : {ex.GetType()} - {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Creates DestinationDir first. With a Flat override, "docs/a.pdf" becomes DestinationDir plus
    /// "a.pdf"; otherwise the relative path is converted to directory slashes and kept, e.g.
    /// DestinationDir plus "docs" plus "a.pdf".
    /// </summary>
    protected string getFileDestination(IFileSync file)
    {
        string path = "";
        try
        {
            NetworkFolderExistsOrCreateThrow(DestinationDir, LocationTypeString + "-GetFile");
            if (_overrideDestination != null && _overrideDestination.Flat)
            {
                path = Path.Combine(DestinationDir, Path.GetFileName(file.fileRelativePath.FileName));
            }
            else
            {
                path = Path.Combine(DestinationDir, FileSyncRelativePathBase.CleanAndFormatPathToSlashType(file.fileRelativePath, FileSyncRelativePathBase.PathSlashType.DirectoryPath));
            }
        }
        catch (PathTooLongException)
        {
            // Rethrown with both parts of the path in the message; other exceptions pass through
            // unchanged.
            throw new PathTooLongException($"Combining {DestinationDir}, {FileSyncRelativePathBase.CleanAndFormatPathToSlashType(file.fileRelativePath, FileSyncRelativePathBase.PathSlashType.DirectoryPath)} creates a path that is too long.");
        }
        // Ensures the parent folder of a nested path exists before the caller writes to it.
        NetworkFolderExistsOrCreateThrow(Path.GetDirectoryName(path), LocationTypeString + "-GetFile");
        LogInfo("Downloading: " + path);
        return path;
    }

    #endregion

    #endregion

    #region Protected Methods

    /// <summary>
    /// Checks the cache first. A deep dive runs only when the cache misses and deepDive is true;
    /// the non-short-circuit &amp; still evaluates both operands, which is harmless here.
    /// </summary>
    protected IFileSync findExistingFile(IFileSync fileLookup, bool deepDive = false)
    {
        IFileSync fileExist = Cache.GetDocumentIfExisting(fileLookup);
        if (fileExist == null & deepDive) //Not able to find block  anyway look for correct file via index 

        {
            LogInfo("Deep dive lookup for " + fileLookup.fileRelativePath.Path);
            // This re-enumerates and replaces the cache. It recurses only when the path differs
            // from the bare file name, ignoring case: "a.txt" searches the top level, while
            // "sub/a.txt" recurses.
            IList<IFileSync> test = EnumerateItems(fileLookup.fileRelativePath.FileName.ToUpper() != fileLookup.fileRelativePath.Path.ToUpper());
            IFileSync result = test.FirstOrDefault(f => f.fileRelativePath != null && f.fileRelativePath.Equals(fileLookup.fileRelativePath));
            if (result != null)
            {
                return result;
            }
            // If no exact relative-path match exists, it falls back to the first item with the
            // same file name, which may sit in another folder.
            result = test.FirstOrDefault(f => f.name == Path.GetFileName(fileLookup.fileRelativePath.FileName));
            return result;
        }
        return fileExist;
    }

    public void NetworkFolderExistsOrCreateThrow(String dirToCheck, String fromCodePath)
    {
        if (Directory.Exists(dirToCheck))
        {
            return; // exists so return.
        }
        // Folder creation is logged only when the folder is missing, and the creation call is left
        // to throw on failure.
        LogInfo($"{LocationType}: Creating Network Directory: {dirToCheck}");
        Clarity.SysUtils.SysIOExtension.ExistsOrCreateFolderThrow(dirToCheck);
    }

    #region Logging
    protected void LogInfo(string message)
    {
        _logF?.Invoke(LocationTypeString + ": " + message, false);
    }

    protected void LogWarning(string message)
    {
        _logF?.Invoke(LocationTypeString + ": " + message, true);
    }

    /// <summary>
    /// An empty message becomes "Error". Only the direct inner exceptions of an AggregateException
    /// are appended, e.g. "X : System.AggregateException - m=&gt; Inner Exception: IOException: n".
    /// The result is logged as a warning.
    /// </summary>
    protected void LogAggregate(Exception ex, string extraMessage)
    {
        string message = extraMessage;
        if (String.IsNullOrEmpty(extraMessage))
        {
            message = "Error";
        }
        message += $" : {ex.GetType()} - {ex.Message}";
        if (ex is AggregateException)
        {
            foreach (Exception innerEx in (ex as AggregateException).InnerExceptions)
            {
                message = $"{message}=> Inner Exception: {innerEx.GetType().Name}: {innerEx.Message}";
            }
        }
        LogWarning(message);
    }

    /// <summary>
    /// All folder names are written in one line, however many there are.
    /// </summary>
    protected void LogEnumerateFolders(List<IFolderSync> items)
    {
        if (items.Count > 0)
        {
            LogInfo(String.Format("Enumerate Folder Items: {0} : {1}", items.Count, String.Join(",", items.Select(x => x.name))));
        }
        else
        {
            LogInfo("Enumerate Folder Items: No items found");
        }
    }

    /// <summary>
    /// The count is logged together with at most the first four names.
    /// </summary>
    protected void LogEnumeration(IList<IFileSync> files)
    {
        if (files.Count > 0)
        {
            LogInfo(String.Format("Enumerate Items: {0}. Subset: {1}", files.Count, String.Join(";", files.Select(x => x.name).Take(4))));
        }
        else
        {
            LogInfo("Enumerate Items: No items found");
        }
    }
    #endregion

    #endregion

    #region IDisposeable

    /// <summary>
    /// Suppressing finalization stops the finalizer from repeating the cleanup.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.100).aspx
    protected virtual void Dispose(bool disposing)
    {
        // The temp folder is deleted whether or not disposing is true. Only _tempDir is removed,
        // never an override destination, and failures are logged instead of thrown.
        if (!disposed)
        {
            _logF?.Invoke($"Disposing of {LocationType} Provider", false);
            try
            {
                _tempDir.DeleteDirectory(); //Issue with Async Handling   Files in Temp not accessible so can't remove and causes exception (logged below); removes the provider's own temp folder, not its parent, the system's temp folder
            }
            catch (Exception ex)
            {
                _logF?.Invoke($"Clean up of temp directory '{_tempDir} was unable to complete ({ex.Message}).", false);
            }
        }

        disposed = true;
    }
    #endregion
}
