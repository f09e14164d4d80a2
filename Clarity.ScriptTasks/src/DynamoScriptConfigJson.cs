using DSRevitNodesUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;

namespace Clarity.ScriptTasks
{
    public class DynamoScriptConfigJson : IDynamoScriptConfig
    {
        private string _helpUrl;
        public static string OPEN_LIVE_LOCAL = "Live Model Update";
        public static string OPEN_LIVE_LOCAL_HINT = "Open a live local copy of the model, and synchronize changes after.";
        public static string REQUIRE_ACTIVE_VIEW = "Require Active View";
        private readonly string _logFile = string.Empty; //Full path to special debug log to write out to.
        private readonly string _file; //Full path of the .dyn or .dyn.json file we are working with. Also the name.
        private DynamoJsonFileObj _json;
        public IList<DynamoConfigNode> InputNodes { get; set; }
        public IList<DynamoConfigNode> WatchNodes { get; set; }
        public IList<DynamoConfigNode> OutputFileNodes { get; set; }
        public DynamoConfigNode ErrorNode { get; set; }
        public DynamoConfigNode OutputFolderRootNode { get; set; }
        private Action<string> _logFunc;

        internal DynamoScriptConfigJson(string file, DynamoController c, Action<string> logFunc)
        {
            _file = file;
            _controller = c;
            _logFunc = logFunc;
            log("Reading JSON Script: " + file);
            if (File.Exists(file) == false)
                throw new FileNotFoundException("Script file: " + file + " is not found?");
            string jsonString = File.ReadAllText(file);
            _json = JsonSerializer.Deserialize<DynamoJsonFileObj>(jsonString);
            InputNodes = new List<DynamoConfigNode>();
            WatchNodes = new List<DynamoConfigNode>();
            OutputFileNodes = new List<DynamoConfigNode>();
        }

