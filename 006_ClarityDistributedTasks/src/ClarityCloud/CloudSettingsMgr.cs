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
    /// Server settings of a cloud task server: the cloud hands out no server settings, so those
    /// lookups give their default; a project's settings of a category come from the cloud.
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

        public IList<SystemSetting> GetServerSettings(string category, bool logAsError = true)
        {
            return new List<SystemSetting>();
        }

        public string LookupServerSetting(string name)
        {
            return null;
        }

        public bool LookupServerSettingBool(string name, bool defaultValue)
        {
            return defaultValue;
        }

        /// <summary>
        /// The values of the named settings of the project's category, in the order of the names (null for
        /// a setting the project does not have); a name ending in '*' is a secret, which the cloud keeps
        /// under the name without the '*' and hands out decrypted.
        /// </summary>
        public string[] LookupProjectSettings(string projectId, string category, string[] names)
        {
            var request = new RestRequest($"/Settings/project/{projectId}/{category}", Method.Get);
            request.AddHeader("Authorization", $"Bearer {signIn(_server, _serverType)}");
            var response = getRESTClient().Execute(request);
            checkResponse("LookupProjectSettings", request, response, HttpStatusCode.OK);
            var settings = new Dictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content) ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
            return names.Select(n => settings.TryGetValue(n.TrimEnd('*'), out var value) ? value : null).ToArray();
        }

        public Dictionary<string, string> LookupClarityProjectSettings(string projectId)
        {
            return new Dictionary<string, string>();
        }

        public string ParseServerUrl(Task t, string pattern)
        {
            var project = t.Parameters.FirstOrDefault(p => p.Name.ToLower() == "clarity.projectexternalid");
            return project == null ? pattern : pattern.Replace("{Project}", project.Value);
        }
    }
}
