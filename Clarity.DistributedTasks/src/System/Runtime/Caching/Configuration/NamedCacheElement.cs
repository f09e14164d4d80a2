/*
 * Describes a configuration element with one property, name, which is required and serves as the
 * key. Properties returns a static collection holding only that property, so the configuration
 * system reads and validates name alone. Name reads and writes it through the base indexer.
 */
using System.Configuration;

namespace System.Runtime.Caching.Configuration
{
    /// <summary>
    /// One named cache of the memoryCache section's namedCaches collection, keyed by its name.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    internal sealed class NamedCacheElement : ConfigurationElement
    {
        /// <summary>
        /// IsKey makes name the identity within a collection, so elements with the same name count
        /// as one entry. IsRequired makes an element without a name a configuration error.
        /// </summary>
        private static readonly ConfigurationProperty s_propName =
            new ConfigurationProperty("name", typeof(string), null, ConfigurationPropertyOptions.IsRequired | ConfigurationPropertyOptions.IsKey);
        private static readonly ConfigurationPropertyCollection s_properties = new ConfigurationPropertyCollection { s_propName };

        public NamedCacheElement()
        {
        }

        public NamedCacheElement(string name)
        {
            Name = name;
        }

        protected override ConfigurationPropertyCollection Properties => s_properties;

        [ConfigurationProperty("name", DefaultValue = "", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)base[s_propName]; }
            set { base[s_propName] = value; }
        }
    }
}
