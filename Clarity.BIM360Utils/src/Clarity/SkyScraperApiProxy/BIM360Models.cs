using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Clarity.SkyScraperApiProxy
{
    public class BIM360Models
    {
        private readonly BIM360Api _api;

        internal BIM360Models(BIM360Api api)
        {
            _api = api;
        }

        /// <summary>
        /// The model with its tip version; <paramref name="modelUrn"/> may be the model's id alone, formed into the region's urn.
        /// Null when the store has no such model.
        /// </summary>
        public SkyScraperApiModel GetModelTipVersion(string projectId, string modelUrn, string region)
        {
            string urn = modelUrn.StartsWith("urn:") ? modelUrn : SkyScraperApiModel.FormatUrn(modelUrn, region);
            var page = _api.GetJson($"data/v1/projects/{projectId}/items/{Uri.EscapeDataString(urn)}");
            if (page?.One == null)
                return null;

            string tipId = (string)page.One["relationships"]?["tip"]?["data"]?["id"];
            var tip = page.included.FirstOrDefault(v => (string)v["id"] == tipId) as JObject;
            string folderId = (string)page.One["relationships"]?["parent"]?["data"]?["id"];
            return SkyScraperApiModel.FromJson(projectId, page.One, tip, folderId, "");
        }
    }
}
