using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Reflection;

#pragma warning disable IDE0009 // Member access should be qualified.


namespace Clarity.AutoCADPlugins
{
    /// <summary>
    /// Overrides existing Parameter Config with settings in Clarity.AutoCADPlugins.dll.config
    /// </summary>
    public class ConfigXmlModifier
    {
        /// <summary>
        /// Overrides given config parameter with value in config file for overriding and returns the modified config value
        /// </summary>
        /// <param name="config">Config to modify</param>
        /// <param name="parameterName">name of Parameter which needs to be changed</param>
        /// <param name="appsettingName">key name in Clarity.AutoCADPlugins.dll.config with comma separated string values</param>
        public static void Replace(ref string config, string parameterName, string appsettingName)
        {
            try
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.LoadXml(config);
                var configNode = configDoc.SelectSingleNode($"/TaskParameters/TaskParameter[@name='{parameterName}']");
                if (configNode == null)
                {
                    return;
                }

                var appSetting = GetConfig(appsettingName);
                if (appSetting == string.Empty)
                {
                    return;
                }

                var appSettingSplit = appSetting.Split(',').ToList();
                if (appSettingSplit.Count <= 0)
                {
                    return;
                }

                while (configNode.HasChildNodes)
                {
                    configNode.RemoveChild(configNode.FirstChild);
                }

                foreach (var parameter in appSettingSplit)
                {
                    if (parameter != string.Empty)
                    {
                        XmlElement tasksElement = configDoc.CreateElement("Item");
                        XmlAttribute tasksAttribute = configDoc.CreateAttribute("name");
                        tasksAttribute.Value = $"{parameter.Trim()}";
                        tasksElement.Attributes.Append(tasksAttribute);
                        configNode.AppendChild(tasksElement);
                    }
                }

                System.IO.StringWriter sw = new System.IO.StringWriter();
                configDoc.Save(sw);
                config = sw.ToString();
            }
            catch //hide error for now; can't log
            {
            }
        }

        /// <summary>
        /// Get value of key configured in Clarity.AutoCADPlugins.dll.config
        /// </summary>
        /// <param name="appSettingName">Key name in Clarity.AutoCADPlugins.dll.config</param>
        internal static string GetConfig(string appSettingName)
        {
            const string configFileName = "Clarity.AutoCADPlugins.dll.config";
            var configDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!File.Exists(Path.Combine(configDir, configFileName)))
            {
                return string.Empty;
            }

            var configFileContents = File.ReadAllText(Path.Combine(configDir, configFileName));
            XmlDocument configXML = new XmlDocument();
            configXML.LoadXml(configFileContents);
            var configNode = configXML.SelectSingleNode($"/configuration/appSettings/add[@key='{appSettingName}']");
            if (configNode == null)
            {
                return string.Empty;
            }

            var appConfig = configNode.Attributes["value"];
            return appConfig?.Value;
        }
    }
}
