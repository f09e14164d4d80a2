using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Clarity.ScriptTasks
{

    /// <summary>
    /// This is an update to the traditional Revit Macro that has been designed in consideration with the Macro Manager.
    ///
    /// Because the macro manager itself (and other macro implementations) require access to the current document, which would be impossible to
    /// access from here, we always investigate the target directory of macros to handle some of the configuration inline...
    /// </summary>
    public class RevitMacro : ITaskProcessor, IMultiTaskProcessor, IRevitPlugin
    {
        private Document _doc;
        private string _artifactFolder;

        public bool CanProcess(string taskType)
        {
            if (!taskType.ToUpper().StartsWith("MACRO:"))
            {
                return false;
            }

            // Unfortunately we collapsed the single entry type (MACRO) with a colon-delimited taskname
            // which is red herring at best - can't display all of the options available above... :(            
            string module, macro;
            getMacroInfo(taskType, out module, out macro);

            if (string.IsNullOrEmpty(module)) { return false; }
            if (string.IsNullOrEmpty(macro)) { return false; }

            // Also inspect the macro folder to ensure it exists.
            return RevitMacroController.DoesMacroExist(module, macro);
        }

        /// <summary>
        /// On task precheck, we've stripped the MACRO structure because that is only useful if we can get access to information about the Macros from this level.
        /// However, it doesn't appear that can be accomplished via scripting only assembly loads or certain other methods.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="pluginExtraData"></param>
        /// <returns></returns>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            OpeningOptions options = new OpeningOptions
            {
                ChangesTheModel = ChangesTheModel(t),
                DetachModel = DetachModel(t)
            };

            return options;
        }

        public bool ChangesTheModel(Task t)
        {
            TaskParameter openLiveLocalParam = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (openLiveLocalParam == null)
            {
                return true;
            }
            return openLiveLocalParam.Value == "No" || openLiveLocalParam.Value == "Yes";
        }

        public bool DetachModel(Task t)
        {
            TaskParameter openLiveLocalParam = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (openLiveLocalParam == null)
            {
                return true;
            }
            return openLiveLocalParam.Value == "No";
        }

        public bool Execute(Task t)
        {
            try
            {
                string module, macro;
                getMacroInfo(t.TypeName, out module, out macro);

                // Add Task ID to an environment variable so the Macro Task Instance can mock token inspection for output.
                Environment.SetEnvironmentVariable("CLARITY_TASK_ID", t.Id.ToString(), EnvironmentVariableTarget.Process);

                RevitMacroController controller = new RevitMacroController(_doc.Application);
                controller.Run(module, macro, t);

                IList<string> outputFiles = controller.GetOutputFiles(t);
                if (outputFiles.Count > 0)
                {
                    t.AddToLog("There are " + outputFiles.Count + " output file(s).");
                    foreach (string outputFile in outputFiles)
                    {
                        t.OutputFiles.Add(outputFile);
                    }
                }
                
                return true;
            }
            catch (ApplicationException ae)
            {
                t.ErrorMessage = ae.Message;
                t.AddToLog(ae.Message);
                t.ErrorType = Task.TargetErrorType.TaskFailure;
                return false;
            }
            catch (Exception e)
            {
                t.AddToLog("Error encountered.");
                t.ErrorMessage = e.GetType().Name + ": " + e.Message;
                t.ErrorType = Task.TargetErrorType.TaskServerFailure;
                return false;
            }
           
        }
                
        public IList<PlugIn> GetMultiplePlugInOptions(PlugIn sample)
        {
            IList<PlugIn> plugins = new List<PlugIn>();
            if (RevitMacroController.DoesMacroFolderExist())
            {
                var configs = RevitMacroController.GetMacros();
                foreach (var c in configs)
                {
                    foreach (var m in c.Macros)
                    {
                        PlugIn plugin = sample.Clone();
                        RevitMacroController.PopulatePluginScript(plugin, c, m);
                        plugins.Add(plugin);
                    }
                }

            }

            return plugins;

        }

        public PlugIn GetPluginByType(PlugIn sample, string typeName)
        { 
            // First check to see that this type is still valid...
            string module, macro;
            getMacroInfo(typeName, out module, out macro);

            if (string.IsNullOrEmpty(module))
            {
                throw new ArgumentException("The typename does not match the expected format: module");
            }

            if (string.IsNullOrEmpty(macro))
            {
                throw new ArgumentException("The typename does not match the expected format: macro");
            }

            if (!RevitMacroController.DoesMacroExist(module, macro))
            {
                throw new ApplicationException("The Module/Macro: " + module + "/" + macro + " does not exist on this machine in the macro folder?");
            }

            var config = RevitMacroController.GetMacro(module, macro);
            PlugIn result = sample.Clone();
            RevitMacroController.PopulatePluginScript(result, config, macro);
            return result;

        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            throw new NotImplementedException("Only the multiple is implemented?");
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _artifactFolder = artifactFolder;
        }

        /// <summary>
        /// This takes the module & macro based off of knowing the module name and the macro name
        /// Or it will look at the expanded TaskType macro name.
        /// </summary>
        /// <param name="taskType"></param>
        private void getMacroInfo(string taskType, out string module, out string name)
        {
            module = "";
            name = "";
            string[] bits = taskType.Split(':');

            if (bits.Length < 3) { return; }    // Just return on malformed requests...

            module = bits[1];
            name = bits[2];
        }

    }
}
