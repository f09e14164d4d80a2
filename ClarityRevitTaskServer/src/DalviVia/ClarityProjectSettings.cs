using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;

namespace DalviVia
{
    internal static class ClarityProjectSettings
    {
        /// <summary>
        /// Adds the global settings of the task's Clarity project to the task as parameters; a parameter the
        /// task already has keeps its own value.
        /// </summary>
        internal static void InjectClarityProjectParameters(Task t, IServerSettings settings)
        {
            if (settings == null || string.IsNullOrEmpty(t.ClarityProjectId))
            {
                return;
            }

            var projectSettings = settings.LookupClarityProjectSettings(t.ClarityProjectId);
            if (projectSettings == null)
            {
                return;
            }

            foreach (var setting in projectSettings)
            {
                if (!t.Parameters.Any(p => string.Equals(p.Name, setting.Key, System.StringComparison.OrdinalIgnoreCase)))
                {
                    t.AddTempParam(setting.Key, setting.Value);
                }
            }
        }
    }
}