        /// <summary>
        /// Reads the nodes of the JSON script and builds the task parameter XML from them.
        /// </summary>
        /// <returns></returns>
        public string Read()
        {
            XmlDocument doc = new XmlDocument();
            System.Xml.XmlElement e = doc.CreateElement("TaskParameters");
            doc.AppendChild(e);
            var openLiveLocalParam = createComboParam(doc, OPEN_LIVE_LOCAL, "No", new string[] { "No", "Yes" });
            openLiveLocalParam.Attributes["hintTip"].Value = OPEN_LIVE_LOCAL_HINT;
            e.AppendChild(openLiveLocalParam);
            var activeViewParam = createComboParam(doc, REQUIRE_ACTIVE_VIEW, "No", new string[] { "No", "Yes" });
            activeViewParam.Attributes["hintTip"].Value = "Choose this option if the Dynamo Script requires the view be active.";
            e.AppendChild(activeViewParam);

            List<DynamoJsonNode> nodes = _json.Nodes;
            if (nodes == null)
                return string.Empty; //No inputs, so just return an empty parameter list.

            foreach (DynamoJsonNode node in nodes)
            {
                log("Considering node: " + node.Id + " " + node.FunctionSignature);
                string nname = ""; //The Nickname
                string nodeValue = ""; //The parsed value we load.
                DynamoJsonNodeView nodeView = _json.View.NodeViews.FirstOrDefault(v => v.Id == node.Id);
                if (nodeView == null)
                {
                    log("Node " + node.Id + " is missing a corresponding view?");
                    continue; //Cannot tell what the nickname is without the view. Nodes should only be defined once.
                }
                var value = nodeView.Name;
                if (nodeView.IsSetAsInput == false && nodeView.IsSetAsOutput == false && value.Contains(':') == false)
                    continue; //Not listed in the dynamo script as "Special IO node" that Clarity recognized in the name.

                log("Node Nickname: " + value + " Input: " + nodeView.IsSetAsInput + " Output: " + nodeView.IsSetAsOutput);

                nname = value.Split(':').Last().Trim(); //Split off the first part; have name remainder.
                string ioType = value.Split(':').First().Trim(); //The io type is before the : if provided.

                //Special Node Inputs or outputs
                if (nodeView.IsSetAsInput || nodeView.IsSetAsOutput || ioType.ToUpper() == "CLARITY" || ioType.ToUpper() == "INPUT" || ioType.ToUpper() == "HIDDENINPUT" || ioType.ToUpper() == "OUTPUT" || ioType.ToUpper() == "INPUTOUTPUT" || ioType.ToUpper() == "HIDDENINPUTOUTPUT" || nname.ToUpper() == "ERRORMESSAGE")
                {
                    log("Is a special node: " + nname);
                    string typeName = node.ConcreteType.Split(',').First(); //The type (no version id)
                    string version = node.ConcreteType.Split(',').Last().Trim(); //Version ID e.g. 3.2.2.1337
                    var inNode = _json.Inputs.FirstOrDefault(n => n.Id == node.Id); //Find the corresponding 'input node' matching types.
                    var configNode = default(DynamoConfigNode); //Used to build a list of nodes for file exchange mapping.

                    switch (typeName)
                    {
                        //Single-Line String Field
                        case "CoreNodeModels.Input.StringInput":
                            nodeValue = inNode != null ? inNode.Value : "";
                            if (nname.ToUpper() == "HELPURL")
                            {
                                if (string.IsNullOrEmpty(nodeValue))
                                    nodeValue = node.InputValue.ToString(); //It gets configured this way too.
                                _helpUrl = nodeValue; //So Clarity can show something to the user.
                                break; //Skip the rest of this node.
                            }
                            var textBox = createTextParam(doc, nname, nodeValue);
                            configNode = new DynamoConfigNode { Id = node.Id };
                            if (nodeView.IsSetAsInput || ioType.ToUpper() == "INPUT" || ioType.ToUpper() == "INPUTOUTPUT" || ioType.ToUpper() == "HIDDENINPUT" || ioType.ToUpper() == "HIDDENINPUTOUTPUT")
                            {
                                InputNodes.Add(configNode);
                                if (ioType.ToUpper().Contains("HIDDEN") == false) //Can be omitted from dialog
                                    e.AppendChild(textBox);
                            }
                            if (ioType.ToUpper() == "OUTPUT" || ioType.ToUpper() == "INPUTOUTPUT" || ioType.ToUpper() == "HIDDENINPUTOUTPUT")
                                OutputFileNodes.Add(configNode);
                            break;
                        //Number Range Slider (min, max * type)
                        case "CoreNodeModels.Input.DoubleInput":
                            if (!nodeView.IsSetAsInput && ioType.ToUpper() != "INPUT")
                                break; //This one needs to be declared as an input.
                            nodeValue = inNode != null ? inNode.Value : "";
                            e.AppendChild(createTextParam(doc, nname, nodeValue));
                            InputNodes.Add(new DynamoConfigNode { Id = node.Id });
                            break;
                        //Checkbox Selector
                        case "CoreNodeModels.Input.BoolSelector":
                            if (!nodeView.IsSetAsInput && ioType.ToUpper() != "INPUT")
                                break; //This one needs to be declared as an input.
                            nodeValue = inNode != null ? inNode.Value : "True";
                            e.AppendChild(createComboParam(doc, nname, nodeValue, new string[] { "True", "False" }));
                            InputNodes.Add(new DynamoConfigNode { Id = node.Id });
                            break;
                        //File Selector
                        case "CoreNodeModels.Input.Filename":
                            nodeValue = inNode != null ? inNode.Value : "";
                            if (nodeValue.ToUpper() == "NO FILE SELECTED.")
                                nodeValue = ""; //the Placeholder from dynamo is a bit weird. So just let them do it here (fixed in Dynamo 1.2).
                            configNode = new DynamoConfigNode { Id = node.Id };
                            if (nodeView.IsSetAsInput || ioType.ToUpper() == "INPUT" || ioType.ToUpper() == "INPUTOUTPUT" || ioType.ToUpper() == "HIDDENINPUT" || ioType.ToUpper() == "HIDDENINPUTOUTPUT")
                            {
                                InputNodes.Add(configNode);
                                if (ioType.ToUpper().Contains("HIDDEN") == false) //Can be omitted from dialog
                                    e.AppendChild(createTextParam(doc, nname, nodeValue));
                            }
                            if (ioType.ToUpper() == "OUTPUT" || ioType.ToUpper() == "INPUTOUTPUT" || ioType.ToUpper() == "HIDDENINPUTOUTPUT")
                                OutputFileNodes.Add(configNode);
                            break;
                        //Folder Selector
                        case "CoreNodeModels.Input.Directory":
                            if (!nodeView.IsSetAsInput && ioType.ToUpper() != "INPUT")
                                break; //This one needs to be declared as an input.
                            nodeValue = inNode != null ? inNode.Value : "";
                            if (nodeValue.ToUpper() == "NO FILE SELECTED.")
                                nodeValue = ""; //the Placeholder from dynamo is a bit weird. So just let them do it here (fixed in Dynamo 1.2).
                            e.AppendChild(createTextParam(doc, nname, nodeValue));
                            InputNodes.Add(new DynamoConfigNode { Id = node.Id });
                            break;
                        //Watch node - Not in >=Dynamo 1.2
                        case "CoreNodeModels.Watch":
                            //This is the result output for capturing output from the "script".
                            configNode = new DynamoConfigNode { Id = node.Id };
                            WatchNodes.Add(configNode);
                            if (ioType.ToUpper() == "OUTPUT")
                                OutputFileNodes.Add(configNode);
                            if (nname.ToUpper() == "ERRORMESSAGE")
                                ErrorNode = configNode;
                            if (nname.ToUpper() == "OUTPUTFOLDERROOT")
                                OutputFolderRootNode = configNode;
                            break;
                        //Revit Categories Selector
                        case "DSRevitNodesUI.Categories":
                            if (!nodeView.IsSetAsInput && ioType.ToUpper() != "INPUT")
                                break; //This one needs to be declared as an input.
                            var selIdx = node.SelectedIndex;
                            nodeValue = lookupCategoryIndex(selIdx);
                            var categoryParam = createTextParam(doc, nname, nodeValue);
                            var autocompleteAttr = doc.CreateAttribute("autocomplete");
                            autocompleteAttr.Value = "SELECT DISTINCT Name FROM Categories ORDER BY Name";
                            categoryParam.Attributes.Append(autocompleteAttr); //For Greg SQL autocomplete function
                            e.AppendChild(categoryParam);
                            InputNodes.Add(new DynamoConfigNode { Id = node.Id });
                            break;
                        //Revit ElementTypes Selector
                        case "DSRevitNodesUI.ElementTypes":
                            if (!nodeView.IsSetAsInput && ioType.ToUpper() != "INPUT")
                                break; //This one needs to be declared as an input.
                            nodeValue = lookupElementType(node.SelectedIndex);
                            e.AppendChild(createTextParam(doc, nname, nodeValue));
                            InputNodes.Add(new DynamoConfigNode { Id = node.Id });
                            break;
                        default:
                            //DSRevitNodesUI.CustomGenericEnumerationDropDown versions -- or any class that inherits...
                            if (nodeView.IsSetAsInput || ioType.ToUpper() == "INPUT")
                            {
                                if (typeName.StartsWith("DSRevitNodesUI."))
                                {
                                    var combo = createComboByReflection(doc, node, nname);
                                    if (combo != null)
                                    {
                                        e.AppendChild(combo);
                                        InputNodes.Add(new DynamoConfigNode { Id = node.Id });
                                    }
                                }
                            }
                            break;
                    } //End Switch on node type.
                } // End-If node is configured as an input/output in Dynamo.
            }
            log("Found nodes: " + e.ChildNodes.Count);
            if (e.ChildNodes.Count == 0)
                return string.Empty;
            //Wrap it up
            using (StringWriter ss = new StringWriter())
            {
                doc.Save(ss);
                return ss.ToString();
            }
        }

