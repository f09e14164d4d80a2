using System.Net;
using Clarity.DistributedTasks;
using RestSharp;

namespace Clarity
{
    /// <summary>
    /// A central server's global task-server settings (REST/GlobalSettings): publishing this task server's settings
    /// for the other task servers that use the global settings.
    /// </summary>
    internal class CentralizedSettingsService : OnPremRestClientBase
    {
        public CentralizedSettingsService(string server, bool secure) : base(server, secure)
        {
        }

        public bool PublishSettings(string json)
        {
            var request = new RestRequest("/REST/GlobalSettings", Method.Put);
            request.AddHeader("Token", ClarityTaskService.SecurityHelper.GenerateServiceToken());
            request.AddStringBody(json, DataFormat.Json);
            var response = getRESTClient().Execute(request);
            return response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent;
        }
    }
}
