/*
 * Connects the sync engine to a BIM 360 or ACC project through the Data Management API wrapper. It
 * lists folders and documents under a base folder, downloads and uploads file contents, and reads
 * and writes custom attribute metadata as XML. The constructor resolves the hub region and then
 * the base folder id; most later calls rely on the API object, project and folder cache that
 * getDMApi, getDMProject and getFolderCache build lazily and then reuse. Enumeration fills the
 * shared _metadata store, which GetDocumentMetadata, GetBytes and GetFile read later, and the bulk
 * GetMetadata replaces that store. Attribute writes go through updateAttributesForFile, which maps
 * source XML onto the folder's attribute definitions via AddAttributesToUpdate.
 */
using Clarity.OAuth;
using Clarity.SkyScraperApiProxy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration.Provider;
using Clarity.FileSync.SyncModels;
using Clarity.FileAccessor;
using MdRef = Clarity.SkyScraperApiProxy.SkyScraperApiModel.MetaDataReferences;
using Clarity.BIM360Utils.Cache;
using Clarity.BIM360Utils.Metadata;
using System.Threading;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Creators;
using static Clarity.SkyScraperApiProxy.BIM360Download;
using Clarity.FileSync.Engine.Validators;
using Clarity.FileAccessor.Validators;

using Clarity.BIM360Utils.Models;
using static Clarity.BIM360Utils.Models.BIM360ProjectDetails;
using BIM360Path = Clarity.BIM360Utils.Models.BIM360ProjectDetails.BIM360Path;
using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using static Telsavia.PluginAPI.Task;
using Clarity.FileSync.Engine.CheckSumHashing;
using System.Text;
using static Clarity.FileAccessor.FileSyncRelativePathBase;
using System.Xml;
using Clarity.SysUtils;
using RestSharp;
using System.IO;
using System.Runtime.Caching;
using Dalrafen.FileSync;
using Dalrafen.FileSync.Engine.Interfaces;
using Dalrafen.FileSync.Engine.Providers;
using Dalrafen.FileSync.Engine;

namespace Clarity.FileSync.Engine.Providers
{
	public class BIM360Provider : ProviderBulkMetadataBase, ISyncProvider, ISyncMetadataProviderWriteBulk, ISyncMetadataProviderReadBulk, ISyncProviderBytes
	{
		/// <summary>
		/// Static, so it is shared by every provider instance in the process. The key is the
		/// project id joined directly to the folder id. Each value lists the naming standard field
		/// names for that folder, and source attributes with those names are skipped.
		/// AddAttributesToUpdate fills each key once, and LogFolderMappingDetails reads it.
		/// </summary>
		private static Dictionary<string, List<string>> _NamingStandardAttributeNames = new Dictionary<string, List<string>> ();

		private ITokenDataAccess _oAuthTokenAccess;
		private BIM360Api _bim360Api;
		private SkyScraperApiProject _apiProject;
		private UnzipOptions _unzip;
		private string _projectId;
		private string _hubNameOrId;
		private string _baseFolderId;
		private string _url;


		private BIM360Metadata _metadata;
		private BIM360Path _basePath;
		private BIM360CreateFolderCache _folderCache;

		/// <summary>
		/// Per-instance lookup of folder mapping details. Its ShouldLog flag decides whether the
		/// detailed mapping block and the per-attribute "Adding attribute update" lines are written
		/// for a folder.
		/// </summary>
		FoldersMapped CurrentFolderMappingDetails = new FoldersMapped();
		string _region = "";


		/// <summary>
		/// Serialises the backup folder creation in getRelativeDMFolderIdForceCreate, so parallel
		/// uploads into the same missing folder do not all try to create it at once.
		/// </summary>
		object _folderCreateLock = new object();

		/// <summary>
		/// Parameter names are compared in lower case in NormalizeMetadata. Matching parameters are
		/// dropped before metadata is compared, because their values change on every update even
		/// when nothing meaningful changed.
		/// </summary>
		private IList<string> _skippedMetadataWhenNormalizing = new List<string>()
		{
			"revisionnumber", "version", "lastupdated", "path"
		};

		/// <summary>
		/// The order of steps matters. _region must be set before getBaseFolderId, because
		/// getBaseFolderId may call getDMProject, which looks up the project using _region. _url
		/// needs _baseFolderId. The first getDMApi call here also creates the shared API object
		/// that later members reuse.
		/// </summary>
		public BIM360Provider(ITokenDataAccess oAuthTokenAccess, ProviderLocation location, BIM360ProviderOptions bim360ProviderOptions, TransferMetadataDetails transferMetadataDetails, Action<string, bool> logF )
			: base(location, bim360ProviderOptions, "BIM360", transferMetadataDetails , logF)
		{
			LogInfo("Init: Validating BIM360 Provider Options");
			ValidateProviderInput.ValidateId(bim360ProviderOptions.HubNameOrId);
			ValidateProviderInput.ValidateBIMProjectId(bim360ProviderOptions.ProjectId);

			_oAuthTokenAccess = oAuthTokenAccess;

			_unzip = bim360ProviderOptions.Unzip;
			_projectId = bim360ProviderOptions.ProjectId;
			_hubNameOrId = bim360ProviderOptions.HubNameOrId;

			// Gives the base class the check it uses to decide whether an upload is unsupported.
			checkForUnsupportedFiles = UploadingDocumentDetails.IsUnsupportedUpload;

			// The hub is passed as either a name or an id. getHubName and getHubId each return
			// empty when the configured value is the other kind.
			_region = getDMApi().GetHubRegion(getHubName(), getHubId());

			string basePath = bim360ProviderOptions.BasePath;
			_baseFolderId = getBaseFolderId(basePath);

			// The URN is built from the project id and the resolved base folder id, so it always
			// points at the synced folder rather than the project root.
			_url = Clarity.BIM360Utils.Validator.IdValidator.GetProjectUrn(_projectId, _baseFolderId);
			LogInfo($"Init: BIM360Provider {location} Scan File Formats Supported: {UploadScanFileFormatsSupported().ToString()}. BasePath = {_basePath?.Path}");
			LogInfo($"Init: Skipping {_skippedMetadataWhenNormalizing.Count} metadata when normalizing for hash: {string.Join(",", _skippedMetadataWhenNormalizing)} as they change each update");
		}

		public override string Url => _url;

		public override string BaseFolder
		{
			get
			{
				return _basePath.Path;
			}
		}

		/// <summary>
		/// Always false, so modification dates on this side are never overridden.
		/// </summary>
		public bool OverrideModificationDate
		{
			get
			{
				return false;
			}
		}

		public string GetRequests
		{
			get
			{
				return _bim360Api.Requests.LogConsolidated();
			}
		}

		/// <summary>
		/// Version and metadata hash are combined as flags: both values are treated as reliable for
		/// snapshots of this location.
		/// </summary>
		public ReliableSnapshotValues ReliableSnapshotValuesTypes
		{
			get
			{
				return new ReliableSnapshotValues(ReliableSnapshotValues.TypesOfSnapshotValues.Version | ReliableSnapshotValues.TypesOfSnapshotValues.MetadataHash);
			}
		}

        public override FileSyncLocationConsts.LocationType LocationType
        {
            get {	return FileSyncLocationConsts.LocationType.BIM360; }
        }

        #region Metadata Methods
        protected override MetadataInfo GetMetadata(IFileSync file)
        {
			return GetDocumentMetadata(file);
        }