        public int GetVersion()
        {
            return 2;
        }
        public string GetHelpURL()
        {
            return _helpUrl;
        }
        string getFirstChildValue(XmlNode node)
        {
            if (node.HasChildNodes == false)
                return string.Empty;
            return Uri.UnescapeDataString(node.FirstChild.InnerText.Replace("+", " "));
        }
        private void log(string msg)
        {
            if (_logFunc != null)
                _logFunc(msg);
        }
        /// <summary>
        /// Singleton in controller is for the Library
        /// </summary>
        private readonly DynamoController _controller; //The entire running dynamo instance

        string lookupCategoryIndex(int idx)
        {
            return "";
        }
        string lookupElementType(int idx)
        {
            return "";
        }
        /// <summary>
        /// Generic function for a text box from a Dynamo Node.
        /// </summary>
        /// <param name="doc">Document being worked at</param>
        /// <param name="name">Name of the Task Parameter</param>
        /// <param name="defValue">The default value for this parameter. Should be same as existing value - for the initial input file</param>
        /// <returns></returns>
        XmlElement createTextParam(XmlDocument doc, string name, string defValue)
        {
            var param = doc.CreateElement("TaskParameter");
            var attrType = doc.CreateAttribute("type");
            var attrName = doc.CreateAttribute("name");
            var attrDefVal = doc.CreateAttribute("default");
            var attrHint = doc.CreateAttribute("hintTip");
            param.Attributes.Append(attrType);
            param.Attributes.Append(attrName);
            param.Attributes.Append(attrDefVal);
            param.Attributes.Append(attrHint);
            param.Attributes["type"].Value = "Textbox";
            param.Attributes["name"].Value = name;
            param.Attributes["default"].Value = defValue;
            param.Attributes["hintTip"].Value = "An input node in the Dynamo Script."; //Don't have this from Dynamo; so use generic.
            return param;
        }

