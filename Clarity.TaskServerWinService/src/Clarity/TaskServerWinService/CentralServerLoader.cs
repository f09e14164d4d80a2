using Clarity.DistributedTasks;
using System.Linq;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// The task server configuration and the central server's address taken from it.
    /// </summary>
    internal static class CentralServerLoader
    {
        /// <returns>The configuration, or null when it is missing or can't be read.</returns>
        internal static TaskConfiguration readTaskServiceConfig()
        {
            try
            {
                return TaskConfiguration.Read();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The central administrator's address, over https when the host's entry says it is secure.
        /// </summary>
        internal static string GetServerURI(TaskConfiguration config, string centralServer)
        {
            var secure = config?.HostConfigs.FirstOrDefault(h => h.IsSameMachine(centralServer, true))?.Secure ?? false;
            return string.Format("{0}//{1}/CentralAdministrator", secure ? "https:" : "http:", centralServer);
        }
    }
}