        /// <summary>
        /// Produces a form of the metadata XML that changes only when meaningful values change.
        /// Example: &lt;Document ExportTimeStamp=".."&gt;&lt;BIM360Info&gt;&lt;Parameter
        /// Name="Version"/&gt;&lt;Parameter Name="Status"/&gt;&lt;/BIM360Info&gt;&lt;/Document&gt;
        /// becomes &lt;Document&gt;&lt;BIM360Info&gt;&lt;Parameter
        /// Name="Status"/&gt;&lt;/BIM360Info&gt;&lt;/Document&gt;. Null or empty input returns an
        /// empty string. Text that is not XML makes LoadXml throw.
        /// </summary>
        protected override string NormalizeMetadata(string metadata)
        {
			if (string.IsNullOrEmpty(metadata))
				return string.Empty;

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(metadata);

			XmlNode rootNode = doc.DocumentElement; // root node in this case Document
			if (rootNode.Attributes["ExportTimeStamp"] != null) // Remove the export timestamp as it changes each sync of a file...
				rootNode.Attributes.Remove(rootNode.Attributes["ExportTimeStamp"]);

			XmlNodeList paramNodes = doc.SelectNodes("/Document/BIM360Info/Parameter");
			// Walking from the last index down means removing a node never shifts the positions
			// still to be visited.
			for (int i = paramNodes.Count - 1; i >= 0; i--) //do this loop backwards
			{
				XmlNode node = paramNodes[i];
				var param = node.Attributes["Name"].Value;
				if (_skippedMetadataWhenNormalizing.Contains(param.ToLower()))
				{
					node.ParentNode.RemoveChild(node); // Remove this param, it changes each sync and we don't need to know that it changed for a sync...
				}
			}

			return doc.OuterXml; // Send an normalized metadata as a string, for comparison operators.
		}

        #endregion

        /// <summary>
        /// Joins the base and relative paths with one slash; for example "Project Files" and "A/B"
        /// give "Project Files/A/B". The result is whatever the folder cache reports for that path
        /// with its flag set to true.
        /// </summary>
        public bool CreateFolder(FileSyncRelativeDirectoryPath relativePath)
        {
			string path = _basePath.Path + "/" + relativePath.Path;
			return getFolderCache().FolderExists(path, true);
        }

        public override IList<IFolderSync> EnumerateFolderItems(bool recurse)
        {
			// Lists subfolders of the base folder, starting from an empty relative path. fullPath
			// joins the base path to RelativePath with no separator, so any separator must come
			// from RelativePath itself.
			var val = getFolderCache().GetFolderUtil().GetSubfolders(_projectId, _baseFolderId, "", recurse).Select(x => new BIM360SyncFolder()
			{
				name = x.Name,
				folderRelativePath = new FileSyncRelativeDirectoryPath(x.RelativePath),
				fullPath = _basePath.Path + x.RelativePath,
				childCount = -1
			}).ToList();

			LogInfo($"Enumerate Folder Items: {val.Count} : {string.Join(",",val.Select(x => x.name))}");
			return val.ToList<IFolderSync>();
		}
        public override IList<IFileSync> EnumerateItems(bool recurse)
        {
			List<SkyScraperApiModel> bim360Document = new List<SkyScraperApiModel>();

			// Enumeration needs the id resolved in the constructor. Without it, no search can be
			// scoped to the base folder.
			if (string.IsNullOrEmpty(_baseFolderId))
				throw new ApplicationException("Folder: " + _basePath.Path + " not found in Forge Data Management!");

			// Builds an unfiltered search scoped to the base folder. IncludeSubfolders follows the
			// recurse argument.
			SearchParameters searchParams = SearchParameters.getFilterByFileTypeContent("", null, false);
			searchParams.IncludeSubfolders = recurse;
			searchParams.FullFolderPathScanning = false;
			searchParams.FolderId = _baseFolderId;//Base folder uses old id format since it's a folder.

			bool success = false;
			//Work around for API. It cannot return an entire folders files due to a file limit.
			if (_basePath != null && !_projectId.StartsWith("a."))
			{
				// Used when there is a base path and the project id does not start with "a.". The
				// search is driven by the base path's segments, to get round the API's per-folder
				// file limit.
				success = getDMApi().GetModelsInProjectWithPath(bim360Document, getDMProject(), searchParams , _basePath.Split, new CurrentSkyscraperModels());
			}
			else
			{
				// Projects with "a." ids, or no base path, use the plain project-wide model search
				// instead.
				success = getDMApi().GetModelsInProject(bim360Document, getDMProject(), new CurrentSkyscraperModels(), searchParams );
			}
			if (success)
				throw new ApplicationException("Unable to get models in the project!");

			if (EnumerateWithMetadata)
			{
				// Loads metadata for every listed document in one pass. The hashes below and later
				// GetDocumentMetadata calls read from this same store.
				populateAllMetadata(bim360Document);
				if (bim360Document.Count > 0 && _metadata.AllMetadata.Count <= 0)
					 throw new Telsavia.PluginAPI.ClarityException("Did not retrieve any metadata via the API", ClarityErrorCode.CouldNotReadOrAppendDataFile, TargetErrorType.PersistentErrorOrWarning); // This is to create a folder scan warning...

			}

			// With identity mapped through metadata, files cannot be matched without metadata, so
			// an empty store is fatal. When _metadata was never populated, the null-conditional
			// makes the comparison false and this check is skipped.
			if (_metadata?.AllMetadata.Count == 0 && _identityMapping.MappingType == ProviderIdentifierMapping.UniqueIdentifierMapping.MappedMetadata)
			{
				throw new ApplicationException("No metadata found for BIM360 documents!");
			}

			// Turns each API model into a sync file. getRelativePath strips the base path, and
			// formatFullPath makes sure the full path includes it. The clarity hash is looked up
			// by the document URN only when metadata is transferred, and is empty otherwise.
			// AttachedMetadata starts empty, so GetBytes and GetFile fetch metadata on demand.
			IList<BIM360SyncFile> _bim360Docs = bim360Document.Select(x =>
			{
				return new BIM360SyncFile()
				{
					name = x.Name,
					fileRelativePath = new FileSyncRelativeFilePath(getRelativePath(x.FullName)),
					fullPath = formatFullPath(x.FullName),
					size = x.SizeL,
					modified_at = x.LastUpdated,
					version = x.VersionL,
					id = x.Id,
					AttachedMetadata = "",
					StorageLocation = x.StorageLocation,
					hashes = new HashCollection()
					{
						clarityHash = MetadataTransferType.TransferMetadata ? 
									getClarityHash(_metadata.AllMetadata, x.Urn) :
									""
					}
				};
			}).ToList();

			var results = PostEnumerateItems(_bim360Docs.ToList<IFileSync>()); //Allow post enumeration to filter the results how we want...

			LogEnumeration(results);

			// GetExistingDocumentUrn later searches this cache to find the existing document that
			// an upload should version.
			Cache.SetCache(results); //Store results in the cache for faster future lookups...

			return results;
		}

        /// <summary>
        /// Reads from the shared _metadata store, which enumeration or the bulk GetMetadata must
        /// have filled first. The retry runs only when the first read returns null. The lambda
        /// reports true while the XML is still empty, with 200 and 4000 passed as the wait
        /// settings. The returned MetadataInfo carries NormalizeMetadata for later comparisons.
        /// </summary>
        public MetadataInfo GetDocumentMetadata(IFileSync file)
		{
			string metaXML = "";
			metaXML = _metadata.GetMetadataXml(file.id,  file.name,  Convert.ToString(file.version),  file.modified_at, file.fileRelativePath.Path);

			if (metaXML == null)
			{
				ProgressiveWait.Wait(Convert.ToInt32(200), () =>
				{
					metaXML = _metadata.GetMetadataXml(file.id, file.name, Convert.ToString(file.version), file.modified_at, file.fileRelativePath.Path);// FIND CUSTOM ATTRIBUTES
					return String.IsNullOrEmpty(metaXML);
				},
				m => _logF(m,false), //Keep it as info so there is correspondence on the log... 
				"metadadata to be present for " + file.name + "'", 4000);
			}

			return new MetadataInfo(metaXML, NormalizeMetadata);
		}

