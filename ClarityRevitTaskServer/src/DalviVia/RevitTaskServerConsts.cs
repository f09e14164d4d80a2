using System.IO;
using Clarity.DistributedTasks;

namespace DalviVia
{
    internal static class RevitTaskServerConsts
    {
        /// <summary>
        /// The task server's program-data folder, which holds ClarityTaskService.config and the IPC folder.
        /// </summary>
        internal static string getConfigurationDirectory()
        {
            return Path.GetDirectoryName(TaskConfiguration.DefaultFile);
        }
    }
}
