/*
 * Hands a task to the script process as two named payloads sent through SharedMemorySender into a
 * working folder. The first is the task serialised to JSON, with any extra name/value parameters
 * appended to its TaskParameters array. The second is a CloudParams object built from a security
 * token derived from that same JSON. Generate sends both and returns the task file path, which
 * ETransmit sets as the CAD manager's command line. A static helper separately reads the cleanup
 * flag from an appSettings config next to the assembly, defaulting to cleanup when the file or key
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Clarity.DistributedTasks;
using Clarity.ProcessUtils;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Clarity.AutoCADPlugins
{
    // Generates the files used to pass the task into the plugin project
    // and the plugin project back to ETransmit
    internal class IPCGenerator
    {
        private readonly string tmpFolder;
        private readonly Action<string> _log;

        internal const string ConfigFileName = "Clarity.ScriptExtPlugins.dll.config";
        private const string TASK_JSON_FILE = "taskInput.json";
        private const string PARAM_JSON_FILE = "params.json";
        /// <summary>
        /// Null for the two-argument constructor, in which case the task JSON is sent unchanged.
        /// </summary>
        private readonly Dictionary<string, string> _extraParameters;

        public IPCGenerator(string tmpFolder, Action<string> log)
        {
            this.tmpFolder = tmpFolder;
            _log = log;
            _extraParameters = null;
        }

        public IPCGenerator(string tmpFolder, Action<string> log, Dictionary<string, string> extraParams)
        {
            this.tmpFolder = tmpFolder;
            _log = log;
            _extraParameters = extraParams;
        }

        // Generate the input json file and param file used for config and task info.
        internal string Generate(Telsavia.PluginAPI.Task t)
        {
            string tmp = tmpFolder;

            // An empty folder falls back to the shared inter-process folder; generateParamsFile
            // applies the same rule so both payloads land together.
            if (string.IsNullOrEmpty(tmpFolder))
                tmp = ProgramDataUtils.ClarityInterProcessFolder;

            var memSender = new SharedMemorySender(tmp, m => _log?.Invoke(m));

            string serialModel = t.Serialize();

            string finalModel = serialModel;
            // Extras are merged only when the serialised task has a TaskParameters array; for
            // example a Region entry of EU is appended as {"Name":"Region","Value":"EU"}.
            if (_extraParameters != null && _extraParameters.Count > 0)
            {
                _log?.Invoke(string.Format("Adding {0} extra parameter to task for IPC", _extraParameters.Count));
                JObject jo = JObject.Parse(serialModel);
                JArray ep = (JArray)jo["TaskParameters"];
                if (ep != null)
                {
                    int cnt = 0;
                    foreach (KeyValuePair<string, string> item in _extraParameters)
                    {
                        _log?.Invoke(string.Format("Adding {0} - {1} extra parameter to task for IPC", ++cnt, item.Key));

                        dynamic o = new JObject();
                        o["Name"] = item.Key;
                        o["Value"] = item.Value;
                        ep.Add(o);
                    }
                    jo["TaskParameters"] = ep;
                }
                // Reached even when no TaskParameters array exists, in which case the JSON is
                // re-serialised without additions.
                finalModel = JsonConvert.SerializeObject(jo, Newtonsoft.Json.Formatting.None, new StringEnumConverter());
            }

            // Payloads are sent under the file name minus its extension, here taskInput, while the
            // returned path carries the full file name.
            string name = Path.GetFileNameWithoutExtension(TASK_JSON_FILE);
            memSender.Send(finalModel, name);

            // Runs after merging so the token is derived from the same JSON that was sent, extras
            // included.
            generateParamsFile(finalModel);
            return Path.Combine(tmp, TASK_JSON_FILE);
        }

        private string generateParamsFile(string tSerialized)
        {
            string tmp = tmpFolder;

            if (string.IsNullOrEmpty(tmpFolder))
                tmp = ProgramDataUtils.ClarityInterProcessFolder;

            var memSender = new SharedMemorySender(tmp, m => _log?.Invoke(m));

            string name = Path.GetFileNameWithoutExtension(PARAM_JSON_FILE);

            CloudParams p = new CloudParams(TaskSerializer.GenerateDASecurityToken(tSerialized));
            memSender.Send(p.Serialize(), name);

            return Path.Combine(tmp, PARAM_JSON_FILE);
        }

        #region Generation of composite config file

        // This is to retrieve cleanup setting from config file
        internal static bool GetCleanupOutputFromConfig(string configFileName, Action<string, bool> log)
        {
            // Find config file.
            string configFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), configFileName);

            // A missing config means cleanup stays on.
            if (!File.Exists(configFilePath))
            {
                log?.Invoke("Unable to find " + configFileName, false);
                return true;
            }

            XmlDocument configDocument = new XmlDocument();
            // With no resolver, external resources referenced by the file are not fetched while
            // loading.
            configDocument.XmlResolver = null;
            configDocument.Load(configFilePath);

            // Retrieve the appSettings node.
            XmlNodeList nodeList = configDocument.SelectNodes("/configuration/appSettings/add");

            bool cleanUpValue = true;
            // Key matching ignores case and the last CleanupOutput entry wins; only a value of
            // true in any case keeps cleanup on, so True gives true and yes gives false.
            foreach (XmlNode node in nodeList)
            {
                XmlAttribute key = node.Attributes["key"];
                XmlAttribute value = node.Attributes["value"];
                if (key.InnerText.ToLower() == "cleanupoutput")
                {
                    cleanUpValue = value.InnerText.ToLower() == "true";
                }
            }
            log?.Invoke("CleanupOutput : " + cleanUpValue.ToString(), false);
            return cleanUpValue;
        }
        #endregion
    }
}
