using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Clarity.TaskPlugInUtility
{
    /// <summary>
    /// Reads a setting from the appSettings of a plug-in's .config file, which lies beside the plug-ins.
    /// </summary>
    public static class ReadTaskConfig
    {
        public static string Read(string configFileName, string key, string defaultValue = "")
        {
            string configPath = Path.Combine(Path.GetDirectoryName(typeof(ReadTaskConfig).Assembly.Location), configFileName);
            // a plug-in loaded from a folder of its own (the Windows task service's plugins folder) has its .config beside it
            Assembly plugIn = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name + ".dll.config", configFileName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(a.Location));
            if (!File.Exists(configPath) && plugIn != null)
                configPath = Path.Combine(Path.GetDirectoryName(plugIn.Location), configFileName);
            if (!File.Exists(configPath))
                return defaultValue;

            XmlDocument config = new XmlDocument();
            config.XmlResolver = null;
            config.Load(configPath);
            foreach (XmlNode node in config.SelectNodes("/configuration/appSettings/add"))
            {
                if (string.Equals(node.Attributes["key"]?.Value, key, StringComparison.OrdinalIgnoreCase))
                    return node.Attributes["value"]?.Value ?? defaultValue;
            }
            return defaultValue;
        }

        /// <summary>The setting converted to the default's type (bool, int, ...); the default when it is missing or does not convert.</summary>
        public static T Read<T>(string configFileName, string key, T defaultValue)
        {
            string value = Read(configFileName, key, null);
            try
            {
                return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }
    }
}
