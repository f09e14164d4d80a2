/*
 * Fetches a model's worksets from a central server's REST endpoint and turns the JSON reply into
 * Workset objects. Instances come only from GetWorksetManager, which looks up the server's host
 * name and secure flag through HostConfig. GetWorksets then sends one GET with a service token
 * header and the project and model as query parameters. It checks the response against OK through
 * the base class before it deserializes the body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.Tasks.Helpers;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// The worksets that a central server knows for a model (REST/Workset).
    /// </summary>
    public class WorksetManager : OnPremRestClientBase, IWorksetManager
    {
        private WorksetManager(string server, bool secure)
            : base(server, secure)
        {
        }

        public static IWorksetManager GetWorksetManager(string serverName)
        {
            var hc = HostConfig.GetHostConfig(serverName, null);
            // A missing configuration throws rather than returning null.
            if (hc == null)
                throw new SystemException($"Unable to find HostConfig using Server Name {serverName} to create WorksetManager.");
            return new WorksetManager(hc.HostName, hc.Secure);
        }

        public IList<Workset> GetWorksets(string projectExternalId, string modelName)
        {
            if (string.IsNullOrEmpty(projectExternalId))
            {
                log("No clarity project id available to get worksets for model " + modelName);
                // Returns null, not an empty list, and sends no request at all.
                return null;
            }

            var request = new RestRequest("/REST/Workset", Method.Get);
            request.AddHeader("Token", SecurityHelper.GenerateServiceToken());
            request.AddQueryParameter("projectExternalId", projectExternalId);
            request.AddQueryParameter("modelName", modelName);
            var response = getRESTClient().Execute(request);
            checkResponse(nameof(GetWorksets), request, response, HttpStatusCode.OK);
            return JsonConvert.DeserializeObject<List<Workset>>(response.Content);
        }
    }
}
