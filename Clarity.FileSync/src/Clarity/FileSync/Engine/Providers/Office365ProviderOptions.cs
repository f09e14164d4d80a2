/*
 * Carries the Office 365 settings that Office365Provider reads: folder type, account type and the
 * target folder. The constructor also registers the metadata mapping locator with the base
 * options. The setters are internal, so code outside the assembly sees the values as read-only
 * once constructed.
 */
using Telsavia.PluginAPI;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class Office365ProviderOptions : ProviderOptions
    {
        public Office365ProviderOptions(OneDriveApi.OneDriveFolderType folderType, OneDriveApi.Office365Type office365Type, string folder,
                                bool enableVerboseLogging, MetadataMappingLocator mappingsLocator) : base(enableVerboseLogging)
        {
            FolderType = folderType;
            Folder = folder;
            Office365Type = office365Type;
            AddMetadataMappingsLocator(mappingsLocator);
        }

        public OneDriveApi.OneDriveFolderType FolderType
        {
            get;
            internal set;
        }

        public OneDriveApi.Office365Type Office365Type
        {
            get;
            internal set;
        }

        public string Folder
        {
            get;
            internal set;
        }
    }
}
