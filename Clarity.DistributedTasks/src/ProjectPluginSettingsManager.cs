/*
 * Fetches a project's plug-in settings from a central server as a string dictionary. The public
 * constructor resolves the server name to a HostConfig and throws if none is found, then hands the
 * host name and secure flag to the base REST client. Each call sends a freshly generated service
 * token header, with the project type and id as query parameters.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Clarity.DistributedTasks.Interfaces;
using Clarity.Tasks.Helpers;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// The settings that a central server keeps per project for a source plug-in (REST/ProjectPluginSettings).
    /// </summary>
    public class ProjectPluginSettingsManager : OnPremRestClientBase, IProjectPluginSettings
    {
        public ProjectPluginSettingsManager(string serverName)
            : this(HostConfig.GetHostConfig(serverName, null) ?? throw new SystemException($"Unable to find HostConfig using Server Name {serverName} to create ProjectPluginSettingsManager."))
        {
        }

        private ProjectPluginSettingsManager(HostConfig hc)
            : base(hc.HostName, hc.Secure)
        {
        }

        public Dictionary<string, string> GetProjectSettings(string projectType, string projectId)
        {
            var request = new RestRequest("/REST/ProjectPluginSettings", Method.Get);
            request.AddHeader("Token", SecurityHelper.GenerateServiceToken());
            request.AddQueryParameter("projectType", projectType);
            request.AddQueryParameter("projectId", projectId);
            var response = getRESTClient().Execute(request);
            checkResponse(nameof(GetProjectSettings), request, response, HttpStatusCode.OK);
            // A JSON body of null deserializes to null, so callers get an empty dictionary instead
            // of null. checkResponse is told that OK is the expected status.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content) ?? new Dictionary<string, string>();
        }
    }
}
