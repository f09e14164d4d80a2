/*
 * Holds the settings for a BIM 360 provider: base path, hub, project id and unzip options, all
 * fixed at construction because the setters are private. The logging flag goes to the base
 * options, and the mappings locator is registered there through AddMetadataMappingsLocator.
 */
using static Clarity.SkyScraperApiProxy.BIM360Download;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    public class BIM360ProviderOptions : ProviderOptions
    {

        public BIM360ProviderOptions(string basePath, string hubName, string projectId, UnzipOptions unzip, bool enableVerboseLogging, MetadataMappingLocator mappingsLocator) : base(enableVerboseLogging)
        {
            Unzip = unzip;
            BasePath = basePath;
            // The hub argument is stored as HubNameOrId, so callers may pass either a name or an
            // id.
            HubNameOrId = hubName;
            ProjectId = projectId;

            AddMetadataMappingsLocator(mappingsLocator);
        }


        public UnzipOptions Unzip { get; private set; }
        public string BasePath { get; private set; }
        public string HubNameOrId { get; private set; }
        public string ProjectId { get; private set; }
    }
}