        public override IDictionary<string, string> GetMetadata(IList<IFileSync> relatedFiles)
        {
			//See if there is a root cause, older methods didn't care about version of file...only checking by file, modification date and size... and never was an issue... 
			//Adding a wait in time which is higher for more files...
			int waitTimeIncreaseByNumberOfFiles = 100;
			// The delay grows with the batch size: for example, 30 files wait 3000 ms and 150
			// files would wait 15000 ms, but the cap below reduces that to 10000 ms.
			int waitTime = ( relatedFiles.Count * waitTimeIncreaseByNumberOfFiles);

			int waitLimit = 10000; //limit in case of really high file counts...
			waitTime = Math.Min(waitTime, waitLimit);

			// Blocks the calling thread for the whole wait, before any metadata request is made.
			Thread.Sleep(waitTime);
            LogInfo($"Waiting {waitTime}ms before reading metadata for {relatedFiles.Count} files");

            IDictionary<string, string> ret = new Dictionary<string, string>();

			BIM360Metadata _metadata = new BIM360Metadata(getDMApi(), _logF);
			// A fresh store is filled only for these files' ids. ToDictionary throws if two of the
			// files share an id.
			_metadata.PopulateMetadata(_projectId,_region,relatedFiles.Select(x => x.id).ToList(), relatedFiles.ToDictionary(x => x.id, x => x.description)); // Populate all the metadata and return it, need to send to set the attributes of the documemt...

			foreach (var file in relatedFiles)
			{
				// Results are keyed by relative path key, so when two files share a key only the
				// first one's XML is kept.
				if (!ret.ContainsKey(file.fileRelativePath.Key))
				{
					ret.Add(file.fileRelativePath.Key, _metadata.GetMetadataXml(file.id, file.name, Convert.ToString(file.version), file.modified_at, file.fileRelativePath.Path));
				}
			}
			// Replaces the provider's shared store, so later GetDocumentMetadata calls read this
			// batch's data rather than the enumeration's.
			this._metadata = _metadata;

			return ret;
        }

        #region Metadata as File Attributes

        /// <summary>
        /// Writes a file's source attributes onto its tip version. It resolves the parent folder,
        /// loads that folder's attribute definitions (cached for 15 minutes), checks the inputs,
        /// maps the source XML, and builds the id/value set. Returns true when nothing could be
        /// mapped or the update succeeded, and false only when the API update fails. Missing XML,
        /// URN or version id throws ClarityException.
        /// </summary>
        public override bool updateAttributesForFile(IFileSync f, IDictionary<string, string> sourceAttributeXML, ref ProviderBulkMetadataUpdateResults updateAttrResults)
		{
			Dictionary<int, string> attributesToUpdate = new Dictionary<int, string>();
			string currentFolderId = getRelativeDMFolderId(f.fileRelativePath);
			if (string.IsNullOrEmpty(currentFolderId))
				throw new ProviderException("BIM360 Folder: " + _basePath.Path + " id is not valid in cache!");

			Bim360MetadataDefinitions custAtributeDefinitions = getMetaDataMappingFromCache(currentFolderId, () =>
			{
				return getDMApi().GetMetadataUtil().GetCustomAttributeDefinitions(getDMProject().Id, currentFolderId);
			});


			// Execution continues after this, so the input checks below still run and can still
			// throw.
			if (custAtributeDefinitions.results.Count == 0)
			{
                LogInfo($"No BIM360 Custom attributes are set for the folder {f.fileRelativePath.Path}.");
                updateAttrResults.DidNotTransferProperties.Add(f.fileRelativePath.FileName);
			}
			var projectLookup = BIM360ProjectLookup.Get(_projectId,_region);
			// docUrnId is used only for the empty check below.
			string docUrnId = new IdtoUrnValidator(projectLookup).ValidateTipUrn(f.id, false);

			// The XML is keyed by the corresponding file's relative path key, meaning the key of
			// the source side that produced the metadata.
			if (!sourceAttributeXML.ContainsKey(IFileSyncHelper.GetCorrespondingRelativePath(f).Key))
				throw new ClarityException("No BIM360 attribute xml for : " + IFileSyncHelper.GetCorrespondingRelativePath(f).Key + " (" + f.id + ")!");

			if (string.IsNullOrEmpty(sourceAttributeXML[IFileSyncHelper.GetCorrespondingRelativePath(f).Key]))
				throw new ClarityException("No BIM360 attribute xml file for  : " + IFileSyncHelper.GetCorrespondingRelativePath(f).Key + " (" + f.id + ")!");


			if (string.IsNullOrEmpty(docUrnId))
				throw new ClarityException(string.Format("URN is Empty for : {0} ({1})!", f.fileRelativePath, f.id));

			if (string.IsNullOrEmpty(f.versionId))
				throw new ClarityException(string.Format("TIP version is Empty for : {0}!", f.fileRelativePath));

			// Converts the source XML into attribute name/value pairs, using the run's mapping
			// configuration.
			var xmlMapping = AttributeXMLMapper.GetEnvironmentDataFromXMLString(sourceAttributeXML[IFileSyncHelper.GetCorrespondingRelativePath(f).Key], updateAttrResults.MappingConfig, f.name);
			var folderMappingCachedDetails = CurrentFolderMappingDetails.GetFolderMappingDetails(currentFolderId, f.fileRelativePath.Path);

			if (folderMappingCachedDetails != null && folderMappingCachedDetails.ShouldLog)
			{
				LogFolderMappingDetails(f.fileRelativePath.Path, currentFolderId, xmlMapping, custAtributeDefinitions.results);
			}

			// Fills attributesToUpdate in place. The returned results hold the total and skipped
			// counts used for the messages below.
			AddAttributesResults results = AddAttributesToUpdate(custAtributeDefinitions, f, attributesToUpdate, xmlMapping, currentFolderId, folderMappingCachedDetails);


			// Nothing mappable is reported as not transferred but not as a failure, so the caller
			// does not treat it as an error.
			if (attributesToUpdate.Count == 0)
			{
				results.OutputWarnings(_logF, $"No Custom attributes on the file '{f.fileRelativePath}' can be mapped to destination.");
                updateAttrResults.DidNotTransferProperties.Add(f.fileRelativePath.FileName);
                return true; 
			}

			//https://forge.autodesk.com/en/docs/data/v2/reference/http/versions-versionId-relationships-refs-PATCH/#example-updating-custom-attribute-extension-schemas-1.0-2
			var tipVersionUrn = getFullDMFileVersionId(f);
			// The PATCH needs a full version URN. For example, a versionId without "?version=" and
			// version 3 becomes "<versionId>?version=3".
			var updatedAtributesSuccess = getDMApi().GetMetadataUtil().UpdateMetadatForVersion(getDMProject().Id, tipVersionUrn, attributesToUpdate);

			if (updatedAtributesSuccess)
			{
				// The update succeeded but some attributes were left out, so the file is still
				// listed as not fully transferred.
				if (results.SkippedSomeFiles)
				{
					results.OutputWarnings(_logF, $"{results.Skipped}/{results.Total} skipped mappings for '{f.fileRelativePath}'");
                    updateAttrResults.DidNotTransferProperties.Add(f.fileRelativePath.FileName);
                }
                else
				{
					LogInfo($"METADATA: All attributes were mapped for the file '{f.fileRelativePath}'");
					updateAttrResults.TransferProperties.Add(f.fileRelativePath.FileName);
				}
				
				return true;
			}
			return false;

		}

		/// <summary>
		/// Per-file record of how many definitions matched and which source attributes were
		/// skipped, and why. Skipped and Total are typed object and are only used in interpolated
		/// messages. SkippedSomeFiles is true when either skip list is non-empty.
		/// </summary>
		class AddAttributesResults
		{
			public enum SkippedAttributeType
			{
				NamingStandard,
				LookupMismatch,
				Other
			}

			public AddAttributesResults() { }

			public int TotalCount { get; set; }

			public bool SkippedSomeFiles { get
				{
					return  (NamingStandardSkippedAttibutes.Count > 0 || LookupMismatchSkippedAttributes.Count > 0);
				} }

