using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// Class to read the config values from the Dynamo script
    /// </summary>
    public class DynamoScriptConfigurator : IDynamoScriptConfig
    {
        public static string OPEN_LIVE_LOCAL = "Live Model Update";
        public static string OPEN_LIVE_LOCAL_HINT = "Open a live local copy of the model, and synchronize changes after.";
        public static string REQUIRE_ACTIVE_VIEW = "Require Active View";

        public IList<DynamoConfigNode> InputNodes { get; set; }
        public IList<DynamoConfigNode> WatchNodes { get; set; }
        public IList<DynamoConfigNode> OutputFileNodes { get; set; }
        public DynamoConfigNode ErrorNode { get; set; }
        public DynamoConfigNode OutputFolderRootNode { get; set; }

        private string _file;
        private string _logFile = String.Empty;
        private XmlDocument _xmlDoc;
        private string _helpURL;

        /// <summary>
        /// Create a configurator that either reads the config from or saves it to the given Dynamo Script file.
        /// </summary>
        /// <param name="file"></param>
        public DynamoScriptConfigurator(string file)
        {
            _file = file;
            _xmlDoc = new XmlDocument();
            log("Reading Script: " + file);
            if (!File.ReadAllText(file).StartsWith("<"))
            {
                throw new ApplicationException("The script file " + file + " is not in Dynamo 1.x format - Dynamo 2.x script files are temporarily not working! Check with support@vendor.example for updates.");
            }
            _xmlDoc.Load(file);

            InputNodes = new List<DynamoConfigNode>();
            WatchNodes = new List<DynamoConfigNode>();
            OutputFileNodes = new List<DynamoConfigNode>();
        }

        public string Read()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement elem = doc.CreateElement("TaskParameters");
            doc.AppendChild(elem);

            XmlElement processLiveNode = createComboParam(doc, OPEN_LIVE_LOCAL, "No",
                  new string[] { "No", "Yes" });
            processLiveNode.Attributes["hintTip"].Value = OPEN_LIVE_LOCAL_HINT;
            elem.AppendChild(processLiveNode);


            XmlNodeList nodes = _xmlDoc.SelectNodes("/Workspace/Elements/*");
            if (nodes == null) {
                return string.Empty;
            }

            foreach (XmlNode node in nodes)
            {
                log("Considering node: " + node.InnerXml);
                string name = "";
                string value = "";
                Boolean isSelectedInput = false;
                // This is only of interest on Helper nodes that specify they are input nodes.
                if (node.Attributes["type"].Value != "CoreNodeModels.Watch") {
                    XmlNode selNode = node.Attributes.GetNamedItem("isSelectedInput");
                    if ( selNode != null)
                    {
                        isSelectedInput = (selNode.Value.ToUpper() == "TRUE") ? true : false;
                    }
                    else
                    {
                        isSelectedInput = false;
                    }
                }

                // Grab the new nickname as the label
                String label = node.Attributes["nickname"].Value;
                if (label.Contains(':'))
                {
                    log("Node Nickname: " + label);
                    name = label.Split(':').Last().Trim();
                    string type = label.Split(':').First().Trim();
                    if (type.ToUpper() == "CLARITY" || type.ToUpper() == "INPUT" || type.ToUpper() == "HIDDENINPUT" || type.ToUpper() == "OUTPUT" || type.ToUpper() == "INPUTOUTPUT" || type.ToUpper() == "HIDDENOUTPUT" || type.ToUpper() == "HIDDENINPUTOUTPUT")
                    {
                        log("Is an input: " + name);

                        DynamoConfigNode configNode = new DynamoConfigNode();
                        configNode.Id = node.Attributes["guid"].Value;

                        switch (node.Attributes["type"].Value)
                        {
                            case "CoreNodeModels.Input.StringInput":
                                value = getFirstChildValue(node);

                                if (name.ToUpper() == "HELPURL")
                                {
                                    // This is a special reserved name.  Instead of turning this into a parameter, grab the URL and use it as the available help path for this document.
                                    _helpURL = value;
                                }
                                else
                                {
                                    XmlElement tex = createTextParam(doc, name, value);
                                    if (isSelectedInput || (type.ToUpper() == "INPUT") || (type.ToUpper() == "INPUTOUTPUT") || (type.ToUpper() == "HIDDENINPUT") || (type.ToUpper() == "HIDDENINPUTOUTPUT"))
                                    {
                                        if (!type.ToUpper().Contains("HIDDEN"))
                                        {
                                            elem.AppendChild(tex);
                                        }
                                        InputNodes.Add(configNode);
                                    }
                                    if (type.ToUpper() == "INPUTOUTPUT" || type.ToUpper()== "OUTPUT" || type.ToUpper()== "HIDDENOUTPUT" || type.ToUpper() == "HIDDENINPUTOUTPUT")
                                    {
                                        OutputFileNodes.Add(configNode);
                                    }
                                }

                                break;
                            case "CoreNodeModels.Input.DoubleInput":
                                if (isSelectedInput || (type.ToUpper() == "INPUT"))
                                {
                                    value = getFirstChildValue(node);
                                    elem.AppendChild(createTextParam(doc, name, value));
                                    InputNodes.Add(configNode);
                                }
                                break;
                            case "CoreNodeModels.Input.BoolSelector":
                                if (isSelectedInput || (type.ToUpper() == "INPUT"))
                                {
                                    value = getFirstChildValue(node);
                                    elem.AppendChild(createComboParam(doc, name, value,
                                        new string[] { "True", "False" }));
                                    InputNodes.Add(configNode);
                                }
                                break;
                            case "CoreNodeModels.Input.Filename":
                                value = getFirstChildValue(node);
                                if (value.ToUpper() == "NO FILE SELECTED.") value = "";
                                XmlElement teFN = createTextParam(doc, name, value);
                                if (isSelectedInput || (type.ToUpper() == "INPUT") || (type.ToUpper() == "INPUTOUTPUT") || (type.ToUpper() == "HIDDENINPUT") || (type.ToUpper() == "HIDDENINPUTOUTPUT"))
                                {
                                    if (!type.ToUpper().Contains("HIDDEN"))
                                    {
                                        elem.AppendChild(teFN);
                                    }
                                    InputNodes.Add(configNode);
                                }
                                if (type.ToUpper() == "INPUTOUTPUT" || type.ToUpper() == "OUTPUT" || type.ToUpper() == "HIDDENOUTPUT" || type.ToUpper() == "HIDDENINPUTOUTPUT")
                                {
                                    OutputFileNodes.Add(configNode);
                                }
                                break;
                            case "CoreNodeModels.Input.Directory":
                                if (isSelectedInput || (type.ToUpper() == "INPUT"))
                                {
                                    value = getFirstChildValue(node);
                                    if (value.ToUpper() == "NO FILE SELECTED.") value = "";
                                    elem.AppendChild(createTextParam(doc, name, value));
                                    InputNodes.Add(configNode);
                                }
                                break;
                            case "CoreNodeModels.Watch":
                                WatchNodes.Add(configNode);
                                if (type.ToUpper() == "OUTPUT")
                                {
                                    OutputFileNodes.Add(configNode);
                                }
                                if (name.ToUpper() == "ERRORMESSAGE")
                                {
                                    ErrorNode = configNode;
                                }
                                break;
                            case "DSRevitNodesUI.Categories":
                                if (isSelectedInput || (type.ToUpper() == "INPUT"))
                                {
                                    value = lookupAttributeSplit(node, "index", ':', 1);
                                    XmlElement crt = createTextParam(doc, name, value);
                                    XmlAttribute crta = doc.CreateAttribute("autocomplete");
                                    crta.Value = "SELECT DISTINCT Name FROM Categories ORDER BY Name";
                                    crt.Attributes.Append(crta);
                                    elem.AppendChild(crt);
                                    InputNodes.Add(configNode);
                                }
                                break;
                            case "DSRevitNodesUI.ElementTypes":
                                if (isSelectedInput || (type.ToUpper() == "INPUT"))
                                {
                                    value = lookupAttributeSplit(node, "index", ':', 1);
                                    elem.AppendChild(createTextParam(doc, name, value));
                                    InputNodes.Add(configNode);
                                }
                                break;
                            case "DropdownUI.NodeModels.DropDownNodeModel":
                                if (isSelectedInput || (type.ToUpper() == "INPUT"))
                                {
                                    value = lookupChildAttribute(node, "SelectedItem", "name");
                                    IList<string> enums = getEnums(node);
                                    elem.AppendChild(createComboParam(doc, name, value, enums));
                                    InputNodes.Add(configNode);
                                }
                                break;
                            default:
                                if (isSelectedInput || type.ToUpper() == "INPUT")
                                {
                                    if (node.Attributes["type"].Value.StartsWith("DSRevitNodesUI."))
                                    {
                                        // this is a dynamic reference to a set of options based on the lookup table - but still need to work out the specific type.

                                        XmlElement comboLoaded = createComboFromReflection(doc, node, name);

                                        if (comboLoaded != null)
                                        {
                                            elem.AppendChild(comboLoaded);
                                            InputNodes.Add(configNode);
                                        }
                                    }
                                }
                                break;
                        }
                    }

                }
            }

            log("Found nodes: " + elem.ChildNodes.Count);

            if (elem.ChildNodes.Count == 0)
            {
                return string.Empty;
                
            }
            else
            {
                using (var stringWriter = new StringWriter())
                {
                    doc.Save(stringWriter);
                    
                    string config = stringWriter.ToString();
                    return config;

                }
            }
        }

        /// <summary>
        /// Returns the preview version of this DynamoScriptConfigurator interface.
        /// </summary>
        /// <returns></returns>
        public int GetVersion()
        {
            return 1;
        }

        public string GetHelpURL()
        {
            return _helpURL;
        }

        /// <summary>
        /// Gets the value stored in the child node.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private string getFirstChildValue(XmlNode node)
        {
            if (!node.HasChildNodes)
            {
                return String.Empty;
            }

            return Uri.UnescapeDataString( node.FirstChild.InnerText.Replace("+", " ") );
        }

        /// <summary>
        /// Logging hook; messages are currently discarded.
        /// </summary>
        /// <param name="msg"></param>
        private void log(string msg)
        {
        }

        /// <summary>
        /// Grab an attribute of a child node within a node.
        /// Returns null if nothing is found.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="childNodeName"></param>
        /// <param name="attName"></param>
        /// <returns></returns>
        private string lookupChildAttribute(XmlNode node, String childNodeName, string attName)
        {
            foreach (XmlNode cNode in node.ChildNodes)
            {
                if (cNode.Name.ToUpper() == childNodeName.ToUpper())
                {
                    if (String.IsNullOrEmpty(attName))
                    {
                        return cNode.InnerText;
                    }
                    else if (cNode.Attributes.Count > 0)
                    {
                        foreach (XmlAttribute att in cNode.Attributes)
                        {
                            if (att.Name.ToUpper() == attName.ToUpper())
                            {
                                return att.Value;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Choicenode contents.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private IList<string> getEnums(XmlNode node)
        {
            List<string> retVal = new List<string>();

            foreach (var onode in node.ChildNodes)
            {
                foreach (XmlNode snode in ((XmlNode)onode).ChildNodes)
                {
                    if (snode.Name == "EnumItem")
                    {
                        retVal.Add(snode.Attributes["value"].Value);
                    }
                }
            }

            return retVal;
        }


        private string lookupAttributeSplit(XmlNode node, string attName, char splitchar, int index)
        {
            if (node.Attributes != null && node.Attributes[attName] != null)
            {
                string v = node.Attributes[attName].Value;
                if (v.Contains(splitchar))
                {
                    string[] parts = v.Split(splitchar);
                    if (parts.Length >= index)
                    {
                        return parts[index];
                    }
                }
            }
            return String.Empty;

        }

        /// <summary>
        /// Creates a configuration element for a text box param.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="name"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        private XmlElement createTextParam(XmlDocument doc, string name, string defValue)
        {
            XmlElement ret = doc.CreateElement("TaskParameter");
            ret.Attributes.Append(doc.CreateAttribute("type"));
            ret.Attributes.Append(doc.CreateAttribute("name"));
            ret.Attributes.Append(doc.CreateAttribute("default"));
            ret.Attributes.Append(doc.CreateAttribute("hintTip"));

            ret.Attributes["type"].Value = "Textbox";
            ret.Attributes["name"].Value = name;
            ret.Attributes["default"].Value = defValue;
            ret.Attributes["hintTip"].Value = "An input node in the Dynamo Script.";

            return ret;
        }

        /// <summary>
        /// This routine assumes the underlying representation for the type is an enum value.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private XmlElement createComboFromReflection(XmlDocument doc, XmlNode node, string name)
        {
            // This longstanding limitation of Dynamo single File Script was not easily solved.  Loading of custom NodeModel objects for DSRevitNodesUI was not very possible due to 
            // Namespace collisions and inability to resolve the assemblies by loading from multiple custom loaders.  
            // Approach that works is to detect a DSRevitNodesUI object - which is a subclass of CustomGenericEnumerationDropDown<TEnum>
            // If we find this, get the dynamic _enumType and call Enum.getTypes() to populate the options.
            //
            // Known List from Dynamo: CategoryTypes, CornerTypes, DimensionTypes, ElementClasses, FamilyParamTypes, FamilyTypes, Levels, 
            // ParameterBasedFilterRuleTypes, ParameterFilterableValues, ParameterTypes, PerspectiveTypes, PhaseStatus, TextNoteTypes, ViewFamilyTypes.                 
            // they are override sublasses of CustomGenericEnumerationDropDown<TEnum>, which is itself a subclass of CustomGenericSelectionDropdown<TEnum>, which is a subclass
            //  of CustomSelectionDropDown
            // The _enumType instance will allow us to learn what the options are, and what we should do with them.
            string nodeTypeName = node.Attributes["type"].Value;

            try
            {
                if (nodeTypeName.StartsWith("DSRevitNodesUI."))
                {
                    // No known instance of an enum type that is not [1] based.

                    // First get the type form the Lookup table
                    Type nodeType = DynamoClarityUtils.GetDynamoType("DSRevitNodesUI", nodeTypeName,null);
                    if (nodeType != null)
                    {
                        Type parentType = DynamoClarityUtils.GetDynamoType("DSRevitNodesUI", "CustomGenericEnumerationDropDown",null);
                        if (parentType != null)
                        {
                            if (nodeType.IsSubclassOf(parentType))
                            {
                                // Look up the EnumType property and call the getter on this instance.
                                // thinking this would break, but it oddly works indeed, and results in nothing broken when executing the assembly.
                                PropertyInfo prop = parentType.GetProperty("EnumerationType", BindingFlags.Instance | BindingFlags.NonPublic);
                                if (prop != null)
                                {
                                    object o = Activator.CreateInstance(nodeType);

                                    Type propType = prop.GetValue(o) as Type;
                                    if (propType != null)
                                    {
                                        IList<string> list = Enum.GetNames(propType);
                                        string val = lookupAttributeSplit(node, "index", ':', 1);
                                        return createComboParam(doc, name, val, list);
                                    }

                                }
                            }
                            else
                            {
                                log("Type: " + nodeType.FullName + " is not a subclass of " + parentType.FullName);
                            }
                        }



                    }
                }
            }
            catch (Exception ex)
            {
                log("Encountered an error trying to read node via reflection: " + ex);
                log(ex.StackTrace);
            }

            // still here?  Not sure what this is.
            return null;

        }

        /// <summary>
        /// Creates a configuration element for a combo box param.
        /// </summary>
        private XmlElement createComboParam(XmlDocument doc, string name, string defValue, IList<string> options)
        {
            XmlElement ret = doc.CreateElement("TaskParameter");
            ret.Attributes.Append(doc.CreateAttribute("type"));
            ret.Attributes.Append(doc.CreateAttribute("name"));
            ret.Attributes.Append(doc.CreateAttribute("default"));
            ret.Attributes.Append(doc.CreateAttribute("hintTip"));

            ret.Attributes["type"].Value = "Combobox";
            ret.Attributes["name"].Value = name;
            ret.Attributes["default"].Value = defValue;
            ret.Attributes["hintTip"].Value = "An input node in the Dynamo Script.";

            foreach (string o in options)
            {
                XmlElement item = doc.CreateElement("Item");
                item.Attributes.Append(doc.CreateAttribute("name"));
                item.Attributes["name"].Value = o;
                ret.AppendChild(item);
            }

            return ret;
        }



    }
}
