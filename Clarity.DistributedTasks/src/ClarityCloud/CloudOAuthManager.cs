/*
 * Fetches and refreshes OAuth tokens that the cloud keeps under /OAuth/{oAuthType}, either for the
 * tenant or for one project. The tenant-level methods pass a null project id to the project-level
 * ones. Those add the projectExternalId query parameter only when the id is not empty, so null and
 * "" both ask for the tenant's token. Each request signs in again for the stored server and type
 * and carries the resulting bearer token.
 */
using System.Net;
using Clarity.DistributedTasks.ClarityCloud.Models;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.DistributedTasks.ClarityCloud
{
    /// <summary>
    /// OAuth tokens that the cloud keeps for a tenant (or one of its projects).
    /// </summary>
    internal class CloudOAuthManager : CloudRestClientBase, IOAuthManager
    {
        private readonly string _server;
        private readonly TaskManagerConsts.TaskServerProcessingTypes _serverType;

        private CloudOAuthManager(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            _server = server;
            _serverType = serverType;
        }

        public static IOAuthManager GetOAuthManager(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            return new CloudOAuthManager(server, serverType);
        }

        public OAuthToken GetOAuthToken(string oAuthType)
        {
            // A null project id leaves out the query parameter, which selects the tenant-level
            // token.
            return GetOAuthTokenForProject(null, oAuthType);
        }

        public OAuthToken GetOAuthTokenForProject(string projectId, string oAuthType)
        {
            var request = new RestRequest($"/OAuth/{oAuthType}", Method.Get);
            request.AddHeader("Authorization", $"Bearer {signIn(_server, _serverType)}");
            if (!string.IsNullOrEmpty(projectId))
                request.AddQueryParameter("projectExternalId", projectId);
            var response = getRESTClient().Execute(request);
            checkResponse("GetOAuthToken", request, response, HttpStatusCode.OK);
            // The body is read in the cloud's token shape and converted to the OAuthToken type the
            // interface returns.
            return JsonConvert.DeserializeObject<CloudOAuthToken>(response.Content).convertToOAuthToken();
        }

        public bool RefreshOAuthToken(string oAuthType)
        {
            return RefreshOAuthTokenForProject(null, oAuthType);
        }

        public bool RefreshOAuthTokenForProject(string projectId, string oAuthType)
        {
            // A refresh is a PUT on the token's Refresh sub-resource; its response body is not
            // read.
            var request = new RestRequest($"/OAuth/{oAuthType}/Refresh", Method.Put);
            request.AddHeader("Authorization", $"Bearer {signIn(_server, _serverType)}");
            if (!string.IsNullOrEmpty(projectId))
                request.AddQueryParameter("projectExternalId", projectId);
            var response = getRESTClient().Execute(request);
            checkResponse("RefreshOAuthToken", request, response, HttpStatusCode.OK);
            // This method never returns false itself; the result is true whenever checkResponse
            // returns.
            return true;
        }
    }
}
