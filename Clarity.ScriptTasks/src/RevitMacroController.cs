using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Macros;
using Autodesk.Revit.UI;
using Telsavia.PluginAPI;
using Autodesk.Revit.UI.Macros;
using Autodesk.Revit.ApplicationServices;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// I haven't been able to make use of the "CreateCommandForExternalApplication" yet, but I think this might work - there are some examples
    /// on "GitHub" floating around,but the primary sense of use case has been around the "RevitCommandId" space (i.e. - invoking workflow Id based
    /// commands.
    /// </summary>
    public class RevitMacroController
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _app;

        /// <summary>
        /// For target file paths, we're going to have to find this stuff on the machine.
        /// 
        /// The pathing for the macros is per version, not
        /// per release within the version (as near as I can tell)
        /// </summary>
        private static string _AppFolder;
        
        /// <summary>
        /// Log to a file if the CLARITYDEBUG environment variable is set to YES.
        /// </summary>
        private static string _debugLogFile;

        public RevitMacroController(Autodesk.Revit.ApplicationServices.Application app)
        {
            _app = app;
        }

        /// <summary>
        /// Demonstrates finding and executing the named module and macro on the target host.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="module"></param>
        /// <param name="macro"></param>
        public void Run(string module, string macro, Task t)
        {
            // First look specifically for the named module.
            UIMacroManager mgr = UIMacroManager.GetMacroManager(new UIApplication(_app));
            bool foundModuleAndMacro = false;
            foreach (MacroModule macroModule in mgr.MacroManager)
            {
                // This shows the module names the same as if you had installed them via the Macro Manager.
                if (macroModule.Name.ToUpper() == module.ToUpper())
                {
                    Macro mac = macroModule.GetMacro(macro);
                    if (mac != null)
                    {
                        foundModuleAndMacro = true;
                        mac.Execute(); 
                    }
                    else
                    {
                        // The module was found, but not the macro.
                        throw new ApplicationException("The specified macro: " + macro + " was not found in module " + module);
                    }
                }
            }

            if (!foundModuleAndMacro)
            {
                throw new ApplicationException("The specified macro module: " + module + " was not found on this machine (" + Environment.MachineName + ")");
            }
        }

        /// <summary>
        /// Look for the output file definition from the Macro Library - if it exists, return the filenames for the
        /// task serverHost to classify.
        /// </summary>
        /// <param name="t"></param>
        public IList<string> GetOutputFiles(Task t)
        {
            var result = new List<string>();
            // the default name of this is OutputFiles123.txt where 123 is the Task ID
            string filename = Path.Combine(Path.GetTempPath(),"OutputFiles" + t.Id + ".txt");
            if (File.Exists(filename))
            {
                t.AddToLog("Getting output files...");
                var outputFiles = File.ReadAllLines(filename);
                foreach (string file in outputFiles)
                {
                    if (File.Exists(file))
                    {
                        result.Add(file);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Return whether the macro exists by looking at the contents of the macro folder.
        /// </summary>
        /// <param name="module"></param>
        /// <param name="macro"></param>
        /// <returns></returns>
        public static bool DoesMacroExist(string module, string macro)
        {
            if (string.IsNullOrEmpty(_AppFolder))
            {
                _AppFolder =  getMacroFolder();
            }

            string expectedFilename = Path.Combine(_AppFolder, module, "Addin", module + ".dll");
            if (!File.Exists(expectedFilename)) { logDebug("The target Module does not exist: " + expectedFilename); return false; }

            bool foundMacro = false;
            RevitMacroModuleConfigurator config = new RevitMacroModuleConfigurator(expectedFilename);
            if (config.Read() > 0)
            {
                foundMacro = config.Macros.Any(m => m.ToUpper() == macro.ToUpper());
                if (!foundMacro)
                {
                    // Maybe it's the full string?
                    foreach (var m in config.Macros)
                    {
                        string expected = "MACRO:" + config.Module + ":" + m;
                        if (expected.Length >= 250)
                        {
                            expected = expected.Substring(0, 250); // Cut any long names.
                        }

                        var exparts = expected.Split(':');
                        if (exparts.Length >=3)
                        {
                            if (string.Compare(macro, expected) == 0 || string.Compare(macro, exparts[2]) == 0)
                            {
                                foundMacro = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (!foundMacro)
            {
                logDebug("The target macro was not found!");
            }
            return foundMacro;
        }
        /// <summary>
        /// Return the configurator of a specified macro.
        /// </summary>
        /// <param name="module"></param>
        /// <param name="macro"></param>
        /// <returns></returns>
        public static RevitMacroModuleConfigurator GetMacro(string module, string macro)
        {
            if (string.IsNullOrEmpty(_AppFolder))
            {
                _AppFolder = getMacroFolder();
            }

            string expectedFilename = Path.Combine(_AppFolder, module, "Addin", module + ".dll");
            if (!File.Exists(expectedFilename))
            {
                logDebug("The target Module does not exist: " + expectedFilename);
            }

            RevitMacroModuleConfigurator config = new RevitMacroModuleConfigurator(expectedFilename);
            config.Read();
            return config;
        }

        public static bool DoesMacroFolderExist()
        {
            try
            {
                if (string.IsNullOrEmpty(_AppFolder))
                {
                    _AppFolder = getMacroFolder();
                }

                if (Directory.Exists(_AppFolder))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                logDebug("Exception retrieving macro folder: " + e.GetType().Name + ": " + e.Message);
                return false;
            }

            return false;
        }

        public static IList<RevitMacroModuleConfigurator> GetMacros()
        {
            if (string.IsNullOrEmpty(_AppFolder))
            {
                _AppFolder = getMacroFolder();
            }

            var result = new List<RevitMacroModuleConfigurator>();

            // The difficult thing about this method is that in 2023.1+ there is a folder runway for user-based macros and unless you know the right
            // folder(s), you can't know for sure which macros will be enumerated... (this could be problematic as well when a change to multiple users
            // are logged onto the target machine).

            var targetfolders = Directory.GetFiles(_AppFolder, "*.dll", SearchOption.AllDirectories);
            if (targetfolders.Length == 0) { return result; }

            // Additional protection for very large code bases - look for the Addin folder at the end of the hierarchy for each module.
            targetfolders = targetfolders.Where(f => f.ToUpper().Contains("ADDIN")).ToArray();
            logDebug("Found " + targetfolders.Length + " Macro DLL files under " + _AppFolder);

            if (targetfolders.Length == 0) { return result; }

            foreach (string filename in targetfolders)
            {
                logDebug("Investigating: " + filename);
                var config = new RevitMacroModuleConfigurator(filename);
                if (config.Read() > 0)
                {
                    result.Add(config);
                }
            }

            logDebug("Found " + result.Count + " Macro Configurations.");
            return result;

        }
        /// <summary>
        /// Given the plugin type and the configurator - make core of the plugin for task server and designer.
        /// </summary>
        /// <param name="plugin"></param>
        /// <param name="config"></param>
        /// <param name="macroName"></param>
        public static void PopulatePluginScript(PlugIn plugin, RevitMacroModuleConfigurator config, string macroName)
        {
            string paramsxml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><TaskParameters><TaskParameter type=\"Combobox\" name=\"" + DynamoScriptConfigurator.OPEN_LIVE_LOCAL + "\" default= \"No\" hintTip=\"" + DynamoScriptConfigurator.OPEN_LIVE_LOCAL_HINT + "\"><Item name=\"No\"/><Item name=\"Yes\"/></TaskParameter></TaskParameters>";
            string description = "The configuration of the Revit Macro. Module: " + config.Module + " Macro: " + macroName;
            string typeName = "MACRO:" + config.Module + ":" + macroName;
            string typeNameTruncated = typeName.Length < 250 ? typeName : typeName.Substring(0, 250);
            // The type names need to be less than 250 characters long.
            plugin.Set(new[] {typeNameTruncated} , 
                paramsxml, "File", 
                description, "Admin___Coordinators_Guide/Task_Automation/Scripting_Tasks/Dynamo_Task_Introduction.htm", true,
                "", "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                "", "Custom", "", true, "");
        }
        
        /// <summary>
        /// The application's Macro Folder is not the folder where you will find the macros from the task client, as we're interested
        /// in the application version information.
        /// </summary>
        /// <returns></returns>
        private static string getMacroFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Macros", "<version>", "<appName>", "AppHookup");

            // 2023.1 
            Assembly executing = Assembly.GetExecutingAssembly();

            var attr = executing.GetCustomAttributes(typeof(AssemblyConfigurationAttribute), false).FirstOrDefault();
            string version = executing.GetName().Version.Major.ToString();

            if (attr != null)
            {
                version = (attr as AssemblyConfigurationAttribute).Configuration;
                
            }

            folder = folder.Replace("<version>",version);
            folder = folder.Replace("<appName>", guessAtRevitFlavor());

            logDebug("Macro Folder Version: " + folder);

            if (!Directory.Exists(folder)) { throw new SystemException("The expected Application Macro folder did not exist: " + folder); }
            return folder;
        }

        private static string guessAtRevitFlavor()
        {
            // AppHookup is stuffed into the Macro Manager Directory, which is what we're going for there are AdWindows, ADWS, Revit, and others out there
            // this enumerates all of them, but the process should represent the true application folder we can use?

            try
            {
                var exeFolder = new FileInfo(Process.GetCurrentProcess().MainModule.FileName).Directory;
                return exeFolder.Name.Substring(0, exeFolder.Name.LastIndexOf(' ')).Trim();
            }
            catch (Exception e)
            {
                logDebug("Current Revit appName: Could not determine." + e.GetType().Name + ": " + e.Message + " falling back to 'Revit'");
                return "Revit";
            }

        }

        /// <summary>
        /// Write a primative debug file to the temp folder somewhere if the CLARITYDEBUG=YES environment variable is set.
        /// </summary>
        /// <param name="msg"></param>
        internal static void logDebug(string msg)
        {
            if (Environment.GetEnvironmentVariable("CLARITYDEBUG") == "YES")
            {
                if (string.IsNullOrEmpty(_debugLogFile))
                {
                    _debugLogFile = Path.Combine(Path.GetTempPath(), "ClarityDebug" + DateTime.Now.Ticks + ".log");
                }

                File.AppendAllText(_debugLogFile, msg + Environment.NewLine);
            }
        }
    }
}
