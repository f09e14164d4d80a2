/*
 * Carries the Google Drive folder type and base folder that GoogleDriveProvider uses to find its
 * base folder id, with the logging flag passed to the base options. Both values are fixed at
 * construction.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class GoogleDriveProviderOptions : ProviderOptions
    {
        private GoogleDriveAPI.GoogleDriveFolderType _folderType;
        private string _baseFolder;
        /// <summary>
        /// Neither value is checked here; an unresolvable folder is detected when the provider
        /// looks up the base folder id.
        /// </summary>
        public GoogleDriveProviderOptions(GoogleDriveAPI.GoogleDriveFolderType folderType, string baseFolder, bool enableVerboseLogging) : base(enableVerboseLogging)
        {
            _folderType = folderType;
            _baseFolder = baseFolder;
        }

        public string BaseFolder => _baseFolder;
        public GoogleDriveAPI.GoogleDriveFolderType FolderType => _folderType;
    }
}
