/*
 * Fetches BIM 360 document metadata for a set of model URNs and turns single entries into XML.
 * PopulateMetadata normalizes URNs through a validator, requests metadata in batches, attaches
 * caller-supplied descriptions and stores the results in AllMetadata. It must run before
 * GetMetadataXml or GetMetadataFile, which use the validator it creates. Those two find an entry
 * by normalized URN, convert it with the Copy extension and build the XML through BIM360DocsXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.BIM360Utils.Models;
using Clarity.SkyScraperApiProxy;
using Clarity.SysUtils;

namespace Clarity.BIM360Utils.Metadata
{
    internal static class Bim360Extension
    {
        /// <summary>
        /// Turns API metadata into export form and replaces null or empty strings with empty ones,
        /// except description, which is copied as is. It splits the name, so "Plan.rvt" gives
        /// "Plan" and ".rvt", and it always creates the approval status object.
        /// </summary>
        internal static BIM360DocumentTaskMetadata Copy(this BIM360DocumentMetadata md)
        {
            var customAttributes = new List<BIM360CustomAttribute>();
            if (md.customAttributes != null)
            {
                foreach (var att in md.customAttributes)
                {
                    customAttributes.Add(new BIM360CustomAttribute()
                    {
                        id = att.id,
                        name = string.IsNullOrEmpty(att.name) ? "" : att.name,
                        type = string.IsNullOrEmpty(att.type) ? "" : att.type,
                        value = string.IsNullOrEmpty(att.value) ? "" : att.value
                    });
                }
            }
            return new BIM360DocumentTaskMetadata()
            {
                name = string.IsNullOrEmpty(md.name) ? "" : md.name,
                title = string.IsNullOrEmpty(md.title) ? "" : md.title,
                number = string.IsNullOrEmpty(md.number) ? "" : md.number,
                nameWithoutExtension = string.IsNullOrEmpty(md.name) ? "" : Path.GetFileNameWithoutExtension(md.name),
                extension = string.IsNullOrEmpty(md.name) ? "" : Path.GetExtension(md.name),
                revisionNumber = md.revisionNumber,
                description = md.description,
                approvalStatus = new BIM360ApprovalStatus()
                {
                    label = md.approvalStatus != null && !string.IsNullOrEmpty(md.approvalStatus.label) ? md.approvalStatus.label : "",
                    value = md.approvalStatus != null && !string.IsNullOrEmpty(md.approvalStatus.value) ? md.approvalStatus.value : ""
                },
                customAttributes = customAttributes
            };
        }
    }

    public class BIM360Metadata
    {
        readonly BIM360Api _bim360Api;
        readonly Action<string, bool> _logF;
        /// <summary>
        /// Created by PopulateMetadata for the project and region given there.
        /// </summary>
        IdtoUrnValidator _urnValidator;
        public BIM360Metadata(BIM360Api api,  Action<string, bool> logF)
        {
            _bim360Api = api;
            _logF = logF;
            // Starts empty so lookups miss rather than hit a null map.
            AllMetadata = new Dictionary<string, BIM360DocumentMetadata>();
        }

        /// <summary>
        /// Main method to retrieve metadata for all Autodesk documents provided.
        /// </summary>
        public bool PopulateMetadata(string projectId, string projectRegion, IList<SkyScraperApiModel> documents)
        {
            _urnValidator = new IdtoUrnValidator(BIM360ProjectLookup.Get(projectId, projectRegion));
            // Replaces earlier results rather than merging with them. ToDictionary throws on a
            // repeated URN, so the documents must have distinct URNs.
            AllMetadata = getMetadataFromBIM360(projectId, documents.Select(d => d.Urn).ToList(),
                                                documents.ToDictionary(d => d.Urn, d => d.Description));
            return true;
        }

        /// <summary>
        /// Main method to retrieve metadata for all Autodesk documents provided.
        /// </summary>
        public bool PopulateMetadata(string projectId, string projectRegion, IList<string> documentUrns, IDictionary<string, string> documentDescriptions)
        {
            _urnValidator = new IdtoUrnValidator(BIM360ProjectLookup.Get(projectId, projectRegion));
            AllMetadata = getMetadataFromBIM360(projectId, documentUrns, documentDescriptions);
            return true;
        }

        /// <summary>
        /// Keyed by the itemUrn that each result reports.
        /// </summary>
        public Dictionary<string, BIM360DocumentMetadata> AllMetadata { get; private set; }
        /// <summary>
        /// Retreive metadata for tasks in chunks of 50, which is the most files supported by GetMetadata api
        /// </summary>
        Dictionary<string, BIM360DocumentMetadata> getMetadataFromBIM360(string projectId, IList<string> documentUrns,
                                            IDictionary<string, string> documentDescription)
        {
            // Null or empty input returns an empty map without logging or API calls.
            if (documentUrns == null || documentUrns.Count == 0)
                return new Dictionary<string, BIM360DocumentMetadata>();
            _logF($"Retrieving ACC/BIM metadata for {documentUrns.Count} file(s).", false);
            var retval = new Dictionary<string, BIM360DocumentMetadata>();
            // URNs are normalized without throwing and split into batches of 50, so 120 URNs give
            // batches of 50, 50 and 20, which means three API calls.
            var chunks = EnumerableUtils.Chunks(documentUrns.Select(d => _urnValidator.ValidateModelUrn(d, false)).ToList(), 50);
            // Description keys are normalized the same way so they match the result itemUrns; when
            // two keys normalize alike, the first value is kept.
            documentDescription = documentDescription?.GroupBy(kv => _urnValidator.ValidateModelUrn(kv.Key, false)).ToDictionary(g => g.Key, g => g.First().Value);
            int cntr = 0;
            var totNum = chunks.ToList().Count;
            IList<string> noDescription = new List<string>();
            foreach (var oneChunkList in chunks)
            {
                var l = oneChunkList.ToList();
                // Per-batch progress is logged only when there is more than one batch.
                if (totNum > 1)
                    _logF($"Retrieving ACC/BIM metadata for {++cntr} chunk of {l.Count} files(s)", false);
                var meta = _bim360Api.GetMetadataUtil().GetMetadata(projectId, l);
                if (meta != null)
                {
                    // API errors are logged with the flag set but do not stop processing of the
                    // batch's results.
                    if (meta.errors != null && meta.errors.Count > 0)
                    {
                        foreach (var err in meta.errors)
                        {
                            _logF("NOTE: error retrieving ACC/BIM metadata for: " + err.title + " " + err.code + " details: " + err.detail, true);
                        }
                    }
                    if (meta.results != null)
                    {
                        foreach (var r in meta.results)
                        {
                            // With a description map, a result whose URN it lacks is recorded in
                            // noDescription and keeps the API description, while every other
                            // result takes the supplied one. Without a map, the API descriptions
                            // stand.
                            if (documentDescription != null && !documentDescription.ContainsKey(r.itemUrn))
                                noDescription.Add(r.name + " / " + r.itemUrn);
                            else if (documentDescription != null)
                                r.description = documentDescription[r.itemUrn];
                            // A URN returned twice keeps its last result.
                            retval[r.itemUrn] = r;
                        }
                    }
                    _logF($"Found ACC/BIM metadata for {l.Count} files..", false);
                }
                else
                    _logF($"ACC/BIM metadata results are null for for {cntr} chunk of {l.Count} files(s)?", false);
            }
            _logF($"Found {noDescription.Count} ACC/BIM description values in metadata for {retval.Count} files.", false);
            _logF($"Returning ACC/BIM metadata for {retval.Count} files..", false);
            return retval;
        }

        /// <summary>
        /// Returns a string containing metadata for a Autodesk file.
        /// </summary>
        public string GetMetadataXml(string urn, string name, string version, DateTime lastUpdated, string folderPath)
        {
            // The URN is normalized the same way as the keys stored by PopulateMetadata so that
            // the lookup matches.
            var v = _urnValidator.ValidateModelUrn(urn, false);
            if (!AllMetadata.ContainsKey(v))
            {
                _logF("NOTE: No ACC/BIM 360 metadata existed for file: " + name + " / " + urn, false);
                return null;
            }
            var meta = AllMetadata[v];
            // Returns the XML as a string without saving it; Title is the display name passed in.
            var xml = BIM360DocsXml.GetBIM360MetadataXml(folderPath, meta.Copy(), new BIM360MetadataOnDocument() { Version = version, LastUpdated = lastUpdated }, name);
            return xml.OuterXml;
        }

        /// <summary>
        /// Saves metadata for a Autodesk file next to the downloaded file and returns the path of the saved file.
        /// </summary>
        public string GetMetadataFile(SkyScraperApiModel doc, string downloadedFile, string tmpFolder)
        {
            var v = _urnValidator.ValidateModelUrn(doc.Urn, false);
            if (!AllMetadata.ContainsKey(v))
            {
                _logF("NOTE: No ACC/BIM metadata existed for file: " + doc.Name + " / " + doc.Urn, false);
                return null;
            }
            var meta = AllMetadata[v];
            // Here Title is the full path of the downloaded file.
            var xml = BIM360DocsXml.GetBIM360MetadataXml(doc.FolderPath, meta.Copy(),
                                                         new BIM360MetadataOnDocument() { Version = doc.Version, LastUpdated = doc.LastUpdated }, downloadedFile);
            var path = Path.GetDirectoryName(downloadedFile);
            var file = Path.GetFileName(downloadedFile);
            // The metadata file sits beside the download with .xml appended, so C:\work\A.rvt
            // gives C:\work\A.rvt.xml; XmlDocument.Save overwrites any existing file.
            var dest = Path.Combine(path, file + ".xml");
            _logF("Saving metadata file to: " + dest, false);
            xml.Save(dest);
            return dest;
        }
    }
}