			public object Skipped { get
				{
					return NamingStandardSkippedAttibutes.Count + LookupMismatchSkippedAttributes.Count;
				} }

			public object Total { get { return TotalCount; } }

			public IDictionary<string, string> NamingStandardSkippedAttibutes { get; private set; } = new Dictionary<string, string>();
			public IDictionary<string, string> LookupMismatchSkippedAttributes { get; private set; } = new Dictionary<string, string>();
			public IDictionary<int, string> AttributesToUpdate { get; private set; } = new Dictionary<int, string>();

			internal void AddUpdated(int attributeId, string attributeValue)
			{
				if (!AttributesToUpdate.ContainsKey(attributeId) )
				{
					AttributesToUpdate.Add(attributeId, attributeValue);
				}
			}

			/// <summary>
			/// A later skip for the same attribute name overwrites the earlier reason. Skips of
			/// type Other are not recorded anywhere.
			/// </summary>
			internal void AddSkipped(SkippedAttributeType typeOfSkip, string enteredAttributeName, string reasonForSkip = "Unknown")
			{
				switch (typeOfSkip)
				{
					case SkippedAttributeType.NamingStandard:
						NamingStandardSkippedAttibutes[enteredAttributeName] = reasonForSkip;
						break;
					case SkippedAttributeType.LookupMismatch:
						LookupMismatchSkippedAttributes[enteredAttributeName] = reasonForSkip;
						break;
					default:
						break;
				}
			}

			/// <summary>
			/// The starting message is logged on its own first. All skip lines are then joined into
			/// one further message. Both are logged with the flag set to true, and nothing is
			/// logged when logF is null.
			/// </summary>
			internal void OutputWarnings(Action<string, bool >logF, string startingMessage = "")
			{
				StringBuilder sb = new StringBuilder();
				if (!string.IsNullOrEmpty(startingMessage) && logF != null)
				{
					logF("METADATA: " + startingMessage , true);
				}

				if (NamingStandardSkippedAttibutes.Count > 0)
				{
					sb.AppendLine("METADATA: SKIPPED Naming Attributes. The following attributes were skipped because they are part of a naming standard and cannot be modified:");
					foreach (var kv in NamingStandardSkippedAttibutes)
					{
						sb.AppendLine("   => " + kv.Key + " : " + kv.Value);
					}
				}

				if (LookupMismatchSkippedAttributes.Count > 0)
				{
					sb.AppendLine("METADATA: SKIPPED Invalid Attribute Values: The following attributes were skipped because they did not match the defined values on the ACC/BIM 360 Folder:");
					foreach (var kv in LookupMismatchSkippedAttributes)
					{
						sb.AppendLine("   => " + kv.Key + " : " + kv.Value);
					}
				}

				if (sb.Length > 0 && logF != null)
				{
					logF(sb.ToString(), true);
				}
			}
		}

		/// <summary>
		/// Builds the id-to-value map for the PATCH in a fixed order. First comes the clarity hash,
		/// then naming standard names, fetched once per project and folder. Then each source name
		/// is matched case-insensitively against each definition. Matches with no type are ignored.
		/// Dates are converted, naming standard names and array values outside the allowed list are
		/// skipped, and everything else is added. The first value stored for a definition id wins.
		/// </summary>
		private AddAttributesResults AddAttributesToUpdate(Bim360MetadataDefinitions custAttributeDefinitions, IFileSync f, Dictionary<int, string> attributesToUpdate, Dictionary<string, string> xmlMapping, string currentFolderId, MappedDetails folderMappingCachedDetails)
		{

			AddAttributesResults results = new AddAttributesResults();

			if (custAttributeDefinitions.HasClarityHash() && //Clarityhash exists
				!string.IsNullOrEmpty(f.hashes.clarityHash)) //Has a clarity hash).
			{
				// Added first, so if a source attribute later maps to the same definition id, the
				// ContainsKey check below leaves the hash value in place.
				attributesToUpdate.Add(custAttributeDefinitions.GetClarityHashId(), f.hashes.clarityHash);
			}

			
			// Holds converted values, for example ISO dates. The original xmlMapping stays as read
			// so that conversions can be logged.
			Dictionary<string, string> xmlMappingFormatted = new Dictionary<string, string>(xmlMapping);

			List<string> _NamingStandardAttributeNamesCleaned = new List<string>();

			// An empty list is still stored for folders with no naming standards, so the folder is
			// not fetched again.
			if (!_NamingStandardAttributeNames.ContainsKey(_projectId + currentFolderId))
			{
				var folderDetails = _bim360Api.GetFolderUtil().GetFolder(_projectId, currentFolderId.ToString(), false, true);
				foreach (var namingStandardsOnFolder in folderDetails.NamingStandardIds)
				{
					var namingStandardFields = getDMApi().GetMetadataUtil().GetNamingStandardAttributeDefinitions(_projectId, namingStandardsOnFolder);


					foreach (var field in namingStandardFields.definition.fields)
					{
						_NamingStandardAttributeNamesCleaned.Add(field.name);
					}

				}

				_NamingStandardAttributeNames[_projectId + currentFolderId] = _NamingStandardAttributeNamesCleaned;

			}

			foreach (var attributeNameFromXML in xmlMapping.Keys)
			{
				foreach (var custAtributeDefinition in custAttributeDefinitions.results)
				{
					// ToUpper on both sides makes the name match case-insensitive; "status"
					// matches a definition named "Status".
					if (custAtributeDefinition.name.ToUpper() != attributeNameFromXML.ToUpper())
						continue;

					if (string.IsNullOrEmpty(custAtributeDefinition.type))
						continue; //Skip...

					// Counts every typed match, including attributes later skipped or already
					// present. This is the Total in the skip summary.
					results.TotalCount++;


					if (custAtributeDefinition.type.ToString().Equals("date", StringComparison.OrdinalIgnoreCase))
					{
						DateTime val;
						// TryParse uses the current culture. If parsing fails, the original text
						// is kept in xmlMappingFormatted and is still sent if nothing else skips
						// it.
						if (DateTime.TryParse(xmlMapping[attributeNameFromXML], out val))
						{
							string originalVal = xmlMapping[attributeNameFromXML];
							// The "o" round-trip format gives an ISO 8601 timestamp, which the
							// date attribute expects.
							string isoDate = val.ToString("o"); // Convert to ISO 8601
							xmlMappingFormatted[attributeNameFromXML] = isoDate;
							LogInfo("NOTE: changed date value from " + originalVal + " to " + isoDate + " to be ISO8601 compliant");
						}
						else
						{
							LogWarning("NOTE: Date attribute " + custAtributeDefinition.type + " had value of '" + xmlMappingFormatted[attributeNameFromXML] + "' which could not be converted to an ISO8601 date.");
						}
					}

					// Prevents a duplicate-key exception from Add. For example, if the source
					// holds both "Status" and "STATUS", both match one definition and only the
					// first is kept.
					if (!attributesToUpdate.ContainsKey(custAtributeDefinition.id))
					{
						// The naming standard check uses List.Contains with the source name
						// exactly as written, so unlike the definition match it is case-sensitive.
						if (_NamingStandardAttributeNames.ContainsKey(_projectId + currentFolderId) &&
							_NamingStandardAttributeNames[_projectId + currentFolderId].Contains(attributeNameFromXML))
						{
							results.AddSkipped(AddAttributesResults.SkippedAttributeType.NamingStandard, attributeNameFromXML, "Naming Standard Attribute");
						}
						else
						{
							if (folderMappingCachedDetails != null && folderMappingCachedDetails.ShouldLog)
							{
								_logF?.Invoke("Adding attribute update " + attributeNameFromXML + " to value " + xmlMappingFormatted[attributeNameFromXML], false);
							}
							//validate the attribute value. 
							if (custAtributeDefinition.type.ToString().Equals("array", StringComparison.OrdinalIgnoreCase) &&
								!custAtributeDefinition.arrayValues.Contains(xmlMappingFormatted[attributeNameFromXML]))
							{
								// Array (lookup) attributes accept only values exactly in
								// arrayValues, compared case-sensitively. Other values are
								// reported as lookup mismatches together with the allowed list.
								results.AddSkipped(AddAttributesResults.SkippedAttributeType.LookupMismatch, attributeNameFromXML, $"Value '{xmlMappingFormatted[attributeNameFromXML]}' is not in the valid array values defined: " + string.Join(",", custAtributeDefinition.arrayValues));
							}else
								attributesToUpdate.Add(custAtributeDefinition.id, xmlMappingFormatted[attributeNameFromXML]);
						}

					}

				}

			}
			return results;
		}

