using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Dynamo.Applications;
using Dynamo.Applications.Models;
using Dynamo.Graph.Workspaces;

using Dynamo.Engine;

using Clarity.PluginAPI.DivideTasks;
using Clarity.TaskPlugInUtility;



namespace Clarity.ScriptTasks
{
    /// <summary>
    /// Perform the Dynamo Script action(s) on a list of RFAs.
    /// </summary>
    public class DynamoScriptForFamilies : ITaskProcessor, IRevitPlugin
    {


        // Required services to act as a Revit external command
        private Document _doc;
        private string _artifactFolder;

        // Task level variables
        private Telsavia.PluginAPI.Task _currentTask;
        private string _scriptPath;
        private string _targetFolder;
        private bool _includeSubFolders;
        private bool _saveRFAs;
        private IDividerTaskParameters _divideTaskParameters;


        /// <summary>
        ///  Is this processor able to run families
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        public bool CanProcess(string taskType)
        {
            if (taskType.ToUpper() != "DYNAMOFORFAMILIES")
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Can this script be safely run.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="pluginExtraData"></param>
        /// <returns></returns>
        public bool CanProcessTask(Telsavia.PluginAPI.Task t, Telsavia.PluginAPI.PluginExtraData pluginExtraData)
        {
            if (!CanProcess(t.TypeName))
            {
                return false;
            }

            // Check that the Dynamo script exists in a safe location for THIS plugin on THIS task server.
            if (pluginExtraData?.SecurityManifest != null && pluginExtraData.SecurityManifest.RequiresTrustedPath)
            {
                string dynamoScriptPath = System.IO.Path.GetDirectoryName(t.GetParameterValue("Dynamo Script Full Path"));

                if (pluginExtraData?.SecurityManifest.IsPathInTrustedPaths(dynamoScriptPath) == false)
                {
                    t.AddToLog("Unable to run script " + t.TypeName + " on TaskServer " + Environment.MachineName + " because the script location " + dynamoScriptPath + " is not in an acceptable TrustedPath location for this Security Context.", true);
                    return false;
                }
            }


            return true;
     
        }


        /// <summary>
        /// Execute the Dynamo script on each family file of this task.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            try
            {
                _currentTask = t;

                getOptionsFromTask(t);
                string[] files = getFiles();

                Version dynamoVersion = typeof(EngineController).Assembly.GetName().Version;
                log("Dynamo Version: " + dynamoVersion, true);


                if (_divideTaskParameters.IsSubTask)
                {
                    log("We are a split task: Processing " + files.Length + " file(s).", true);

                }
                else
                {

                    log("Found " + files.Length + " RFA files in folder " + _targetFolder, true);

                    if (files.Length == 0)
                    {
                        t.ErrorMessage = "There are no files found to run through Dynamo in folder: " + _targetFolder;
                        t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.PROCESSRESTART;
                        return false;
                    }
                }

                if (_divideTaskParameters.SplitLargeTasks==true && !_divideTaskParameters.IsSubTask)
                {
                    files = splitTaskIfNecessary(t, files);

                }


                log("Save RFAs after: " + _saveRFAs, false);

                int loadCount = 0;
                int successCount = 0;
                int errorCount = 0;
                var app = _doc.Application;

                _doc.Application.DocumentChanged += Application_DocumentChanged;

                foreach (string f in files)
                {
                    DynamoController context = null;
                    Document fd = null;
                    try
                    {
                        loadCount++;
                        log(string.Format("Processing: [{0}/{1}]: {2}", loadCount, files.Length, f), true);

                        fd = app.OpenDocumentFile(f);

                        //Initialize our Dynamo Context
                        context = new DynamoController(_doc.Application, fd, _artifactFolder);
                        var Model = context.Initialize(); //keep reference to this object for benefit of event handlers called back later by Dynamo

                        //Execute Dynamo Script
                        IList<string> warnings;
                        string errorMsg = null;
                        context.Run( Model, _scriptPath, t, out warnings, out errorMsg);

                        //clean up since these tasks can create many documents (for multiple families)
                        context.Cleanup();
                        context = null;

                        //save family document
                        if (_saveRFAs)
                        {
                            if (fd.IsModified == false)
                            {
                                log("NOTE: Family is not modified... will not re-save", false);
                            }
                            else
                            {

                                log("Saving family document", false);
                                fd.Save();
                            }
                        }
                        log("Closing family document", false);
                        bool closeResult =  fd.Close(false);
                        fd = null;
                        log("Close Result: " +closeResult, false);

                        successCount++;

                    }
                    catch (Exception e)
                    {
                        errorCount++;
                        log("An error occurred while processing the file: " + e.GetType().Name + ": " + e.Message, true);
                    }
                    finally
                    {
                        // clean up if we haven't done so yet.
                        if (context != null)
                        {
                            context.Cleanup();
                        }
                        if (fd != null)
                        {
                            try
                            {
                                fd.Close(false);
                            }
                            catch (Exception ce)
                            {
                                log("Unable to close family document: " + ce.GetType().Name + ": " + ce.Message, false);
                            }
                        }
                    }
                }

                if (successCount > 0 && errorCount == 0) return true;
                //indicate which families succeed and fail
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.PROCESSRESTART;

                if (successCount > 0)
                {
                    // Partial success: return true but provide a message with the counts.
                    t.ErrorMessage = "# of Successful Family Updates: " + successCount + " # of Failed: " + errorCount;
                    return true;
                }
                
                // No successes, give an error.
                log("NOTE: This kind of error typically indicates a script failure, such as required packages not being installed on task server " + Environment.MachineName,true);
                log("Please check the journal file for further data.",true);
                t.ErrorNumber = 601;
                t.ErrorMessage = "All Dynamo scripts failed on the " + errorCount + " families.";
                return false;  // ERROR


            }
            catch (Exception e)
            {
                log("Error encountered: " + e.GetType().Name + ": " + e.Message, true);
                if (e.InnerException != null)
                {
                    log(" INNER => " + e.InnerException.GetType().Name + ": " + e.InnerException.Message, true);
                }
                log("Stack: " + e.StackTrace, true);
                t.ErrorMessage = e.GetType().Name + ": " + e.Message;
                t.ErrorNumber = 601;
                
                return false;
            }
            finally
            {
                // avoid leaving an event handler open.
                _doc.Application.DocumentChanged -= Application_DocumentChanged;
            }
        }
        

