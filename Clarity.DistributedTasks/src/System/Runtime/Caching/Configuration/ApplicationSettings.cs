/*
 * Describes a memoryCache configuration section that ConfigurationManager reads from application
 * config. A section group exposes the section, and the section's single namedCaches property is a
 * collection that creates one element per named cache and keys them by Name. Property metadata is
 * built once in static fields and returned through the Properties overrides, so the base
 * configuration classes see only what is registered there.
 */
using System;
using System.Configuration;
using System.Runtime.Caching.Configuration;

namespace System.Runtime.Caching.Configuration
{
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
	internal sealed class CacheConfigurationGroup : System.Configuration.ConfigurationSectionGroup
	{
		public CacheConfigurationGroup() {}
		
		[ConfigurationProperty("memoryCache")]
		public MemoryCacheSection MemoryCaches
		{
			// The cast throws InvalidCastException if a section registered as memoryCache is of
			// another type.
			get { return (MemoryCacheSection)(base.Sections["memoryCache"]); }
		}
	}

    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    internal sealed class MemoryCacheSection : ConfigurationSection {

		private static readonly ConfigurationProperty s_propNamedCaches;
		private static readonly ConfigurationPropertyCollection s_properties;

        public MemoryCacheSection() {}

        protected override ConfigurationPropertyCollection Properties {
            get { return s_properties; }
        }

        [ConfigurationProperty("namedCaches")]
        public NamedCacheCollection NamedCaches {
            get { return (NamedCacheCollection)this[s_propNamedCaches];}
        }

        /// <summary>
        /// Registering namedCaches here is what lets the NamedCaches getter find its value through
        /// this[s_propNamedCaches]; the static constructor runs before any instance is used.
        /// </summary>
        static MemoryCacheSection() {
			s_propNamedCaches      = new ConfigurationProperty("namedCaches", typeof(NamedCacheCollection), null, ConfigurationPropertyOptions.None);

			ConfigurationPropertyCollection properties = new ConfigurationPropertyCollection();

			properties.Add(s_propNamedCaches);

			s_properties = properties;
        }
    }


    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    [ConfigurationCollection(typeof(NamedCacheElement), CollectionType= ConfigurationElementCollectionType.AddRemoveClearMap)]
    internal sealed class NamedCacheCollection : ConfigurationElementCollection {

        /// <summary>
        /// Left empty, so the collection element carries no attributes of its own besides its child
        /// elements.
        /// </summary>
        private static readonly ConfigurationPropertyCollection s_properties = new ConfigurationPropertyCollection();

        protected override ConfigurationPropertyCollection Properties {
            get { return s_properties; }
        }

        public NamedCacheCollection() {
        }


        public NamedCacheElement this[int index] {
            get { return (NamedCacheElement)BaseGet(index); }
            set {
                // Removing first and then inserting at the same index replaces the element in
                // place instead of shifting the old one down.
                if (BaseGet(index) != null)
                    BaseRemoveAt(index);
                BaseAdd(index, value);
            }
        }


        public NamedCacheElement this[string key] {
            get { return (NamedCacheElement)BaseGet(key); }
        }


        public override ConfigurationElementCollectionType CollectionType {
            get { return ConfigurationElementCollectionType.AddRemoveClearMap; }
        }


        public int IndexOf(NamedCacheElement cache) {
            return BaseIndexOf(cache);
        }


        public void Add(NamedCacheElement cache) {
            BaseAdd(cache);
        }


        public void Remove(NamedCacheElement cache) {
            // Removes by Name, so any element with that name goes, even if it is a different
            // instance.
            BaseRemove(cache.Name);
        }


        public void RemoveAt(int index) {
            BaseRemoveAt(index);
        }


        public void Clear() {
            BaseClear();
        }


        protected override ConfigurationElement CreateNewElement() {
            return new NamedCacheElement();
        }


        protected override ConfigurationElement CreateNewElement(string elementName) {
            return new NamedCacheElement(elementName);
        }

        protected override Object GetElementKey(ConfigurationElement element) {
            return ((NamedCacheElement)element).Name;
        }
    }
}
