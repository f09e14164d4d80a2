/*
 * Publishes cloud models and follows their publish state. All of its checks go through
 * publishStatus, which asks the shared BIM360Api for the item's publish status and lower-cases it,
 * giving "" when no status comes back. A caller can test ModelNeedsPublish, start the job with
 * PublishModel, and poll IsPublishFinished until it reports complete.
 */
using RestSharp;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// Publishing of cloud models: their latest saved state becomes the tip version others see.
    /// </summary>
    public class BIM360Publish
    {
        private const string Complete = "complete";
        private const string Processing = "processing";
        private readonly BIM360Api _api;

        internal BIM360Publish(BIM360Api api)
        {
            _api = api;
        }

        public bool ModelNeedsPublish(SkyScraperApiModel model)
        {
            string status = publishStatus(model);
            // Any status other than complete or processing, including "" when none was read,
            // counts as needing a publish.
            return status != Complete && status != Processing;
        }

        public bool PublishModel(SkyScraperApiModel model, bool withLinks)
        {
            // withLinks picks the publish command that includes linked models; otherwise the
            // command without links is sent.
            string command = withLinks ? "commands:autodesk.bim360:C4RModelPublish" : "commands:autodesk.bim360:C4RPublishWithoutLinks";
            var response = _api.Send(Method.Post, $"data/v1/projects/{model.ProjectId}/commands", BIM360Api.Command(command, model.Urn));
            if (!response.IsSuccessful)
                _api.log($"Publish of {model.FullName} refused: {(int)response.StatusCode} {response.Content}", true);
            return response.IsSuccessful;
        }

        public bool IsPublishFinished(SkyScraperApiModel model, bool withLinks)
        {
            // Only "complete" counts as finished, so a failed job keeps returning false here.
            return publishStatus(model) == Complete;
        }

        private string publishStatus(SkyScraperApiModel model)
        {
            return _api.GetItemPublishStatus(model.ProjectId, model.Urn)?.data?.attributes?.status?.ToLower() ?? "";
        }
    }
}
