/*
 * Holds the options passed to a provider: verbose logging, identifier mapping and the metadata
 * mappings locator. The locator stays null until AddMetadataMappingsLocator sets it, either
 * directly or through GetProviderOptionsWithMetadata.
 */
using Clarity.FileSync.Engine.Providers;

namespace Dalrafen.FileSync.Engine.Providers
{
    public class ProviderOptions
    {        
        private MetadataMappingLocator _metadataMappingsLocator;
        public bool EnableVerboseLogging { get; internal set; }
        public ProviderIdentifierMapping IdentifierMapping { get; internal set; }
        public MetadataMappingLocator MetadataMappingLocator
        {
            get
            {
                return _metadataMappingsLocator;
            }
        }
        internal ProviderOptions()
        {                        
            _metadataMappingsLocator = null;
        }
        public ProviderOptions(bool enableVerboseLogging) : this()
        {
            this.EnableVerboseLogging = enableVerboseLogging;
        }
        public static ProviderOptions GetProviderOptionsWithMetadata(bool enableVerboseLogging, MetadataMappingLocator metadataMappingsLocator)
        {
            return new ProviderOptions(enableVerboseLogging).AddMetadataMappingsLocator(metadataMappingsLocator);
        }
        public static ProviderOptions GetProviderOptions(bool enableVerboseLogging)
        {
            return new ProviderOptions(enableVerboseLogging);
        }
        /// <summary>
        /// Replaces any earlier locator and returns the same instance for chaining.
        /// </summary>
        public ProviderOptions AddMetadataMappingsLocator(MetadataMappingLocator metadataMappingsLocator)
        {
            _metadataMappingsLocator = metadataMappingsLocator;
            return this;
        }
    }
}
