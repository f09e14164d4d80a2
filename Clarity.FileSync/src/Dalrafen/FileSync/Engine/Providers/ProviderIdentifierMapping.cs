/*
 * Describes how a provider identifies a file across locations: by relative path, by name, by name
 * without extension, or by a mapped metadata property. Its methods mutate the same instance and
 * return it, so they can be chained, and Default returns a new instance on each access.
 */
using System.Collections.Generic;

namespace Dalrafen.FileSync.Engine.Providers
{
    public class ProviderIdentifierMapping
    {
        public enum UniqueIdentifierMapping { RelativeFilePath = 0, FilenameOnly, FilenameOnlyWithoutExt, MappedMetadata, AutoNumber, RelativeFilePathWithoutExt }
        public UniqueIdentifierMapping MappingType { get; private set; } = UniqueIdentifierMapping.RelativeFilePath;
        public string MetadataUniqueIdentifierKey { get; private set; }
        public string Value { get; private set; } = string.Empty;
        public static ProviderIdentifierMapping Default
        {
            get
            {
                return new ProviderIdentifierMapping();
            }
        }
        public IDictionary<string, string> FolderMappings { get; private set; }
        public bool HasFolderMappings
        {
            get
            {
                return FolderMappings != null && FolderMappings.Count > 0;
            }
        }
        /// <summary>
        /// Only RelativeFilePath and FilenameOnly count as common. Every other mapping type makes
        /// this true.
        /// </summary>
        public bool IsUncommonType
        {
            get
            {
                return !(MappingType == UniqueIdentifierMapping.RelativeFilePath || MappingType == UniqueIdentifierMapping.FilenameOnly);
            }
        }
        public ProviderIdentifierMapping()
        {
            MappingType = UniqueIdentifierMapping.RelativeFilePath;
        }

        /// <summary>
        /// Replaces any earlier type, including MappedMetadata, but leaves Value and
        /// MetadataUniqueIdentifierKey as they were.
        /// </summary>
        public ProviderIdentifierMapping IdentifierWithoutExtension()
        {
            MappingType = UniqueIdentifierMapping.FilenameOnlyWithoutExt;
            return this;
        }        
        public ProviderIdentifierMapping MappedIdentifier(string mappedProperty, string metadataUniqueIdentifierKey)
        {
            MappingType = UniqueIdentifierMapping.MappedMetadata;
            Value = mappedProperty;
            MetadataUniqueIdentifierKey = metadataUniqueIdentifierKey;
            return this;
        }

        public ProviderIdentifierMapping AddFolderMappings(IDictionary<string, string> fMappings)
        {
            this.FolderMappings = fMappings;
            return this;
        }

        /// <summary>
        /// Only RelativeFilePath becomes FilenameOnly, and other types are kept. Folder mappings
        /// are always dropped, so HasFolderMappings turns false.
        /// </summary>
        public ProviderIdentifierMapping Flatten()
        {
            if (MappingType == UniqueIdentifierMapping.RelativeFilePath)
            {
                MappingType = UniqueIdentifierMapping.FilenameOnly;
            }
            this.FolderMappings = null;
            return this;
        }
        /// <summary>
        /// For example, a mapped identifier on property "DocNo" prints "MappedMetadata Value =
        /// (DocNo)".
        /// </summary>
        public override string ToString()
        {
            if (MappingType == UniqueIdentifierMapping.MappedMetadata)
            {
                return string.Format("{0} Value = ({1})", MappingType, Value);
            }
            else
            {
                return MappingType.ToString();
            }
        }
    }
}
