/*
 * Runs the AutoCAD-to-Navisworks export for one task. The host first asks CanProcessTask whether
 * the task can run on this server, then Initialize stores the artifact folder, active document and
 * cancellation token in fields that Execute relies on. Execute reads task parameters into fields,
 * builds a CAD finder, launch settings and a CADManager, writes IPC data and a script into a
 * temporary folder, and has CADManager run that script over the active document. It then reads the
 * script's JSON result and copies the .nwc, .nwf and .nw files it produced into the artifact
 * folder, named from the "Navisworks FileName" pattern. The temporary folder is removed in a
 * finally block unless a config setting keeps it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Diagnostics;

using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.CadCommon;
using Clarity.FileAccessor;

using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;

namespace Clarity.AutoCADPlugins
{
    /// <summary>
    /// One instance holds per-task state in fields, and Execute appends a subfolder to
    /// _artifactFolder in place, so each run depends on Initialize having set the root folder again
    /// beforehand.
    /// </summary>
    internal class NavisWorks : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Root folder for results. It is set by Initialize and extended in Execute with "nw" or
        /// "_ProjectArtifacts\nw".
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Checked through checkTaskKilled, which CADManager receives as a callback so that
        /// cancelling the token stops the run.
        /// </summary>
        private CancellationToken _cancelToken;
        private Task _currentTask;
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;

        private string _cadProduct;
        private string _cadVersion;
        private string _commandLine;

        private bool _coreConsole;

        private bool _turnOnLogging;

        /// <summary>
        /// Set from the "Timeout (Minutes)" task parameter, or 5 when that parameter is absent.
        /// </summary>
        private double _timeout;  // Minutes

        /// <summary>
        /// Active document from the host context. It is the only file sent to the script and also
        /// decides whether AutoCAD launches with a start drawing.
        /// </summary>
        private string _documentPath;

        /// <summary>
        /// When false, handleOutput skips all output handling and reports success. Nothing in this
        /// class sets it to false.
        /// </summary>
        private bool _producesOutputFiles = true;

        public bool CanProcess(string taskType)
        {
            // The comparison ignores case, so the capability string "AutoCADToNavisworks" matches.
            // A null type name would throw here.
            return taskType.ToUpper() == "AUTOCADTONAVISWORKS";
        }

        /// <summary>
        /// Checks run in order: some CAD install is found, an optional script path exists and lies
        /// in the trusted paths, then the task type matches. The first failing check logs the
        /// reason and returns false.
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            _currentTask = t;

            string configLoc = CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config", t.AddToLog);

            if (!CADPlatformFinder.IsAnyCADAvailable(configLoc))
            {
                t.AddToLog("Unable to find any AutoCAD installed on this task server: " + Environment.MachineName, true);
                return false;
            }

            string scriptPath = t.GetParameterValue("Script Path");

            if (!String.IsNullOrEmpty(scriptPath))
            {
                if (!File.Exists(scriptPath))
                {
                    t.AddToLog("Unable to find the script path on task server: " + Environment.MachineName, true);
                    return false;
                }

                // Script path must be in trusted path
                if (pluginExtraData?.SecurityManifest != null && pluginExtraData != null)
                {
                    // Only an explicit false from the manifest blocks the script. When no security
                    // manifest is supplied, the trusted-path check does not run.
                    if (pluginExtraData.SecurityManifest?.IsPathInTrustedPaths(scriptPath) == false)
                    {
                        t.AddToLog("Security Issue: Unable to run script on task server: " + Environment.MachineName + " - it is not in the trusted path Security Context", true);
                        return false;
                    }
                }
            }

            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Returns true once the whole run has been walked through, even if Status ends as Failed.
        /// Returns false only from a catch block, after ErrorMessage and ErrorType have been set.
        /// </summary>
        public bool Execute(Task t)
        {
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                // A target ending in "DST" in any case is rejected. The ClarityException catch
                // below then records the error type as targetErrorError.
                if (t.Target.ToUpper().EndsWith("DST"))
                {
                    throw new ClarityException("Navisworks tasks are not supported for Sheet Set Manager (DST) files.", ClarityErrorCode.CallExternalApplicationError, Task.TargetErrorType.targetErrorFatal);
                }
                // Must run before the finder and launch settings are built, because they read the
                // product, version, timeout, console and logging fields that it fills.
                getTaskConfig();

                if (_currentTask == null || String.IsNullOrEmpty(_currentTask.Server))
                {
                    throw new ApplicationException("No server specified for task.");
                }

                // File scope writes to <artifact>\nw and every other scope to
                // <artifact>\_ProjectArtifacts\nw. For example, "C:\out" becomes "C:\out\nw" for a
                // file task.
                if (t.Scope == Task.TaskScopeEnum.File)
                {
                    _artifactFolder = Path.Combine(_artifactFolder, "nw");
                }
                else
                {
                    _artifactFolder = Path.Combine(_artifactFolder, "_ProjectArtifacts", "nw");
                }
                _artifactFolder.ExistsOrCreateFolderThrow();
                string cadConfigPath = CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config", _currentTask.AddToLog);

                CADPlatformFinder finder = new CADPlatformFinder(_coreConsole, _cadProduct, _cadVersion, t.ClarityWindowsUserSid, _currentTask.AddToLog);
                CADLaunchSettings launchSettings =
                    CADLaunchSettings.GetCADLaunchSettings(_timeout, _turnOnLogging)
                    .SetConfigurationSpecifiedCADLocation(cadConfigPath)
                    .SetCommandLine(_commandLine)
                    .SetUseCoreConsole(_coreConsole)
                    .SetLaunchWithStartDwg(_documentPath.ToLower().EndsWith(".dst"));

                // checkTaskKilled lets CADManager raise OperationCanceledException on
                // cancellation, which the matching catch below turns into a failed result.
                CADManager cm = new CADManager(finder,
                    launchSettings, t.Id, t.ClarityWindowsUserSid, checkTaskKilled, _currentTask.TaskLogger);

                addUserInfo(cm);

                // getTaskConfig always switches logging on, so the task log file is always set to
                // the CAD manager's log folder.
                if (_turnOnLogging)
                {
                    t.LogFileName = cm.LogFolder;
                }

                // If they've gotten this far and we don't have an autocad install location, then fail out
                string cadLocation = finder.GetCadInstallLocation(cadConfigPath, false);
                // The run fails here only when the finder gives no location and the config file is
                // also missing. If the config file exists, the run continues with an empty
                // cadLocation passed to the script generator.
                if (String.IsNullOrEmpty(cadLocation))
                {
                    // We are assuming that failsafe cadInstallLocation has already been checked and is valid at this point
                    if (String.IsNullOrEmpty(cadConfigPath) || !File.Exists(cadConfigPath))
                    {
                        throw new ClarityException(_cadProduct + " was not installed on this task server and no backup config settings was valid.", ClarityErrorCode.ErrorCreatingInternalResource, Task.TargetErrorType.targetErrorError);
                    }
                }

                // Until this line tmpFolder is an empty string, so an exception thrown earlier
                // leaves the finally block with an empty path to clean up.
                tmpFolder = TempLocationUtils.CreateTempLocation();

                // Validates the extended folder (ending in "nw"), which was created above, against
                // blocked locations and for write access.
                validateTargetFolder();
                IPCGenerator ipc = new IPCGenerator(tmpFolder, m => _currentTask.AddToLog(m, false));
                // The CADManager command line is replaced with the generated IPC data. That data
                // is written under the same temp folder the script uses.
                cm.CommandLine = ipc.Generate(t);

                ScriptGenerator sg = new ScriptGenerator(tmpFolder, t.TypeName, t.Id, _documentPath, cadLocation, m => _currentTask.AddToLog(m, false));

                // Always a one-element list holding the active document.
                List<string> filesToProcess = getFilesToProcess(tmpFolder);

                // Don't log the name of every file - could be a lot of lines
                if (filesToProcess != null && filesToProcess.Count > 0)
                {
                    t.AddToLog(String.Format("Sending {0} files to be processed.", filesToProcess.Count), true);
                    t.AddToLog(String.Format("Sending {0} files to be processed: {1}.", filesToProcess.Count, string.Join(",", filesToProcess)),false);
                }

                // Launch AutoCAD with our script.
                string productArg = CADPlatformFinder.GetProductArg(_cadProduct, _currentTask.AddToLog);

                // Captured just before the launch and passed on to handleOutput.
                DateTime beforeExport = DateTime.Now;
                // LaunchScript returns the number of files that exported successfully, and that
                // number is compared with the file count below. OutputFolder is given a trailing
                // separator.
                int exports = cm.LaunchScript(filesToProcess,
                    new ScriptDetails
                    {
                        ScriptName = sg.Generate("ClarityNavisworks", t),
                        NeedsModifiedEnvVars = NeedsModifiedScript(),
                        OutputFolder = FileSystemUtils.AppendDirectorySeparatorChar(_artifactFolder),
                        ExtraArgs = String.IsNullOrEmpty(productArg) ? null : new List<string>() {productArg}
                    });

                // Copies the CAD log into the task before the fatal-error check, so the log is
                // kept even when the run throws next.
                cm.updateTaskLog(t);

                if (cm.FatalError)
                {
                    throw new ApplicationException("Fatal error running script.  Details: " + cm.ErrorMsg);
                }

                // Example: with one file and 0 exports, ErrorMessage gets "1 files failed…" and
                // Status is left as it was. With 1 export, Status becomes Completed.
                if (filesToProcess != null && filesToProcess.Count > 0)
                {
                    // Check we processed all the files specified.
                    if (exports < filesToProcess.Count)
                    {
                        t.ErrorMessage += (filesToProcess.Count - exports) + " files failed to run successfully in AutoCAD script.";
                        if (!String.IsNullOrEmpty(cm.ErrorMsg))
                        {
                            t.ErrorMessage += Environment.NewLine + cm.ErrorMsg;
                        }
                    }
                    else
                    {
                        t.Status = Task.TaskStatusEnum.Completed;
                    }
                }
                else
                {
                    // With no files listed, the task is Completed only if at least one export
                    // happened.
                    t.Status = exports > 0 ? Task.TaskStatusEnum.Completed : Task.TaskStatusEnum.Failed;
                }

                // Move the required files from the output back into the task.
                t.AddToLog("Script finished.  Checking output.", false);
                // Output is read from <tmp>\output. A false result marks the task Failed, while
                // exceptions thrown inside handleOutput reach the catch blocks below.
                if (!handleOutput(Path.Combine(tmpFolder, "output"), filesToProcess, _artifactFolder, beforeExport))
                {
                    t.AddToLog("Error processing output!", true);
                    t.Status = Task.TaskStatusEnum.Failed;
                }

                t.AddToLog("Task completed.", true);

                return true;
            }
            catch (ClarityException ce)
            {
                t.ErrorMessage = ce.Message;
                t.AddToLog("Error: " + t.ErrorMessage, true);

                t.ErrorType = Task.TargetErrorType.targetErrorError;
                return false;
            }
            catch (ApplicationException ae)
            {
                t.ErrorMessage = ae.Message;
                t.AddToLog("Error: " + t.ErrorMessage, true);

                t.ErrorType = Task.TargetErrorType.targetErrorError;
                return false;
            }
            catch (OperationCanceledException oce)
            {
                t.ErrorMessage = oce.Message;
                t.AddToLog(oce.Message, true);
                t.ErrorType = Task.TargetErrorType.targetErrorError;
                return false;
            }
            catch (AggregateException ae)
            {
                t.ErrorMessage = "Unexpected error(s): " + ae.GetType().Name + ": " + ae.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage, true);
                t.ErrorType = Task.TargetErrorType.targetErrorError;
                foreach (Exception iEx in ae.InnerExceptions)
                {
                    t.AddToLog("=> Inner Exception: " + iEx.GetType().Name + ": " + iEx.Message, true);
                }
                t.AddToLog("Developer Info: ", false);
                t.AddToLog(ae.StackTrace, false);

                return false;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = "Unexpected error: " + ex.GetType().Name + ": " + ex.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage, true);
                t.ErrorType = Task.TargetErrorType.targetErrorError;
                t.AddToLog(ex.StackTrace, false);
                return false;
            }
            finally
            {
                // The cleanup flag comes from Clarity.AutoCADPlugins.dll.config, a different file
                // from the one the CAD launch location is read from.
                if (IPCGenerator.GetCleanupOutputFromConfig("Clarity.AutoCADPlugins.dll.config", _currentTask.AddToLog))
                {
                    TempLocationUtils.CleanupTemp(tmpFolder);
                }
                else
                {
                    _currentTask.AddToLog("Temp folder " + tmpFolder + " was not cleaned up based on config settings. Check Clarity.AutoCADPlugins.dll.config for more details.", true);
                }
            }
        }

        private List<string> getFilesToProcess(string tmpFolder)
        {
            // The tmpFolder argument is ignored, and the active document is the only file
            // processed.
            return new List<string>() { _documentPath };
        }

        private bool NeedsModifiedScript()
        {
            // False, so CADManager runs the script without modified environment variables.
            return false;
        }

        /// <summary>
        /// Only when the task carries logon details does CADManager run as that user, and the user
        /// name is logged.
        /// </summary>
        private void addUserInfo(CADManager cm)
        {
            //Jobs can have multiple tasks
            if (_currentTask.UserLogonDetails != null)
            {
                cm.UserLogonDetails = _currentTask.UserLogonDetails;
                _currentTask.AddToLog("Processing as user: " + _currentTask.UserLogonDetails.UserName, true);
            }
        }

        /// <summary>
        /// First checks the task JSON written by the script and throws if it reports failure, then
        /// copies the matching Navisworks files into artifactFolder and records each one as a task
        /// output file.
        /// </summary>
        private bool handleOutput(string tmpOutput, IList<string> filesToProcess, string artifactFolder, DateTime beforeExport)
        {
            //Return true if there are no output files to process
            if (!_producesOutputFiles)
            {
                return true;
            }

            if (String.IsNullOrEmpty(tmpOutput))
            {
                return true;
            }

            // A missing directory is only logged. RetrieveFiles below then decides whether any
            // files exist.
            if (!Directory.Exists(tmpOutput))
            {
                _currentTask.AddToLog("Output dir doesn't exist? " + tmpOutput, false);
            }
            int exported = 0;

            IList<string> outputFiles;

            // Any failure to read the JSON other than a ClarityException is swallowed, so files
            // are still collected when the results file is absent or unreadable.
            try
            {
                Clarity.DistributedTasks.Task taskResults = TaskJSON.GetTaskFromJSON(tmpOutput);

                if (taskResults.OutputFiles == null||taskResults.OutputFiles.Count == 0)
                {
                    _currentTask.AddToLog("No files returned in output!", false);
                }
                // Failed status always aborts the run. Error status aborts only when it carries an
                // error message.
                if (taskResults.Status == Clarity.DistributedTasks.TaskManagerConsts.TaskStatusEnum.Failed ||
                    (taskResults.Status == Clarity.DistributedTasks.TaskManagerConsts.TaskStatusEnum.Error && !String.IsNullOrEmpty(taskResults.ErrorMessage)))
                {
                    _currentTask.ErrorMessage = _currentTask.ErrorMessage + Environment.NewLine + taskResults.ErrorMessage;
                    ClarityErrorCode errCode = ClarityErrorCode.ErrorCreatingInternalResource;
                    // The number's text is parsed, so a numeric value maps to the enum member with
                    // that value. If parsing fails, TryParse leaves errCode at the enum's default
                    // value.
                    if(taskResults.ErrorNumber.HasValue)
                    {
                        Enum.TryParse(taskResults.ErrorNumber.Value.ToString(),out errCode);
                    }
                    throw new ClarityException(taskResults.ErrorMessage, errCode, Task.TargetErrorType.targetErrorFatal);
                }
            }
            catch (ClarityException)
            {
                throw;
            }
            catch
            {
                // pretty likely the magic file's not there and we don't actually care
            }

            outputFiles = TaskUtilities.RetrieveFiles(tmpOutput);

            //Filter out the JSON file
            if (outputFiles != null)
            {
                // The filter matches the lower-case ".json" suffix only, so the results file is
                // not counted or copied.
                outputFiles = outputFiles.Where(x => !x.EndsWith(".json")).ToList();
            }
            // An empty result after filtering is treated as a failed export and raises an
            // ApplicationException.
            if (outputFiles == null || outputFiles.Count == 0)
            {
                throw new ApplicationException("No output files to process! Verify NWCOUT command can be called from the installed AutoCAD product.");
            }

            foreach (string f in outputFiles)
            {
                // Only .nwc, .nwf and .nw files are copied, with the extension compared in any
                // case. Skipped files still count in outputFiles.Count, so the progress text can
                // read "1/3" even when only one file is copied.
                if (Path.GetExtension(f).ToUpper() != ".NWC" && Path.GetExtension(f).ToUpper() != ".NWF" && Path.GetExtension(f).ToUpper() != ".NW") continue;

                // The pattern defaults to "[document].nwc". [document] becomes the output file
                // name without extension, [date] today's date as yyyy-MM-dd, and [fulldate] the
                // date plus hours and minutes, before custom dates are replaced. For example,
                // output "Plan.nwc" with "[document]_[date].nwc" gives "Plan_" followed by today's
                // date and ".nwc".
                string newName = TextReplace.ReplaceCustomDate(
                    TextReplace.ReplaceKeyword(
                    TextReplace.ReplaceKeyword(
                    TextReplace.ReplaceKeyword(_currentTask.GetParameterValue("Navisworks FileName", "[document].nwc"), "[document]", Path.GetFileNameWithoutExtension(f)), "[date]", DateTime.Now.ToString("yyyy-MM-dd")), "[fulldate]", DateTime.Now.ToString("yyyy-MM-dd-HH-mm")), m => _currentTask.AddToLog(m, false));

                _currentTask.AddToLog(String.Format("Processing output file {0}/{1} - {2}", ++exported, outputFiles.Count, f), true);
                // Path.GetFileName drops any folder part the pattern adds, so every copy lands
                // directly in artifactFolder.
                string outFile = Path.Combine(artifactFolder, Path.GetFileName(newName));

                // Overwrites an existing file of the same name. A name produced twice from
                // different outputs keeps only the last copy.
                File.Copy(f, outFile, true);
                _currentTask.OutputFiles.Add(outFile);
            }

            return true;
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the task with file scope, the Windows platform and the DWG and DST
            // extensions, using the capability, configuration and help values from the methods
            // below.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(),
                "Create Navisworks output from AutoCAD DWG and DST files. NOTE: DST files are only supported on File-Based Clarity projects.",
                GetHelpURL(), true, "", "", getSupportedPlatforms(), "Print/Export", "AutoCAD to Navisworks", true, "DWG,DST");
        }

        private string getSupportedPlatforms()
        {
            return PlugIn.defaultWindowsPlatform;
        }

        public string[] GetCapabilities()
        {
            return new string[] { "AutoCADToNavisworks" };
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FAutoCAD_Tasks%2FAutoCAD_to_Navisworks.htm";
        }

        /// <summary>
        /// Reads the embedded XML configuration and swaps the "AutoCAD Product" entry for the
        /// "AutoCADProducts" list. Any failure, including a missing resource, returns null.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                string xmlConfig;
                Assembly thisExe = Assembly.GetExecutingAssembly();
                using (System.IO.StreamReader file = new System.IO.StreamReader(thisExe.GetManifestResourceStream("Clarity.AutoCADPlugins.NavisWorks-Config.xml")))
                {
                    xmlConfig = file.ReadToEnd();
                }

                ConfigXmlModifier.Replace(ref xmlConfig, "AutoCAD Product", "AutoCADProducts");

                return (xmlConfig);
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            return "File";
        }

        /// <summary>
        /// Stores the host context for Execute: the file accessor, the artifact root, the
        /// cancellation token and the active document path.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = (CancellationToken)extraData?.CancelToken;
            _documentPath = context.ActiveDocument;
        }

        /// <summary>
        /// Passed to CADManager, which calls it to raise OperationCanceledException once
        /// cancellation is requested.
        /// </summary>
        private void checkTaskKilled()
        {
            _cancelToken.ThrowIfCancellationRequested();
        }

        private void validateTargetFolder()
        {
            // With no artifact folder set, both the blocked-folder check and the write test are
            // skipped.
            if (String.IsNullOrEmpty(_artifactFolder)) return;
            if (SecDefinition.IsBlockedDir(_artifactFolder, m => { _currentTask.AddToLog(m, false); }))
            {
                throw new ApplicationException("The destination folder: " + _artifactFolder + " is protected. Tasks cannot run against protected folder locations.");
            }

            _artifactFolder.TestWritable();
        }

        /// <summary>
        /// Fills the launch fields from task parameters. Defaults are any product, "ANYVERSION", no
        /// core console and a 5-minute timeout. Only the exact value "Yes" for "Specify AutoCAD
        /// Execution" replaces them, and in that case the version comes from a parameter that has
        /// no default.
        /// </summary>
        private void getTaskConfig()
        {
            _commandLine = _currentTask.GetTaskParameterValue("Command Line");

            // Originally labelled "Launch AutoCAD in Automated Mode". This means CADManager will use AcCoreConsole.exe
            _coreConsole = false;

            _cadProduct = "Any";
            _cadVersion = "ANYVERSION";
            _timeout = _currentTask.GetParameterDouble("Timeout (Minutes)", 5);

            // By default, this is turned off. It will allow for "Any", the latest installed CAD platform, to run.
            if (_currentTask.GetParameterValue("Specify AutoCAD Execution", "No") == "Yes")
            {
                _cadProduct = _currentTask.GetParameterValue("AutoCAD Product", "Any");

                // If the _cadVersion is ANYVERSION by default (see above), then the cad manager/finder will attempt to find any available version
                _cadVersion = _currentTask.GetParameterValue("AutoCAD Version");

                // Originally labelled "Launch in Command Mode". Originally, this was false by default and not specified based on the "no" default value.
                _coreConsole = _currentTask.GetParameterBool("Use AutoCAD Core Console", false);
            }

            // Logging is switched on for every run, whatever the task parameters say.
            _turnOnLogging = true;
        }
    }
}