        XmlElement createComboParam(XmlDocument doc, string name, string defValue, IList<string> options)
        {
            var param = doc.CreateElement("TaskParameter");
            var attrType = doc.CreateAttribute("type");
            var attrName = doc.CreateAttribute("name");
            var attrDefVal = doc.CreateAttribute("default");
            var attrHint = doc.CreateAttribute("hintTip");
            param.Attributes.Append(attrType);
            param.Attributes.Append(attrName);
            param.Attributes.Append(attrDefVal);
            param.Attributes.Append(attrHint);
            param.Attributes["type"].Value = "Combobox";
            param.Attributes["name"].Value = name;
            param.Attributes["default"].Value = defValue;
            param.Attributes["hintTip"].Value = "An input node in the Dynamo Script.";
            foreach (var o in options)
            {
                var elList = doc.CreateElement("Item");
                var attrOptName = doc.CreateAttribute("name");
                elList.Attributes.Append(attrOptName);
                elList.Attributes["name"].Value = o;
                param.AppendChild(elList);
            }
            return param;
        }

        private XmlElement createComboByReflection(XmlDocument output, DynamoJsonNode node, string nodeName)
        {
            string typeName = node.ConcreteType.Split(',').First(); //The type (no version id)
            string ver = node.ConcreteType.Split(',').Last().Trim(); //Version ID e.g. 3.2.2.1337
            try
            {
                if (typeName.StartsWith("DSRevitNodesUI."))
                {
                    //DSRevitNodesUI.CustomGenericEnumerationDropDown versions
                    Type dynType = DynamoClarityUtils.GetDynamoType(ver, typeName);
                    if (dynType != null)
                    {
                        Type genType = DynamoClarityUtils.GetDynamoType("DSRevitNodesUI", "DSRevitNodesUI.CustomGenericEnumerationDropDown");
                        if (genType != null)
                        {
                            if (dynType.IsSubclassOf(genType))
                            {
                                PropertyInfo pi = genType.GetProperty("EnumerationType", BindingFlags.NonPublic | BindingFlags.Instance);
                                if (pi != null)
                                {
                                    var valInstance = Activator.CreateInstance(dynType); //Instance for this type, it may or may not have our configuration at the moment.

                                    Type enumType = pi.GetValue(valInstance) as Type; //Returns the enum type (class), which may not be configured yet.

                                    if (enumType != null)
                                    {
                                        var names = Enum.GetNames(enumType);
                                        var selectedItem = "";
                                        if (node.SelectedIndex >= 0 && names.Length > node.SelectedIndex)
                                        {
                                            selectedItem = names[node.SelectedIndex];
                                        }

                                        return createComboParam(output, nodeName, selectedItem, names); //They will all be a combo
                                    }
                                }
                            }
                            else
                            {
                                log("Type: " + dynType.FullName + " is not a subclass of " + genType.FullName);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log("Error while attempting to read nodes via reflection " + e);
                log(e.StackTrace);
            }

            return null; //We are not certain what it is.
        }
    }


}
