/*
 * Provides a Google Drive provider and a small holder pairing metadata with its hash. The provider
 * builds its API client, finds the base folder id through InitializeBaseLocation using the folder
 * and type from the options, and refuses to build if no id is found. BaseFolder returns that id,
 * not a path, and both downloads and folder removal work by id. GetFile reports failure as an
 * empty string after logging.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.OAuth;
using Telsavia.PluginAPI;
using System;
using System.IO;
using static Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Dalrafen.FileSync;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    /// <summary>
    /// Pairs raw metadata with a hash of its normalized form, so metadata that differs only in ways
    /// the normalizer removes gives the same hash.
    /// </summary>
    public class MetadataInfo
    {
        public string Metadata { get; private set; } = "";
        public string Hash { get; private set; } = "";
        public MetadataInfo(string metadata, Func<string, string> normalizeMetadata)
        {
            Metadata = metadata;
            // The caller's normalizer runs before hashing, so it must accept the raw metadata
            // string.
            Hash = Clarity.FileSync.Engine.SyncSnapshot.SyncSnapshotStorageBase.GetMetadataHash(normalizeMetadata(metadata));
        }
    }

    public class GoogleDriveProvider : BaseProvider, ISyncProvider, ISyncProviderTest, ISyncProviderBytes
    {
        private readonly GoogleDriveAPI _api;

        private readonly string _baseGoogleDriveFolder;
        private readonly string _url;
        private readonly GoogleDriveAPI.GoogleDriveFolderType _folderType;
        private readonly string _baseFolderId;

        public GoogleDriveProvider(
                        string driveBaseFolder,
                        ITokenDataAccess _oAuthTokenAccess,
                        ProviderLocation location,
                        GoogleDriveProviderOptions options,
                        Action<string, bool> logF) : base(location, options, logF)
        {
            _api = GoogleDriveAPI.GetGoogleDriveAPI(_oAuthTokenAccess, logF);
            // The folder used for the lookup comes from the options, not from the driveBaseFolder
            // argument.
            _baseGoogleDriveFolder = options.BaseFolder;
            _folderType = options.FolderType;
            _url = _baseGoogleDriveFolder;
            _baseFolderId = _api.InitializeBaseLocation(_baseGoogleDriveFolder, _folderType);
            // Failing here means no provider exists without a resolved base folder id, which
            // BaseFolder and RemoveFolder rely on.
            if (string.IsNullOrEmpty(_baseFolderId))
                throw new FileSyncIdException("Unable to find base folder id for " + _baseGoogleDriveFolder);

            // After the lookup the field holds the driveBaseFolder argument; Url still holds the
            // folder from the options.
            _baseGoogleDriveFolder = driveBaseFolder;
        }

        protected override IFileSyncProviderApi GetProviderApi()
        {
            return _api;
        }

        public ReliableSnapshotValues ReliableSnapshotValuesTypes
        {
            get
            {
                // An empty set: none of the snapshot values from Google Drive are treated as
                // reliable.
                return new ReliableSnapshotValues();
            }
        }

        public override FileSyncLocationConsts.LocationType LocationType
        {
            get
            {
                return FileSyncLocationConsts.LocationType.GoogleDrive;
            }
        }

        /// <summary>
        /// Other components reading BaseFolder get the Drive folder id rather than a folder path.
        /// </summary>
        public override string BaseFolder => _baseFolderId;
        public override string Url => _url;

        public bool OverrideModificationDate { get { return false; } }

        /// <summary>
        /// Uploads are advertised from files only; downloads accept bytes or files.
        /// </summary>
        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        public string GetFile(IFileSync file)
        {
            try
            {
                var destPath = getFileDestination(file);

                // Downloads by the file's Drive id, not by its path.
                _api.DownloadFile(file.id, destPath);

                string localPath;
                if (File.Exists(destPath))
                {
                    localPath = destPath;
                }
                else
                {
                    throw new Telsavia.PluginAPI.ClarityException(string.Format("{0}: Download to {1} failed!", LocationType, destPath),
                        ClarityErrorCode.DEFAULT, TargetErrorType.ServerNotAvailable);
                }
                return localPath;
            }
            catch (Exception x)
            {
                LogAggregate(x, "Error downloading File: " + file.name);
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes the folder found under the base folder id using the cleaned relative path, and
        /// returns true unless the call throws.
        /// </summary>
        public bool RemoveFolder(FileSyncRelativeDirectoryPath relativePath)
        {
            _api.DeleteFolder(_baseFolderId, relativePath.CleanAndFormatPathToSlashType());
            return true;
        }
    }
}
