/*
 * Adapts the Box API to the sync engine's provider interfaces. The API client and base folder are
 * set once in the constructor, and the base class reaches the client through GetProviderApi.
 * GetFile downloads to a destination chosen by the base class and confirms the file exists on
 * disk. Download failures do not surface as exceptions: they are logged and reported as an empty
 * string. Folder removal is exposed only through the ISyncProviderTest interface.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using System;
using Clarity.OAuth;
using System.IO;
using static Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class BoxProvider : BaseProvider, ISyncProvider, ISyncProviderTest, ISyncProviderBytes
    {
        private BoxApi _api;

        private string _baseBoxFolder;

        public BoxProvider(ITokenDataAccess _oAuthTokenAccess,
            ProviderLocation location,
            BoxProviderOptions options,
            Action<string, bool> logF) : base(location, options, logF)
        {
            // The client comes from a factory call that takes the token store and the log
            // callback, so every provider instance shares this logging path.
            _api = BoxApi.GetBoxAPI(_oAuthTokenAccess, logF);
            _baseBoxFolder = options.BaseFolder;
        }

        public ReliableSnapshotValues ReliableSnapshotValuesTypes
        {
            get
            {
                // Box reports version, modified date, size and SHA1, so the engine can rely on all
                // four when comparing snapshots of this side.
                var types = ReliableSnapshotValues.TypesOfSnapshotValues.Version |
                    ReliableSnapshotValues.TypesOfSnapshotValues.DateModified |
                    ReliableSnapshotValues.TypesOfSnapshotValues.Size |
                    ReliableSnapshotValues.TypesOfSnapshotValues.SHA1;
                return new ReliableSnapshotValues(types);
            }
        }

        public override string BaseFolder => _baseBoxFolder;

        protected override IFileSyncProviderApi GetProviderApi()
        {
            return _api;
        }

        public override FileSyncLocationConsts.LocationType LocationType
        {
            get
            {
                return FileSyncLocationConsts.LocationType.Box;
            }
        }

        /// <summary>
        /// Always false, so modification dates coming from Box are never replaced by the engine.
        /// </summary>
        public bool OverrideModificationDate { get { return false; } }

        /// <summary>
        /// Box accepts uploads both as byte arrays and as files on disk.
        /// </summary>
        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        /// <summary>
        /// Returns the local path of the downloaded file, or an empty string if any step fails;
        /// callers must check for the empty result rather than catch.
        /// </summary>
        public string GetFile(IFileSync file)
        {
            try
            {
                var destPath = getFileDestination(file);

                _api.DownloadFile(file, destPath);

                // The download call is not trusted by itself; a missing file at the destination is
                // treated as a server failure.
                if (!File.Exists(destPath))
                {
                    throw new Telsavia.PluginAPI.ClarityException(string.Format("{0}: Download to {1} failed!", LocationType, destPath),
                            ClarityErrorCode.DEFAULT, TargetErrorType.ServerNotAvailable);
                }
                return destPath;
            }
            catch (Exception x)
            {
                // This also catches the exception thrown just above, so a failed download is
                // logged through LogAggregate and not rethrown.
                LogAggregate(x, "Error downloading File: " + file.name);
                return string.Empty;
            }
        }

        /// <summary>
        /// Explicit interface implementation: callable only through an ISyncProviderTest reference.
        /// The folder path is passed with a leading backslash and resolved against the Box base
        /// folder.
        /// </summary>
        bool ISyncProviderTest.RemoveFolder(FileSyncRelativeDirectoryPath relativePath)
        {
            try
            {
                _api.DeleteFolder(_baseBoxFolder, relativePath.UrnWithStartingBackSlash);
                return true;
            }
            catch (Exception x)
            {
                LogAggregate(x, "Error downloading File: " + relativePath.Path);
                return false;
            }
        }
    }
}
