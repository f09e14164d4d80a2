using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.DistributedTasks.ClarityCloud
{
    /// <summary>
    /// Server settings of a cloud task server: the server's settings and a project's settings of a
    /// category come from the cloud.
    /// </summary>
    internal class CloudSettingsMgr : CloudRestClientBase, IServerSettings
    {
        private readonly string _server;
        private readonly TaskManagerConsts.TaskServerProcessingTypes _serverType;

        internal CloudSettingsMgr(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            _server = server;
            _serverType = serverType;
        }

        /// <summary>
        /// The server's settings of the category, as the cloud hands them out.
        /// </summary>
        public IList<SystemSetting> GetServerSettings(string category, bool logAsError = true)
        {
            return get("LookupServerSettings", $"/Settings/server/{category}").Select(s => new SystemSetting(s.Key, s.Value)).ToList();
        }

        /// <summary>
        /// A server setting of the SYSTEM category; null when the server has none.
        /// </summary>
        public string LookupServerSetting(string name)
        {
            return GetServerSettings("SYSTEM").FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        public bool LookupServerSettingBool(string name, bool defaultValue)
        {
            var value = LookupServerSetting(name);
            return string.IsNullOrEmpty(value) ? defaultValue : new[] { "YES", "TRUE", "1" }.Contains(value.ToUpper());
        }

        /// <summary>
        /// The values of the named settings of the project's category, in the order of the names (null for
        /// a setting the project does not have); a name ending in '*' is a secret, which the cloud keeps
        /// under the name without the '*' and hands out decrypted.
        /// </summary>
        public string[] LookupProjectSettings(string projectId, string category, string[] names)
        {
            var settings = get("LookupProjectSettings", $"/Settings/project/{projectId}/{category}");
            return names.Select(n => settings.TryGetValue(n.TrimEnd('*'), out var value) ? value : null).ToArray();
        }

        /// <summary>
        /// The project's own settings: its category Clarity.
        /// </summary>
        public Dictionary<string, string> LookupClarityProjectSettings(string projectId)
        {
            return get("LookupClarityProjectSettings", $"/Settings/project/{projectId}/Clarity");
        }

        // The settings at the cloud's address, names and values, the names in any case.
        private Dictionary<string, string> get(string operation, string resource)
        {
            var request = new RestRequest(resource, Method.Get);
            request.AddHeader("Authorization", $"Bearer {signIn(_server, _serverType)}");
            var response = getRESTClient().Execute(request);
            checkResponse(operation, request, response, HttpStatusCode.OK);
            return new Dictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content) ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
        }

        public string ParseServerUrl(Task t, string pattern)
        {
            var project = t.Parameters.FirstOrDefault(p => p.Name.ToLower() == "clarity.projectexternalid");
            return project == null ? pattern : pattern.Replace("{Project}", project.Value);
        }
    }
}
