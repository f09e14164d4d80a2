/*
 * Connects the sync engine to a ProjectWise datasource for downloads, uploads and per-file
 * metadata. GetFile asks the file's pre-ops interface to download the document to a local folder
 * under DestinationDir, retrying into alternate folders. When metadata transfer is on, it also
 * reads the XML sidecar file written beside the download into AttachedMetadata and then deletes
 * the sidecar. PutFile and PutFileWithMetadataXML check whether the target document exists, then
 * upload it as a new document or a new version through the connection's file accessor. Each
 * successful upload is described in a ProjectWiseFileSyncData record that goes into Cache and is
 * returned.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync.SyncModels;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.FileSync;
using Clarity.FileSync.Engine.Providers;
using System;
using System.IO;

namespace Dalrafen.FileSync.Engine.Providers
{
    /// <summary>
    /// The base class gets the metadata key "ProjectWise", which ProviderMetadataBase uses to look
    /// up mapping config and as the default unique-identifier key.
    /// </summary>
    public class ProjectWiseProvider : ProviderMetadataBase, ISyncProvider, ISyncMetadataProviderOnTransfer
    {
        /// <summary>
        /// Handed back to the base class through GetProviderApi.
        /// </summary>
        ProjectWiseApi _api;
        /// <summary>
        /// Gives BasePath for upload targets, FullPath for BaseFolder, Server and DataSource for
        /// error text, and the fileAccessor that the query and create helpers cast.
        /// </summary>
        ProjectWiseConnection _projectWiseConnection;
        
        public ProjectWiseProvider(ProviderLocation location, ProjectWiseConnection projectWiseConnection, ProviderOptions options, TransferMetadataDetails transferMetadataDetails, Action<string, bool> logF) : base(location, options, "ProjectWise", transferMetadataDetails, logF)
        {
            _api = ProjectWiseApi.GetProjectWiseApi(projectWiseConnection, logF);
            _projectWiseConnection = projectWiseConnection;
        }

        protected override IFileSyncProviderApi GetProviderApi()
        {
            return _api;
        }

        /// <summary>
        /// Metadata comes only from what is already attached to the file, normally the sidecar XML
        /// read in GetFile, and is normalised by NormalizeMetadata.
        /// </summary>
        protected override MetadataInfo GetMetadata(IFileSync file)
        {
            return new MetadataInfo(file.AttachedMetadata, NormalizeMetadata);
        }

        /// <summary>
        /// Returns the empty string for every file, so the metadata hash does not depend on the
        /// file's metadata.
        /// </summary>
        protected override string GetMetadataHash(IFileSync file)
        {
            return "";
        }

        public bool OverrideModificationDate
        {
            get
            {
                return false;
            }
        }

        public override FileSyncLocationConsts.LocationType LocationType
        {
            get
            {
                return FileSyncLocationConsts.LocationType.ProjectWise;
            }
        }

        /// <summary>
        /// Reports the connection's FullPath, while the upload methods build destinations from
        /// BasePath.
        /// </summary>
        public override string BaseFolder
        {
            get
            {
                return _projectWiseConnection.FullPath;
            }
        }

        // GetFile downloads into folders named by path hashes below its own temp folder, which Cleanup removes: never into the other side's folder
        public override void SetOverrideDirectory(string overrideDir, bool flat = false)
        {
        }

        /// <summary>
        /// Returns a fresh default instance on each call.
        /// </summary>
        public ReliableSnapshotValues ReliableSnapshotValuesTypes
        {
            get
            {
                return new ReliableSnapshotValues();
            }
        }

        /// <summary>
        /// Only the plain file format is offered, both here and for downloads below.
        /// </summary>
        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.FILE;
        }
        /// <summary>
        /// Returns the local path of the downloaded file, or String.Empty if the file has no
        /// pre-ops interface or the download fails. Only a missing ProjectWise working directory
        /// escapes, as a ProviderSetupException. On success, file.fullPath is changed to the local
        /// path.
        /// </summary>
        public string GetFile(IFileSync file)
        {
            // Stays the remote path until DownloadLocal reports success. The File.Exists test
            // further down then decides whether a local file was actually produced.
            string fileName = file.fullPath;
            // Both sidecar paths live outside the try so the finally block can delete them.
            string metatdatafileName = string.Empty;
            string localfilename = string.Empty;
            try
            {
                LogInfo("Download file: " + file.fullPath + " ");
                // A null result skips the whole download, and the method falls through to the
                // final String.Empty.
                IFileSyncPreOps op = FileSyncTypeCast.getFileSync<IFileSyncPreOps>(file);
                if (op != null)
                {                    
                    // The exception is caught by the outer handler, logged, and turned into an
                    // empty result.
                    if (string.IsNullOrEmpty(DestinationDir))
                    {
                        throw new ApplicationException("No download folder input for downloading local!");
                    }
                    string localfileName = file.name;
                    // Putting the download under a folder named by the relative path's hash keeps
                    // files with the same name from different folders apart.
                    if (!string.IsNullOrEmpty(file.fileRelativePath.GetPathHash()))
                    {
                        localfileName = Path.Combine(file.fileRelativePath.GetPathHash(), file.name);
                    }                    
                    string localPath = Path.Combine(DestinationDir, localfileName);
                    LogInfo("Download LocalPath: " + localPath + " ");
                    Path.GetDirectoryName(localPath).ExistsOrCreateFolder();
                    // One counter serves as the attempt limit and as the alternate-folder suffix.
                    // For hash "ab12" with the file already present, the path becomes
                    // "ab12-1\name", then "ab12-2\name" if that one exists as well. Each collision
                    // also uses up one of the five attempts. With an empty hash the folder is
                    // "-1".
                    int downloadRetryCount = 0; 
                    bool hasDownloaded = false;
                    while (!hasDownloaded && downloadRetryCount < 5)
                    {
                        try
                        {
                            while (File.Exists(localPath))
                            {
                                localfileName = Path.Combine(string.Format("{0}-{1}", file.fileRelativePath.GetPathHash(), ++downloadRetryCount), file.name);
                                localPath = Path.Combine(DestinationDir, localfileName);
                                Path.GetDirectoryName(localPath).ExistsOrCreateFolder();
                            }
                            // The last argument asks for the metadata sidecar only when metadata
                            // transfer is on and the file has no metadata attached yet.
                            var downloadLocal = op.DownloadLocal(file, localPath, MetadataTransferType.TransferMetadata && string.IsNullOrEmpty(file.AttachedMetadata));
                            // Item2 is the path DownloadLocal actually wrote, which may differ
                            // from localPath.
                            if (downloadLocal.Item1)
                            {
                                hasDownloaded = true;
                                fileName = downloadLocal.Item2;
                                break;
                            }
                            else
                            {
                                // A refused download uses up an attempt. The next pass moves to a
                                // new folder only if a file now exists at localPath.
                                LogInfo("Download already unable to download at local path: " + localPath + ". Generating new path.");
                                downloadRetryCount++;
                            }
                        }
                        catch(ApplicationException ex)
                        {
                            // This message is passed straight up, so the outer handler can turn it
                            // into a ProviderSetupException instead of retrying.
                            if (ex.Message.Contains("working directory does not exist"))
                            {
                                throw;
                            }
                            // The first four such failures are logged and retried. The fifth is
                            // rethrown to the outer handler, which logs it and returns
                            // String.Empty. Exceptions that are not ApplicationException skip the
                            // retry loop entirely.
                            if (++downloadRetryCount < 5)
                            {
                                this.LogAggregate(ex, "Download did not succeed.");
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    if (File.Exists(fileName))
                    {
                        LogInfo("Download Local Succeeded: " + fileName + " ");
                        // The finally block compares the sidecar paths against this new value, so
                        // it never deletes the downloaded file itself.
                        file.fullPath = fileName;
                        if (MetadataTransferType.TransferMetadata && string.IsNullOrEmpty(file.AttachedMetadata))
                        {
                            // Two sidecar names are accepted. For C:\d\ab12\plan.dgn they are
                            // "plan.dgn.xml" and "plan.xml", and the second is renamed to the
                            // first when only it exists.
                            metatdatafileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileName(fileName) + ".xml");
                            localfilename = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".xml");

                            if (File.Exists(localfilename) && !File.Exists(metatdatafileName))
                            {
                                File.Move(localfilename, metatdatafileName);
                            }
                            if (File.Exists(metatdatafileName))
                            {
                                string metadata = "";
                                metadata = File.ReadAllText(metatdatafileName);
                                file.AttachedMetadata = metadata;
                            }
                            else
                            {
                                // The outer catch handles this as well, so the caller gets
                                // String.Empty even though the document stays on disk and
                                // file.fullPath already points to it.
                                throw new ProviderMetadataReadException("Unable to find ProjectWise Metadata file : " + metatdatafileName + "!");
                            }
                        }
                        return fileName;
                    }
                    else
                    {
                        throw new ApplicationException("nable to download " + file.name + " to a local file location: " + this.DestinationDir + "!");
                    }
                }
            }
            catch (Exception e)
            {
                // The relative path is logged with URI-style slashes.
                this.LogAggregate(e, "Error downloading file: " + file.fileRelativePath.CleanAndFormatPathToSlashType(FileSyncRelativePathBase.PathSlashType.UriPath));
                if (e.Message.Contains("working directory does not exist"))
                {
                    // This is the only exception GetFile lets escape. Every other failure returns
                    // String.Empty.
                    throw new ProviderSetupException("ProjectWise Download failed because the working directory does not exist!  Please create a working directory in ProjectWise Explorer on that " + Environment.MachineName + ".");
                }
                return String.Empty;
            }
            finally
            {
                // Sidecars are removed after their text has been copied into AttachedMetadata. The
                // comparison ignores case and protects a download that is itself such a file:
                // downloading "plan.xml" gives localfilename "plan.xml", which matches fullPath
                // and is kept.
                if (!string.IsNullOrEmpty(metatdatafileName))
                {
                    if (metatdatafileName.ToUpper() != file.fullPath.ToUpper())
                    {
                        metatdatafileName.DeleteIfExists();
                    }
                }
                if (!string.IsNullOrEmpty(localfilename))
                {
                    if (localfilename.ToUpper() != file.fullPath.ToUpper())
                    {
                        localfilename.DeleteIfExists();
                    }
                }
            }
            // Reached only when the file has no pre-ops interface.
            return String.Empty;
        }
        /// <summary>
        /// Writes or reuses an XML sidecar beside the local file, uploads both, and always deletes
        /// the sidecar afterwards. Returns the new record, or null on failure. getMetadatFile runs
        /// before the try, so its exceptions reach the caller instead of turning into null.
        /// </summary>
        public IFileSync PutFileWithMetadataXML(string fileName, IFileSync fileLookup, string xml, DateTime? modifiedDate, TransferOptions options)
        {
            string metadatafileName = getMetadatFile(fileName, xml);
            try
            {
                CreatedVersion createdvalues = null;
                // The transfer options may flatten or remap the source's relative path before it
                // is joined to BasePath.
                FileSyncRelativeFilePath relativeFilePath = options.GetFlattenedOrMappedFilePath(fileLookup.fileRelativePath);
                string projectDestination = PathExtension.CombinePathWithCatchAndAlternate(_projectWiseConnection.BasePath, relativeFilePath.Path);
                // A missing sidecar is only logged, and its path is still passed on to the upload.
                if (!File.Exists(metadatafileName))
                {
                    LogInfo("Error finding metadata file: " + metadatafileName + ". There will not be a metadata transfer for " + relativeFilePath.FileName + ".");
                }
                // Whether the document exists decides between a new document and a new version.
                // options.Version is passed only for the new-version case.
                if (!getPWApiQuery().FileExists(projectDestination))
                {
                    LogInfo("Uploading new file to Projectwise: " + relativeFilePath.FileName + ".");
                    createdvalues = this.getPWApiCreate().UploadNew(fileName, projectDestination, metadatafileName);
                }
                else
                {
                    LogInfo("Uploading new copy of existing file to Projectwise: " + relativeFilePath.FileName + ".");
                    createdvalues = this.getPWApiCreate().UploadExisting(fileName, projectDestination, options.Version, metadatafileName);
                }
                if (createdvalues == null)
                {
                    throw new ApplicationException("Unable to upload new file " + Path.GetFileName(fileName) + " to ProjectWise " + _projectWiseConnection.Server + "-" + _projectWiseConnection.DataSource);
                }
                // fullPath is joined with exactly one backslash: BasePath "Proj\" with path
                // "\Docs\a.dgn" gives "Proj\Docs\a.dgn". Both hashes are computed from the local
                // source file, not read back from ProjectWise.
                ProjectWiseFileSyncData uploadedfile = new ProjectWiseFileSyncData()
                {
                    name = createdvalues.Name,
                    fileRelativePath = relativeFilePath,
                    fullPath = _projectWiseConnection.BasePath.TrimEnd('\\') + "\\" + relativeFilePath.Path.TrimStart('\\'),
                    size = createdvalues.SizeL,
                    modified_at = createdvalues.ModificationDate,
                    version = createdvalues.VersionL,
                    versionId = createdvalues.VersionId,
                    id = createdvalues.Id,                    
                    hashes = new Clarity.FileSync.Engine.CheckSumHashing.HashCollection()
                    {
                        clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, fileName),
                        quickXorHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.QUICKXOR, fileName),
                    },
                };
                // Recording the upload in the cache lets later lookups see it without querying
                // ProjectWise.
                Cache.PutDocument(uploadedfile);
                return uploadedfile;
            }
            catch(Exception ex)
            {
                LogAggregate(ex, "Error uploading file: " + fileName);
                // Errors from the accessor lookups, the upload or hashing all end here as null.
                return null;
            }
            finally
            {                
                // This deletes any sidecar, including one that existed before the call, whether or
                // not the upload succeeded.
                metadatafileName.DeleteIfExists();
            }
        }

        /// <summary>
        /// Uses the same existence check and upload choice as PutFileWithMetadataXML, but passes no
        /// metadata file. Unlike that method, it also sets fileRelativePathCompare on the returned
        /// record.
        /// </summary>
        public override IFileSync PutFile(string fileName, IFileSync file, DateTime? modifiedDate, TransferOptions options)
        {            
            try
            {
                CreatedVersion createdvalues = null;
                FileSyncRelativeFilePath relativeFilePath = options.GetFlattenedOrMappedFilePath(file.fileRelativePath);
                string projectDestination = PathExtension.CombinePathWithCatchAndAlternate(_projectWiseConnection.BasePath, relativeFilePath.Path);
                if (!getPWApiQuery().FileExists(projectDestination))
                {
                    LogInfo("Uploading new file to Projectwise: " + relativeFilePath.FileName + ".");
                    createdvalues = this.getPWApiCreate().UploadNew(fileName, projectDestination, "");
                }
                else
                {                    
                    LogInfo("Uploading new copy of existing file to Projectwise: " + relativeFilePath.FileName + ".");
                    createdvalues = this.getPWApiCreate().UploadExisting(fileName, projectDestination, options.Version, "");
                }
                if (createdvalues == null)
                {
                    throw new ApplicationException("Unable to upload new file " + Path.GetFileName(fileName) + " to ProjectWise " + _projectWiseConnection.Server + "-" + _projectWiseConnection.DataSource);
                }
                ProjectWiseFileSyncData uploadedfile = new ProjectWiseFileSyncData()
                {
                    name = createdvalues.Name,
                    fileRelativePath = relativeFilePath,
                    fileRelativePathCompare = relativeFilePath,
                    fullPath = _projectWiseConnection.BasePath.TrimEnd('\\') + "\\" + relativeFilePath.Path.TrimStart('\\'),
                    size = createdvalues.SizeL,
                    modified_at = createdvalues.ModificationDate,
                    version = createdvalues.VersionL,
                    versionId = createdvalues.VersionId,
                    id = createdvalues.Id,
                    hashes = new Clarity.FileSync.Engine.CheckSumHashing.HashCollection()
                    {
                        clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, fileName),
                        quickXorHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.QUICKXOR, fileName),
                    },
                };
                Cache.PutDocument(uploadedfile);
                return uploadedfile;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, "Error uploading file: " + fileName);
                return null;
            }
        }

        /// <summary>
        /// Throws when the connection's accessor does not support querying. In the upload methods
        /// this is caught and gives null.
        /// </summary>
        private IProjectFileAccessorQuery getPWApiQuery()
        {
            IProjectFileAccessorQuery api = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(_projectWiseConnection.fileAccessor);
            if (api == null)
            {
                throw new ApplicationException("Unable to query folders or files in ProjectWise!");
            }
            return api;
        }

        /// <summary>
        /// The create counterpart of getPWApiQuery, with the same failure behaviour.
        /// </summary>
        private IProjectFileAccessorCreate getPWApiCreate()
        {
            IProjectFileAccessorCreate api = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorCreate>(_projectWiseConnection.fileAccessor);
            if (api == null)
            {
                throw new ApplicationException("Unable to create new folders or files in ProjectWise!");
            }
            return api;
        }
    }
}
