/*
 * Batch task that opens every Revit model and template under an input folder, detached with
 * worksets preserved and all worksets closed, and re-saves each as a new central, either in place
 * or in a mirrored tree under an output folder. Execute drives the loop: it resolves folders with
 * parseName and ParseFolder, lists files with getRVTs, then opens, saves, relinquishes and closes
 * each file while recording a ModelUpgradeResult. Around each open it clears and then reads an
 * issue list kept by another loaded external application, reached by reflection, to record Revit
 * warnings. After the loop writeReport turns the results into an HTML report in the artifact
 * folder. Initialize must run first to set _app and _artifactFolder; Execute sets _task and
 * _inputFolder, which log and writeReport then read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;

using System.Text;

using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.TaskPlugInUtility;
using Clarity.DesktopConnectorService.DesktopConnector;


namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Also implements ICentralLockedCallback so relinquishAllMine can pass this instance as the
    /// lock callback.
    /// </summary>
    public class ModelUpgrader : ITaskProcessor, IRevitPlugin, ICentralLockedCallback
    {

        /// <summary>
        /// Revit application taken from the document in Initialize; used to open files, write the
        /// journal and raise progress events.
        /// </summary>
        Autodesk.Revit.ApplicationServices.Application _app = null;
        Task _task;
        string _artifactFolder = null;
        string _inputFolder = null;
        /// <summary>
        /// Only used when non-null: it is prepared before the loop and its mutex released after it.
        /// </summary>
        DesktopConnectorManager _desktopConnectorManager = null;

        /// <summary>
        /// Per-file status values; a file stays Not Begun if it is skipped, and Warnings is kept
        /// over Success once issues were captured.
        /// </summary>
        const string STATUS_NOTBEGUN = "Not Begun";
        const string STATUS_SUCCESS = "Success";
        const string STATUS_ERROR = "Error";
        const string STATUS_REVITWARNINGS = "Warnings";


        public bool CanProcess(string taskType) {
            return (taskType.ToUpper() == "ModelUpgrader".ToUpper());
        }

        /// <summary>
        /// Rejects the task on this server when the input folder parameter is empty or, after
        /// project keyword substitution, does not exist here, logging the reason to the task.
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            if (!CanProcess(t.TypeName)) {
                return false;
            }
            string inputFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Input Model Folder", "");

            if (String.IsNullOrEmpty(inputFolder)) {
                t.AddToLog("Task Server: " + System.Environment.NewLine + ": the input folder is empty?");
                return false;
            }

            inputFolder = parseName(t, inputFolder);

            if (!Directory.Exists(inputFolder)) {
                t.AddToLog("Task Server: " + System.Environment.NewLine + ": The input folder does not exist or is not accessible by this user? " + inputFolder);
                return false;
            }
         
            return true;
        }

        public OpeningOptions GetOpenOptions(Task t) {            
            return OpeningOptions.DefaultOpeningOptions();
        }

        /// <summary>
        /// Returns the embedded configuration XML, or null if the resource cannot be read (a
        /// missing resource makes the reader constructor throw, which the catch absorbs).
        /// </summary>
        public string GetConfiguration() {
            try {
                using (Stream sr = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("Telsavia.RevitTaskPlugins.ModelUpgrader-Config.xml")) {
                    string s = null;
                    using (StreamReader reader = new StreamReader(sr)) {
                        s = reader.ReadToEnd();
                    }
                    return s;
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Returns true when at least one file was re-saved, even if others failed; a failed file
        /// is still reported through t.ErrorMessage and the report.
        /// </summary>
        public bool Execute(Task t) {
            try {
                _task = t;
                // Trailing backslashes are removed because the root's length is later cut off each
                // model path to form its relative name, e.g. root C:\In and model C:\In\A\b.rvt
                // give name \A\b.rvt.
                string inputRootFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Input Model Folder", "").Trim().TrimEnd('\\');
                string outputRootFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Output Model Folder", "").Trim().TrimEnd('\\');
                bool overWrite = TaskParameterUtilities.GetTaskParameterBool(t, "Overwrite", false);
                // In overwrite mode the output root is forced to the input root, so the output
                // checks below pass whenever an input is given.
                if (overWrite) {
                    outputRootFolder = inputRootFolder;
                }

                if (String.IsNullOrEmpty(inputRootFolder)) {
                    throw new ApplicationException("Input: You must specify an input folder!");
                }
                if (String.IsNullOrEmpty(outputRootFolder)) {
                    throw new ApplicationException("Output: You must specify an output folder (even if it is the same as the input).");
                }

                // Project keywords are replaced first, then ParseFolder expands the result against
                // the task and artifact folder; _inputFolder keeps the final input root for the
                // report.
                inputRootFolder = parseName(t, inputRootFolder);
                outputRootFolder = parseName(t, outputRootFolder);
                _inputFolder = inputRootFolder;

                inputRootFolder = Clarity.TaskPlugInUtility.TaskUtilities.ParseFolder(_inputFolder, t, _artifactFolder);
                _inputFolder = inputRootFolder;
                outputRootFolder = Clarity.TaskPlugInUtility.TaskUtilities.ParseFolder(outputRootFolder, t, _artifactFolder);
                
                if (!Directory.Exists(inputRootFolder)) {
                    throw new ApplicationException("Input Folder does not exist/not available? " + inputRootFolder);
                }

                // The output tree is only created when writing elsewhere; in overwrite mode files
                // are saved back to their own paths.
                if (!overWrite && !Directory.Exists(outputRootFolder)) {
                    log("Output Folder: " + outputRootFolder + " does not exist. Creating.");
                    Directory.CreateDirectory(outputRootFolder);
                }

                // May be null; the issue-capture methods then just note this in the journal.
                object extApp = getExternalApp();

                // get a list of revit files                
                log("Reading input folder...");
                IList<string> models = getRVTs(inputRootFolder);
                log("Found " + models.Count.ToString() + " Revit Model file(s) in " + inputRootFolder);
                int converted = 0, errors = 0;

                // watch it and wait for progress events -- see https://forums.autodesk.com/t5/revit-api-forum/imemberservicehandler-could-not-dispatch-message/td-p/8740558
                _app.ProgressChanged += _app_ProgressChanged;

                if (_desktopConnectorManager != null) {
                    if (!_desktopConnectorManager.PrepareToOpenDocument()) {
                        t.AddToLog("Unable to launch a valid desktop connector instance for " +
                                   System.Security.Principal.WindowsIdentity.GetCurrent().Name + ". BIM360 links might not resolve correctly.");
                    }
                }

                List<ModelUpgradeResult> results = new List<ModelUpgradeResult>();
                for (int i = 0; i < models.Count; i++) {
                    string m = models[i];

                    // Relative name used in logs and the report; relies on every listed path
                    // starting with the input root.
                    string name = m.Substring(inputRootFolder.Length);
                    // The result is added to the list before any work, so skipped and failed files
                    // still appear in the report.
                    ModelUpgradeResult r = new ModelUpgradeResult() { Name = name, Status = STATUS_NOTBEGUN };
                    FileInfo f = new FileInfo(m);
                    r.Size = Clarity.SysUtils.Formatting.BytesToString(f.Length);
                    results.Add(r);
                    Document newDoc = null;

                    try {
                        log("Processing " + (i + 1).ToString() + "/" + models.Count + ": " + name);
                        try {
                            BasicFileInfo info = BasicFileInfo.Extract(m);
                            logInfo(info);
                        } catch (Exception ex) {
                            log("Unable to get basic file info from file.  Skipping!  Exception: " + ex.Message);
                            // Unreadable files are skipped: their result stays Not Begun and they
                            // count neither as converted nor as errors.
                            continue;
                        }

                        DateTime begin = DateTime.Now;
                        // Clearing before the open means the issues read after it belong to this
                        // file only.
                        resetErrorList(extApp);
                        
                        OpenOptions openOptions = new OpenOptions() { AllowOpeningLocalByWrongUser = true, DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets, 
                            Audit = TaskParameterUtilities.GetTaskParameterBool(t,"Audit", false)};
                        // we need to specify the right kind of worksharing open option, which is a user setting in Revit.
                        //    Also, if you do a detach and preserve worksets, it will attempt to *open* worksets set to default (in most cases will be all), which is not ideal.
                        openOptions.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
                        // Detaching lets the file be saved as a new central without touching the
                        // original's central link.
                        newDoc = _app.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(m), openOptions);
                        
                        // Can set Status to Warnings, which the Success check below then leaves in
                        // place.
                        captureErrorList(extApp, r);
                        // Overwrite saves back to the same path m; otherwise the file is saved
                        // into the matching folder of the output tree.
                        if (overWrite) {                            
                            // save it out
                            log("  Overwriting....");
                            // Compact save with overwrite allowed; workshared models are saved as
                            // central and then their ownership is relinquished.
                            SaveAsOptions saveAsOptions = new SaveAsOptions() { Compact = true, OverwriteExistingFile = true };
                            if (newDoc.IsWorkshared) {
                                WorksharingSaveAsOptions sao = new WorksharingSaveAsOptions();
                                sao.SaveAsCentral = true;
                                saveAsOptions.SetWorksharingOptions(sao);
                            }                            
                            newDoc.SaveAs(ModelPathUtils.ConvertUserVisiblePathToModelPath(m), saveAsOptions);
                            if (newDoc.IsWorkshared) {
                                relinquishAllMine(newDoc);
                            }
                        } else {
                            string runningDir = Path.GetDirectoryName(m);
                            // change the folder
                            runningDir = Clarity.SysUtils.TextReplace.ReplaceKeyword(runningDir, inputRootFolder, outputRootFolder);
                            if (!Directory.Exists(runningDir)) {
                                _app.WriteJournalComment("Creating Folder: " + runningDir, false);
                                Directory.CreateDirectory(runningDir);
                            }

                            string outputFile = Path.Combine(runningDir, Path.GetFileName(m));

                            _app.WriteJournalComment("Saving to " + outputFile, false);
                            SaveAsOptions saveAsOptions = new SaveAsOptions() { Compact = true, OverwriteExistingFile = true };
                            if (newDoc.IsWorkshared) {
                                WorksharingSaveAsOptions sao = new WorksharingSaveAsOptions();
                                sao.SaveAsCentral = true;
                                saveAsOptions.SetWorksharingOptions(sao);
                            }
                            newDoc.SaveAs(ModelPathUtils.ConvertUserVisiblePathToModelPath(outputFile), saveAsOptions);
                            if (newDoc.IsWorkshared) {
                                relinquishAllMine(newDoc);
                            }
                        }
                        if (r.Status == STATUS_NOTBEGUN) {
                            r.Status = STATUS_SUCCESS;
                        }
                        // Counted as converted even when Revit warnings were captured; relinquish
                        // failures do not stop this either, since relinquishAllMine only logs
                        // them.
                        converted++;

                        // Closed without saving again; the SaveAs above already wrote the file.
                        newDoc.Close(false);

                        TimeSpan elapsed = DateTime.Now - begin;
                        log("  - Completed. Time Elapsed: " + elapsed.ToString());
                    } catch (Exception ex) {
                        // Any failure in open, save or close marks the file Error and tries to
                        // close a still-valid document so the next file starts without it open.
                        errors++;
                        log("Error: " + ex.GetType().Name + ": " + ex.Message + " on " + m);
                        r.Status = STATUS_ERROR;
                        r.Message = ex.GetType().Name + ": " + ex.Message;
                        if (newDoc != null && newDoc.IsValidObject) {
                            try {
                                newDoc.Close(false);
                            } catch (Exception closeEx) {
                                log("Unable to close document: " + closeEx.GetType().Name + ": " + closeEx.Message);
                            }
                        }
                    } 
                }
                // Released after the loop whether or not individual files failed.
                if (_desktopConnectorManager != null) {
                    _desktopConnectorManager.releaseMutex();
                }

                log("Summary: " + converted.ToString() + " file(s) successfully re-saved. " + errors.ToString() + " file(s) with errors.");
                if (errors > 0) {
                    t.ErrorMessage = "There were " + errors.ToString() + " file(s) that failed to re-save. See logs.";
                }
                // Write a report
                _app.WriteJournalComment("Writing report...", false);
                // The report is written even when no file converted, so an empty or fully failed
                // folder still produces output.
                string outputReport = writeReport(results);
                _app.WriteJournalComment("Wrote report: " + outputReport, false);
                // Strips the artifact root from the full path so the task log shows a location
                // relative to the artifact folder.
                string reportFile = outputReport.Substring(_artifactFolder.Length);
                log("Upgrade Report written to [ArtifactPath]\\" + reportFile);
                t.OutputFiles.Add(outputReport);

                // An input folder with no models also ends here and returns false.
                if (converted == 0) {
                    return false;
                }
                return true;
            } catch (ApplicationException ae) {
                t.ErrorMessage = ae.Message;
                log(t.ErrorMessage);
                return false;
            } catch (Exception ex) {
                t.ErrorMessage = "Unexpected Error: " + ex.GetType().Name + ": " + ex.Message + " (more information in journal/logs).";
                log(t.ErrorMessage);
                log(ex.StackTrace);
                return false;
            } finally {
                if (_app != null) {
                    _app.ProgressChanged -= _app_ProgressChanged;
                }
            }
        }

        /// <summary>
        /// Registers the task for SERVER and PROJECT targets with its embedded configuration.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {            
            // Params: names, config,  target types, description, helppath, advanceconfig, keywords, customicon, customExecutable, plugInGroup, friendlyName, experimental, appname
            plugIn.Set(new string[] { "ModelUpgrader" }, 
                       this.GetConfiguration(),
                       "SERVER,PROJECT",
                       "Open all RVT files in the given folder with the specified version of Revit, and re-save them as a new central. Please make sure that any local copies have been synchronized in advance.", 
                       "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FManagement_Tasks%2FModel_Upgrader.htm",
                       true,
                       "", "", "","Management", "Model Upgrader", false, "");
        }


        #region iRevitPlugin Methods

        /// <summary>
        /// Must run before Execute; parseName, log and all Revit calls depend on _app, and report
        /// paths on _artifactFolder.
        /// </summary>
        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, PluginExtraData extraData) {
            _app = doc.Application;
            _artifactFolder = artifactFolder;
        }

        #endregion


        #region private methods

        /// <summary>
        /// Without a project no keywords are expanded; otherwise [Project] and [ProjectFolder] are
        /// replaced, e.g. D:\Jobs\[Project] with project Tower becomes D:\Jobs\Tower, and
        /// [RevitVersion] too once _app is known.
        /// </summary>
        private string parseName(Task t, string folder) {
            if (t.Project == null) { return folder; }
            folder = Clarity.SysUtils.TextReplace.ReplaceKeyword(folder, "[Project]", t.Project);
            folder = Clarity.SysUtils.TextReplace.ReplaceKeyword(folder, "[ProjectFolder]", t.AbsoluteTarget);
            if (_app != null) {
                folder = Clarity.SysUtils.TextReplace.ReplaceKeyword(folder, "[RevitVersion]", _app.VersionNumber);
            }
            return folder;
        }


        /// <summary>
        /// Writes to the task log when a task is running and to the Revit journal when the
        /// application is known, so it works before Initialize or Execute.
        /// </summary>
        private void log(string msg) {
            if (_task != null) {
                _task.AddToLog(msg);
            }
            if(_app!=null) { _app.WriteJournalComment(msg, false); }            
        }

        /// <summary>
        /// Collects .rvt then .rte files from all subfolders, dropping paths that match the
        /// numbered-name pattern, e.g. Tower.0001.rvt is skipped while Tower.rvt is kept.
        /// </summary>
        private IList<string> getRVTs(string folder) {
            Regex versionedName = new Regex(@".+\.[0-9]{4}\.rvt", RegexOptions.IgnoreCase);
            string[] files = Directory.GetFiles(folder, "*.rvt", SearchOption.AllDirectories);
            List<string> rvts = new List<string>();
            foreach (string f in files) {
                if (!versionedName.IsMatch(f)) {
                    rvts.Add(f);
                }
            }
            // The pattern requires .rvt after the four digits, so it does not filter a name such
            // as Tower.0001.rte.
            files = Directory.GetFiles(folder, "*.rte", SearchOption.AllDirectories);
            foreach (string f in files) {
                if (!versionedName.IsMatch(f)) {
                    rvts.Add(f);
                }
            }
            return rvts;
        }

        private void logInfo(BasicFileInfo info) {
            log("  - Last Saved In " + info.SavedInVersion() + " by " + info.Username +
                      " Wokshared: " + info.IsWorkshared + " Language: " + info.LanguageWhenSaved);
        }

        /// <summary>
        /// Releases everything this session holds in the newly saved central; errors are logged and
        /// swallowed so the file still counts as converted.
        /// </summary>
        private void relinquishAllMine(Document newDoc) {
            try {
                log("  Attempting to Relinquish All...");
                RelinquishOptions ro = new RelinquishOptions(true);
                TransactWithCentralOptions tco = new TransactWithCentralOptions();
                // Passing this makes Revit call ShouldWaitForLockAvailability if the central is
                // locked during the relinquish.
                tco.SetLockCallback(this);
                RelinquishedItems ri = WorksharingUtils.RelinquishOwnership(newDoc, ro, tco);

                if (ri != null)
                {
                    log("  Relinquished " + ri.GetRelinquishedWorksets().Count + " workset(s) and " + ri.GetRelinquishedElements().Count + " element(s)");
                }
            } catch (Exception ex) {
                log("Exception during relinquish: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// In regard to the LockCallBack of ICentralLockedCallback interface, returns true if it should wait for lock availability, returns false if it
        /// should cancel execution in opening mode.
        /// </summary>
        /// <returns></returns>
        public bool ShouldWaitForLockAvailability() {
            // Always returns true, so the relinquish waits for the lock instead of cancelling,
            // after logging a warning.
            log("Waiting For Lock Availability: This may be bad, indicating someone is using the model?");
            return true;
        }

        /// <summary>
        /// Looks up the loaded external application by name through ReflectionUtils; its static
        /// issue-list methods are used by the error-capture region.
        /// </summary>
        private object getExternalApp()
        {
            return ReflectionUtils.getExternalApp("ClarityRevitTaskServer", this._app);
        }

        private void _app_ProgressChanged(object sender, Autodesk.Revit.DB.Events.ProgressChangedEventArgs e) {
            // Only position updates are logged; the percentage is Position divided by the range
            // width, e.g. Position 50 with range 0 to 200 logs 25.00.
            if (e.Stage == Autodesk.Revit.DB.Events.ProgressStage.PositionChanged) {
                float percent = ((float)e.Position) / (((float)e.UpperRange) - ((float)e.LowerRange)) * 100.0f;
                log("  " + e.Caption + " Progress: " + percent.ToString("F2"));
            }
        }
        #endregion


        #region Revit Error Capture

        /// <summary>
        /// Calls the external application's public static ResetIssueList; a missing method or any
        /// exception is only written to the journal.
        /// </summary>
        private void resetErrorList(object extApp) {
            if (extApp == null) {
                _app.WriteJournalComment("Note: Can't capture error list, couldn't find ExtApp.", false);
                return;
            }
            try {
                MethodInfo method = extApp.GetType().GetMethod("ResetIssueList", BindingFlags.Static | BindingFlags.Public);
                if (method != null) {
                    method.Invoke(null, null);
                } else {
                    _app.WriteJournalComment("Could not find extApp Method: ResetIssueList", false);
                }
            } catch (Exception ex) {
                _app.WriteJournalComment("Exception while attempting to reset extApp Issue List: " + ex.GetType().Name + ": " + ex.Message, false);
            }
        }

        /// <summary>
        /// Calls the public static GetIssues, treats the result as an IList, and writes one
        /// "Severity: Description" line per item into result.RevitWarnings.
        /// </summary>
        private void captureErrorList(object extApp, ModelUpgradeResult result) {
            if (extApp == null) {
                _app.WriteJournalComment("Note: Can't capture error list, couldn't find ExtApp.", false);
                return;
            }
            try {
                MethodInfo method = extApp.GetType().GetMethod("GetIssues", BindingFlags.Static | BindingFlags.Public);
                if (method != null) {
                    object issueList = method.Invoke(null, null);
                    if (issueList != null) {
                        // Both properties are looked up on the returned object's type and then
                        // read from each item; if either is missing nothing is recorded.
                        PropertyInfo descrProp = 
                            issueList.GetType().GetProperty("Description", BindingFlags.Instance | BindingFlags.Public);
                        PropertyInfo severityProp =
                            issueList.GetType().GetProperty("Severity", BindingFlags.Instance | BindingFlags.Public);
                        if (descrProp != null && severityProp != null) {
                            System.Collections.IList list = (System.Collections.IList)issueList;
                            StringBuilder sb = new StringBuilder();
                            int count = 0;
                            foreach (object o in list) {
                                string descrVal = descrProp.GetValue(o).ToString();
                                string severityVal = severityProp.GetValue(o).ToString();
                                sb.AppendLine(severityVal + ": " + descrVal);
                                count++;
                            }
                            // With two items the text starts "2 Revit Warnings/Errors:" and the
                            // status becomes Warnings; an empty list leaves the result untouched.
                            if (count > 0) {
                                result.RevitWarnings = count.ToString() + " Revit Warnings/Errors: " + sb.ToString();
                                result.Status = STATUS_REVITWARNINGS;
                            }
                        }
                    }
                } else {
                    _app.WriteJournalComment("Could not find extApp Method: GetIssues", false);
                }
            } catch (Exception ex) {
                // Issue capture never fails the file: any exception here only goes to the journal.
                _app.WriteJournalComment("Exception while attempting to GetIssues List: " + ex.GetType().Name + ": " + ex.Message, false);
            }
        }

        #endregion

        #region reporting methods

        /// <summary>
        /// Builds an HTML summary and table from the results and returns the full path of the
        /// written file.
        /// </summary>
        private string writeReport(IList<ModelUpgradeResult> results) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<html><head></head><body>");
            sb.AppendLine("<H2>Model Upgrade Report</H2>");
            sb.AppendLine("<ul>");
            sb.AppendLine("<li>Input Folder: " + _inputFolder + "</li>");
            sb.AppendLine("<li>Number of Revit Files: " + results.Count.ToString() + "</li>");
            // Each count covers one status; skipped (Not Begun) files are included in the total
            // but in none of these three counts.
            sb.AppendLine("<li># of Successful Upgrades: " + results.Count(r => r.Status == STATUS_SUCCESS).ToString() + "</li>");
            sb.AppendLine("<li># of Upgrades with Warnings/Errors: " + results.Count(r => r.Status == STATUS_REVITWARNINGS).ToString() + "</li>");
            sb.AppendLine("<li># of Errors: " + results.Count(r => r.Status == STATUS_ERROR).ToString() + "</li>");

            sb.AppendLine("</ul>");
            sb.AppendLine("<H3>Model Table</H3>");
            sb.AppendLine("<table border='1' style='border-collapse:collapse;'><thead><tr><th>Name</th><th>Size</th><th>Status</th><th>Error</th><th>Revit Warnings</th></tr></thead>");
            sb.AppendLine("<tbody>");
            foreach (ModelUpgradeResult r in results) {
                // Values are inserted into the markup as they are, without HTML encoding.
                sb.AppendLine("<tr><td>" + r.Name + "</td><td>" + r.Size + "</td><td>" + r.Status + "</td><td>" + r.Message + "</td><td>" + r.RevitWarnings + "</td></tr>");
            }
            sb.AppendLine("</tbody>");
            sb.AppendLine("</table>");

            // Get version
            sb.AppendLine("<p><i>Executed by Clarity v" + this.GetType().Assembly.GetName().Version?.ToString() + "</i></p>");
            string outputFolder = _artifactFolder;
            // Project-scoped tasks write under _ProjectArtifacts\Reports, others under Reports,
            // both inside the artifact folder.
            if (_task.Scope == Task.TaskScopeEnum.Project) {
                outputFolder = Clarity.SysUtils.SysIOExtension.CombineAndCreate(_artifactFolder, @"_ProjectArtifacts\Reports");
            } else {
                outputFolder = Clarity.SysUtils.SysIOExtension.CombineAndCreate(_artifactFolder, "Reports");
            }
            // Minute-precision timestamp in the name, so a second report in the same minute
            // overwrites the first.
            string targetFile = Path.Combine(outputFolder, "ModelUpgradeReport" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html");
            File.WriteAllText(targetFile, sb.ToString());
            return targetFile;
        }

        #endregion

    }
    // Helper class for results
    public class ModelUpgradeResult {

        /// <summary>
        /// Relative path of the model below the input root.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// File size already formatted as text when the result is created.
        /// </summary>
        public string Size { get; set; }
        /// <summary>
        /// One of the STATUS_ constants.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Exception type and message for files that failed.
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Issue summary from captureErrorList, empty when none were captured.
        /// </summary>
        public string RevitWarnings { get; set; }
    }
}
