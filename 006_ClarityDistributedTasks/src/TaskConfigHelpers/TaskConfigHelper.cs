using System.Configuration;

namespace Clarity.DistributedTasks.TaskConfigHelpers
{
    internal class TaskConfigHelper
    {
        /// <summary>
        /// A value from the appSettings of the program's configuration, or, inside a host program
        /// whose add-in keeps its own .dll.config, from that file.
        /// </summary>
        internal string Get(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(value) && Telsavia.DllConfig.FileName != null)
            {
                value = Telsavia.DllConfig.GetValue(key, null);
            }
            return value;
        }
    }
}
