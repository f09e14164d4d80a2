using Clarity.CadCommon;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Clarity.AutoCADPlugins
{
    internal class ScriptGenerator
    {
        private readonly string _tempPath;
        private readonly string _taskType;
        private readonly int _taskId;
        private readonly string _documentPath;
        private readonly Action<string> _log;
        private readonly int _cadYear;
        private readonly bool _disableSecure = true;

        public ScriptGenerator(string tempPath, string taskType, int taskId, string documentPath, string cadInstallLocation , Action<string> log)
        {
            _tempPath = tempPath;
            _taskType = taskType;
            _taskId = taskId;
            _documentPath = documentPath;
            _cadYear = GetCADYearFromInstallLocation(cadInstallLocation);
            _log = log;
        }

        internal int GetCADYearFromInstallLocation(string cadInstallLocation)
        {
            string year = "";
            string pattern = @"\b(\d{4})\b";
            var matches = Regex.Matches(cadInstallLocation, pattern);
            if (matches.Count > 0)
            {
                year = matches[matches.Count - 1].Value;
            }
            return int.TryParse(year, out int cadYear) ? cadYear : 0;
        }
        public Dictionary<string, string> ExtraParameters { get; internal set; }

        internal string Generate(string command, Telsavia.PluginAPI.Task t)
        {
            StringBuilder sb = new StringBuilder();

            // We need to disable the file dialog so we don't open NEW dialog after opening project
            sb.AppendLine("FILEDIA");
            sb.AppendLine("0");

            AddPlant3dOpenProject(t, ref sb);

            string framework = this._cadYear >= 2025 ? "net8.0" : "net48";
            string frameworkFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, framework);
            string taskProcessorPath = System.IO.Path.Combine(frameworkFolder, "Clarity.AcadTaskProcessor.dll");
            if (!System.IO.File.Exists(taskProcessorPath))
            {
                //log, but fall back
                _log?.Invoke("WARN: Unable to find the framework specific version of AcadTaskProcessor. Falling back to using the net48 version");
                taskProcessorPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Clarity.AcadTaskProcessor.dll");
            }
            if (!File.Exists(taskProcessorPath))
            {
                throw new ClarityException("Unable to find the acad task processor file: " + taskProcessorPath, ClarityErrorCode.TaskPluginUnknownError, TargetErrorType.Server);
            }

            //dll must be installed to Trusted Locations otherwise AutoCAD wants to prompt
            //give the option to disable this by disabelling SECURELOAD
            if (_disableSecure)
            {
                sb.AppendLine("SECURELOAD");
                sb.AppendLine("0");
            }
            else
            {
                _log?.Invoke("NOTE: Not disabling SECURELOAD for AutoCAD. Customer must have " + taskProcessorPath + " in their TRUSTED PATHs");
            }

            //load dll
            sb.AppendLine("NETLOAD");
            sb.AppendLine("\"" + taskProcessorPath + "\"");

            // Command reference is the proper command registered in AutoCad to launch the taskprocessor
            sb.AppendLine(command);

            AddExtraParameter("hostserverlocation", t.HostServerLocation.ToString());

            IPCGenerator gen = new IPCGenerator(_tempPath,(m)=> { t.AddToLog(m, false); }, ExtraParameters);
            string jsonPath = gen.Generate(t);
            //first confirm that the json is there, to catch some potential errors
            if (!System.IO.File.Exists(jsonPath))
            {
                throw new ClarityException("Unable to find the AutoCAD Task Processor json IPC file : " + jsonPath, ClarityErrorCode.TaskPluginParametersNotSet, TargetErrorType.Task);
            }
            sb.AppendLine(jsonPath + " ");

            sb.AppendLine("_QUIT");
            //"Drawing has been modified, do you want to discard the changes?" c3d prompt
            //This is for that prompt after closing the doc. It asks if you really want to exit
            sb.AppendLine("_Y ");

            //Write the script.
            string scriptPath = Path.Combine(_tempPath, string.Format("{0}__{1}.scr", _taskId, _taskType));
            File.WriteAllText(scriptPath, sb.ToString());

            //confirm it's there - catch any errors early
            if (!File.Exists(scriptPath))
            {
                throw new ClarityException("Unable to find the generated script fle file : " + scriptPath, ClarityErrorCode.TaskPluginParametersNotSet, TargetErrorType.Task);
            }

            string outputPath = Path.Combine(_tempPath, "output");
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }


            return scriptPath;
        }

        private void AddExtraParameter(string key, string value)
        {
            if(ExtraParameters == null)
            {
                ExtraParameters = new Dictionary<string, string>();
            }
            ExtraParameters.Add(key, value);
        }


        private void AddPlant3dOpenProject(Telsavia.PluginAPI.Task t, ref StringBuilder sb)
        {
            var useCorecon = t.GetParameterValue("Use AutoCAD Core Console", "Yes");
            var product = t.GetParameterValue("AutoCAD Product", "Any");
            if (useCorecon != "Yes" && product.ToLower() == "plant3d")
            {
                var projectFile = t.GetParameterValue("Plant3D Project XML", "");
                if (!string.IsNullOrEmpty(projectFile))
                {
                    string defaultProject = GetPlant3dDefaultProjectPath(t);
                    if (defaultProject != string.Empty)
                    {
                        //According to Autodesk people: First you must call OPENPROJECT to open one project in default project folder ("8.4"), and then call OPENPROJECT again to open another project.
                        sb.AppendLine("OPENPROJECT \""+ defaultProject+"\"");
                    }
                    sb.AppendLine("OPENPROJECT \""+projectFile+"\"");
                }
                
            }
        }

        private string GetPlant3dDefaultProjectPath(Telsavia.PluginAPI.Task t)
        {
            string dir = string.Empty;

            string vernum = t.GetParameterValue("AutoCAD Version", "ANYVERSION");

            if(vernum != "ANYVERSION" && CadPlatformConsts.CadVToVersion.ContainsKey(vernum))
            {
                //if they indicated a year then we don't bother checking any others
                var path = DirectoryCheck(vernum, CadPlatformConsts.CadVToVersion[vernum]);
                if (!string.IsNullOrEmpty(path))
                {
                    dir = path;
                }
            }

            //otherwise search all the versions starting with the newest. Chances are the running cad version is higher, and the older 
            //versions are just empty shells
            if (string.IsNullOrEmpty(dir))
            { 
                //reverse sort so most recent version is high
                //can't use OrderBy because order is wrong
                foreach (KeyValuePair<string, string> kvp in CadPlatformConsts.CadVToVersion.Reverse())
                {
                    var path = DirectoryCheck(kvp.Key, kvp.Value);
                    if (!string.IsNullOrEmpty(path))
                    {
                        dir = path;
                        break;
                    }
                }
            }

            return dir;
        }

        private string DirectoryCheck(string year, string release)
        {
            string projFile = string.Empty;
            string roaming = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
            string defaultDir = Path.Combine(roaming, "Autodesk AutoCAD Plant 3D "+year, "R"+release, "enu", "DefaultProject");
            if (Directory.Exists(defaultDir))
            {
                projFile = Path.Combine(defaultDir, "Project.xml");
            }

            return projFile;
        }

    }
}
