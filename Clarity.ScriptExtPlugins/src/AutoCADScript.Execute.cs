/*
 * Runs the task's script through a CADManager. Execute finds the CAD program and gathers the input
 * files into a temporary folder. It launches the script on those files, grades the task by how
 * many succeeded, and hands the output folder to handleOutput. getInputFiles also opens the
 * ProjectWise connection used by the download or the output step, so it must run before the
 * launch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Clarity.CadCommon;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;

namespace Clarity.ScriptExtPlugins
{
    // The run of the script: in the CAD program, once for each input file (from disk or ProjectWise) or for
    // the task's drawing, then the new output files are kept or pushed to ProjectWise.
    internal partial class AutoCADScript
    {
        private const string CONFIG_FILE = "Clarity.ScriptExtPlugins.dll.config";

        /// <summary>
        /// Returns true when at least one file was processed, even if the task ends as Error. Each
        /// exception kind fills the task's error fields and returns false, and a ClarityException
        /// also sets the error number.
        /// </summary>
        public bool Execute(Task t)
        {
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                getTaskConfig();
                if (string.IsNullOrEmpty(t.Server))
                    throw new ApplicationException("No server specified for task.");

                string launchLocation = CADPlatformFinder.GetLaunchLocationFromConfig(CONFIG_FILE, t.AddToLog);
                if (!string.IsNullOrEmpty(launchLocation))
                    launchLocation = TaskUtilities.ParseFolder(launchLocation, t);
                CADPlatformFinder finder = new CADPlatformFinder(_coreConsole, _cadProduct, _cadVersion, t.ClarityWindowsUserSid, t.AddToLog);

                // An exception before this line reaches finally with tmpFolder still empty.
                tmpFolder = TempLocationUtils.CreateTempLocation();
                validateTargetFolder();
                List<string> files = getInputFiles(tmpFolder);
                // With no input, one empty entry makes the script still run once, with the CAD
                // program started on its start drawing.
                bool noDrawing = files.Count == 0;
                if (noDrawing)
                    files.Add("");

                CADManager cm = new CADManager(finder,
                    CADLaunchSettings.GetCADLaunchSettings(_timeout, _turnOnLogging)
                        .SetConfigurationSpecifiedCADLocation(launchLocation)
                        .SetCommandLine(_commandLine)
                        .SetUseCoreConsole(_coreConsole)
                        .SetLaunchWithStartDwg(noDrawing),
                    t.Id, t.ClarityWindowsUserSid, checkTaskKilled, t.TaskLogger);
                addUserInfo(cm);
                if (_turnOnLogging)
                    t.LogFileName = cm.LogFolder;

                // For ProjectWise output the script writes into tmpFolder\output, to be handled
                // from there; otherwise it writes straight into the configured output folder.
                string outputDir = _outputTypeProjectWise ? Path.Combine(tmpFolder, "output") : _outputFolder;
                string productArg = CADPlatformFinder.GetProductArg(_cadProduct, t.AddToLog);
                // Reports 0 for the placeholder run so the empty entry is not counted as a file.
                t.AddToLog(string.Format("Sending {0} files to be processed.", noDrawing ? 0 : files.Count), true);

                // Passed to handleOutput as the moment the run began.
                DateTime beforeExport = DateTime.Now;
                int processed = cm.LaunchScript(files, new ScriptDetails
                {
                    ScriptName = getScriptPath(tmpFolder),
                    NeedsModifiedEnvVars = NeedsModifiedScript(),
                    OutputFolder = string.IsNullOrEmpty(outputDir) ? null : outputDir.AppendDirectorySeparatorChar(),
                    ExtraArgs = string.IsNullOrEmpty(productArg) ? null : new List<string> { productArg }
                });
                cm.updateTaskLog(t);

                if (cm.FatalError)
                    throw new ApplicationException("Fatal error running script.  Details: " + cm.ErrorMsg);
                // E.g. 5 files with 3 processed adds "2 files failed…" and the task ends as Error,
                // while Execute still returns true; a placeholder run that fails ends as Error and
                // returns false.
                if (processed < files.Count)
                {
                    t.ErrorMessage += (files.Count - processed) + " files failed to run successfully in AutoCAD script.";
                    if (!string.IsNullOrEmpty(cm.ErrorMsg))
                        t.ErrorMessage += Environment.NewLine + cm.ErrorMsg;
                }
                t.Status = processed == files.Count ? Task.TaskStatusEnum.Completed : Task.TaskStatusEnum.Error;

                t.AddToLog("Script finished.  Checking output.");
                // A failed output step turns even a fully processed run into Error.
                if (!handleOutput(outputDir, beforeExport))
                {
                    t.AddToLog("Error processing output!", true);
                    t.Status = Task.TaskStatusEnum.Error;
                }
                t.AddToLog("Task completed.", true);
                return processed > 0;
            }
            catch (ClarityException cex)
            {
                t.ErrorMessage = cex.Message;
                t.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorNumber = (int)cex.ClarityErrorCode;
                t.ErrorType = Task.TargetErrorType.Task;
                return false;
            }
            catch (ApplicationException aex)
            {
                t.ErrorMessage = aex.Message;
                t.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorType = Task.TargetErrorType.Task;
                return false;
            }
            catch (OperationCanceledException oce)
            {
                t.ErrorMessage = oce.Message;
                t.AddToLog(oce.Message, true);
                t.ErrorType = Task.TargetErrorType.Task;
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = "Unexpected error: " + ex.GetType().Name + ": " + ex.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage, true);
                t.ErrorType = Task.TargetErrorType.Task;
                t.AddToLog(ex.StackTrace);
                return false;
            }
            finally
            {
                // Runs after success and after every caught exception alike.
                TempLocationUtils.CleanupTemp(tmpFolder);
            }
        }

        /// <summary>
        /// The files the script runs on: the input folder's files (downloaded first when it is a ProjectWise
        /// folder) when the script uses input files, else the task's drawing; none for a project task without one.
        /// </summary>
        private List<string> getInputFiles(string tmpFolder)
        {
            // For ProjectWise input the connection opens on the input folder and the method
            // returns early, so the output connection below is not opened.
            if (_usesInputFiles && ProjectWiseServerUtils.IsProjectWiseTarget(_inputFolder))
                return downloadFromProjectWise(tmpFolder, _projectWiseConnection = ProjectWiseFolderConnection.Open(_projectFileAccessor, _inputFolder, _currentTask));
            if (_outputTypeProjectWise)
                _projectWiseConnection = ProjectWiseFolderConnection.Open(_projectFileAccessor, _outputProjectWiseFolder, _currentTask);
            if (_usesInputFiles)
                return gatherFilesFromDisk();
            // A task with no drawing path gives an empty list, which Execute turns into one run
            // without a drawing.
            return string.IsNullOrEmpty(_documentPath) ? new List<string>() : new List<string> { _documentPath };
        }
    }
}
