/*
 * Builds the task-parameter XML for one pyRevit script and returns it as a string. The result
 * always starts with an open-live-local combobox that defaults to No. If an .xml file with the
 * script's base name sits beside it, every TaskParameter node from that file is copied in after
 * it, except one whose name matches the combobox, compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// Supports PyRevit Scripts' optional configuration xml files. These can be provided along with the PyRevit Tools (.py files)
    /// </summary>
    class PyRevitScriptConfig
    {
        string _filename;

        internal PyRevitScriptConfig(string scriptFile)
        {
            _filename = scriptFile;
        }
        internal string ReadConfig()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("TaskParameters");
            doc.AppendChild(root);

            XmlElement openLiveLocal = createComboParam(doc, DynamoScriptConfigJson.OPEN_LIVE_LOCAL, "No", new List<string>() { "No", "Yes" });
            // Overwrites the generic Dynamo hint that createComboParam puts on every combobox.
            openLiveLocal.Attributes["hintTip"].Value = DynamoScriptConfigJson.OPEN_LIVE_LOCAL_HINT;
            root.AppendChild(openLiveLocal);

            // Swaps the extension in the same folder, e.g. C:\Scripts\Tool.py gives
            // C:\Scripts\Tool.xml.
            string configFile = Path.Combine(Path.GetDirectoryName(this._filename), Path.GetFileNameWithoutExtension(this._filename) + ".xml");
            if (File.Exists(configFile))
            {
                // supports the old style dynamo configuration, if it is provided, as a "dotnet" config xml file.
                XmlDocument dnConfig = new XmlDocument();
                dnConfig.Load(configFile);
                // Finds TaskParameter nodes at any depth, and each one must have a name attribute.
                // Skipping the open-live-local name keeps the built-in combobox from appearing
                // twice.
                foreach (XmlNode dynParam in dnConfig.SelectNodes("//TaskParameter"))
                {
                    // import the TaskParameter
                    if (dynParam.Attributes["name"].Value.ToUpper() != DynamoScriptConfigJson.OPEN_LIVE_LOCAL.ToUpper())
                    {
                        // The node belongs to the other XmlDocument, so it is imported as a deep
                        // copy, children included, before it can be appended here.
                        XmlNode newNode = doc.ImportNode(dynParam, true);
                        root.AppendChild(newNode);

                    }
                }
            }
            using (StringWriter strwriter = new StringWriter())
            {
                doc.Save(strwriter);
                return strwriter.ToString();
            }
        }

        private XmlElement createComboParam(XmlDocument doc, string name, string defValue, IList<string> options)
        {
            XmlElement param = doc.CreateElement("TaskParameter");
            // Each attribute is appended empty first, so the name-based indexer below finds it
            // instead of returning null.
            param.Attributes.Append(doc.CreateAttribute("type"));
            param.Attributes.Append(doc.CreateAttribute("name"));
            param.Attributes.Append(doc.CreateAttribute("default"));
            param.Attributes.Append(doc.CreateAttribute("hintTip"));
            param.Attributes["type"].Value = "Combobox";
            param.Attributes["name"].Value = name;
            param.Attributes["default"].Value = defValue;
            param.Attributes["hintTip"].Value = "An input node in the Dynamo Script.";
            foreach (var option in options)
            {
                // Each option becomes an Item child carrying only a name attribute.
                XmlElement optionNode = doc.CreateElement("Item");
                optionNode.Attributes.Append(doc.CreateAttribute("name"));
                optionNode.Attributes["name"].Value = option;
                param.AppendChild(optionNode);
            }
            return param;
        }

    }
}
