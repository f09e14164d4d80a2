using System.Configuration;
using System.Reflection;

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

    /// <summary>The appSettings of the program's configuration.</summary>
    public static class AppSettings
    {
        /// <summary>
        /// Under Mono the first HttpUtility call swaps the domain's configuration system for System.Web's, which reads no
        /// appSettings of the program. Called as a program starts: has that swap made now and puts the program's own
        /// configuration system back, so that the settings are read as configured whichever call comes first.
        /// </summary>
        public static void ReadAsConfigured()
        {
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var system = configSystem?.GetValue(null);
            System.Web.HttpUtility.UrlEncode(" ");
            configSystem?.SetValue(null, system);
        }
    }
}
