/*
 * Reads and writes a tenant's named values at the cloud's /KeyValueStore/{key} resource. Each call
 * signs in again for the stored server and server type, sends the result as a bearer token, and
 * has checkResponse judge the status against the codes it accepts. Reads return the raw response
 * body; writes send the given body as JSON.
 */
using System.Net;
using Clarity.DistributedTasks.Interfaces;
using RestSharp;

namespace Clarity.DistributedTasks.ClarityCloud
{
    /// <summary>
    /// Named values that the cloud keeps for a tenant.
    /// </summary>
    internal class CloudKeyValueStoreManager : CloudRestClientBase, IKeyValueStoreManager
    {
        private readonly string _server;
        private readonly TaskManagerConsts.TaskServerProcessingTypes _serverType;

        private CloudKeyValueStoreManager(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            _server = server;
            _serverType = serverType;
        }

        /// <summary>
        /// The factory hands the manager out only through its interface.
        /// </summary>
        public static IKeyValueStoreManager GetCloudKeyValueStoreManager(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            return new CloudKeyValueStoreManager(server, serverType);
        }

        public string GetKeyValueStore(string key)
        {
            // The key goes into the path as it is given, with no escaping done here.
            var request = new RestRequest($"/KeyValueStore/{key}", Method.Get);
            request.AddHeader("Authorization", $"Bearer {signIn(_server, _serverType)}");
            var response = getRESTClient().Execute(request);
            checkResponse("GetKeyValueStore", request, response, HttpStatusCode.OK);
            // The body is returned as raw text, with no deserialization.
            return response.Content;
        }

        public void SetKeyValueStore(string key, string body)
        {
            var request = new RestRequest($"/KeyValueStore/{key}", Method.Put);
            request.AddHeader("Authorization", $"Bearer {signIn(_server, _serverType)}");
            request.AddStringBody(body, DataFormat.Json);
            var response = getRESTClient().Execute(request);
            // A write accepts either 200 or 204 as success.
            checkResponse("SetKeyValueStore", request, response, HttpStatusCode.OK, HttpStatusCode.NoContent);
        }
    }
}
