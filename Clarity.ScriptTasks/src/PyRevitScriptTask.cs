/*
 * Runs a PyRevit script, named by the task's "Script Path" parameter, against the document stored
 * by Initialize, then hands any files the script leaves in a per-task temp folder to the task as
 * outputs. CanProcessTask checks the task type, that the expanded script path exists, and, when
 * the security manifest requires it, that the script's folder is a trusted path; Execute then does
 * the run. Initialize has to be called before Execute, because Execute and log both read the
 * stored document. During the run, a DocumentChanged handler logs element counts and transaction
 * names, and it is detached in finally on every exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System.Reflection;
using System.Linq;

namespace Clarity.ScriptTasks
{
    /// <summary>
    /// This will run a fully-pathed PyRevit script file against the given model.
    /// </summary>
    public class PyRevitScriptTask : ITaskProcessor, IRevitPlugin
    {
        #region Member Variables / Properties
        private Document _doc;
        private string _artifactFolder;
        /// <summary>
        /// Set when Execute starts and not cleared afterwards, so log keeps writing to the last
        /// task's log after Execute returns.
        /// </summary>
        private Task _currentTask = null;      

        public bool CanProcess(string taskType)
        {
            // The comparison ignores case, so "pyRevitScript" or "PYREVITSCRIPT" both match.
            return (taskType.ToUpper() == "PYREVITSCRIPT");
        }

       

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            if (!CanProcess(t.TypeName))
            {
                return false;
            }

            // If the parameter is missing, the empty default fails the existence check below, so
            // the task is rejected with a log line.
            string path = t.GetParameterValue("Script Path", "");
            // Expand Environment variables.
            path = System.Environment.ExpandEnvironmentVariables(path);

            if (!System.IO.File.Exists(path))
            {
                t.TaskLogger.Log("The PyRevit Script file does not exist: " + path, false);
                return false;
            }

            // The trusted-path rule applies only when a manifest exists and asks for it, and it
            // tests the script's folder rather than the file itself.
            if (pluginExtraData?.SecurityManifest != null && pluginExtraData.SecurityManifest.RequiresTrustedPath)
            {
                var folder = System.IO.Path.GetDirectoryName(path);
                if (pluginExtraData?.SecurityManifest.IsPathInTrustedPaths(folder) == false)
                {
                    t.AddToLog("Unable to run script " + t.TypeName +" on TaskServer " + Environment.MachineName + " because the script location " + folder + " is not in an acceptable TrustedPath location for this Security Context.", true);
                    return false;
                }
            }

            return true;
        }


        #endregion

        #region Methods

        

        public bool Execute(Task t)
        {
            try
            {
                // Stored first so that log calls during the run, including those made by the
                // controller and the change handler, reach this task's log.
                _currentTask = t;

                // Look for parameters to turn on or off for the current task
                TaskParameter openLiveLocalParam = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
                // Only the exact value "Yes" counts here, which matches how ChangesTheModel
                // decides whether changes are kept.
                if (openLiveLocalParam != null
                    && openLiveLocalParam.Value == "Yes")
                {
                    // We want to have the scripts changes stick. The default is Never Open Live Files
                    log("Note: requested open live local copy.");
                    
                    // Check the current doc's detached state.
                    if (_doc.IsDetached)
                    {
                        log("HOWEVER: The current document is detached!");
                    }
                }

                if (t.Scope == Task.TaskScopeEnum.Project)
                {
                    log("Note: For project scope, the current document is: " + _doc.PathName);
                }

                // check file exists handled in CanProcessTask(t)   
                string path = t.GetParameterValue("Script Path");
                // Expand Environment variables.
                path = System.Environment.ExpandEnvironmentVariables(path);
                
                // For task Id 42 this is %TEMP%\Task42Output; CreateDirectory does nothing if the
                // folder already exists, and any files already in it are collected below as well.
                string outputFolder = Path.Combine(Path.GetTempPath(), "Task" + t.Id + "Output");
                Directory.CreateDirectory(outputFolder);

                // Sets a process-wide variable so the script can find the output folder; the value
                // remains after Execute returns.
                Environment.SetEnvironmentVariable("PyRevitClarityOutput", outputFolder);


                // Track document changes for logging / debugging purposes.
                _doc.Application.DocumentChanged += Application_DocumentChanged;

                PyRevitController pyRevitController = new PyRevitController(log);

                UIApplication uiApp = new UIApplication(_doc.Application);

                pyRevitController.Execute(uiApp, path, outputFolder);

                // Lists only the folder's top level, so files the script writes into subfolders
                // are not added as outputs.
                string[] outputFiles = Directory.GetFiles(outputFolder);
                log("There are " + outputFiles.Length + " output files.");
                if (outputFiles.Length > 0)
                {
                    foreach (string f in outputFiles)
                    {
                        t.OutputFiles.Add(f);
                    }
                }

                return true;
            }
            catch (ApplicationException ae)
            {
                // A failure raised as ApplicationException goes only to the journal, and its bare
                // message becomes the task error; other exceptions also log the inner exception
                // and stack trace to the task.
                log("ApplicationException Encountered: " + ae.Message, false);
                t.ErrorMessage = ae.Message;
                return false;
            }

            catch (Exception e)
            {   
                log("Error encountered: " + e.GetType().Name + ": " + e.Message);
                if (e.InnerException != null)
                {
                    log(" INNER => " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
                log("Stack: " + e.StackTrace, true);
                t.ErrorMessage = e.GetType().Name + ": " + e.Message;
                return false;
            }
            finally
            {
                // Unsubscribing here stops the handler from logging changes made by later work on
                // the same application.
                _doc.Application.DocumentChanged -= Application_DocumentChanged;
            }

        }
        public OpeningOptions GetOpenOptions(Task t)
        {
            OpeningOptions options = new OpeningOptions
            {
                ChangesTheModel = ChangesTheModel(t),
                DetachModel = DetachModel(t),
                ActivateView = true
            };

            return options;
        }

        public bool ChangesTheModel(Task t)
        {
            // Absent means false, so by default the script's changes to the model are not kept.
            TaskParameter openLiveLocalParam = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (openLiveLocalParam == null)
            {
                return false;
            }
            return openLiveLocalParam.Value == "Yes";
        }

        public bool DetachModel(Task t)
        {
            // Absent → true, "No" → true, "Yes" → false; any other value gives false both here and
            // in ChangesTheModel.
            TaskParameter openLiveLocalParam = t.TaskParameters.FirstOrDefault(p => p.Name == DynamoScriptConfigurator.OPEN_LIVE_LOCAL);
            if (openLiveLocalParam == null)
            {
                return true;
            }
            return openLiveLocalParam.Value == "No";
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the "PyRevitScript" type with the XML from getConfiguration (null if it
            // cannot be read), FILE and PROJECT scopes, and an optional Worksets platform
            // parameter that defaults to ALL.
            plugIn.Set(new string[] { "PyRevitScript" }, getConfiguration(), "FILE,PROJECT", "Runs a fully-pathed PyRevit script against the given model, in batch mode. (PyRevit must be installed on the Task Server)", "Admin___Coordinators_Guide/Task_Automation/Scripting_Tasks/PyRevit_Script.htm", true, "", "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>", "REVIT, HYBRID", "Custom", "PyRevit Script", true, "RVT");
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _artifactFolder = artifactFolder;
        }        

        /// <summary>
        /// Log to Journal (always), Host (bool) and to Task Manager Log (if _currentTask != null)
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="toHost"></param>
        private void log(string msg, bool toHost = true)
        {
            // Every message goes to the journal once a document is set; it goes to the task log
            // only when toHost is true and a task has been stored.
            if (_doc != null)
            {
                _doc.Application.WriteJournalComment(msg, false);
            }

            if (toHost && _currentTask != null)
            {
                _currentTask.AddToLog(msg);
            }
        }

        private string getConfiguration()
        {
            try
            {

                // Any failure to find or read this embedded resource is caught below and turned
                // into null, so plugin registration does not throw.
                string embeddedResourceName = "Clarity.ScriptTasks.PyRevitScriptSingle-config.xml";
                Stream inputStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResourceName);

                string xml = null;

                using (var reader = new System.IO.StreamReader(inputStream))

                {
                    xml = reader.ReadToEnd();
                }

                return xml;
            }
            catch
            {
                return null;
            }

        }

        private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            // Runs once per change event while Execute is subscribed, so a script that commits
            // several transactions produces one pair of log lines per event.
            ICollection<ElementId> addedElementIds = e.GetAddedElementIds();
            ICollection<ElementId> modifiedElementIds = e.GetModifiedElementIds();
            ICollection<ElementId> deletedElementIds = e.GetDeletedElementIds();
            string title = e.GetDocument()?.Title ?? "";


            log("Document " + title + " Elements Changed: " + addedElementIds.Count + " adds, " + modifiedElementIds.Count + " mods, " + deletedElementIds.Count + " deleted.");
            // Transaction names are written to the journal only, which keeps the task log to the
            // element counts.
            log("Transactions: " + string.Join(",",e.GetTransactionNames()),false);
        }
        #endregion
    }

}