		/// <summary>
		/// Writes one info block for a folder. It lists the cached naming standard names, the
		/// source attributes with their values, and the folder's attribute definitions with any
		/// allowed values, printing "None" for each empty part.
		/// </summary>
		private void LogFolderMappingDetails(string folderPath, string currentFolderId, Dictionary<string, string> xmlMapping, List<CustomAttributeResults> custAttributeResults)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("*** Folder '" + folderPath + "' Mapping Details ***");

			// Log Naming Standard attributes (from cache)
			if (_NamingStandardAttributeNames.TryGetValue(_projectId + currentFolderId, out var namingStandardAttrs) && namingStandardAttrs.Count > 0)
			{
				sb.AppendLine($"  Naming Standards ({namingStandardAttrs.Count}): {string.Join(", ", namingStandardAttrs)}");
			}
			else
			{
				sb.AppendLine("  Naming Standards: None");
			}

			// Log source XML attributes
			if (xmlMapping != null && xmlMapping.Count > 0)
			{
				sb.AppendLine($"  Source Attributes ({xmlMapping.Count}):");
				foreach (var kv in xmlMapping)
				{
					sb.AppendLine($"    {kv.Key} = {kv.Value}");
				}
			}
			else
			{
				sb.AppendLine("  Source Attributes: None");
			}

			// Log ACC folder attribute definitions
			if (custAttributeResults != null && custAttributeResults.Count > 0)
			{
				sb.AppendLine($"  ACC Folder Attributes ({custAttributeResults.Count}):");
				foreach (var attr in custAttributeResults)
				{
					string arrayValuesStr = attr.arrayValues?.Count > 0
						? $" [values: {string.Join(", ", attr.arrayValues)}]"
						: "";
					sb.AppendLine($"    {attr.name} ({attr.type}){arrayValuesStr}");
				}
			}
			else
			{
				sb.AppendLine("  ACC Folder Attributes: None");
			}

			sb.AppendLine("*** End Folder Mapping Details ***");
			LogInfo(sb.ToString());
		}

		#endregion


		#region Remove Function

		/// <summary>
		/// Used to completely remove the file, not used by the main sync engine but used in testing and other plugins...
		/// </summary>
		/// <param name="file"></param>
		public bool FindFileAndRemove(IFileSync file)
		{
			// Resolves the model from the file id and name before deleting. No model found throws,
			// and a failed delete returns false.
			SkyScraperApiModel bimDoc = new BIM360ApiModelCreator(getDMApi(), BIM360ProjectLookup.Get(_projectId,_region), new BIM360ModelDetails(file.id, file.name), _logF).Get();
			if (bimDoc != null)
			{
				if (getDMApi().DeleteItem(bimDoc))
				{
					return true;
				}
			}
			else
			{
				throw new Telsavia.PluginAPI.ClarityException("No model found with id " + file.id + " to delete!");
			}
			return false;
		}
		#endregion

		#region Read/Write File and Bytes
		/// <summary>
		/// Downloads a file's contents into memory and attaches metadata when needed. Every
		/// exception is caught and logged, so callers get null rather than an exception.
		/// </summary>
		public override byte[] GetBytes(IFileSync file)
		{
			try
			{
				// Unzipping needs a file on disk, so these cases fail here and the catch below
				// turns that into null. Under UNZIP_ALL_EXCEPT_FOR_RVT, only names ending in
				// ".RVT" take this path.
				if ((_unzip == UnzipOptions.UNZIP_ALL) || (_unzip == UnzipOptions.UNZIP_ALL_EXCEPT_FOR_RVT && file.name.ToUpper().EndsWith(".RVT")))
				{
					throw new ApplicationException("Unable to download " + file.name + " in-memory because we need to unzip!");
				}

				// GetStorageLocation throws for zero-size files, which also ends in the catch
				// below.
				S3DownloadBytesResults downloadResults = getDMApi().GetDownloadUtil().DownloadBytes(getDMProject().Id, getDMProject().Scopes , getDMModelUrn(file.id), file.name , GetStorageLocation(file));

				//Collect metadata either on bytes or filename transfers. No parameter for this exists so do based on the nature of what is occurring . File == more than just xml metadata , Bytes == source only 
				if (MetadataTransferType.TransferMetadata && downloadResults.Success && MetadataTransferType.ReadType == SyncTransferMetadataType.TransferSingle && string.IsNullOrEmpty(file.AttachedMetadata))
				{
					// Metadata is fetched only when it is transferred one file at a time, the
					// download worked, and none is attached yet. A missing result throws, and the
					// catch then returns null for the whole download.
					var metaInfo = GetDocumentMetadata(file);
                    if (string.IsNullOrEmpty(metaInfo?.Metadata))
                    {
						throw new ProviderMetadataReadException("Unable to find BIM360 Metadata for : " + file.fileRelativePath.Key + "!");
                    }
                    else
					{
						file.AttachedMetadata = metaInfo?.Metadata;
					}
				}
                
				if (downloadResults.resultBytes == null)
				{
					_logF?.Invoke("Error downloading Bytes: " + CleanAndFormatPathToSlashType(file.fileRelativePath, PathSlashType.DirectoryPath) + " : Null byte array was returned." , true);
				}

				if (downloadResults.Success == false)
				{
                    _logF?.Invoke("Error downloading Bytes: " + CleanAndFormatPathToSlashType(file.fileRelativePath, PathSlashType.DirectoryPath) + " : Failed result from download." , true);
                }

				// A failed download returns null even if some bytes came back. Both failure
				// conditions have already been logged above.
				return downloadResults.Success ? downloadResults.resultBytes : null;
			}
			catch (Exception ex)
			{
				LogAggregate(ex, "Error downloading '" + CleanAndFormatPathToSlashType(file.fileRelativePath, PathSlashType.DirectoryPath) + "'");

				return null;
			}
		}

		/// <summary>
		/// Downloads a file to the computed destination and returns that path, or an empty string
		/// on any failure. ".ZIP" names are never unzipped, and all other files follow the
		/// configured unzip option. Item1 is the success flag and Item2 the message used in the
		/// error.
		/// </summary>
		public string GetFile(IFileSync file)
		{
            try
            {

				string destination = getFileDestination(file);
				NetworkFolderExistsOrCreateThrow(Path.GetDirectoryName(destination),"BIM360-GetFile");

				var results = getDMApi().GetDownloadUtil().DownloadItem(getDMProject().Id, getDMProject().Scopes, getDMModelUrn(file.id), destination,
					// Zip files are downloaded as they are...
					file.name.ToUpper().EndsWith(".ZIP") ? UnzipOptions.NO_UNZIP : _unzip, GetStorageLocation(file));


                if (results.Item1)
                {
                    // The same on-demand metadata rule as GetBytes: it applies only to single
                    // metadata transfers where nothing is attached yet.
                    if (MetadataTransferType.TransferMetadata && MetadataTransferType.ReadType == SyncTransferMetadataType.TransferSingle && string.IsNullOrEmpty(file.AttachedMetadata))
                    {
						var metaInfo = GetDocumentMetadata(file);
						if (string.IsNullOrEmpty(metaInfo?.Metadata))
						{
							throw new ProviderMetadataReadException("Unable to find BIM360 Metadata for : " + file.fileRelativePath.Key + "!");
						}
						file.AttachedMetadata = metaInfo?.Metadata;
					}

					return destination;
				}
                else
                {
                    // Download failed
                    throw new ApplicationException("Unable to download " + file.name + " from Forge to a local file location: " + destination + ": " + results.Item2 + "!");
                }
            }
            catch (Exception e)
			{
				LogAggregate(e, "Error downloading '" + CleanAndFormatPathToSlashType(file.fileRelativePath, PathSlashType.DirectoryPath) + "'");
				return string.Empty;
			}
		}

