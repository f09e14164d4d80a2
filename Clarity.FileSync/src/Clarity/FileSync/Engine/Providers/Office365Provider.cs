/*
 * Connects the sync engine to an Office 365 document library and adds metadata export and import
 * to file transfer. Reads go through SharepointApi. When metadata transfer is single-file,
 * GetBytes and GetFile also attach the document's fields to the IFileSync as an XML string built
 * by saveMetadataToString. NormalizeMetadata removes that XML's export timestamp so that two
 * exports can be compared. updateAttributesForFile does the reverse: it looks up the source XML,
 * maps it to field values and writes them with SetFieldValues. Metadata reads and writes first
 * call checkDocumentsExist, which waits while the library holds more documents than Cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Clarity.FileAccessor;
using Dalrafen.FileSync.Engine.Interfaces;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Clarity.OAuth;
using static Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;
using Dalrafen.FileSync.Engine.Providers;
using Dalrafen.FileSync.Engine;

namespace Clarity.FileSync.Engine.Providers
{
    public class Office365Provider : ProviderBulkMetadataBase, ISyncProvider, ISyncMetadataProviderWriteBulk, ISyncMetadataProviderReadBulk, ISyncProviderBytes
    {
        private ITokenDataAccess _oAuthTokenAccess;
        private SharepointApi _onedriveApi;
        /// <summary>
        /// The user's folder or library, passed as the base to every SharepointApi metadata and
        /// document-count call.
        /// </summary>
        private string _basePath;

        /// <summary>
        /// An empty folder throws before any API object is made. The base class receives the name
        /// "Sharepoint" together with the options and metadata transfer settings.
        /// </summary>
        public Office365Provider(ITokenDataAccess oAuthTokenAccess, ProviderLocation location, Office365ProviderOptions options, TransferMetadataDetails transferMetadataDetails, Action<string, bool> logF) : base(location, options, "Sharepoint", transferMetadataDetails, logF)
        {
            if (string.IsNullOrEmpty(options.Folder))
            {
                throw new ClarityException("No Office365 folder/URL specified!", ClarityErrorCode.FileSystem_DirectoryInvalid, TargetErrorType.Source);
            }
            _oAuthTokenAccess = oAuthTokenAccess;
            _onedriveApi = new SharepointApi(_oAuthTokenAccess, options.Office365Type, logF);
            _basePath = options.Folder;
        }
        
        protected override IFileSyncProviderApi GetProviderApi() { return _onedriveApi; }

        /// <summary>
        /// Fails with ProviderMetadataReadException when the document has no fields at all.
        /// Otherwise it wraps the XML with NormalizeMetadata so that comparisons ignore the export
        /// time.
        /// </summary>
        protected override MetadataInfo GetMetadata(IFileSync file)
        {
            checkDocumentsExist("GetMetadata");
            var metadataToFileAttributes = _onedriveApi.GetDocumentMetadata(_basePath, file.fullPath,
                                                       file.fileRelativePath.Path);
            if (metadataToFileAttributes == null || metadataToFileAttributes.Count < 1)
            {
                throw new ProviderMetadataReadException($"Unable to find  {LocationType}  Metadata for : {file.fileRelativePath.Key}!");
            }
            return new MetadataInfo(saveMetadataToString(metadataToFileAttributes, file.name), NormalizeMetadata);
        }

        /// <summary>
        /// saveMetadataToString stamps each export with the current UTC time. Removing that
        /// attribute lets two exports of the same fields compare equal. Null or empty input gives
        /// an empty string, and malformed XML throws from LoadXml.
        /// </summary>
        protected override string NormalizeMetadata(string metadata)
        {
            if (string.IsNullOrEmpty(metadata))
            {
                return string.Empty;
            }

            var xmlMetadata = new XmlDocument();
            xmlMetadata.LoadXml(metadata);
            var document = xmlMetadata.DocumentElement;
            if (document.Attributes["ExportTimeStamp"] != null)
            {
                document.Attributes.Remove(document.Attributes["ExportTimeStamp"]);
            }

            return xmlMetadata.OuterXml;
        }

        private void checkDocumentsExist(string fromPlace)
        {
            // Check for Non Null Cache to avoid a null reference exception, this check is placed here to avoid a sharepoint trip by the line below.
            // Necessity of this check here is that, this method is being called in ChangeDetectionEngine only when there is a files matched between the 2 sync engine pairs.
            // The below block we will have a problem when there is no files in destination but we are trying to get the total documents count..that's why we placed
            // another check in if condition to see if only in case the source file count and documentcount does not match then lets do what we were doing before.
            try
            {
                // The cache count is read several times and the library count is refetched with
                // reset each time. The wait only starts when the cache is non-empty and smaller
                // than the library count.
                if (Cache.DocumentCount() > 0 && Cache.DocumentCount() < _onedriveApi.DocumentCount(_basePath, reset: true))
                {
                    LogInfo(
                        $"Checking that {Cache.DocumentCount()} expected files are found in Sharepoint in {fromPlace}");
                    // ProgressiveWait re-evaluates the same comparison, and its progress messages
                    // go to _logF with false.
                    ProgressiveWait.Wait(Convert.ToInt32(10000),
                        () => Cache.DocumentCount() < _onedriveApi.DocumentCount(_basePath, reset: true), m => { _logF.Invoke(m, false); }, "files exist in sharepoint", 500);
                }
            }
            catch (Exception ex)
            {
                // Failures in this check are logged and swallowed, so the metadata operation that
                // called it goes ahead anyway.
                LogAggregate(ex, $"{ProviderLocation} - Error testing if documents match cache: {ex.GetType()}:{ex.Message}");
            }
        }

        /// <summary>
        /// This represents the target folder or document library the user has specified
        /// </summary>
        public override string BaseFolder => _basePath;

        /// <summary>
        /// False, so this provider does not claim to set modification dates the way NetworkProvider
        /// does.
        /// </summary>
        public bool OverrideModificationDate => false;

        public override FileSyncLocationConsts.LocationType LocationType => FileSyncLocationConsts.LocationType.Sharepoint;

        /// <summary>
        /// Only date and size are declared reliable; no hash is listed.
        /// </summary>
        public ReliableSnapshotValues ReliableSnapshotValuesTypes => new ReliableSnapshotValues(ReliableSnapshotValues.TypesOfSnapshotValues.DateModified 
                                                                                                 | ReliableSnapshotValues.TypesOfSnapshotValues.Size);

        public ScanFileFormats.Format UploadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }

        public ScanFileFormats.Format DownloadScanFileFormatsSupported()
        {
            return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
        }


        /// <summary>
        /// Returns the file content, or null when the download is empty or anything fails. Metadata
        /// is attached only in single-transfer mode and only when the file has none yet.
        /// </summary>
        public override byte[] GetBytes(IFileSync file)
        {
            try
            {
                var data = _onedriveApi.DownloadFileBytes(file);
                // A zero-length result counts as a failed download, so an empty library file makes
                // this method return null.
                if (data == null || data.Length < 1)
                {
                    throw new ApplicationException($"{LocationType}- Unable to download {file.name} from One Drive to a local file location: {file.fileRelativePath.Path}!");
                }

                if (MetadataTransferType.TransferMetadata &&
                    MetadataTransferType.ReadType == SyncTransferMetadataType.TransferSingle && string.IsNullOrEmpty(file.AttachedMetadata))
                {
                    // Metadata is fetched directly from the API here, without GetMetadata's
                    // document-count wait or timestamp normalisation; a missing result throws and
                    // the method returns null.
                    var metadataToFileAttributes = _onedriveApi.GetDocumentMetadata(_basePath, file.fullPath, file.fileRelativePath.Path);
                    if (metadataToFileAttributes == null || metadataToFileAttributes.Count < 1)
                    {
                        throw new ProviderMetadataReadException("Unable to find BIM360 Metadata for : " + file.fileRelativePath.Key + "!");
                    }

                    file.AttachedMetadata = saveMetadataToString(metadataToFileAttributes, file.name);
                }
                
                return data;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, "Error downloading file: " + file.fileRelativePath.CleanAndFormatPathToSlashType(FileSyncRelativePathBase.PathSlashType.UriPath));
                return null;
            }
        }

        /// <summary>
        /// Downloads to the path chosen by getFileDestination and returns it. Any failure,
        /// including missing metadata from GetMetadata, gives an empty string rather than null.
        /// </summary>
        public string GetFile(IFileSync file)
        {
            try
            {
                var localFile = getFileDestination(file);
                if (!_onedriveApi.DownloadFile(file, localFile))
                {
                    throw new ApplicationException($"{LocationType}- Unable to download {file.name} from One Drive to a local file location: {localFile}!");
                }

                if (MetadataTransferType.TransferMetadata &&
                    MetadataTransferType.ReadType == SyncTransferMetadataType.TransferSingle && string.IsNullOrEmpty(file.AttachedMetadata))
                {
                    file.AttachedMetadata = GetMetadata(file)?.Metadata;
                }

                return localFile;
            }
            catch (Exception ex)
            {
                LogAggregate(ex, "Error downloading file: " + file.fileRelativePath.CleanAndFormatPathToSlashType(FileSyncRelativePathBase.PathSlashType.UriPath));
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a map from relative-path key to metadata XML. Files without fields are logged and
        /// left out, and a duplicate key makes Dictionary.Add throw.
        /// </summary>
        public override IDictionary<string, string> GetMetadata(IList<IFileSync> relatedFiles)
        {
            IDictionary<string, string> metadataFiles = new Dictionary<string, string>();

            // Get Metadata is only called if we are transferring 1 to 1 during the ChageDetectionEngine Delta
            foreach (var file in relatedFiles)
            {
                var metadataToFileAttributes = _onedriveApi.GetDocumentMetadata(_basePath, file.name, file.fileRelativePath.Path);
                if (metadataToFileAttributes == null || metadataToFileAttributes.Count < 1)
                {
                    LogInfo($"Unable to find Office Metadata for : {file.fileRelativePath.Path}!");
                    continue;
                }

                metadataFiles.Add(file.fileRelativePath.Key, saveMetadataToString(metadataToFileAttributes, file.name));
            }

            return metadataFiles;
        }

        /// <summary>
        /// The source XML is looked up first by the corresponding path key and then by the file's
        /// own key. Success records the file name in TransferProperties and returns true. Failure
        /// records it in DidNotTransferProperties and throws, so the method never returns false.
        /// </summary>
        public override bool updateAttributesForFile(IFileSync f, IDictionary<string, string> sourceAttributeXML,
                                                     ref ProviderBulkMetadataUpdateResults updateAttrResults)
        {
            checkDocumentsExist("updateAttributesForFile");
            var destFile = IFileSyncHelper.GetCorrespondingRelativePath(f);
            // Throws only when neither key is present. A key that is present with an empty value
            // is caught by the next check.
            if (!sourceAttributeXML.ContainsKey(destFile.Key) && !sourceAttributeXML.ContainsKey(f.fileRelativePath.Key))
            {
                throw new ApplicationException($"No Office 365 attribute xml file data for : {f.fileRelativePath}!");
            }

            // If the corresponding key has an empty value, the code falls back to the file's own
            // key before it gives up.
            sourceAttributeXML.TryGetValue(destFile.Key, out var xmlStr);
            if (string.IsNullOrEmpty(xmlStr))
            {
                sourceAttributeXML.TryGetValue(f.fileRelativePath.Key, out xmlStr);
            }

            if (string.IsNullOrEmpty(xmlStr))
            {
                throw new ApplicationException($"Empty attribute xml file for  : {f.fileRelativePath}!");
            }

            // The mapping config in the results object decides which XML parameters become library
            // field values.
            var values = AttributeXMLMapper.GetEnvironmentDataFromXMLString(xmlStr
                                                                            , updateAttrResults.MappingConfig,
                                                                            f.name);
            if (_onedriveApi.SetFieldValues(_basePath, f.fullPath, f.fileRelativePath.Path,
                                            values))
            {
                updateAttrResults.TransferProperties.Add(f.fileRelativePath.FileName);
                return true;
            }

            LogInfo($"Updating attributes failed for {f.name}");
            updateAttrResults.DidNotTransferProperties.Add(f.fileRelativePath.FileName);
            throw new ApplicationException($"Updating attributes failed for {f.name}");
        }

        /// <summary>
        /// Produces XML such as a Document element with Title and ExportTimeStamp attributes,
        /// holding an Office365Info element with one Parameter element per metadata entry.
        /// </summary>
        private string saveMetadataToString(Dictionary<string, string> metadata, string name)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("Document");
            doc.AppendChild(root);
            var att = doc.CreateAttribute("Title");
            att.Value = name;
            root.Attributes.Append(att);
            var exportTimeStamp = doc.CreateAttribute("ExportTimeStamp");
            // UtcNow.ToString uses the current culture's format; NormalizeMetadata removes this
            // attribute before any comparison.
            exportTimeStamp.Value = DateTime.UtcNow.ToString();
            root.Attributes.Append(exportTimeStamp);

            var officeinfo = doc.CreateElement("Office365Info");
            root.AppendChild(officeinfo);
            foreach (var item in metadata)
            {
                createXmlParameter(doc, officeinfo, item.Key, item.Value);
            }
            
            return doc.OuterXml.ToString();
        }

        /// <summary>
        /// Adds a Parameter element with Name and Value attributes to the given parent and returns
        /// it. A null value is written as an empty string.
        /// </summary>
        private static XmlElement createXmlParameter(XmlDocument doc, XmlNode parent,
                                                     string name, object val)
        {
            var param = doc.CreateElement("Parameter");
            parent.AppendChild(param);
            var nameNode = doc.CreateAttribute("Name");
            nameNode.Value = name;
            param.Attributes.Append(nameNode);
            var value = doc.CreateAttribute("Value");
            value.Value = val != null ? val.ToString() : "";
            param.Attributes.Append(value);
            return param;
        }
    }
}
