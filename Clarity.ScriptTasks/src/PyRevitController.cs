using PyRevitLoader;
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.UI;
using Telsavia.PluginAPI;
using Clarity.DistributedTasks;
using Clarity.TaskPlugInUtility;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// This Controller supports the PyRevitAdvancedTask, and allows it to run a PyRevit Tool headlessly.
    /// Note this was abstracted from the DynamoController, since it may be a better baseline to work from.
    /// However there is a lot about this that may need to evolve when we try to deliver this more widely.
    /// </summary>
    class PyRevitController
    {
        string _logFile;                        // used by scripts to report trace messages during execution.
        Action<string, bool> _logFunc;          // used to do logging during startup when _currentTask isn't assigned yet.
        static string _scriptFolder;            // this process has 1 pyRevit location to look for tools in. Arguably should be an Admin supplied configuration for Tasks...  


        public static string ScriptFolder { get { return _scriptFolder; } }   // So that the Task can pass this info to ClarityAdmin to check permission validity during Secure startup

        /// <summary>
        /// Create the PyRevitController. 
        /// </summary>
        internal PyRevitController(Action<string, bool> logFunc)
        {
            _logFunc = logFunc;
            _logFile =  Path.Combine(Path.GetTempPath(), "Clarity-PyRevit" + DateTime.Now.Ticks + ".log");
        }

        public void Execute(UIApplication uiApp, string inputScript, string outputFolder)
        {
            // careful: Access under this class AND other spawned Task classes happen asynchronously, not on main thread. Be careful to ensure all access is threadsafe!!
            // We use this for PyRevit tasks (currently only one task can go at once, but maybe needs evolution as well.)

            string scriptPath = inputScript;
            if (!Path.IsPathRooted(inputScript))
            {
                // if a script name was provided (old style) then replace it with the path
                scriptPath = Path.Combine(lookupScriptFolder(), inputScript + @".py");
            }

            if (!File.Exists(scriptPath))
            {
                // do we have something from Idling event or whatnot? "input script" may have already been updated...
                throw new FileNotFoundException("The pyRevit script: " + scriptPath + " was not found on this machine.");
            }

            Dictionary<string, object> runtimeArgs = new Dictionary<string, object>();
            runtimeArgs["__batchexec__"] = true;
            runtimeArgs["__logfile__"] = _logFile;
            runtimeArgs["__clarityoutputfolder__"] = outputFolder;


            List<string> paths = new List<string>();
            paths.Add(PyRevitController.GetPyRevitLibsPath());
            paths.Add(PyRevitController.GetPyRevitLibsPath53());

            //eg C:\Program Files\Clarity_Debug\Task\PyRevitTask\site-packages
            paths.Add(PyRevitController.GetSitePkgsPath());
            paths.Add(PyRevitController.GetSitePkgsPath53());

            //eg C:\Program Files\Clarity_Debug\Task\PyRevitTask
            paths.Add(Path.GetDirectoryName(scriptPath));

            _logFunc("Module Search Paths: " + string.Join(";", paths), false);
            _logFunc("PyRevit Engine v" + PyRevitLoader.ScriptExecutor.EngineVersion, true);
            ScriptExecutor scriptExec = new ScriptExecutor(uiApp, true);

            _logFunc("Executing Script: " + System.IO.Path.GetFileName(scriptPath), true);
            Result execResult = scriptExec.ExecuteScript(scriptPath, paths, _logFile, runtimeArgs);
            if (execResult != Result.Succeeded)
            {
                throw new ApplicationException("Script Execution Did Not Succeed: " + execResult.ToString() + " Message: " + scriptExec.Message);
            }

        }


        internal static bool IsScriptLocationConfigured()
        {
            string scriptFolder = lookupScriptFolder();
            if (string.IsNullOrEmpty(scriptFolder))
                return false; // cannot check security permissions here because we have no location configured.

            return true;
        }

        internal static string GetScriptNameIfExists(string taskType)
        {
            var scriptFolder = lookupScriptFolder();
            if (string.IsNullOrEmpty(scriptFolder))
                return String.Empty;

            if (!Directory.Exists(scriptFolder))
                return String.Empty;

            var parts = (taskType.Length < 250 ? taskType : taskType.Substring(0, 250)).Split(':');
            if (parts.Length < 2)
                return String.Empty;
            var scriptName = parts[1];

            if (taskType.Length < 250)
            {
                string scriptFile = Path.Combine(scriptFolder, scriptName + ".py");
                if (!isInScriptFolder(scriptFolder, scriptFile))
                    return String.Empty; // not a script directly in the script folder.

                if (!File.Exists(scriptFile))
                    return String.Empty; // doesn't exist.

                return scriptName;
            }

            // long names were cut off, so compare case insensitive against the cut off file names:  CLARITY-5467
            foreach (string scriptFile in Directory.GetFiles(scriptFolder, "*.py"))
            {
                string fileName = Path.GetFileNameWithoutExtension(scriptFile);
                string cutName = fileName;
                if (cutName.Length > scriptName.Length)
                    cutName = cutName.Substring(0, scriptName.Length);
                if (string.Compare(cutName, scriptName, true) == 0)
                    return fileName;
            }

            return String.Empty;

        }

        private static bool isInScriptFolder(string scriptFolder, string scriptFile)
        {
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string folder = Path.GetFullPath(scriptFolder).TrimEnd(separators);
            string dir = (Path.GetDirectoryName(Path.GetFullPath(scriptFile)) ?? "").TrimEnd(separators);
            return string.Equals(folder, dir, StringComparison.OrdinalIgnoreCase);
        }

        internal static IList<string> GetScriptFiles()
        {
            string scriptFolder = lookupScriptFolder();
            if (string.IsNullOrEmpty(scriptFolder))
                return new string[] { };

            if (!Directory.Exists(scriptFolder))
                return new string[] { };

            return Directory.GetFiles(scriptFolder, "*.py");
        }


        /// <summary>
        /// Creates the MultiOption plugin with an appropriate description (shows in OrderConsole) and configuration
        /// including scripts in the folder (local configuration).
        /// NOTE: The number of tasks passed to the task engine daemon was limited by the maxMessageSize so it is critical
        /// to limit the description and config to reasonable terms! Or we have to edit machine.config on the unit. (options, etc.)
        /// </summary>
        static internal void PopulatePluginScript(PlugIn plugin, string scriptName)
        {
            // 1 test the configuration
            string scriptPath = Path.Combine(lookupScriptFolder(), scriptName + ".py");
            string config = "";
            string desc = "The configuration of the PyRevit script: " + scriptName;
            string helpLink = "/Welcome.htm#t=Admin___Coordinators_Guide%2FTask_Automation%2FScripting_Tasks%2FPyRevit_Script.htm";
            try
            {
                PyRevitScriptConfig sc = new PyRevitScriptConfig(scriptPath);
                config = sc.ReadConfig();
            }
            catch (Exception e)
            {
                desc = "ERROR attempting to configure script on " + Environment.MachineName + ": " + e.GetType().Name + ": " + e.Message;
            }

            // taskName is cached on server.. it CANNOT change! If task files are ever cleared, it might change? so then its a new task so ok?
            string taskName = "PyRevit:" + scriptName;
            if (taskName.Length > 250) taskName = taskName.Substring(0, 250);


            plugin.Set(
                new string[] { taskName },
                config,
                "File", // File only
                desc,
                helpLink,
                true,
                "",
                "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>", //PlatformParameters 
                "REVIT, HYBRID", // RecognizedEngines
                "Custom",
                "", // Category
                true, // Open Local / RoundTrip
                "RVT"
                );
        }

        // Deployment Root should have a Folder for the pyRevitTask - which IS the deployment path we want! And a Shared  packages folder.
        private static string GetDeployPath()
        {
            // Requires DLL re-link in Server after upgrading PyRevit version.  

            return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(typeof(PyRevitLoader.ScriptExecutor).Assembly.Location))));
        }


        static private string GetPyRevitLibsPath()
        {
            return Path.Combine(GetDeployPath(), "pyrevitlib");
        }

        static private string GetPyRevitLibsPath53()
        {
            return Path.Combine(Path.GetDirectoryName(GetDeployPath()), "pyrevitlib");
        }

        static private string GetSitePkgsPath()
        {
            return Path.Combine(GetDeployPath(), "site-packages");
        }

        static private string GetSitePkgsPath53()
        {
            return Path.Combine(Path.GetDirectoryName(GetDeployPath()), "site-packages");
        }

        static private string lookupScriptFolder()
        {
            if (string.IsNullOrEmpty(_scriptFolder))
            {
                // have to get it from the configuration of the server
                TaskConfiguration config = TaskConfiguration.Read();
                if (config != null)
                    _scriptFolder = config.ScriptFolder;
            }
            return _scriptFolder;
        }
    }

}
