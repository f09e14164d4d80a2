using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Clarity.DistributedTasks;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using TaskParameter = Telsavia.PluginAPI.TaskParameter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Clarity.ScriptTasks
{
    public partial class DynamoScriptSingle : ITaskProcessor, IRevitPlugin
    {
        private Document _doc;
        private string _artifactFolder;

        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "DYNAMOSCRIPT";
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            if (!CanProcess(t.TypeName))
                return false;

            string filename = t.GetParameterValue("Script Path", "");

            if (filename.StartsWith("?"))
            {
                t.TaskLogger.Log("Found an extra ? in the beginning of the path? ignoring.", true);
                filename = filename.Substring(1);
            }

            if (!File.Exists(filename))
            {
                t.TaskLogger.Log("The Dynamo file does not exist: " + filename, false);
                return false;
            }

            if (pluginExtraData?.SecurityManifest != null && pluginExtraData.SecurityManifest.RequiresTrustedPath)
            {
                // make sure the folder location for the Dynamo script is accessible in this context
                string folder = Path.GetDirectoryName(filename);
                if (pluginExtraData?.SecurityManifest.IsPathInTrustedPaths(folder) == false)
                {
                    t.AddToLog(string.Format("Unable to run script {0} on TaskServer {1} because the script location {2} is not in an acceptable TrustedPath location for this Security Context.", t.TypeName, Environment.MachineName, folder), true);
                    return false;
                }
            }

            // did not return false? great. 
            return true;

        }

        public bool ChangesTheModel(Telsavia.PluginAPI.Task t)
        {
            TaskParameter param = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (param == null)
                return false;

            // if the task param exist and is Yes, open live copy, changed to modifiable copy
            return (param.Value == "Yes");
        }

        public bool DetachModel(Telsavia.PluginAPI.Task t)
        {
            TaskParameter param = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (param == null)
                return true; // by default, we will detach, since the script task doesn't need central model? is that true?

            // if the task param exists and just says No, we won't detach 
            return (param.Value == "No");
        }
        private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            var added = e.GetAddedElementIds();
            var modified = e.GetModifiedElementIds();
            var deleted = e.GetDeletedElementIds();
            this.log("Document Elements Changed: " + added.Count + " adds, " + modified.Count + " mods, " + deleted.Count + " deleted.");
            this.log("Transactions: " + string.Join(",", e.GetTransactionNames()),false);
            e.GetDocument(); // to the doc

        }

        public IList<PlugIn> GetMultiplePlugInOptions(PlugIn sample)
        {
            List<PlugIn> result = new List<PlugIn>();

            // For each file in the script folder, create 1 PlugIn for this class
            var files = DynamoController.GetScriptFiles();
            foreach (var scriptPath in files)
            {
                string scriptName = Path.GetFileNameWithoutExtension(Path.GetFileName(scriptPath));
                PlugIn plugin = sample.Clone();

                DynamoController.PopulatePluginScript(plugin, scriptName);
                
                result.Add(plugin);
            }
            return result;
        }

        public PlugIn GetPluginByType(PlugIn sample, string typeName)
        {
            if (typeName.Length >= 250)
                typeName = typeName.Substring(0, 250);

            string scriptName = DynamoController.GetScriptNameIfExists(typeName);
            if (string.IsNullOrEmpty(scriptName))
                throw new ApplicationException("The script: " + typeName + " does not exist on this machine in the script folder?");

            PlugIn plugin = sample.Clone();

            DynamoController.PopulatePluginScript(plugin, scriptName);
            return plugin;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(
                new string[] { "DynamoScript" },
                getConfiguration(),
                "FILE,PROJECT", // allowed scopes
                "Runs a fully-pathed Dynamo script against the given model, in batch mode.",
                               "Admin___Coordinators_Guide/Task_Automation/Scripting_Tasks/Dynamo_Task_Reference.htm",
                true, // on by default? 
                "",
                "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                "REVIT, HYBRID", // RecognizedEngines, maybe should be Revit only until we learn?
                "Custom",
                "Dynamo Script",
                true,
                "RVT");
        }


        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            this._doc = doc;
            this._artifactFolder = artifactFolder;
            if (!Directory.Exists(_artifactFolder))
                Directory.CreateDirectory(_artifactFolder);
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            // now that we have a ScriptName here, populate that template instead
            return new OpeningOptions()
            {
                ChangesTheModel = this.ChangesTheModel(t),
                DetachModel = this.DetachModel(t),
                ActivateView = t.GetParameterBool("Require Active View", false)
            };
           
        }
        private string getConfiguration()
        {
            try
            {
                System.IO.Stream configStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.ScriptTasks.DynamoScriptSingle-config.xml");

                string configuration = null;
                using (StreamReader reader = new StreamReader(configStream))
                {
                    configuration = reader.ReadToEnd();
                }

                return configuration;
            }
            catch { return null; }
        }


        private void log(string msg, bool toHost = true)
        {
            if (_doc != null) _doc.Application.WriteJournalComment(msg, false);
            if (toHost && _currentTask != null) _currentTask.AddToLog(msg);
        }
        private Telsavia.PluginAPI.Task _currentTask = null;

    }

    class PyRevitAdvancedTask : ITaskProcessor, IMultiTaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin
    {
        private Document _doc;
        private string _artifactFolder;

        public bool CanProcess(string taskType)
        {

            if (!taskType.ToUpper().StartsWith("PYREVIT:"))
                return false;

            // Ok, it is a pyRevit task of some kind, but is there a script containing the rest of the name?

            if (string.IsNullOrEmpty(PyRevitController.GetScriptNameIfExists(taskType)))
                return false;

            return true;
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            if (!CanProcess(t.TypeName))
                return false;

            // is the pyrevit engine location configured on the server?
            if (pluginExtraData?.SecurityManifest != null && pluginExtraData.SecurityManifest.RequiresTrustedPath)
            {
                // make sure the folder location for the pyRevit scripts is accessible in this context
                if (PyRevitController.IsScriptLocationConfigured())
                {
                    if (pluginExtraData?.SecurityManifest.IsPathInTrustedPaths(PyRevitController.ScriptFolder) == false)
                    {
                        t.AddToLog(string.Format("Unable to run script {0} on TaskServer {1} because the script folder location is not in an acceptable TrustedPath location for this Security Context.", t.TypeName, Environment.MachineName), true);
                        return false;
                    }
                }
                else
                {
                    // well, we need the configuration for that...until this point we don't even know what to run
                    return false;
                }
            }


            return true;
        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            try
            {
                _currentTask = t;
                DateTime taskStart = DateTime.Now;

                if (t.GetParameterBool(DynamoScriptConfigurator.OPEN_LIVE_LOCAL, false))
                {
                    log("Note: requested open live local copy.");
                    if (_doc.IsDetached)
                        log("HOWEVER: The current document is detached!");
                }

                if (t.Scope == Telsavia.PluginAPI.Task.TaskScopeEnum.ProjectFile)
                    log("Note: For project scope, the current document is: " + _doc.PathName);

                string tool = PyRevitController.GetScriptNameIfExists(t.TypeName);

                log("PyRevit Script: " + tool, false);

                // Prepare the output folder so that the scripts can write output (CLARITY-1995)
                string tempFolder = Path.GetTempPath();
                string outputFolder = Path.Combine(tempFolder, "Task" + t.Id.ToString() + "Output");
                Directory.CreateDirectory(outputFolder);

                // also need this for pyRevit: (not sure this is right? CLARITY-4382)
                Environment.SetEnvironmentVariable("PyRevitClarityOutput", outputFolder);

                _doc.Application.DocumentChanged += Application_DocumentChanged;


                // Build the env variables from the TaskParameters
                foreach (TaskParameter param in _currentTask.TaskParameters)
                {
                    // ignore ones that start with "CLARITY." Those are reserved for the plugins to use and are not needed in the Process environment
                    if (!param.Name.ToUpper().StartsWith("CLARITY."))
                    {
                        string val = param.Value;

                        if (val.Contains("["))
                        {
                            // Parsing the string to get env variables for folder (if any)
                            val = Clarity.TaskPlugInUtility.TaskUtilities.ParseFolder(val, t, _artifactFolder);
                        }

                        Environment.SetEnvironmentVariable(param.Name.Replace(" ", ""), val, EnvironmentVariableTarget.Process);
                    }
                }

                PyRevitController pyRevitController = new PyRevitController(this.log);
                UIApplication uiapp = new UIApplication(this._doc.Application);
                pyRevitController.Execute(uiapp, tool, outputFolder);

                // Grab any files the pyRevit Tool left behind? (Not sure we should limit output to the Temp Output Folder? But until we have a specific need in the future, is it a risk?)

                List<string> outputs = Clarity.TaskPlugInUtility.TaskUtilities.RetrieveFilesSince(outputFolder, taskStart);
                // could then look for other files created after _artifactFolder starts? Right now _artifactFolder starts as empty exc.
                log("There are " + outputs.Count + " output files.");
                if (outputs.Count > 0)
                {
                    foreach (string file in outputs)
                    {
                        // This might be other types and other tasks may be watching for a specific type of output? Should we categorize this? No...
                        t.OutputFiles.Add(file);
                    }
                }

                return true; // still here? if no exceptions, success ..
            }
            catch (ApplicationException ae)
            {
                log("ApplicationException Encountered: " + ae.Message, false);
                t.ErrorMessage = ae.Message;
                return false;
            }
            catch (Exception e)
            {
                log("Error encountered: " + e.GetType().Name + ": " + e.Message);
                if (e.InnerException != null)
                    log(" INNER => " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                log("Stack: " + e.StackTrace);
                t.ErrorMessage = e.GetType().Name + ": " + e.Message;
                return false;
            }
            finally
            {
                // make sure we un-register our event handler when we are done. (per memory leak suggestions in the mailing)
                _doc.Application.DocumentChanged -= Application_DocumentChanged;

                // clean up the env variables after ( not sure why? doesn't matter? But clean it up per memory management!) 
                foreach (TaskParameter param in t.TaskParameters)
                {
                    if (!param.Name.ToUpper().StartsWith("CLARITY."))
                    {
                        Environment.SetEnvironmentVariable(param.Name.Replace(" ", ""), "", EnvironmentVariableTarget.Process);
                    }
                }
            }

        }

        public IList<PlugIn> GetMultiplePlugInOptions(PlugIn sample)
        {
            List<PlugIn> result = new List<PlugIn>();

            // For each file in the script folder, create 1 PlugIn for this class
            var files = PyRevitController.GetScriptFiles();
            foreach (var scriptPath in files)
            {
                string scriptName = Path.GetFileNameWithoutExtension(Path.GetFileName(scriptPath));
                PlugIn plugin = sample.Clone();

                PyRevitController.PopulatePluginScript(plugin, scriptName);

                result.Add(plugin);
            }
            return result;
        }

        public bool ChangesTheModel(Telsavia.PluginAPI.Task t)
        {
            TaskParameter param = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (param == null)
                return false;

            // if the task param exist and is Yes, open live copy, changed to modifiable copy
            return (param.Value == "Yes");
        }

        public bool DetachModel(Telsavia.PluginAPI.Task t)
        {
            TaskParameter param = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (param == null)
                return true; // by default, we will detach, since the script task doesn't need central model? is that true? Yes? CLARITY-4382

            // if the task param exists and just says No, we won't detach 
            return (param.Value == "No");
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            // now that we have a ScriptName here, populate that template instead
            return new OpeningOptions()
            {
                ChangesTheModel = this.ChangesTheModel(t),
                DetachModel = this.DetachModel(t),
                ActivateView = t.GetParameterBool(DynamoScriptConfigJson.REQUIRE_ACTIVE_VIEW, false)
            };

        }

        public PlugIn GetPluginByType(PlugIn sample, string typeName)
        {
            if (typeName.Length >= 250)
                typeName = typeName.Substring(0, 250);

            // pyRevit: tasks are registered as the type name, since that's how CanProcess is looking at it...
            string scriptName = PyRevitController.GetScriptNameIfExists(typeName);
            if (string.IsNullOrEmpty(scriptName))
                throw new ApplicationException("The script: " + typeName + " does not exist on this machine in the script folder?");

            PlugIn plugin = sample.Clone();

            PyRevitController.PopulatePluginScript(plugin, scriptName);
            return plugin;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            throw new NotImplementedException("Only the multiple is implemented?");
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            this._doc = doc;
            this._artifactFolder = artifactFolder;
        }

        private void log(string msg, bool toHost = true)
        {
            if (_doc != null) _doc.Application.WriteJournalComment(msg, false);
            if (toHost && _currentTask != null) _currentTask.AddToLog(msg);
        }


        private Telsavia.PluginAPI.Task _currentTask = null;

        private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            var added = e.GetAddedElementIds();
            var modified = e.GetModifiedElementIds();
            var deleted = e.GetDeletedElementIds();
            var doc = e.GetDocument()?.Title ?? "";
            this.log("Document " + doc + " Elements Changed: " + added.Count + " adds, " + modified.Count + " mods, " + deleted.Count + " deleted.");
            this.log("Transactions: " + string.Join(",", e.GetTransactionNames()), false);

        }

    }
}
