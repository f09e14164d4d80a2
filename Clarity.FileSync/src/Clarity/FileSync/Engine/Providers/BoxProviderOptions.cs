/*
 * Carries the Box target type and base folder for a BoxProvider, both fixed at construction, with
 * the verbose logging flag passed to the base options.
 */
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using System.Configuration.Provider;
using static Clarity.FileSync.BoxApi;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class BoxProviderOptions : ProviderOptions
    {
        private BoxTargetType folderType;
        private string _baseFolder;

        /// <summary>
        /// Neither argument is checked here; BoxProvider takes the base folder from BaseFolder as
        /// given.
        /// </summary>
        public BoxProviderOptions(BoxTargetType folderType, string baseFolder, bool enableVerboseLogging) : base(enableVerboseLogging)
        {
            this.folderType = folderType;
            _baseFolder = baseFolder;
        }

        public string BaseFolder => _baseFolder;
        public BoxTargetType FolderType => folderType;
    }
}
