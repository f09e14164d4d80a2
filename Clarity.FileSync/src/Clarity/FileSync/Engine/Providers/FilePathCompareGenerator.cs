/*
 * Turns a sync file into the key used to match files between the two sides. The identity mapping's
 * type decides which part of the relative path or name forms the key, or whether a value read from
 * attached metadata is used. Folder mappings are then applied, and names carrying the
 * unsupported-file suffix have it removed when the predicate confirms them. Instances come only
 * from the two static factories, because the constructors are private. The first computed key per
 * instance is logged as an example.
 */
using Clarity.FileAccessor;
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Linq;
using Interfaces = Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync.Engine.Providers;

namespace Clarity.FileSync.Engine.Providers
{
    class FilePathCompareGenerator : Interfaces.IComparePathGenerator
    {
        /// <summary>
        /// Read on every call to pick the key rule; it must not be null when GetComparePath runs.
        /// </summary>
        ProviderIdentifierMapping _identityMapping;
        /// <summary>
        /// Needed only for the MappedMetadata rule, where it drives the XML lookup.
        /// </summary>
        AttributeMappingConfig _attributeMappingConfig;
        Func<string, bool> _isUnsupportedFile;
        protected Action<string, bool> _logF;
        /// <summary>
        /// Instance state: each generator logs only its first example key.
        /// </summary>
        bool _loggedOnce = false;

        FilePathCompareGenerator(Action<string, bool> logF)
        {
            _logF = logF;
        }

        FilePathCompareGenerator(ProviderIdentifierMapping identityMapping, Action<string, bool> logF) : this(logF)
        {
            _identityMapping = identityMapping;
            _attributeMappingConfig = null;
            // The general comparer treats no file as unsupported, so suffixed names keep their
            // suffix.
            _isUnsupportedFile = (m) => { return false; };
        }
        FilePathCompareGenerator(ProviderIdentifierMapping identityMapping, AttributeMappingConfig attributeMappingConfig, Action<string, bool> logF, Func<string, bool> isUnsupportedFile) : this(logF)
        {
            _identityMapping = identityMapping;
            _attributeMappingConfig = attributeMappingConfig;
            // A null predicate is replaced with one that always returns false, so
            // _isUnsupportedFile is never null after this constructor.
            _isUnsupportedFile = isUnsupportedFile ?? ((m) => { return false; });
        }


        internal static FilePathCompareGenerator getGeneralComparer(ProviderIdentifierMapping identityMapping, Action<string, bool> logF)
        {
            return new FilePathCompareGenerator(identityMapping, logF);
        }

        internal static FilePathCompareGenerator getMetadataComparer(ProviderIdentifierMapping identityMapping, AttributeMappingConfig attributeMappingConfig, Action<string, bool> logF, Func<string, bool> isUnsupportedFile=null)
        {
            // Fails early when the mapping needs metadata but no mapping config is available,
            // rather than failing later on each file.
            if (identityMapping.MappingType == ProviderIdentifierMapping.UniqueIdentifierMapping.MappedMetadata && attributeMappingConfig == null)
                throw new ProviderException("No metadata mapping file found for mapping of unique identifiers!");
            return new FilePathCompareGenerator(identityMapping, attributeMappingConfig, logF, isUnsupportedFile);
        }


        /// <summary>
        /// The type-specific key is computed first, then the unsupported suffix is dealt with;
        /// folder mappings have already run inside getComparePath.
        /// </summary>
        public string GetComparePath(IFileSync file)
        {
            string path = getComparePath(file);
            path = formatForUnsupported(path);
            return path;
        }
        protected string getComparePath(IFileSync i)
        {
            string path = i.fileRelativePath.Path;
            // Types not listed in the switch keep the full relative path assigned just above.
            switch (_identityMapping.MappingType)
            {
                case ProviderIdentifierMapping.UniqueIdentifierMapping.RelativeFilePath:
                    path = i.fileRelativePath.Path;
                    break;

                case ProviderIdentifierMapping.UniqueIdentifierMapping.FilenameOnlyWithoutExt:
                    // Example: "docs/Plan A.pdf" gives "Plan A", so files of the same name in
                    // different folders or with different extensions match.
                    path = System.IO.Path.GetFileNameWithoutExtension(i.name);
                    break;

                case ProviderIdentifierMapping.UniqueIdentifierMapping.RelativeFilePathWithoutExt:
                    // Example: "docs/Plan A.pdf" gives "docs/Plan A" (joined with the platform
                    // separator), matching across extensions only.
                    path = System.IO.Path.Combine(i.fileRelativePath.PathWithoutFileName, System.IO.Path.GetFileNameWithoutExtension(i.name));
                    break;

                case ProviderIdentifierMapping.UniqueIdentifierMapping.FilenameOnly:
                    path = i.name;
                    break;

                case ProviderIdentifierMapping.UniqueIdentifierMapping.AutoNumber:
                    // Uses the directory name of the file's folder path plus "name__ticks"; the
                    // tick count comes from the clock, so the key differs on each call.
                    path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(i.fileRelativePath.PathWithoutFileName), $"{i.name}__{DateTime.Now.Ticks}");
                    break;

                case ProviderIdentifierMapping.UniqueIdentifierMapping.MappedMetadata:
                    // Missing metadata is a hard failure for this rule, not a fallback to the
                    // path.
                    if (string.IsNullOrEmpty(i.AttachedMetadata))
                        throw new ProviderException("No metadata found for mapping of unique identifiers!");
                    string uniqueId = getMappedIdentity(i.name, i.AttachedMetadata);
    
                    if (string.IsNullOrEmpty(uniqueId))
                    {
                        // With no mapped id the file keeps its full relative path as its key.
                        path = i.fileRelativePath.Path;
                    }
                    else
                    {
                        // The mapped id replaces the file name but keeps the folder. Example:
                        // "docs/a.pdf" with id "D-100" becomes "docs/D-100".
                        path = System.IO.Path.Combine(i.fileRelativePath.PathWithoutFileName, uniqueId);
                    }
                    break;
            }

