/*
 * Reads and writes document attributes through the document service. Every route is built by
 * docs(), which turns the project id into its guid with IdValidator. Each method sends its
 * requests through the shared BIM360Api. The read methods pass each answer through ThrowIfFailed
 * before parsing it. The attribute update only logs a failed answer and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.BIM360Utils.Validator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// Document attributes (title, number, custom attributes) through the document service, addressed by the project's guid.
    /// </summary>
    public class BIM360MetadataHelper
    {
        private readonly BIM360Api _api;

        internal BIM360MetadataHelper(BIM360Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Attributes of the tip versions of up to 50 files.
        /// </summary>
        public BIM360MetadataGetResponse GetMetadata(string projectId, IList<string> urns)
        {
            // The urns go in one batch request, so the whole list costs a single call.
            var response = _api.Send(Method.Post, docs(projectId) + "/versions:batch-get", new JObject { ["urns"] = new JArray(urns) }, "application/json");
            BIM360Api.ThrowIfFailed(response, "Metadata of " + urns.Count + " file(s)");
            return JsonConvert.DeserializeObject<BIM360MetadataGetResponse>(response.Content);
        }

        public Bim360MetadataDefinitions GetCustomAttributeDefinitions(string projectId, string folderId)
        {
            var definitions = new Bim360MetadataDefinitions();
            // Definitions are read in pages of 200. For example, 450 definitions take three
            // requests (200, 200, 50). With exactly 400, a fourth request returns an empty page,
            // and that ends the loop.
            for (int offset = 0; ; offset += 200)
            {
                var response = _api.Send(Method.Get, $"{docs(projectId)}/folders/{Uri.EscapeDataString(folderId)}/custom-attribute-definitions?limit=200&offset={offset}");
                BIM360Api.ThrowIfFailed(response, "Custom attributes of folder " + folderId);
                var page = JsonConvert.DeserializeObject<Bim360MetadataDefinitions>(response.Content);
                // A missing results list adds nothing; the next line then ends the loop.
                definitions.results.AddRange(page?.results ?? new List<CustomAttributeResults>());
                if (page?.results == null || page.results.Count < 200)
                    return definitions;
            }
        }

        /// <summary>
        /// Sets the custom attributes (id, value) of a version; a lineage urn with "?version=" names the version too.
        /// </summary>
        public bool UpdateMetadatForVersion(string projectId, string versionUrn, Dictionary<int, string> attributes)
        {
            // A lineage urn is rewritten into the version's file urn, and any "?version=" suffix
            // is kept. For example, "urn:x:dm.lineage:Y?version=3" becomes
            // "urn:x:fs.file:vf.Y?version=3". A urn without ":dm.lineage:" is sent unchanged.
            string version = versionUrn.Replace(":dm.lineage:", ":fs.file:vf.");
            // Each dictionary entry becomes one {id, value} object in a single batch update.
            var body = new JArray(attributes.Select(a => new JObject { ["id"] = a.Key, ["value"] = a.Value }));
            var response = _api.Send(Method.Post, $"{docs(projectId)}/versions/{Uri.EscapeDataString(version)}/custom-attributes:batch-update", body, "application/json");
            // A refused update is logged with its status and body and reported as false, with no
            // exception.
            if (!response.IsSuccessful)
                _api.log($"Unable to update the attributes of {versionUrn}: {(int)response.StatusCode} {response.Content}", true);
            return response.IsSuccessful;
        }

        public Bim360NamingStandard GetNamingStandardAttributeDefinitions(string projectId, string namingStandardId)
        {
            // The naming standard id goes into the route as given, without escaping.
            var response = _api.Send(Method.Get, $"{docs(projectId)}/naming-standards/{namingStandardId}");
            BIM360Api.ThrowIfFailed(response, "Naming standard " + namingStandardId);
            return JsonConvert.DeserializeObject<Bim360NamingStandard>(response.Content);
        }

        private static string docs(string projectId)
        {
            return "bim360/docs/v1/projects/" + IdValidator.GetProjectGuid(projectId);
        }
    }
}
