/*
 * Reports whether the named host's configuration refers to this machine, and returns false when no
 * configuration is found.
 */
using Clarity.DistributedTasks;

namespace Clarity.TaskServerCommon
{
    public static class HostUtility
    {
        public static bool IshostNameCurrentMachine(string hostName)
        {
            var hc = HostConfig.GetHostConfig(hostName, null);
            return hc == null ? false : hc.IsCurrentMachine();
        }
    }
}
