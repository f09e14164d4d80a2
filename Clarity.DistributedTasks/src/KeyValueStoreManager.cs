/*
 * Reads and writes named values on a central server over REST. A static factory resolves the
 * server's host configuration, then each call builds a request to /REST/KeyValueStore/{key} with a
 * freshly generated service token header and checks the status of the response.
 */
using System;
using System.Net;
using Clarity.DistributedTasks.Interfaces;
using Clarity.Tasks.Helpers;
using RestSharp;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// Named values that a central server keeps (REST/KeyValueStore).
    /// </summary>
    public class KeyValueStoreManager : OnPremRestClientBase, IKeyValueStoreManager
    {
        /// <summary>
        /// Private, so instances come only from GetKeyValueStoreManager.
        /// </summary>
        private KeyValueStoreManager(string server, bool secure)
            : base(server, secure)
        {
        }

        public static IKeyValueStoreManager GetKeyValueStoreManager(string serverName)
        {
            // Passes no logger, so a missing host is reported only by the exception below.
            var hc = HostConfig.GetHostConfig(serverName, null);
            if (hc == null)
                throw new SystemException($"Unable to find HostConfig using Server Name {serverName} to create KeyValueStoreManager.");
            // Uses the configured HostName, which may be the full name even when serverName was
            // the short one.
            return new KeyValueStoreManager(hc.HostName, hc.Secure);
        }

        public string GetKeyValueStore(string key)
        {
            var request = new RestRequest($"/REST/KeyValueStore/{key}", Method.Get);
            request.AddHeader("Token", SecurityHelper.GenerateServiceToken());
            var response = getRESTClient().Execute(request);
            checkResponse("GetKeyValueStore", request, response, HttpStatusCode.OK);
            // Returns the raw response body; only 200 is listed as acceptable.
            return response.Content;
        }

        public void SetKeyValueStore(string key, string body)
        {
            var request = new RestRequest($"/REST/KeyValueStore/{key}", Method.Put);
            request.AddHeader("Token", SecurityHelper.GenerateServiceToken());
            request.AddStringBody(body, DataFormat.Json);
            var response = getRESTClient().Execute(request);
            checkResponse("SetKeyValueStore", request, response, HttpStatusCode.OK, HttpStatusCode.NoContent);
        }
    }
}
