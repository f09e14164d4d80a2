/*
 * Adapts the Egnyte API to the sync engine's provider interfaces. The constructor rejects shared
 * links and a null base directory, and the stored directory is then used as BaseFolder. Uploads
 * work only from files: PutBytes throws, and UploadScanFileFormatsSupported reports FILE alone,
 * while downloads accept bytes or files. SupportsSyncDirection refuses two-way sync when the base
 * folder is the Egnyte root. GetFile reports failure as an empty string after logging.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.OAuth;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using System;
using System.IO;
using Clarity.PluginAPI.TaskErrorCodes;
using Dalrafen.FileSync.Engine;
using Dalrafen.FileSync.Engine.Providers;
namespace Clarity.FileSync.Engine.Providers
{
    public class EgnyteProvider : BaseProvider, ISyncProvider, ISyncProviderTest, ISyncProviderBytes
    {
        private readonly EgnyteApi _api;

        private readonly string _baseEgnyteFolder;

        public EgnyteProvider(string baseDirectory,
                        ITokenDataAccess _oAuthTokenAccess,
                        ProviderLocation location,
                        ProviderOptions options,
                        Action<string, bool> logF) : base(location, options, logF)
        {
            
            _api = EgnyteApi.GetEgnyteApi(_oAuthTokenAccess, logF);
            _baseEgnyteFolder = baseDirectory;
            // Shared links are rejected with a message telling the user to supply a direct link.
            if (EgnyteApi.IsSharedLink(_baseEgnyteFolder))
            {
                throw new Telsavia.PluginAPI.ClarityException("Egnyte Shared link: " + _baseEgnyteFolder + " is not supported. Use a direct link.",
                          ClarityErrorCode.LOCAL_DIRECTORY_NOT_ACCESSIBLE,
                          TargetErrorType.ServerNotAvailable);
            }
            
            // The null check comes after the shared-link test, so IsSharedLink receives the value
            // before this check runs.
            if (_baseEgnyteFolder == null)
                throw new Telsavia.PluginAPI.ClarityException("Egnyte base folder not found!",
                        ClarityErrorCode.LOCAL_DIRECTORY_NOT_ACCESSIBLE, TargetErrorType.User);
        }

        protected override IFileSyncProviderApi GetProviderApi()
        {
            return _api;
        }

        public bool OverrideModificationDate { get { return false; } }

        public override FileSyncLocationConsts.LocationType LocationType
        {
            get
            {
                return FileSyncLocationConsts.LocationType.Egnyte;
            }
        }

        public override string BaseFolder => _baseEgnyteFolder;

        /// <summary>
        /// An empty set of reliable snapshot values: the engine is told to trust none of the values
        /// reported by Egnyte.
        /// </summary>
        public ReliableSnapshotValues ReliableSnapshotValuesTypes
        {
            get
            {
                return new ReliableSnapshotValues();
            }
        }

        /// <summary>
        /// Must stay consistent with PutBytes, which throws, so byte uploads are not advertised.
        /// </summary>
        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        public bool SupportsSyncDirection(SyncEngineDirection syncDirection)
        {
            // Only the Sync direction is refused, and only when the base folder is the root; every
            // other direction, and Sync on a subfolder, is allowed.
            if (syncDirection == SyncEngineDirection.Sync && _api.IsRootFolder(_baseEgnyteFolder))
                return false;
            return true;
        }

        /// <summary>
        /// Downloads to the base class destination and returns that path. If the file is missing
        /// afterwards, or anything throws, the error is logged and an empty string is returned.
        /// </summary>
        public string GetFile(IFileSync file)
        {
            try
            {
                var destPath = getFileDestination(file);

                _api.DownloadFile(file, destPath);

                string localPath;
                if (File.Exists(destPath))
                {
                    localPath = destPath;
                }
                else
                {
                    throw new Telsavia.PluginAPI.ClarityException(string.Format("{0}  Download to {1} failed!", LocationType, destPath),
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
        /// Always throws NotImplementedException; callers must pick the file upload path for
        /// Egnyte.
        /// </summary>
        public IFileSync PutBytes(Byte[] data, IFileSync file, DateTime? modifiedDate, TransferOptions options)
        {
            throw new NotImplementedException(string.Format("{0} Byte Uploads not supported", LocationType));
        }
        /// <summary>
        /// The relative path goes to the API unchanged and true is returned whatever the delete
        /// call did, as long as it does not throw.
        /// </summary>
        public bool RemoveFolder(FileSyncRelativeDirectoryPath relativePath)
        {
            _api.DeleteFolder(relativePath.Path);
            return true;
        }
    }
}