            // Folder mappings run after the key rule, so they act on the key already built, not on
            // the original path.
            if (_identityMapping.HasFolderMappings)
            {
                path = applyFolderMappings(path);
            }
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                log($"Example Compare Type: {_identityMapping.MappingType}: Paths = {i.fileRelativePath.Path} -> {path}");
            }

            return path;
        }

        /// <summary>
        /// For any mapping type other than MappedMetadata the name is returned as is. Otherwise the
        /// metadata XML is turned into a dictionary using the attribute mapping config, and the
        /// identity value is looked up in it; an empty result throws.
        /// </summary>
        protected virtual string getMappedIdentity(string name, string sourceXML)
        {
            if (_identityMapping.MappingType != ProviderIdentifierMapping.UniqueIdentifierMapping.MappedMetadata)
                return name;
            if (string.IsNullOrEmpty(sourceXML))
                throw new ProviderException("No metadata found for mapping of unique identifiers!");
            Dictionary<string, string> dictionaryOfMappings = AttributeXMLMapper.GetEnvironmentDataFromXMLString(sourceXML, _attributeMappingConfig, name);
            string mappedIdentityInXMl = getMappedIdentityInXMl(name, dictionaryOfMappings);

            if (string.IsNullOrEmpty(mappedIdentityInXMl))
                throw new ProviderException("No metadata found for mapping of unique identifiers for " + name + "!");
            return mappedIdentityInXMl;
            
        }

        /// <summary>
        /// Looks up the configured identity key ignoring case. Then each document-number alias, in
        /// order, is looked up the same way, and a non-empty alias value overrides the identity
        /// match. Example: identity key "DocNo" gives "A1", and an alias key with "B2" makes the
        /// result "B2". An alias key found with an empty value also replaces the current result,
        /// and the loop goes on to the next alias.
        /// </summary>
        private string getMappedIdentityInXMl(string name, Dictionary<string, string> dictionaryOfMappings)
        {
            string mappedIdentityInXMl = string.Empty;
            string identityName = _identityMapping.Value;
            var key = dictionaryOfMappings.Keys.FirstOrDefault(x => x.ToLower() == identityName.ToLower());
            if (key != null)
            {
                mappedIdentityInXMl = dictionaryOfMappings[key];
            }
            foreach(var alias in Clarity.FileSync.AconexApi.DocumentNumberAliases)
            {
                key = dictionaryOfMappings.Keys.FirstOrDefault(x => x.ToLower() == alias.ToLower());
                if (key != null)
                {
                    mappedIdentityInXMl = dictionaryOfMappings[key];
                    if (!string.IsNullOrEmpty(mappedIdentityInXMl))
                        break;
                }
            }
            return mappedIdentityInXMl;
        }

        /// <summary>
        /// If the file name ends with the unsupported suffix, every occurrence of that suffix is
        /// removed. The predicate then decides whether the stripped name is used, keeping the
        /// original folder. Names without the suffix pass through unchanged.
        /// </summary>
        string formatForUnsupported(string path)
        {
            if (_isUnsupportedFile == null)
                return path;
            var fn = System.IO.Path.GetFileName(path);
            if (fn.EndsWith(Clarity.SkyScraperApiProxy.UploadingDocumentDetails.UnsupportedExtension))
            {
                var newFileName = fn.Replace(Clarity.SkyScraperApiProxy.UploadingDocumentDetails.UnsupportedExtension, "");
                if (_isUnsupportedFile(newFileName))
                {
                    path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), newFileName);
                }
            }
            return path;
        }
        private void log(string v)
        {
            _logF?.Invoke(v,false);
        }

        /// <summary>
        /// Repeats the HasFolderMappings test, so it can be called without the caller checking.
        /// </summary>
        string applyFolderMappings(string path)
        {
            if (! _identityMapping.HasFolderMappings)
                return path;
            path = FileSyncRelativePathBase.GetMappedFileMatch(path, _identityMapping.FolderMappings);
            return path;
        }
    }
}
