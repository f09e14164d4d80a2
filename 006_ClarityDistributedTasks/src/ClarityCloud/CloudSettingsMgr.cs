using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;

namespace Clarity.DistributedTasks.ClarityCloud
{
    /// <summary>
    /// Server settings of a cloud task server: the cloud hands out none, so every lookup gives
    /// its default.
    /// </summary>
    internal class CloudSettingsMgr : IServerSettings
    {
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

        public string[] LookupProjectSettings(string projectId, string category, string[] names)
        {
            return new string[names?.Length ?? 0];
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