        /// <summary>
        /// This method has no bearing on .NET assemblies - It is using the Lua security features to identify this script as only being safe within Revit.
        /// </summary>
        /// <param name="plugIn"></param>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(new string[] { "DynamoForFamilies" },
                getConfiguration(),
                "SERVER,PROJECT",
                "Find Revit Family Files (RFA) and run a Dynamo Script on each.",
                "Admin___Coordinators_Guide/Task_Automation/Scripting_Tasks/Dynamo_Task_Reference.htm",
                false,
                "",
                "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\""
                + "  />\u00A0 </PlatformParameters>",
                "REVIT, HYBRID", 
                "Custom", "", true, "");
        }

        /// <summary>
        /// This method is called BEFORE the GetPlugInOptions and Execute method(s), and provides preloaded data, especially the doc.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="artifactFolder"></param>
        /// <param name="extraData"></param>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _artifactFolder = artifactFolder;
        }

        /// <summary>
        /// Not used in code but used in the PlugInOptions and passed back to scripts being run on Task Servers and could apply to Dynamo scripts, so I'm adding an interface now.
        /// </summary>
        /// <param name="t">Task</param>
        /// <returns>Opening options</returns>
        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }


        /// <summary>
        /// Return the configuration XML string as content of an XML file.
        /// </summary>
        /// <returns></returns>
        private string getConfiguration()
        {
            try
            {
                Stream xmlStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.ScriptTasks.DynamoScriptForFamilies-config.xml");

                string xmlFile = null;
                using (StreamReader sreadr = new StreamReader(xmlStream))
                {
                    xmlFile = sreadr.ReadToEnd();
                }

                return xmlFile;
            }
            catch {
                return null;
            }
        }


        /// <summary>
        /// Write a message to the task / journal log 
        /// </summary>
        /// <param name="msg"></param>
        private void log(string msg , bool toHost=true)
        {
            if (_doc != null)
            {
                _doc.Application.WriteJournalComment(msg, false);
            }
            if (toHost && _currentTask!=null)
            {
                _currentTask.AddToLog(msg, true);
            }
            
        }

        private string[] splitTaskIfNecessary(Telsavia.PluginAPI.Task t, string[] files)
        {
            TaskDivider<string> divideAndConquer = TaskDivider<string>.GetTaskDividerForStrings(t, files, null);
            if (divideAndConquer.ShouldDivide())
            {
                t.AddToLog("Dividing and Conquering: " + files.Length + " files.", true);
                files = divideAndConquer.Divide();
                t.AddToLog(" => Resetting to process " + files.Length + " files in THIS task.", true);
            }

            return files;
        }



        /// <summary>
        /// Return the files to consider.
        /// </summary>
        /// <returns></returns>
        private string[] getFiles()
        {
            // These are the file paths we need to consider for this run
            if (_divideTaskParameters.IsSubTask)
            {
                log("Retrieving the files to process from our subtask list...", false);
                var requestedFiles = _divideTaskParameters.SubTaskItemIds.ToArray();

                log($"Double checking that the {requestedFiles.Length} files are visible here?", false);

                int errors = 0;
                foreach(string f in requestedFiles)
                {
                    if (!File.Exists(f))
                    {
                        log("ERROR: File (from Split Task) is not accessible on " + Environment.MachineName + ": " + f,true);
                        errors ++;
                    }
                }

                if (errors > 0)
                {
                    throw new ApplicationException("Some files assigned to this subtask are not accessible on this task server.");
                }

                return requestedFiles;
            }
            else
            {
                // regular, non split task flow.
                SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly;
                if (_includeSubFolders)
                {
                    searchOption = System.IO.SearchOption.AllDirectories;
                }
                var files = Directory.GetFiles(_targetFolder, "*.rfa", searchOption);
                // Remove files that look like RFA backup files
                var newFiles = new List<string>();
                var backupFilePattern = new Regex(@"\.[0-9]{4}\.rfa", RegexOptions.IgnoreCase);
                foreach (var filepath in files)
                {
                    if (!backupFilePattern.IsMatch(filepath))
                    {
                        var fn = filepath.ToUpper();
                        // Avoid ACC included folders with _C or _D content
                        if ( !(fn.Contains(@"\ACCDOCS\") || fn.Contains(@"\BIM360TEAM\")) || !(fn.Contains(@"\_C\") || fn.Contains(@"\_D\")) )
                        {
                            newFiles.Add(filepath);
                        }
                    }
                }
                return newFiles.ToArray();
            }
        }

        /// <summary>
        /// Read from Task
        /// </summary>
        /// <param name="t"></param>
        private void getOptionsFromTask(Telsavia.PluginAPI.Task t)
        {
            _scriptPath = t.GetParameterValue("Dynamo Script Full Path");
            _targetFolder = t.GetParameterValue("Input RFA Folder");
            _targetFolder = TaskUtilities.ParseFolder(_targetFolder, t, _artifactFolder);
            _includeSubFolders = t.GetParameterBool("Include SubFolders", false);
            _saveRFAs = t.GetParameterBool("Save RFA File", true);
            _divideTaskParameters = DividerTasksParameters.CreateDefault(t);

            if (!File.Exists(_scriptPath))
            {
                throw new ApplicationException("The specified Dynamo Script does not exist: " + _scriptPath);
            }
            if (!Directory.Exists(_targetFolder))
            {
                throw new ApplicationException("The specified RFA target folder does not exist: " + _targetFolder);
            }

        }

        private void Application_DocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            // this logging is mostly for when it applies updates and does all this work for us.
            var added = e.GetAddedElementIds();
            var modified = e.GetModifiedElementIds();
            var deleted = e.GetDeletedElementIds();

            log("Document Elements Changed: " + added.Count + " adds, " + modified.Count + " mods, " + deleted.Count + " deleted.",true);
            log("Transactions: " + string.Join(",",e.GetTransactionNames()),false);

            var db = e.GetDocument();
        }


    }
}
