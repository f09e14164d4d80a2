/*
 * Adapts the DropBox API to the sync engine's provider interfaces. The constructor validates the
 * requested base folder through the API and refuses to build the provider if validation returns
 * null. Url keeps the folder string as it was supplied, while BaseFolder returns the validated
 * form. GetFile downloads to a destination chosen by the base class and reports failure as an
 * empty string, and RemoveFolder resolves relative paths against the validated base folder before
 * deleting.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.OAuth;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using System;
using System.IO;
using Clarity.PluginAPI.TaskErrorCodes;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class DropBoxProvider : BaseProvider, ISyncProvider, ISyncProviderTest, ISyncProviderBytes
    {
        private DropBoxApi _api;

        private string _baseDropBoxFolder;
        private string _url;

        public DropBoxProvider(
                        string baseFolder,
                        ITokenDataAccess _oAuthTokenAccess,
                        ProviderLocation location,
                        ProviderOptions options, Action<string, bool> logF) : base(location, options, logF)
        {
            
            _api = DropBoxApi.GetDropBoxAPI(_oAuthTokenAccess, logF);

            // The raw argument is kept for Url before validation can change or reject it.
            _url = baseFolder;
            _baseDropBoxFolder = DropBoxApi.ValidateFolder(baseFolder);

            // A null from ValidateFolder means the folder could not be resolved; this is reported
            // as a user error, not a server error.
            if (_baseDropBoxFolder == null)
            {
                throw new Telsavia.PluginAPI.ClarityException("DropBox base folder not found!",
                        ClarityErrorCode.LOCAL_DIRECTORY_NOT_ACCESSIBLE, TargetErrorType.User);
            }
        }

        protected override IFileSyncProviderApi GetProviderApi()
        {
            return _api;
        }


        public ReliableSnapshotValues ReliableSnapshotValuesTypes
        {
            get
            {
                // Only modified date and size are declared reliable for DropBox; the engine gets
                // no version or hash from this side.
                var types = ReliableSnapshotValues.TypesOfSnapshotValues.DateModified |
                    ReliableSnapshotValues.TypesOfSnapshotValues.Size;
                return new ReliableSnapshotValues(types);
            }
        }

        public override FileSyncLocationConsts.LocationType LocationType
        {
            get
            {
                return FileSyncLocationConsts.LocationType.DropBox;
            }
        }

        public override string Url => _url;
        public override string BaseFolder => _baseDropBoxFolder;

        public bool OverrideModificationDate { get { return false; } }

        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        /// <summary>
        /// Returns the local path of the downloaded file, or an empty string after logging if the
        /// download throws or leaves no file at the destination.
        /// </summary>
        public string GetFile(IFileSync file)
        {
            try
            {
                var destPath = getFileDestination(file);

                _api.DownloadFile(file, destPath);

                // A missing file after the call is turned into an exception so it goes through the
                // same logging path as API errors.
                if (!File.Exists(destPath))
                {
                    throw new Telsavia.PluginAPI.ClarityException(string.Format("{0} Download to {1} failed!", LocationType, destPath),
                            ClarityErrorCode.DEFAULT, TargetErrorType.ServerNotAvailable);
                }
                return destPath;
            }
            catch (Exception x)
            {
                LogAggregate(x, "Error downloading file: " + file.name);
                return string.Empty;
            }
        }

        public bool RemoveFolder(FileSyncRelativeDirectoryPath relativePath)
        {
            var path = relativePath.Path;
            // The prefix test ignores case. Example: base "/Proj" and path "Docs/A" become
            // "/Proj/Docs/A", while "/proj/Docs" is left as is.
            if (!path.ToLower().StartsWith(_baseDropBoxFolder.ToLower()))
                path = _baseDropBoxFolder + "/" + relativePath.Path;
            // Blocks on the asynchronous delete and returns its boolean result.
            return _api.DeleteFolder(path).Result;
        }
    }
}
