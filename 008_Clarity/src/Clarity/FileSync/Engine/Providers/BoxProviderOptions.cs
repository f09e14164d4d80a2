using Clarity.FileAccessor;
using Clarity.FileSync.Engine.Interfaces;
using System.Configuration.Provider;
using static Clarity.FileSync.Engine.Providers.BoxApi;

namespace Clarity.FileSync.Engine.Providers
{
    public class BoxProviderOptions : ProviderOptions
    {
        private BoxTargetType folderType;
        private string _baseFolder;

        public BoxProviderOptions(BoxTargetType folderType, string baseFolder, bool enableVerboseLogging) : base(enableVerboseLogging)
        {
            this.folderType = folderType;
            _baseFolder = baseFolder;
        }

        public string BaseFolder => _baseFolder;
        public BoxTargetType FolderType => folderType;
    }
}
