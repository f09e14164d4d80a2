/*
 * Runs one model-snapshot task against the Revit document handed to Initialize. Execute finds an
 * already loaded external application by part of its type name, works out where the .sdb output
 * goes (determineLocation), and calls that application's static Export method by reflection. It
 * then checks that the file exists and registers it as a task output. Initialize must run before
 * Execute, since both log and Execute dereference _doc. Execute must set _currentTask before
 * determineLocation runs, or messages from that step reach only the journal. Failures never escape
 * Execute: they are turned into an error type and message on the task, and false is returned.
 */
using System;
using System.Reflection;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;


namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Fields are per-instance state filled by Initialize and Execute, so one instance serves one
    /// document and one task run at a time.
    /// </summary>
    public class ModelSnapshot : ITaskProcessor, IRevitPlugin
    {

        /// <summary>
        /// Set only by Initialize; every log call and the UIApplication wrapper go through it.
        /// </summary>
        private Autodesk.Revit.DB.Document _doc;
        private string _artifactPath;
        private string _targetFile;
        /// <summary>
        /// Set true only for the "With Central File" location; Execute then turns off upload of the
        /// output file.
        /// </summary>
        private bool _fileWithCentral;
        private string _locationDescription;
        /// <summary>
        /// Kept so log can also write public messages into the running task's log, not just the
        /// journal.
        /// </summary>
        private Task _currentTask;

        /// <summary>
        /// Case-insensitive match done by upper-casing; a null taskType throws rather than
        /// returning false.
        /// </summary>
        public bool CanProcess(string taskType) {
            return (taskType.ToUpper() == "MODELSNAPSHOT");
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Returns true only when Export ran, the file is present and the task outputs are filled
        /// in; every failure path records ErrorType and ErrorMessage on t and returns false.
        /// </summary>
        public bool Execute(Task t) {
            try {
                _currentTask = t;
                UIApplication uiApp = new UIApplication(_doc.Application);
                Assembly metamorphosisAssembly = null;
                // Takes the first loaded external application whose full type name contains the
                // search text; its assembly is then searched for the command type.
                foreach (object o in uiApp.LoadedApplications) {
                    if (o is Autodesk.Revit.UI.IExternalApplication && o.GetType().FullName.ToUpper().Contains("METAMORPHOSIS")) {
                        metamorphosisAssembly = o.GetType().Assembly;
                        break;
                    }
                }
                if (metamorphosisAssembly == null) {
                    throw new ApplicationException("The Metamorphosis Application does not appear to be loaded on this task server: " + System.Environment.MachineName);
                }
                this.log("Metamorphosis Found: " + metamorphosisAssembly.GetName().Version?.ToString() , true);

                // Runs before the command is invoked because it fills _targetFile, which is passed
                // to Export.
                determineLocation(t);
                
                Type commandType = metamorphosisAssembly.GetType("Metamorphosis.Snapshot");
                if (commandType == null) {
                    throw new ApplicationException("Did not find expected Metamorphosis command class?");
                }
                // Export must be public and static because it is invoked with a null target and
                // the arguments (document, target path).
                MethodInfo method = commandType.GetMethod("Export", BindingFlags.Static | BindingFlags.Public);
                if (method == null) {
                    throw new ApplicationException("Did not find the expected Export Method on the Metamorphosis Command?");
                }
                log("Launching Snapshot...", true);
                // Exceptions thrown inside Export arrive wrapped in TargetInvocationException and
                // are unwrapped by the first catch.
                method.Invoke(null, new object[] { _doc, _targetFile });
                this.log("Snapshot Completed: " + _locationDescription, true);

                // verify the file exists
                if (!File.Exists(_targetFile)) {
                    throw new ApplicationException("The Metamorphosis command completed, but no file was seen at location: " + _targetFile);
                }

                // release the exclusive file lock?
                log("Garbage collection, to attempt to release the SDB file...", false);
                // Forcing a collection and waiting for finalizers runs before the path is handed
                // to the task, so objects left by the export that still hold the file can release
                // it before upload.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                log("Garbage collection completed.", false);

                // add our output files
                t.OutputFiles.Add(_targetFile);
                // Files written beside the central model are already in place, so only artifact
                // and custom-folder outputs are uploaded.
                t.ShouldUploadFiles = !_fileWithCentral;
                t.ActivityMessage = "Created a Snapshot file: " + Path.GetFileName( _targetFile);
                t.CreateActivity = true;
                return true;
            } catch (TargetInvocationException tie) {                
                // Reports the exception thrown by Export itself (type and message) when present,
                // not the reflection wrapper.
                t.ErrorType = Task.TargetErrorType.Controlled;
                if (tie.InnerException != null) {
                    t.ErrorMessage = tie.InnerException.GetType().Name + ": " + tie.InnerException.Message;
                } else {
                    t.ErrorMessage = tie.GetType().Name + ": " + tie.Message;
                }
                log("Error: " + t.ErrorMessage, false);
                return false; 
            } catch (ApplicationException ae) {
                t.ErrorType = Task.TargetErrorType.Controlled;
                t.ErrorMessage = ae.Message;
                log("Error: " + t.ErrorMessage, false);
                return false; 
            } catch (Exception ex) {
                // Anything reaching here gets the "Unexpected Error" prefix; it counts as
                // Controlled only when it is Revit's ApplicationException type.
                t.ErrorMessage = "Unexpected Error: " + ex.GetType().Name + ": " + ex.Message;
                if (ex is Autodesk.Revit.Exceptions.ApplicationException) {
                    t.ErrorType = Task.TargetErrorType.Controlled;
                } else {
                    t.ErrorType = Task.TargetErrorType.Uncontrolled;
                }
                log("ERROR: " + t.ErrorMessage, false);
                return false;
            }
        }

        /// <summary>
        /// Registers the plug-in's names, configuration and help path; this task applies only to
        /// FILE targets.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn) {            
            string config = "";
            try {
                // If the embedded resource is missing the stream is null, the reader constructor
                // throws, and the empty catch leaves config as an empty string.
                using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.ModelSnapshot-Config.xml"))) {
                    config = sr.ReadToEnd();
                }
            } catch {}
            // Params: names, config,  target types, description, helppath, advanceconfig, keywords, customicon, customExecutable, plugInGroup, friendlyName, experimental, appname
            plugIn.Set(new string[] { "ModelSnapshot" }, config, "FILE", "Take a snapshot of the current state of the model using the Metamorphosis addin.",
                "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FModel_Snapshot.htm", true, "",
                null, "", "Collaboration", "Model Snapshot", false, "RVT");
        }

        public OpeningOptions GetOpenOptions(Task t) {
            
            return OpeningOptions.DefaultOpeningOptions();            
        }

        /// <summary>
        /// Sets _targetFile and _locationDescription from the "Snapshot Location" parameter,
        /// creating folders as needed, and throws ApplicationException for invalid choices.
        /// </summary>
        private void determineLocation(Task t) {
            // A task without the parameter behaves as "Clarity Artifacts".
            string snapshotLocationOption = TaskParameterUtilities.GetTaskParameterValue(t, "Snapshot Location", "Clarity Artifacts");
            string outputFolder = _artifactPath;
            bool artifactRelativePath = false;
            // An unrecognised option falls through to default: output still goes to the artifact
            // folder, but artifactRelativePath stays false, so the logged description keeps the
            // full path.
            switch (snapshotLocationOption) {
                case "With Central File":
                    // The central model's folder is only known for file targets, so other target
                    // types are rejected here.
                    if (t.TargetType != "FILE") {
                        throw new ApplicationException("Cannot specify to store the Snapshot with the central model when the file is type: " + t.TargetType);
                    }
                    outputFolder = Path.GetDirectoryName(t.AbsoluteTarget);
                    _fileWithCentral = true;
                    break;
                case "Clarity Artifacts":
                    outputFolder = _artifactPath;
                    artifactRelativePath = true;
                    break;
                case "Specify Folder":
                    outputFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Specified Folder");
                    if (String.IsNullOrEmpty(outputFolder)) {
                        throw new ApplicationException("You must specify an output folder for the snapshot file!");
                    }
                    // The user-entered folder is expanded against the task and artifact path
                    // before the existence check and creation.
                    outputFolder = Clarity.TaskPlugInUtility.TaskUtilities.ParseFolder(outputFolder, t, _artifactPath);
                    log("Output Folder: " + outputFolder, true);
                    if (!Directory.Exists(outputFolder)) {
                        log("Folder does not exist yet. Trying to create.", false);
                        log("Creating Folder: " + outputFolder, true);
                        try {
                            Directory.CreateDirectory(outputFolder);
                        } catch (Exception ex) {
                            log("Error attempting to create folder: " + ex.GetType().Name + ": " + ex.Message, true);
                            throw new ApplicationException("Unable to create specified folder path: " + ex.Message);
                        }
                    }
                    break;
                default:
                    break;
            }
            // setup a specific snapshot folder
            string snapFolder = Path.Combine(outputFolder, "Snapshots");
            // A "Snapshots" subfolder is always used under whichever folder was chosen, created on
            // first use.
            if (!Directory.Exists(snapFolder)) {
                Directory.CreateDirectory(snapFolder);
            }
            log("Snapshot Folder: " + snapFolder, false);
            // determine umbrella file name
            string umbrellaFile = Path.GetFileNameWithoutExtension(t.OriginalPath);
            // Name is the original model name plus a minute-precision stamp, e.g. Tower.rvt
            // becomes Tower_<yyyyMMdd_HHmm>.sdb; two runs in the same minute produce the same
            // path.
            _targetFile = Path.Combine(snapFolder, umbrellaFile + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".sdb");
            _locationDescription = _targetFile;
            // For artifact output the artifact root is replaced by "[Artifacts]" in the logged
            // description, so the public log shows a relative location.
            if (artifactRelativePath) {
                _locationDescription = _locationDescription.Replace(_artifactPath, "[Artifacts]");
            }
        }

        /// <summary>
        /// Every message goes to the Revit journal; only public ones, and only once a task is
        /// running, are added to the task log.
        /// </summary>
        private void log(string msg, bool isPublic = true) {
            this._doc.Application.WriteJournalComment(msg, false);
            if (_currentTask != null && isPublic) {
                _currentTask.AddToLog(msg);
            }
        }

        #region iRevitPlugin Methods

        /// <summary>
        /// Must be called before any other member that logs or runs, since it supplies the document
        /// and the artifact root.
        /// </summary>
        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, PluginExtraData extraData) {
            _doc = doc;
            _artifactPath = artifactFolder;
        }

        #endregion

    }
}
