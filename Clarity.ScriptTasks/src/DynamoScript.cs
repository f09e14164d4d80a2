using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Clarity.ScriptTasks
{
    public partial class DynamoScript : ITaskProcessor, IMultiTaskProcessor, IRevitPlugin
    {
        Document _doc; //The current document we are processing (when initialized)
        string _artifactFolder; //Output folder artifacts should be placed into
        Task _currentTask; //Current task current running (Added For Logging)


        #region ITaskProcessor
        public bool CanProcess(string taskType)
        {
            //Not one of our tasks.
            if (taskType.ToUpper().StartsWith("DYNAMO:") == false)
                return false;
            if (string.IsNullOrEmpty(DynamoController.GetScriptNameIfExists(taskType)))
                return false;
            return true;
        }

        /// <summary>
        /// Test if we can run this task and if we can also verify whether the script is in an acceptable
        /// location. Emits a much better message rather than it failing at runtime. If not trusted paths
        /// but we require them.
        /// </summary>
        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            if (CanProcess(t.TypeName) == false)
                return false;

            //We have a special check for this security manifest element:
            if (pluginExtraData?.SecurityManifest != null && pluginExtraData.SecurityManifest.RequiresTrustedPath)
            {
                if (DynamoController.IsScriptLocationConfigured())
                {
                    if (pluginExtraData?.SecurityManifest.IsPathInTrustedPaths(DynamoController.ScriptFolder) == false)
                    {
                        t.AddToLog("Unable to run script " + t.TypeName + " on TaskServer " + Environment.MachineName + " because the script folder location is not in an acceptable TrustedPath location for this Security Context.");
                        return false;
                    }
                }
                else
                {
                    //Special check for security - requires trusted path, but we did not get configured with one
                    //Basically disable this task if we are required to have the trusted path set.
                    return false;
                }
            }
            return true;

        }

        public bool ChangesTheModel(Telsavia.PluginAPI.Task t)
        {
            //Lets have the task indicate whether it would like to be opened in a Live model or a central model. Live = KISS
            TaskParameter p = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (p == null)
                return false;

            return p.Value == "Yes";
        }

        public bool DetachModel(Telsavia.PluginAPI.Task t)
        {
            TaskParameter p = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (p == null)
                return true;
            return p.Value == "No"; //Not live, work on a separate copy of the model locally.
        }

        private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            if (e.Exception != null)
            {
                log("Exception in Dynamo process: " + e.Exception.GetType().Name + ": " + e.Exception.Message, false);
                log("Stack: " + e.Exception.StackTrace, false);
            }
        }

#if !REVIT2019

        //Can be used for throttling.
        private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            var added = e.GetAddedElementIds();
            var modified = e.GetModifiedElementIds();
            var deleted = e.GetDeletedElementIds();
            log("Document Elements Changed: " + added.Count + " adds, " + modified.Count + " mods, " + deleted.Count + " deleted.");
            log("Transactions: " + string.Join(",", e.GetTransactionNames()), false); //Should have one generally.
            Document doc = e.GetDocument();
        }

#endif

        #endregion

        #region IMultiTaskProcessor


        /// <summary>
        /// A standard 'generic' PlugIn instance for Greg. Will fill out lots of reasonable defaults needed by Greg.
        /// </summary>
        /// <param name="sample">An unpopulated sample PlugIn. PlugIn.ClassName is set to the type of this class (Clarity.ScriptTasks.DynamoScript)</param>
        /// <returns></returns>
        public IList<Telsavia.PluginAPI.PlugIn> GetMultiplePlugInOptions(Telsavia.PluginAPI.PlugIn sample)
        {
            List<Telsavia.PluginAPI.PlugIn> options = new List<Telsavia.PluginAPI.PlugIn>();
            foreach (var scriptFile in DynamoController.GetScriptFiles())
            {
                var scriptName = Path.GetFileNameWithoutExtension(Path.GetFileName(scriptFile));
                var pi = sample.Clone();
                DynamoController.PopulatePluginScript(pi, scriptName);
                options.Add(pi);
            }
            return options;
        }

        public PlugIn GetPluginByType(PlugIn sample, string typeName)
        {
            string typeNamePart = typeName.Length < 250 ? typeName : typeName.Substring(0, 250);
            var name = DynamoController.GetScriptNameIfExists(typeName);
            if (string.IsNullOrEmpty(name))
                throw new ApplicationException("The script: " + typeName + " does not exist on this machine in the script folder?");
            var pi = sample.Clone();
            DynamoController.PopulatePluginScript(pi, name);
            return pi;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            //Not Impl'd
            throw new NotImplementedException("Only the multiple is implemented?");
        }
        #endregion

        #region IRevitPlugin
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _artifactFolder = artifactFolder;
            if (Directory.Exists(_artifactFolder) == false)
                Directory.CreateDirectory(_artifactFolder);
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            return new OpeningOptions
            {
                ChangesTheModel = ChangesTheModel(t),
                DetachModel = DetachModel(t),
                ActivateView = t.GetParameterBool(DynamoScriptConfigJson.REQUIRE_ACTIVE_VIEW, false)
            };
        }

        private void log(string msg, bool toHost = true)
        {
            if (_doc != null)
                _doc.Application.WriteJournalComment(msg, false);
            if (toHost && _currentTask != null)
                _currentTask.AddToLog(msg);
        }
        #endregion
    }
}