		/// <summary>
		/// Only files of this provider's own type carry a storage location. For any other file, or
		/// when the location is empty, an empty string is passed to the download.
		/// </summary>
		private string GetStorageLocation(IFileSync file)
		{
			BIM360SyncFile ret = file as BIM360SyncFile; //Pull from the api the storage location, it is not set...
			if (ret != null && !string.IsNullOrEmpty(ret.StorageLocation))
			{
				// A zero-size document has nothing to download, so the transfer is stopped with an
				// exception instead.
				if (ret.size == 0 )
				{
					throw new ApplicationException($"BIM360 File: {file.fileRelativePath.Path} doesn't have have file contents to transfer as it is a 0 size file!");
				}
				else
					return ret.StorageLocation;
				
			}
			return string.Empty;
		}

        /// <summary>
        /// Uploads bytes as a new document or a new version. The target path may be flattened or
        /// remapped by the options, and the folder is found or created first. The existing document
        /// URN comes from the corresponding file, or from the cache, and is empty when there is
        /// none. The returned file carries hashes of the uploaded bytes and is cached. Any error
        /// gives null.
        /// </summary>
        public override IFileSync PutBytes(byte[] data, IFileSync fileSource, DateTime? modifiedDate, TransferOptions options)
		{
			FileSyncRelativeFilePath relativeFileName = options.GetFlattenedOrMappedFilePath(fileSource.fileRelativePath);
			try
			{
				string folderId = getRelativeDMFolderIdForceCreate(relativeFileName);
				string fileName = relativeFileName.FileName;
				IFileSync correspondingExistingFile = fileSource.CorrespondingFile; //quick way to lookup existing file

				// Passing an existing model URN links the upload to that document; an empty URN is
				// passed when no existing document was found.
				TipVersion tipVersion = getDMApi().GetUploadUtil().UploadBytes(getDMProject().Id, data, folderId, UploadingDocumentDetails.GetDocumentWithKnownStatus(fileName, getDMProject().Scopes, correspondingExistingFile != null ? getDMModelUrn(correspondingExistingFile.id) : GetExistingDocumentUrn(fileSource)));
				if (tipVersion == null || String.IsNullOrEmpty(tipVersion.VersionUrn))
				{
                    LogWarning("Error Uploading Bytes: " + CleanAndFormatPathToSlashType(relativeFileName, PathSlashType.DirectoryPath) + ". No tip version created!");
                    return null;
				}

				BIM360SyncFile ret = new BIM360SyncFile()
				{
					name = tipVersion.Name,
					fileRelativePath = relativeFileName,
					fullPath = string.Format("{0}/{1}", _basePath.Path, relativeFileName),
					fileRelativePathCompare = relativeFileName,
					size = tipVersion.SizeL,
					modified_at = tipVersion.ModificationDate,
					version = tipVersion.VersionL,
					versionId = tipVersion.VersionUrn,
					id = tipVersion.Id,
					hashes = new HashCollection()
					{
						clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, data),
						quickXorHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.QUICKXOR, data)
					}
				};

