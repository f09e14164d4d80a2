/*
 * Sets up a temporary work area, collects the input files from the configured source, runs them
 * through a NavisworksManager, and checks the files it should have made before handleOutput
 * delivers them. A ProjectWise connection is opened at most once per run and kept in
 * _projectWiseConnection, so when both ends are ProjectWise the upload reuses the connection
 * opened on the input folder. Every failure ends as a false return with the task's error message
 * and type set, and the temporary folder is removed in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Telsavia.PluginAPI;

namespace Clarity.ScriptExtPlugins
{
    // The run of the conversion: the input files (from a folder, ProjectWise or BIM 360/ACC) go through
    // Navisworks' batch utility, each into its own NWD or all into one file, and the results are kept in the
    // output folder or pushed to ProjectWise or BIM 360/ACC.
    partial class NavisworksScript
    {
        public bool Execute(Task t)
        {
            // Starts empty rather than null so the finally block can hand it to CleanupTemp even
            // when a failure comes before the temporary location exists.
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                getTaskConfig();
                if (string.IsNullOrEmpty(t.Server))
                    throw new ApplicationException("No server specified for task.");

                tmpFolder = TempLocationUtils.CreateTempLocation();
                string downloadFolder = tmpFolder.CombineAndCreate("input");
                // Network output is written straight into the configured folder; every other
                // output type is left in the temporary "output" folder for handleOutput to
                // deliver.
                string outputDir = _outputType == IOTypes.Network ? _outputFolder : tmpFolder.CombineAndCreate("output");
                validateTargetFolder();

                List<string> inputFiles;
                switch (_inputType)
                {
                    case IOTypes.Projectwise:
                        inputFiles = downloadFromProjectWise(downloadFolder, _projectWiseConnection = ProjectWiseFolderConnection.Open(_projectFileAccessor, _inputFolder, _currentTask));
                        break;
                    case IOTypes.AdskAcc:
                        inputFiles = gatherFilesFromACC(downloadFolder);
                        break;
                    default:
                        inputFiles = gatherFilesFromDisk();
                        break;
                }
                // Opened here only when the input step did not already open one.
                if (_outputType == IOTypes.Projectwise && _projectWiseConnection == null)
                    _projectWiseConnection = ProjectWiseFolderConnection.Open(_projectFileAccessor, _outputFolder, _currentTask);
                if (inputFiles.Count == 0)
                    throw new ClarityException("No input files to convert! Check task parameters.", ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
                if (_hasAppearanceProfiler)
                    AddLog("Appearance profiler file: " + _appearanceProfilerDATfile, false);

                var nwm = new NavisworksManager(_nwVersion, getLaunchLocationFromConfig(), _timeout, checkTaskKilled, AddLog);
                addUserInfo(nwm);
                AddLog($"Converting {inputFiles.Count} file(s) with Navisworks {_nwVersion}.", true);

                DateTime started = DateTime.Now;
                bool ran = nwm.Run(inputFiles, outputDir, _outputFileName, tmpFolder);
                // One NWD per input, named after it: input C:\in\Level1.rvt with outputDir D:\out
                // expects D:\out\Level1.nwd; otherwise only the single file _outputFileName is
                // expected.
                List<string> expected = _processIndividually
                    ? inputFiles.Select(f => Path.Combine(outputDir, Path.GetFileNameWithoutExtension(f) + ".nwd")).ToList()
                    : new List<string> { Path.Combine(outputDir, _outputFileName) };
                // A failed Navisworks run does not stop here: the message is appended and whatever
                // outputs exist are still handled.
                if (!ran)
                    t.ErrorMessage += "Navisworks reported errors while converting the files. ";

                bool success = handleOutput(expected, outputDir, started);
                // The status needs both the Navisworks run and the output handling to succeed,
                // while the return value reflects only handleOutput.
                t.Status = success && ran ? Task.TaskStatusEnum.Completed : Task.TaskStatusEnum.Error;
                AddLog("Task completed.", true);
                return success;
            }
            catch (ClarityException cex)
            {
                // Only this branch records an error number, taken from the exception's code.
                t.ErrorMessage = cex.Message;
                t.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorNumber = (int)cex.ClarityErrorCode;
                t.ErrorType = Task.TargetErrorType.General;
                return false;
            }
            catch (ApplicationException aex)
            {
                t.ErrorMessage = aex.Message;
                t.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorType = Task.TargetErrorType.General;
                return false;
            }
            catch (OperationCanceledException oce)
            {
                t.ErrorMessage = oce.Message;
                t.AddToLog(oce.Message, true);
                t.ErrorType = Task.TargetErrorType.General;
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = "Unexpected error: " + ex.GetType().Name + ": " + ex.Message + " -> there may be more information in the Windows Task Server log.";
                t.AddToLog(t.ErrorMessage, true);
                t.ErrorType = Task.TargetErrorType.General;
                t.AddToLog(ex.StackTrace, false);
                return false;
            }
            finally
            {
                // Runs on success and failure alike; non-network output lives under tmpFolder, so
                // delivery has to be finished inside handleOutput.
                TempLocationUtils.CleanupTemp(tmpFolder);
            }
        }
    }
}
