/*
 * Reads the key/value pairs in the appSettings "add" elements of an XML configuration file and
 * returns them with fallbacks. SetFile must run first to resolve the path. GetValue then loads and
 * caches every pair on first use, and returns the default when the key is absent or the file was
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Xml;


namespace RevitDBExport
{
    public static class ConfigFile
    {
        private static string configFile;
        private static Dictionary<string, string> values;
        private static XmlDocument xml;

        internal static void SetFile(string strFilename, bool throwIfNotExist)
        {
            string filename = null;
            if (Path.IsPathRooted(strFilename))
            {
                filename = strFilename;
            }
            else
            {
                // Relative names resolve against the folder holding the executing assembly.
                filename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + strFilename;
            }

            if (!(File.Exists(filename)))
            {
                if (throwIfNotExist)
                {
                    throw new FileNotFoundException("Configuration file " + filename + " does not exist.");
                }
                else
                {
                    // An empty string marks a missing file, so GetValue returns defaults without
                    // reading anything; null means SetFile was never called.
                    configFile = "";
                }
            }
            else
            {
                configFile = filename;
            }
        }

        private static void readData()
        {
            if (configFile == null)
            {
                throw new Exception("The Configuration File is not set. Please set it before calling this...");
            }

            xml = new XmlDocument();
            xml.Load(configFile);

            var nodes = xml.SelectNodes(@"/configuration/appSettings/add");

            values = new Dictionary<string, string>();

            foreach (XmlNode node in nodes)
            {
                var attKey = node.Attributes["key"];
                var attVal = node.Attributes["value"];

                // Entries lacking either attribute are skipped, and a duplicate key keeps its last
                // value.
                if (attKey == null || attVal == null) continue;
                values[attKey.InnerText] = attVal.InnerText;
            }
        }

        public static string GetValue(string key, string defaultValue)
        {
            if (configFile == "")
            {
                return defaultValue;
            }

            // The data is read only once; a later SetFile call does not reload the cached values.
            if (values == null) readData();

            if (values.ContainsKey(key))
            {
                return values[key];
            }
            return defaultValue;
        }



    }
}
