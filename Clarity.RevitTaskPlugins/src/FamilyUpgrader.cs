/*
 * Re-saves every Revit family file (RFA and RFT) under an input folder with the running Revit
 * version. Initialize captures the Revit application used to open the files. Execute resolves the
 * input and output folders from task parameters and the [Project], [ProjectFolder] and
 * [RevitVersion] tokens. It then opens each file, optionally purges it, and saves it either in
 * place or into the matching subfolder of the output folder. Each file has its own try block, so
 * one failure does not stop the rest, and the success and error counts decide the task result and
 * message.
 */
using System;
using System.Collections.Generic;

using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.RevitPluginAPI;
using System.IO;
using System.Text.RegularExpressions;
using FileInfo = System.IO.FileInfo;
using Clarity.TaskPlugInUtility;
using Clarity.SysUtils;
using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins
{
    public class FamilyUpgrader : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set only by Initialize. Execute needs it to open files, and parseName leaves
        /// [RevitVersion] in place while it is null.
        /// </summary>
        private Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Kept by Execute so that log can also write to the task log.
        /// </summary>
        private Telsavia.PluginAPI.Task _task;

        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "FamilyUpgrader".ToUpper();
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            if (!CanProcess(t.TypeName)) return false;
            // The task is refused when the input folder parameter is missing or empty, or when the
            // folder does not exist after token and folder parsing.
            string inputFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Input RFA Folder", "");
            if (string.IsNullOrEmpty(inputFolder)) return false;
            inputFolder = parseName(t, inputFolder);
            inputFolder = TaskUtilities.ParseFolder(inputFolder, t, string.Empty);
            if (!Directory.Exists(inputFolder)) return false;
            return true;
        }

        public string GetConfiguration()
        {
            try {
                Stream configStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetType().Namespace + "." + this.GetType().Name + "-Config.xml");
                string conf = null;
                using (StreamReader srConf = new StreamReader(configStream)) {
                    conf = srConf.ReadToEnd();
                }
                return conf;
            } catch (Exception) {
                return null;
            }
        }

        public bool Execute(Task t)
        {
            try {
                _task = t;
                // Trailing backslashes are removed, so C:\Families\ becomes C:\Families and lines
                // up with the file directories used in the folder replacement below.
                string inputFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Input RFA Folder", "").Trim().TrimEnd('\\');
                string outputFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Output RFA Folder", "").Trim().TrimEnd('\\');
                bool overWrite = TaskParameterUtilities.GetTaskParameterBool(t, "Overwrite", false);
                // With Overwrite the output equals the input, so the output check below can only
                // fail without Overwrite.
                if (overWrite) {
                    outputFolder = inputFolder;
                }
                if (string.IsNullOrEmpty(inputFolder)) throw new ApplicationException("Input: You must specify an input folder!");
                if (string.IsNullOrEmpty(outputFolder)) throw new ApplicationException("Output: You must specify an output folder (even if it is the same as the input).");

                inputFolder = parseName(t, inputFolder);
                outputFolder = parseName(t, outputFolder);

                inputFolder = TaskUtilities.ParseFolder(inputFolder, t, string.Empty);
                outputFolder = TaskUtilities.ParseFolder(outputFolder, t, string.Empty);

                if (!Directory.Exists(inputFolder)) throw new ApplicationException("Input Folder does not exist/not available? " + inputFolder);
                if (!overWrite && !Directory.Exists(outputFolder)) {
                    log("Output Folder: " + outputFolder + " does not exist. Creating.");
                    Directory.CreateDirectory(outputFolder);
               }

                log("Reading input folder...");

                IList<string> files = getRFAs(inputFolder);
                log("Found " + files.Count + " Family file(s).");
                int successCount = 0;
                int errorCount = 0;
                for (int i = 0; i < files.Count; i++) {
                    string fileToUpgrade = files[i];
                    Document upgradeDoc = null;
                    try {
                        log("Processing " + (i + 1) + "/" + files.Count + ": " + fileToUpgrade);
                        // Files already saved in this version are skipped and counted neither as
                        // success nor as error, so a folder holding only such files makes the task
                        // return false.
                        if (isAlreadyInThisVersion(fileToUpgrade)) {
                            log(" => Already in this version of Revit. Skipping.");
                            continue;
                        }
                        upgradeDoc = null;
                        upgradeDoc = _app.OpenDocumentFile(fileToUpgrade);
                        // Non-family documents are closed without saving and are also left out of
                        // both counts.
                        if (!upgradeDoc.IsFamilyDocument) {
                            log("WARNING: " + fileToUpgrade + " is NOT A FAMILY?");
                            upgradeDoc.Close(false);
                            continue;
                        }
                        if (t.GetParameterBool("Purge", false)) { 
                            purgeDocument(upgradeDoc);
                        }                    
                        if (overWrite) {
                            _app.WriteJournalComment("Overwriting....", false);
                            upgradeDoc.Save(new SaveOptions() { Compact = true });
                        } else {
                            // The output mirrors the input tree. For input C:\In and output
                            // D:\Out, C:\In\Doors\A.rfa is saved as D:\Out\Doors\A.rfa, and
                            // D:\Out\Doors is created if needed.
                            string newFolder = Path.GetDirectoryName(fileToUpgrade);
                            newFolder = TextReplace.ReplaceKeyword(newFolder, inputFolder, outputFolder);
                            if (!Directory.Exists(newFolder)) {
                                _app.WriteJournalComment("Creating Folder: " + newFolder, false);
                                Directory.CreateDirectory(newFolder);
                            }
                            string saveToPath = Path.Combine(newFolder, Path.GetFileName(fileToUpgrade));
                            _app.WriteJournalComment("Saving to " + saveToPath, false);
                            upgradeDoc.SaveAs(new FilePath(saveToPath), new SaveAsOptions() { Compact = true, OverwriteExistingFile = true });
                        }
                        successCount++;
                        upgradeDoc.Close(false);
                    } catch (Exception e) {
                        errorCount++;
                        log("Error: " + e.GetType().Name + ": " + e.Message + " on " + fileToUpgrade);
                        // A document left open by the failure is closed. Any error while closing
                        // is ignored so the loop can go on.
                        if (null != upgradeDoc && upgradeDoc.IsValidObject) {
                            try { upgradeDoc.Close(false); } catch (Exception) { }
                        }
                    }
                }
                log("Summary: " + successCount + " file(s) successfully re-saved. " + errorCount + " file(s) with errors.");
                if (errorCount > 0) t.ErrorMessage = "There were " + errorCount + " file(s) that failed to re-save. See logs.";
                // The task succeeds if at least one file was re-saved, even when others failed;
                // the error count only sets the message.
                if (0 == successCount) return false; return true;
            } catch (ApplicationException appException) {
                t.ErrorMessage = appException.Message;
                log(t.ErrorMessage);
                return false;
            } catch (Exception e) {
                t.ErrorMessage = "Unexpected Error: " + e.GetType().Name + ": " + e.Message + " (more information in journal/logs).";
                log(t.ErrorMessage);
                log(e.StackTrace);
                return false;
            }
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(new string[]{"FamilyUpgrader"}, GetConfiguration(), "SERVER", "This task will open all RFA/RFT families in the given folder with the appropriate version of Revit for this project, and re-save them.", "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FManagement_Tasks%2FFamily_Upgrader.htm", true, "", null, "REVIT", "Management", "Family Upgrader", false, "");
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            // Only the application is kept; the given document itself is not used.
            _app = doc.Application;
        }     
            
        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        private string parseName(Task t, string folder)
        {
            // Without a project, no token is replaced, not even [RevitVersion].
            if (t.Project == null ) return folder;
            folder = TextReplace.ReplaceKeyword(folder, "[Project]", t.Project);
            folder = TextReplace.ReplaceKeyword(folder, "[ProjectFolder]", t.AbsoluteTarget);
            if (null != _app) folder = TextReplace.ReplaceKeyword(folder, "[RevitVersion]", _app.VersionNumber);
            return folder; 
        }

        private void log(string msg)
        {
            // Each target is skipped while it is still null, which happens before Execute or
            // before Initialize.
            if (null != _task) _task.AddToLog(msg, true);
            if (null != _app) _app.WriteJournalComment(msg, false);
        }

        private bool isAlreadyInThisVersion(string filePath)
        {
            try {
                // If the file info cannot be read, the file is treated as needing an upgrade and
                // is processed.
                return BasicFileInfo.Extract(filePath).IsSavedInCurrentVersion;
            } catch (Exception e) {
                log("Unable to predetermine the Revit file verison of: " + filePath + " - will process. " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private void purgeDocument(Document doc)
        {
            try
            {
                log("Starting Purge of Ununused...");
                // Purge failures are logged and swallowed so the file is still saved.
                int count = RevitUtils.PurgeUnused(doc, (m) => { log(m); });
                log("Purge Completed. " + count  + " element(s) removed.");
            } catch (Exception e)
            {
                log("Unexpected issue during Purge: " + e.GetType().Name + ": " + e.Message);
                log(e.ToString());
            }
        }

        private IList<string> getRFAs(string folder)
        {
            // Files such as Door.0001.rfa or Title.0002.rft, with a dot and four digits before the
            // extension, are skipped, while Door.rfa is kept. Matching ignores case and runs on
            // the full path.
            Regex versionedRegEx = new Regex(@".+\.[0-9]{4}\.rfa", RegexOptions.IgnoreCase);
            Regex versionedRegExRft = new Regex(@".+\.[0-9]{4}\.rft", RegexOptions.IgnoreCase);
            // Both searches go through all subfolders, and RFA paths come before RFT paths in the
            // result.
            string[] rfas = Directory.GetFiles(folder, "*.rfa", SearchOption.AllDirectories);
            List<string> foundRFAs = new List<string>();
            foreach (string rfa in rfas) {
                if (versionedRegEx.IsMatch(rfa)) continue;
                foundRFAs.Add(rfa);
            }
            string[] rfts = Directory.GetFiles(folder, "*.rft", SearchOption.AllDirectories);    
            foreach (string rft in rfts) {
                if (versionedRegExRft.IsMatch(rft)) continue;
                foundRFAs.Add(rft);
            }
            return foundRFAs;
        }
    }
}
