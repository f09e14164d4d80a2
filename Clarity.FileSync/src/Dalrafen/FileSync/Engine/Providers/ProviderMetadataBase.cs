/*
 * Adds metadata settings to BaseProvider: whether and how metadata is transferred, which mapping
 * config applies, and how files are matched for comparison. GetComparePathGenerator builds the
 * comparer once and keeps it, choosing a metadata-aware comparer only when transfer is on.
 * getMetadatFile prepares the XML sidecar that the upload paths send next to a file.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using Clarity.FileSync.Filtering;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.FileSync;
using Clarity.FileSync.Engine.Providers;
using Clarity.SysUtils;
using System;
using System.IO;

namespace Dalrafen.FileSync.Engine.Providers
{
    public class ProviderMetadataBase : BaseProvider
    {
        public TransferMetadataDetails MetadataTransferType { get; set; }
        private AttributeMappingConfig _attributeMappingConfig = null;
        protected string _metadataKey;
        protected Func<string, bool> checkForUnsupportedFiles;
        /// <summary>
        /// A null MetadataTransferType counts as transferring. The constructor never leaves it
        /// null, so this happens only after a later assignment of null.
        /// </summary>
        protected override bool IsTransferringMetadata
        {
            get
            {
                if (MetadataTransferType == null)
                    return true;
                return MetadataTransferType.TransferMetadata;
            }
        }
        protected override IComparePathGenerator GetComparePathGenerator()
        {
            // The first result is cached, so later changes to MetadataTransferType or the identity
            // mapping do not affect it.
            if (_comparePathGenerator == null)
            {
                if (MetadataTransferType != null && MetadataTransferType.TransferMetadata)
                {
                    // The provider's metadata key is used only when no key is given and the
                    // mapping type is not MappedMetadata. For example, a RelativeFilePath mapping
                    // on the ProjectWise provider uses "ProjectWise", while a MappedMetadata
                    // mapping with no key stays empty and the next call throws.
                    string uniqueKeyName = _identityMapping.MetadataUniqueIdentifierKey;
                    if (string.IsNullOrEmpty(uniqueKeyName) && _identityMapping.MappingType != ProviderIdentifierMapping.UniqueIdentifierMapping.MappedMetadata)
                    {
                        uniqueKeyName = _metadataKey;      // when there isn't a unique property on the file, it just defaults to using the metadata key for name                        
                    }
                    _comparePathGenerator = FilePathCompareGenerator.getMetadataComparer(_identityMapping, getAttributeMappingUniqueIdentifierConfig(uniqueKeyName), _logF, checkForUnsupportedFiles);
                }
                else
                {
                    _comparePathGenerator = FilePathCompareGenerator.getGeneralComparer(_identityMapping, _logF);
                }
            }
            return _comparePathGenerator;
        }

        protected AttributeMappingConfig getAttributeMappingUniqueIdentifierConfig(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ApplicationException(string.Format("{0} Metadata mappings locator not specified!", LocationType));
            }
            return _metadataMappingsLocator.GetMetadataMappingConfig(key);
        }

        /// <summary>
        /// The config is fetched once per instance and cached, even if the lookup returns null.
        /// </summary>
        protected AttributeMappingConfig getAttributeMappingConfig()
        {
            if (_metadataMappingsLocator == null)
            {
                throw new ApplicationException(string.Format("{0} Metadata mappings locator not specified!", LocationType));
            }
            if (_attributeMappingConfig == null)
            {
                _attributeMappingConfig = _metadataMappingsLocator.GetMetadataMappingConfig(_metadataKey);
            }
            return _attributeMappingConfig;
        }

        /// <summary>
        /// Starts from the default details (no transfer, bulk read and write) and replaces them
        /// only with non-null input.
        /// </summary>
        public ProviderMetadataBase(ProviderLocation location, ProviderOptions options, string metadataKey, TransferMetadataDetails transferMetadataDetails, Action<string, bool> logF) : base(location, options, logF)
        {
            _metadataKey = metadataKey;
            MetadataTransferType = TransferMetadataDetails.GetDefaultMetadataDetails();            
            if (transferMetadataDetails != null)
            {
                MetadataTransferType = transferMetadataDetails;
            }
            if (_logF != null)
                _logF(string.Format("{0} Metadata Read = {1}, Write =  {2}", location, MetadataTransferType.ReadType.ToString(), MetadataTransferType.WriteType.ToString()), false);
        }
        /// <summary>
        /// Returns the sidecar path "name.ext.xml" beside fileName, whether or not that file
        /// exists. For C:\t\plan.dgn, an existing "plan.xml" is renamed to "plan.dgn.xml". The xml
        /// text is written only when no sidecar is present and the text is not empty.
        /// </summary>
        public string getMetadatFile(string fileName, string xml)
        {
            string metadatafileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileName(fileName) + ".xml");
            string localfilename = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".xml");
            try
            {
                if (File.Exists(localfilename) && !File.Exists(metadatafileName))
                {
                    File.Move(localfilename, metadatafileName);
                }
                if (!File.Exists(metadatafileName))
                {
                    if (!string.IsNullOrEmpty(xml))
                    {
                        File.WriteAllText(metadatafileName, xml);
                    }
                }
            }
            finally
            {                
                // The leftover "name.xml" is deleted unless it is the sidecar itself or the
                // uploaded file. With no extension, "plan" gives "plan.xml" for both names. With
                // "plan.xml" as fileName, it equals the file.
                if (!string.Equals(Path.GetFullPath(localfilename), Path.GetFullPath(metadatafileName), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFullPath(localfilename), Path.GetFullPath(fileName), StringComparison.OrdinalIgnoreCase))
                    localfilename.DeleteIfExists();
            }
            return metadatafileName;
        }
    }
}