				// Caching the new document lets later lookups, such as GetExistingDocumentUrn,
				// find it without another enumeration.
				Cache.PutDocument(ret);
				return ret;
			}
			catch (Exception e)
			{
				LogAggregate(e, "Error uploading '" + CleanAndFormatPathToSlashType(relativeFileName, PathSlashType.DirectoryPath) + "'");
				return null;
			}
		}

		/// <summary>
		/// This function is called to move a file from a local location to the Forge BIM360 Cloud Storage
		/// </summary>
		/// <param name="fileName">This is the local file that was downloaded from another location</param>
		public override IFileSync PutFile(string fileName, IFileSync fileSource, DateTime? modifiedDate, TransferOptions options)
		{
			// dest dir is fileSource.dest folder...
			FileSyncRelativeFilePath relativeFileName = options.GetFlattenedOrMappedFilePath(fileSource.fileRelativePath);
			// Like PutBytes, but uploads from a local file path. Failure is logged and null is
			// returned.
			try
			{
				IFileSync correspondingExistingFile = fileSource.CorrespondingFile; //quick way to lookup existing file
				string folderId = getRelativeDMFolderIdForceCreate(relativeFileName);

				// The corresponding file's id wins over the cache lookup when choosing which
				// existing document receives the new version.
				TipVersion createdUploadedFile = getDMApi().GetUploadUtil().UploadFile(getDMProject().Id, folderId, UploadingDocumentDetails.GetDocumentWithKnownStatus(fileName, 
					getDMProject().Scopes,
					correspondingExistingFile != null ? getDMModelUrn(correspondingExistingFile.id) : GetExistingDocumentUrn(fileSource)));

				if (createdUploadedFile == null || String.IsNullOrEmpty(createdUploadedFile.VersionUrn))
				{
                    LogWarning("Error Uploading File: " + CleanAndFormatPathToSlashType(relativeFileName, PathSlashType.DirectoryPath) + ". No tip version created!");
                    return null;
				}

				BIM360SyncFile ret = new BIM360SyncFile()
				{
					name = createdUploadedFile.Name,
					fileRelativePath = relativeFileName,
					fileRelativePathCompare = relativeFileName,
					fullPath = string.Format("{0}/{1}", _basePath.Path, relativeFileName),
					size = createdUploadedFile.SizeL,
					modified_at = createdUploadedFile.ModificationDate,
					version = createdUploadedFile.VersionL,
					versionId = createdUploadedFile.VersionUrn,
					id = createdUploadedFile.Id,
					hashes = new HashCollection()
					{
						clarityHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.CLARITYHASH, fileName),
						quickXorHash = ChecksumUtil.GetChecksum(HashingAlgoTypes.QUICKXOR, fileName),
					}
				};
				Cache.PutDocument(ret);
				return ret;
			}
			catch (Exception e)
			{
				LogAggregate(e, "Error uploading '" + CleanAndFormatPathToSlashType(relativeFileName, PathSlashType.DirectoryPath) + "'");
				return null;
			}
		}
		#endregion

		#region Scan File Formats Methods
		/// <summary>
		/// Uploads can be taken as bytes, a file or a stream.
		/// </summary>
		public ScanFileFormats.Format UploadScanFileFormatsSupported()
		{
			return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE | ScanFileFormats.Format.STREAM;
		}

		public ScanFileFormats.Format DownloadScanFileFormatsSupported()
		{
			// Any unzip option limits downloads to files, because GetBytes refuses the cases that
			// need unzipping.
			if ((_unzip == UnzipOptions.UNZIP_ALL) || (_unzip == UnzipOptions.UNZIP_ALL_EXCEPT_FOR_RVT))
			{
				return ScanFileFormats.Format.FILE;
			}
			else
			{
				return ScanFileFormats.Format.BYTE | ScanFileFormats.Format.FILE;
			}
		}
		#endregion


		#region Private Methods

		/// <summary>
		/// Resolves the configured base path to a folder id and sets _basePath. An empty path on an
		/// "a." project leaves a placeholder path of "". Otherwise a top folder named "project
		/// files" (any case) is chosen, else the first top folder whose name does not start with
		/// "plans". If no top folders come back, "Project Files" is used. The folder must then
		/// exist and have an id, or an ApplicationException is thrown.
		/// </summary>
		private string getBaseFolderId(string basePath)
		{

			if (BIM360CreateFolderCache.IsEmptyPath(basePath))
			{
				LogInfo("Empty Base Path in provider, determining best top folder.");

				//This is the highest directory in the project in BIM360, first project selected will be used.
				if (_projectId.StartsWith("a."))
				{
					_basePath = new BIM360Path(""); //Temporary placeholder for future path determination after getting project...
				}
				else
				{
					// getDMProject is reached here before _basePath is set, so the project it
					// caches is built with _basePath as it is at this moment.
					var project = getDMProject();
					var folders = getFolderCache().GetFolderUtil().GetTopFolders(project);
					if (folders != null && folders.Count > 0)
					{
						var projFilesFolder = folders.FirstOrDefault(x => x.Name.ToLower() == "project files");
						if (projFilesFolder != null)
						{
							LogInfo("Using FOUND 'Project Files' folder as base path.");
							_basePath = new BIM360Path(projFilesFolder.Name);
						}
						else
						{
							//For BIM360 and ACC Id Projects, default to project files.
							foreach (var topFolder in folders)
							{
								if (!topFolder.Name.ToLower().StartsWith("plans"))
								{
									LogInfo("Using first top folder '" + topFolder.Name + " as base path.");
									_basePath = new BIM360Path(topFolder.Name);
									break;
								}
							}
						}
					}
					else
					{
						LogInfo("Using default 'Project Files' folder as base path.");
						_basePath = new BIM360Path("Project Files"); //v2 apis
					}
				}


			}
			else
			{
				_basePath = new BIM360Path(basePath);
			}

			//With this structure we can see that the deepest folder must exist for the search to return values... Project Files is the root location...
			//Data Management allows sync under project files or only the contents under project files as a valid "root"... 
			if (!getFolderCache().FolderExists(BaseFolder))
			{
				throw new ApplicationException("Folder: " + BaseFolder + " not found in Forge Data Management!");
			}

			var ret = getFolderCache().GetFolderId(BaseFolder);
			if (string.IsNullOrEmpty(ret))
			{
				throw new ApplicationException("Folder: " + BaseFolder + " id is not valid!");
			}

			if (BIM360CreateFolderCache.IsEmptyPath(basePath)) //Used for auto adjustment on our side to not sync at the bottom of the project or under the "Plans" folder under the "Project Files" specific to a BIM360 hub.
			{
				// Only for an empty configured path, the auto-chosen base is marked as a root
				// folder when the project id starts with "b.". formatFullPath and getRelativePath
				// check this flag for "GROUP-" paths.
				_basePath.SetRootFolder(_projectId.StartsWith("b."));
			}

			return ret;
		}

		/// <summary>
		/// Finds the parent folder id for a file. The path is the base path, a slash, and
		/// PathWithoutFileName, with backslashes turned into slashes; for example "Project Files"
		/// and "A\B" give "Project Files/A/B". A missing folder or empty id throws
		/// ApplicationException, which getRelativeDMFolderIdForceCreate relies on.
		/// </summary>
		private string getRelativeDMFolderId(FileSyncRelativeFilePath relativeFileName)
		{
			//Get the parent folder Id to get the children for this file...
			//If the folder is a filename, strip the filename...
			string fullPath = getFullPath(_basePath, relativeFileName).Replace('\\', '/');

			if (!getFolderCache().FolderExists(fullPath, false))
				throw new ApplicationException("Folder: " + fullPath + " not found in Forge Data Management!");

			string ret = getFolderCache().GetFolderId(fullPath);
			if (string.IsNullOrEmpty(ret))
				throw new ApplicationException("Folder: " + fullPath + " id is not valid in cache!");

			return ret;
		}


		/// <summary>
		/// Tries the normal lookup first and returns at once on success. Only an
		/// ApplicationException triggers backup creation under the lock; other exceptions
		/// propagate. After creation the id is read again, and it must be non-empty.
		/// </summary>
		private string getRelativeDMFolderIdForceCreate(FileSyncRelativeFilePath relativeFileName)
		{
			//Get the parent folder Id to get the children for this file...
			//If the folder is a filename, strip the filename...

			string fullPath = getFullPath(_basePath, relativeFileName).Replace('\\', '/');

            bool ret = false;
            string folderId = "";
			try
			{
				folderId = getRelativeDMFolderId(relativeFileName);
				if (!string.IsNullOrEmpty(folderId))
				{
					return folderId;
				}
				else
					throw new ApplicationException("Folder: " + fullPath + " id is not valid in cache!");

			}catch ( ApplicationException )
			{
				LogInfo("Folder: " + fullPath + " not found in Forge Data Management but expected to be created at the beginning of sync! Attempting to create it during the upload of a file as a backup.");

				// The lock covers only the creation, so one thread at a time creates folders while
				// the others wait.
				lock (_folderCreateLock) //Wait until it is free...,Avoid creating folders that others are in the process of...
				{
					ret = getFolderCache().ForceFolderCreateIfNotExists(fullPath);
                }

				if (!ret)
					throw new ApplicationException("Failed to create folder: " + fullPath + " during upload as a backup!");

				//Call again, should be populated by now...
			}

			//Between calls, someone else may have created it, just do another anyway to make sure something happened for upload to work...
			folderId = getFolderCache().GetFolderId(fullPath);
			if (string.IsNullOrEmpty(folderId))
				throw new ApplicationException("Folder: " + fullPath + " id is not valid in cache!");

			return folderId;
		}

		/// <summary>
		/// A versionId that already contains "?version=" (in any case) is returned unchanged.
		/// Otherwise the numeric version is appended, for example "&lt;versionId&gt;?version=4".
		/// </summary>
		private string getFullDMFileVersionId(IFileSync f)//https://forge.autodesk.com/en/docs/data/v2/overview/basics/tree/#making-sure-you-have-the-file-version--tip-version-urn
		{
			if (f.versionId.ToUpper().Contains("?VERSION="))
				return f.versionId;
			else
				return $"{f.versionId}?version={f.version}";
		}

		private string getFullPath(BIM360Path basePath, FileSyncRelativeFilePath relativeFileName)
		{
			return basePath.Path + "/" + relativeFileName.PathWithoutFileName;
		}

		/// <summary>
		/// Has three cases. For a root base folder, a name starting with "GROUP-" keeps everything
		/// from its first backslash, so "GROUP-1\Docs\a.pdf" becomes "\Docs\a.pdf". A name already
		/// under the base path, compared ignoring case and slash style, is returned as it is.
		/// Anything else is prefixed with the base path and converted to forward slashes.
		/// </summary>
		private string formatFullPath(string fullName)
		{
			if (_basePath.IsRootFolder && fullName.ToUpper().StartsWith("GROUP-")) //Just index off the group, only thing that matters is the path to the first folder after "GROUP-XXXX\"
				return fullName.Substring(fullName.IndexOf('\\'));

			if (fullName.Replace('\\', '/').ToLower().StartsWith(_basePath.Path.Replace('\\', '/').ToLower()))
				return fullName;

			return (_basePath.Path + "/" + fullName).Replace('\\', '/');

		}

		private bool RemoveBasePath(string basePath, string newPath, out string newPathChanged)
		{
			// Appending a backslash ensures only whole segments match: base "Project Files\A"
			// strips "Project Files\A\b.dwg" to "b.dwg" but leaves "Project Files\AB\c.dwg" alone.
			// The comparison is case-sensitive.
			string basePathClean = basePath.TrimEnd(new char[] { '\\' }) + "\\"; //Base path shouldn't always have a leading slash...
			//To handle Project Files paths inside ApsIot BasePath configs...

			if (newPath.StartsWith(basePathClean))
			{
				newPathChanged = newPath.Substring(basePathClean.Length);
				return true;
			}

			newPathChanged = newPath;
			return false;
		}

		/// <summary>
		/// Makes a path relative to the base path. Leading separators are trimmed first. An empty
		/// base path returns the whole name. Otherwise the base path, with backslashes, is stripped
		/// as a prefix, then the root "GROUP-" rule is tried, and otherwise the segment-by-segment
		/// check in OldBasePathCheck is used.
		/// </summary>
		private string getRelativePath(string fullName)
		{
			string fullNameClean = fullName.TrimStart(new char[] { '\\', '/' });

			//is there a basePath? If its just a large "Project" folder or something then just use the full name as the path...
			if (string.IsNullOrEmpty(_basePath.Path))
				return fullNameClean;

			string basePathClean = _basePath.Path.TrimStart(new char[] { '\\', '/' }).Replace('/', '\\'); //Base path shouldn't always have a leading slash...
			string addedEntry = fullNameClean;
			if(RemoveBasePath(basePathClean, fullNameClean, out addedEntry))
			{
				return addedEntry.Trim(new char[] { '\\', '/' });
			}
			else if (_basePath.IsRootFolder && fullName.ToUpper().StartsWith("GROUP-")) //Just index off the group, only thing that matters is the path to the first folder after "GROUP-XXXX\"
				return fullName.Substring(fullName.IndexOf('\\'));

			return OldBasePathCheck(fullNameClean);
		}

		/// <summary>
		/// Walks the base path segments from last to first, stripping each one that prefixes the
		/// remaining path and is followed by a separator. For example, with segments ["Project
		/// Files", "A"] and path "A\x.dwg", "A" is stripped to give "x.dwg", and then "Project
		/// Files" does not match and is passed over. Any other segment that does not match stops
		/// the walk.
		/// </summary>
		private string OldBasePathCheck(string fullNameClean)
		{
			List<string> split = _basePath.Split.ToList();
			split.Reverse(); //Reverse the order so it doesn't rebuild the string incorrectly... Removing the end part...

			string ret = fullNameClean;

			foreach (var sp in split ?? new List<string>())
			{

				if (ret.StartsWith(sp))
				{
					string subStr = ret.Substring(sp.Length);
					if (subStr.StartsWith("\\") || subStr.StartsWith("/"))
					{
						ret = ret.Substring(sp.Length).Trim(new char[] { '\\', '/' });
					}
				}
				else if (sp.ToUpper().Trim(new char[] { '\\', '/' }) == "PROJECT FILES")
				{
					continue; // Some weird behavior with the bottom up. Only the project files needs to not run the earlier checks...
				}
				else
					break;
			}

			// Logs only real changes; a difference in case alone is not logged.
			if (fullNameClean.ToUpper() != ret.ToUpper()) //Was different, that means it adjusted the child path ...
			{
				LogInfo("Old Base Path Check: " + fullNameClean + " to " + ret);
			}

			return ret;

		}

		/// <summary>
		/// Built on first use from the API object and project, then reused for every folder lookup
		/// and creation.
		/// </summary>
		private BIM360CreateFolderCache getFolderCache()
		{
			if (_folderCache == null)
			{
				LogInfo("Initializing BIM360 Folder Cache...");
				_folderCache = new BIM360CreateFolderCache(getDMApi(), getDMProject(), _logF);
			}

			return _folderCache;
		}
		/// <summary>
		/// Documents with no metadata entry for their URN get an empty hash rather than an
		/// exception.
		/// </summary>
		private string getClarityHash(Dictionary<string, BIM360DocumentMetadata> allMetadata, string urn)
		{
			if (!allMetadata.ContainsKey(urn))
				return "";

			return allMetadata[urn].GetClarityHash();

		}
		/// <summary>
		/// Replaces the shared store with one filled for the enumerated documents. The region comes
		/// from the API project, not from _region.
		/// </summary>
		private void populateAllMetadata(IList<SkyScraperApiModel> bim360Document)
		{
			_metadata = new BIM360Metadata(_bim360Api, _logF);
			_metadata.PopulateMetadata(getDMProject().Id, getDMProject().Region, bim360Document);
		}

		/// <summary>
		/// Uses the process-wide MemoryCache, so definitions are shared between provider instances
		/// for 15 minutes from when they are stored. The key holds only the folder id, not the
		/// project id.
		/// </summary>
		private Bim360MetadataDefinitions getMetaDataMappingFromCache(string folderId, Func<Bim360MetadataDefinitions> func)
		{
			// Get a reference to the default MemoryCache instance
			var cache = MemoryCache.Default;

			var key = "BIM-FOLDER-ATTRIBUTE-DEF-" + folderId;

			// Check to see if the key is set in the cache, if set then return the cached item
			var ret = cache.Get(key) as Bim360MetadataDefinitions;
			if (ret == null)
			{
				// Get the object 
				ret = func();

				// Store data in the cache
				CacheItemPolicy cacheItemPolicy = new CacheItemPolicy
				{
					AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(15.0)
				};

				cache.Add(new CacheItem(key, ret), cacheItemPolicy);
			}
			return ret;
		}

		/// <summary>
		/// The project is built once and memoised. It uses _basePath, the project lookup and the
		/// hub values as they are on the first call.
		/// </summary>
		private SkyScraperApiProject getDMProject()
		{
			//The api may not be initialized when this is called so just check the variable that is created here...
			if (_apiProject != null)
				return _apiProject;

			BIM360ApiProjectCreator projectCreator = new BIM360ApiProjectCreator(getDMApi(), new BIM360ProjectDetails() { BasePath = _basePath, ProjLookupInfo = BIM360ProjectLookup.Get(_projectId,_region), HubName = getHubName(), HubId = getHubId() } , _logF);
			_apiProject = projectCreator.Get();

			return _apiProject;
		}

		/// <summary>
		/// Values starting with "b." or "a." are ids. For example, "b.123" gives "b.123" here and
		/// an empty name from getHubName, while "My Hub" gives an empty id here.
		/// </summary>
		private string getHubId()
		{
			if (_hubNameOrId.StartsWith("b.") || _hubNameOrId.StartsWith("a.")) //Not a name, it is an id!
				return _hubNameOrId;

			return "";
		}

		private string getHubName()
		{
			if (_hubNameOrId.StartsWith("b.") || _hubNameOrId.StartsWith("a.")) //Not a name, it is an id!
				return "";

			return _hubNameOrId;
		}

		/// <summary>
		/// Created on first use with the shared token access, log function and verbose request
		/// logging setting, then reused for every call.
		/// </summary>
		private BIM360Api getDMApi()
		{
			//The api may not be initialized when this is called so just check the variable that is created here...
			if (_bim360Api != null)
				return _bim360Api;


			_bim360Api = new BIM360Api(_oAuthTokenAccess) { DefaultLogFunction = _logF , EnableVerboseLoggingOfRequestApis = _enableVerboseLoggingOfRequestApis};

			if (_bim360Api == null)
				throw new ApplicationException("Unable to create BIM360 API object!");

			return _bim360Api;

		}

		/// <summary>
		/// Falls back to the enumeration cache when the source has no corresponding file. An empty
		/// string means no existing document was found.
		/// </summary>
		private string GetExistingDocumentUrn(IFileSync fileLookup) 
		{
			//Helps with the upgrade to FileSync 2.0 API since we can no longer lookup based on an itemId. Move to using ModelUrn where exists
			IFileSync cachedFileLkp = Cache.GetDocumentIfExisting(fileLookup);

			if (cachedFileLkp == null)
				return "";

			return getDMModelUrn(cachedFileLkp.id);

		}
		/// <summary>
		/// Converts a stored file id into the model URN form used by downloads and uploads, using
		/// this project's lookup.
		/// </summary>
		private string getDMModelUrn(string fileId)
		{
			return new IdtoUrnValidator(BIM360ProjectLookup.Get(_projectId,_region)).ValidateModelUrn(fileId, true);
		}

		#endregion


	}
}
