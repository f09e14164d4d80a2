/*
 * Runs the AutoCADPDF task on a task server. It checks that AutoCAD can be launched, picks either
 * the single drawing or the drawings of a sheet set, and has a CADManager run the ClarityExportPDF
 * script over them, which writes PDFs into a temporary output folder. Initialize supplies the
 * document path, artifact folder and cancel token. Execute then reads the task parameters,
 * launches AutoCAD and collects the PDFs. For a .dst sheet set with "Single PDF" (on by default),
 * the layout PDFs are merged in sheet-set order into one file named by the "PDF FileName"
 * parameter; otherwise each PDF is copied into the artifact folder.
 */
using CADEnum;
using cohorttask = Telsavia.PluginAPI.Task;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Clarity;
using Clarity.TaskPlugInUtility;
using Clarity.PluginAPI;
using Clarity.DistributedTasks;
using Clarity.CadCommon;
using Clarity.SysUtils;

using Telsavia.PluginAPI;

using Clarity.PluginAPI.TaskErrorCodes;



namespace Clarity.AutoCADPlugins
{
    class PDFPrint : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Root folder for outputs. Initialize sets it, and Execute then extends it in place with
        /// "pdfs" or "_ProjectArtifacts\pdfs", so each run depends on Initialize having set it
        /// fresh.
        /// </summary>
        private string _artifactFolder;
        private CancellationToken _cancelToken;
        private cohorttask _currentTask;
        private string _cadProduct;
        private string _cadVersion;
        private string _commandLine;
        private bool _coreConsole;
        private bool _turnOnLogging;
        private double _timeout;
        private string _documentPath;
        private string _pdfFileName;
        /// <summary>
        /// The drawings sent to AutoCAD, each with its layout-to-sheet-title map when it comes from
        /// a sheet set. Execute fills it and combineDSTPdfs reuses it to order the merged PDF.
        /// </summary>
        private List<AcadSheetSetDwg> _fileToProcess = null;


        private bool _producesOutputFiles = true;
        #region ITaskProcessor

        public bool CanProcess(string taskType)
        {
            // ToUpper makes the match case-insensitive, so "AutoCADPdf" is accepted as well.
            return taskType.ToUpper() == "AUTOCADPDF";
        }


        public bool CanProcessTask(cohorttask t, PluginExtraData pluginExtraData)
        {
            _currentTask = t;

            string[] msgs;
            // Looks up a launch location from the IPC config file and asks whether any CAD install
            // is usable; the messages returned in msgs are not used.
            var ValidLaunchLoc = CADPlatformFinder.IsAnyCADAvailable(CADPlatformFinder.GetLaunchLocationFromConfig(IPCGenerator.ConfigFileName, t.AddToLog), out msgs);
            if (!ValidLaunchLoc)
            {
                t.AddToLog($"Unable to find any AutoCAD installed on this task server: {Environment.MachineName}", true);
                return false;
            }
            
            var scriptFileName = t.GetParameterValue(Consts.ParamNameScriptPath);
            // The script path parameter is optional and is only validated when it is set.
            if (ValidLaunchLoc && !String.IsNullOrEmpty(scriptFileName))
            {
                if (!File.Exists(scriptFileName))
                {
                    t.AddToLog($"Unable to find the script path on task server: {Environment.MachineName}", true);
                    return false;
                }
                else
                {
                    // Rejects the script only when a security manifest is present and reports the
                    // path as untrusted; with no extra data or no manifest, the script is
                    // accepted.
                    if (!(pluginExtraData?.SecurityManifest == null)
                        && !(pluginExtraData is null)
                        && pluginExtraData.SecurityManifest?.IsPathInTrustedPaths(scriptFileName) == false
                    )
                    {
                        t.AddToLog($"Security Issue: Unable to run script on task server: {Environment.MachineName} - it is not in the trusted path Security Context",true);
                        return false;
                    }
                }
            }


            // Once the machine and script checks pass, the decision comes down to the task type
            // name.
            return CanProcess(t.TypeName);
        }

     
        public bool Execute(cohorttask t)
        {
            string tmpFolder = "";

            try
            {
                _currentTask = t;
                // Must run first, because it fills the product, version, timeout, command line and
                // PDF name used by the steps below.
                getTaskConfig();

                if (_currentTask == null || string.IsNullOrEmpty(_currentTask.Server))
                    throw new ApplicationException("No server specified for task.");

                // Folder-scope tasks write to <artifact>\pdfs; any other scope writes to
                // <artifact>\_ProjectArtifacts\pdfs.
                if (t.Scope == Telsavia.PluginAPI.Task.TaskScopeEnum.Folder)
                    _artifactFolder = Path.Combine(_artifactFolder, "pdfs");
                else
                    _artifactFolder = Path.Combine(_artifactFolder, "_ProjectArtifacts", "pdfs");

                _artifactFolder.ExistsOrCreateFolderThrow();

                // Read from a separate config file. It serves as the fallback install location and
                // also as the only accepted proof of an install when the platform lookup below
                // finds nothing.
                string backupLaunchLocation = CADPlatformFinder.GetLaunchLocationFromConfig("Clarity.ScriptExtPlugins.dll.config", _currentTask.AddToLog);

                CADPlatformFinder PlatformFinder = new CADPlatformFinder(_coreConsole, _cadProduct, _cadVersion, t.ClarityWindowsUserSid, _currentTask.AddToLog);


                CADLaunchSettings CADSettings = CADLaunchSettings.GetCADLaunchSettings(_timeout, _turnOnLogging)
                      .SetConfigurationSpecifiedCADLocation(backupLaunchLocation)
                      .SetCommandLine(_commandLine)
                      .SetUseCoreConsole(_coreConsole);
                
                // checkTaskKilled is handed over so the CAD manager can poll for cancellation
                // while AutoCAD runs.
                CADManager cm = new CADManager(PlatformFinder, CADSettings, t.Id, t.ClarityWindowsUserSid, checkTaskKilled, _currentTask.TaskLogger);


                addUserInfo(cm);
                
                if (_turnOnLogging) t.LogFileName = cm.LogFolder;

                string location = PlatformFinder.GetCadInstallLocation(backupLaunchLocation, false);
                // Throws only when the lookup found nothing and the backup path is empty or is not
                // an existing file; a valid backup lets the run continue with an empty location.
                if (String.IsNullOrEmpty(location))
                {
                    if (string.IsNullOrEmpty(backupLaunchLocation) || !File.Exists(backupLaunchLocation))
                    {
                        throw new ClarityException(_cadProduct  + " was not installed on this task server and no backup config settings was valid.", ClarityErrorCode.TaskServerInvalid, cohorttask.TargetErrorType.Task);
                    }
                }


                tmpFolder = TempLocationUtils.CreateTempLocation();

                validateTargetFolder();

                ScriptGenerator scriptGenerator = new ScriptGenerator(tmpFolder, t.TypeName, t.Id, _documentPath,  
                                                            location, 
                                                            msg => _currentTask.AddToLog(msg));

                // Returns one entry for a DWG, or every sheet's drawing for a DST; a DST with no
                // sheets throws an ApplicationException.
                _fileToProcess = getFilesToProcess(tmpFolder);
                if (_fileToProcess != null && _fileToProcess.Count > 0)
                {
                    t.AddToLog($"Sending {_fileToProcess.Count} files to be processed. Only PaperSpace layout printing is supported", true);

                    t.AddToLog($"Sending {_fileToProcess.Count} files to be processed: {String.Join(",", _fileToProcess.Select(x => x.DwgFullPath).ToList())}.");
                }

                // Null unless some entry carries a layout map, so plain DWG runs send no extra
                // parameters to the script.
                scriptGenerator.ExtraParameters = getExtraParameters( _fileToProcess);

                string productCommandArg = CADPlatformFinder.GetProductArg(_cadProduct, _currentTask.AddToLog);
                
                // The returned value is treated below as the number of drawings the script handled
                // successfully.
                int success = cm.LaunchScript(_fileToProcess.Select(x => x.DwgFullPath).ToList(), new ScriptDetails()
                {
                    ScriptName = scriptGenerator.Generate("ClarityExportPDF", t),
                    NeedsModifiedEnvVars = NeedsModifiedScript(),
                    OutputFolder = FileSystemUtils.AppendDirectorySeparatorChar(_artifactFolder),
                    ExtraArgs = (string.IsNullOrEmpty(productCommandArg)) ? null : new List<string>() { productCommandArg }
                });

                cm.updateTaskLog(t);

                // A fatal error aborts through the ApplicationException handler, so no output is
                // collected.
                if (cm.FatalError)
                {
                    throw new ApplicationException("Fatal error running script.  Details: " + cm.ErrorMsg);
                }

                if (_fileToProcess != null && _fileToProcess.Count > 0 )
                {
                    // Example: 5 drawings and success 3 appends "2 files failed to run
                    // successfully in AutoCAD script." and leaves the status unchanged; output is
                    // still collected for the drawings that worked.
                    if (success < _fileToProcess.Count)
                    {
                        t.ErrorMessage += (_fileToProcess.Count - success).ToString() + " files failed to run successfully in AutoCAD script.";
                        if (!string.IsNullOrEmpty(cm.ErrorMsg)) t.ErrorMessage += Environment.NewLine + cm.ErrorMsg;
                    }
                    else
                        t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Complete;
                }
                else
                    t.Status = success > 0 ? Telsavia.PluginAPI.Task.TaskStatusEnum.Complete : Telsavia.PluginAPI.Task.TaskStatusEnum.Error;
                
                _currentTask.AddToLog("Script finished.  Checking output.", false);

                // The script's results are read from the "output" subfolder of the temp folder.
                if (!handleOutput(Path.Combine(tmpFolder, "output"), _artifactFolder))
                {
                    _currentTask.AddToLog("Error processing output!", true);
                    t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Error;
                }

                _currentTask.AddToLog("Task completed.", true);
                // True means Execute finished without an exception; whether the drawings succeeded
                // is recorded in t.Status and t.ErrorMessage.
                return true;

            }
            catch (ClarityException cex)
            {
                // This also catches errors reported through task.json in handleOutput. The
                // exception's code becomes ErrorNumber, and the error type is set to Task here.
                t.ErrorMessage = cex.Message;
                _currentTask.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorNumber = (int)cex.ClarityErrorCode;
                t.ErrorType = cohorttask.TargetErrorType.Task;
                return false;
            }
            catch (ApplicationException aex)
            {
                t.ErrorMessage = aex.Message;
                _currentTask.AddToLog("Error: " + t.ErrorMessage, true);
                t.ErrorType = cohorttask.TargetErrorType.Task;
                return false;
            }
            catch (OperationCanceledException cex)
            {
                // Cancellation raised through checkTaskKilled ends up here when it propagates out
                // of the CAD run.
                t.ErrorMessage = cex.Message;
                _currentTask.AddToLog(cex.Message, true);
                t.ErrorType = cohorttask.TargetErrorType.Task;
                return false;
            }
            catch (System.AggregateException ae)
            {
                t.ErrorMessage = "Unexpected error(s): " + ae.GetType().Name + ": " + ae.Message+ " -> there may be more information in the Windows Task Server log.";
                _currentTask.AddToLog(t.ErrorMessage, true);
                t.ErrorType = cohorttask.TargetErrorType.Task;

                // Each inner exception is logged on its own line, since the outer message alone
                // hides the actual failures.
                foreach (var inner in ae.InnerExceptions)
                {
                    _currentTask.AddToLog($"=> Inner Exception: {inner.GetType().Name}: {inner.Message}", true);
                }

                _currentTask.AddToLog($"Developer Info: ");
                _currentTask.AddToLog(ae.StackTrace);
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = "Unexpected error: " + ex.GetType().Name + ": " + ex.Message+ " -> there may be more information in the Windows Task Server log.";
                _currentTask.AddToLog(t.ErrorMessage, true);
                t.ErrorType = cohorttask.TargetErrorType.Task;
                _currentTask.AddToLog(ex.StackTrace);
                return false;
            }
            finally
            {
                // Runs on every path. Whether the temp folder is removed depends on
                // Clarity.AutoCADPlugins.dll.config, and tmpFolder is still "" when the failure
                // happened before it was created.
                if (IPCGenerator.GetCleanupOutputFromConfig("Clarity.AutoCADPlugins.dll.config", _currentTask.AddToLog))
                    TempLocationUtils.CleanupTemp(tmpFolder);
                else
                    _currentTask.AddToLog($"Temp folder {tmpFolder} was not cleaned up based on config settings. Check Clarity.AutoCADPlugins.dll.config for more details.", true);

            }
        }

        public void GetPlugInOptions(Telsavia.PluginAPI.PlugIn plugIn)
        {
            // Registers capabilities, configuration XML, scopes, the description and the help
            // page; the last argument limits input files to DWG and DST.
            plugIn.Set( GetCapabilities(),
                        GetConfiguration(),
                        GetSupportedScopes(),
                        "Create PDF output from AutoCAD DWG and DST files. NOTE: DST files are only supported on File-Based Clarity projects.",
                        GetHelpURL(),
                        true,
                        "",
                        "",
                        "CLOUD, WINDOWS, HYBRID",
                        "Print/Export",
                        "AutoCAD to PDF",
                        true,
                        "DWG,DST");
        }

        public string[] GetCapabilities()
        {
            return new string[1] { "AutoCADPDF" };
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FAutoCAD_Tasks%2FAutoCAD_to_PDF.htm";
        }

        public string GetConfiguration()
        {
            try
            {
                string configXML;
                // The configuration XML must be embedded as a resource named after this class's
                // namespace plus ".PDFPrint-Config.xml".
                using (System.IO.StreamReader sr = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(PDFPrint).Namespace + ".PDFPrint-Config.xml")))
                {
                    configXML = sr.ReadToEnd();
                }
                // Fills the "AutoCAD Product" entry with the AutoCADProducts choice list before
                // the XML is returned.
                ConfigXmlModifier.Replace(ref configXML, "AutoCAD Product", "AutoCADProducts");
                return configXML;
            }
            catch { }
            return null;
        }

        public string GetSupportedScopes()
        {
            return "File";
        }
        #endregion

        #region IWindowsPlugIn

        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _artifactFolder = context.ArtifactFolder;
            // .Value throws an InvalidOperationException when extraData is null, because the
            // null-conditional access yields an empty nullable.
            _cancelToken = (extraData?.CancelToken).Value;
            _documentPath = context.ActiveDocument;
        }
        #endregion

        /// <summary>
        /// Cancel - Checks if the task is killed
        /// </summary>
        private void checkTaskKilled()
        {
            // ThrowIfCancellationRequested raises an OperationCanceledException, which Execute
            // catches and records as a task error.
            if (_cancelToken != null)
                _cancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Gets the extra parameters with serialized data for job launch
        /// </summary>
        /// <param name="filesToProcess">list of files to process</param>
        /// <returns>dictionary of values</returns>
        private Dictionary<string, string> getExtraParameters(List<AcadSheetSetDwg> filesToProcess)
        {
            // Example: one DST sheet entry with a layout map serializes the whole list under
            // AcadSheetSetDwg.PARAMETER_NAME, including each DwgFullPath and LayoutToName; a lone
            // DWG entry without a map gives null.
            if (filesToProcess.Any(x => x.LayoutToName != null))
            {
                return new Dictionary<string, string>
                {
                    {AcadSheetSetDwg.PARAMETER_NAME, JsonConvert.SerializeObject(filesToProcess)}
                };
            }
            else return null;
        }

        /// <summary>
        /// Gets a list of files to process.  If its a DWG file only we return a list with only one file, if its a DST, we create a list
        /// of sheets that should be processed as PDF
        /// </summary>
        private List<AcadSheetSetDwg> getFilesToProcess(string tmpFolder)
        {
            // The extension test is case-insensitive, so "SITE.DST" is also read as a sheet set.
            if (_documentPath.ToLower().EndsWith(".dst"))
            {
                AcadInternalSheetSetMgr acs = new AcadInternalSheetSetMgr(msg => _currentTask.AddToLog(msg, true));
                _currentTask.AddToLog("Reading sheet set", true);

                string subsetName = _currentTask.GetParameterValue("SheetSet Subset (only DST Files)", "");
                // "[all]" in any casing is turned into an empty subset name, which asks for the
                // whole sheet set.
                if (subsetName.ToLower() == "[all]") subsetName = "";

                if (!string.IsNullOrEmpty(subsetName))
                    _currentTask.AddToLog("Finding sheets in subset " + subsetName, true);

                var fullList = acs.GetAllSheetsDrawingFullPath(_documentPath, subsetName);
                if (fullList.Count <= 0)  throw new ApplicationException("No sheets were found in DST!");
                return fullList;
            }
            else
            {
                // Only the path is set here, so no layout map is supplied for the drawing.
                return new List<AcadSheetSetDwg>() { new AcadSheetSetDwg() { DwgFullPath = _documentPath } };
            }
        }

        /// <summary>
        /// Forced no parallelization if there is more run "as Single PDF"
        /// </summary>
        /// <returns>TRUE if DST printing as single PDF - FALSE otherwise</returns>
        private bool forceNonParallel()
        {
            if (_documentPath.ToLower().EndsWith(".dst") && _currentTask.GetParameterBool( "Single PDF", true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Validate the target to make sure its not a protected folder of Windows 
        /// </summary>
        private void validateTargetFolder()
        {
            if (string.IsNullOrEmpty(_artifactFolder)) return;

            // Rejects protected system folders before anything is written; TestWritable then
            // checks that the folder accepts writes.
            if (_artifactFolder.IsBlockedDir(s => _currentTask.AddToLog(s)))
                throw new ApplicationException(String.Format("The destination folder: {0} is protected. Tasks cannot run against protected folder locations.", _artifactFolder));

            _artifactFolder.TestWritable();
        }

        private bool NeedsModifiedScript()
        {
            // Always false, so the script is launched without modified environment variables.
            return false;
        }

        private void addUserInfo(CADManager cm)
        {
            string user = "";

            // Without logon details, nothing is handed to the CAD manager and no user is logged.
            if (_currentTask.UserLogonDetails != null)
            {
                cm.UserLogonDetails = _currentTask.UserLogonDetails;
                user = _currentTask.UserLogonDetails.UserName;
                _currentTask.AddToLog("Processing as user: " + user, true);
            }
        }

        private bool handleOutput(string tmpOutput, string artifactFolder)
        {
            if (!_producesOutputFiles) return true;

            if (string.IsNullOrEmpty(tmpOutput)) return true;

            //Check if errors were returned by task.json
            try
            {
                // The script may leave a task.json in the output folder. Any failure to read it,
                // other than the ClarityException below, is taken as "no task.json" and processing
                // continues.
                var fileTask = TaskJSON.GetTaskFromJSON(tmpOutput);
                if (fileTask.OutputFiles == null || fileTask.OutputFiles.Count == 0)
                {
                    _currentTask.AddToLog("No files returned in output!");
                }

                // An Error status, or a Completed status that still carries an error message,
                // fails the whole task.
                if ( fileTask.Status == TaskManagerConsts.TaskStatusEnum.Error || ( fileTask.Status == TaskManagerConsts.TaskStatusEnum.Completed && !string.IsNullOrEmpty(fileTask.ErrorMessage)))
                {
                    _currentTask.ErrorMessage += Environment.NewLine + fileTask.ErrorMessage;
                    ClarityErrorCode errorNumber = ClarityErrorCode.PluginMethodExecuteError;
                    // A numeric error number from the file becomes the ClarityErrorCode; when none
                    // is given, PluginMethodExecuteError is used.
                    if (fileTask.ErrorNumber != null)
                        Enum.TryParse<ClarityErrorCode>(fileTask.ErrorNumber.Value.ToString(), out errorNumber);
                    throw new ClarityException(fileTask.ErrorMessage, errorNumber, cohorttask.TargetErrorType.Project);
                }
            }
            catch (ClarityException)
            {
                throw;
            }
            catch
            {
                //no task.json file;
            }
            handleOutputFiles(RetrieveFiles(tmpOutput), artifactFolder);
          
            return true;
        }

        /// <summary>
        ///Get output files from a specific output folder
        /// </summary>
        public List<string> RetrieveFiles(string dir)
        {
            List<string> paths;
            try
            {
                // For DST runs, every PDF in any subfolder is taken; for DWG runs, TaskUtilities
                // decides which files count.
                if (_documentPath.ToLower().EndsWith(".dst"))
                {
                    var layFiles = Directory.GetFiles(dir, "*.pdf", SearchOption.AllDirectories);
                    _currentTask.AddToLog($"DST: Found {layFiles.Length} output files in {dir} : {String.Join(",", layFiles)}");
                    paths = layFiles.ToList();
                }
                else
                {
                    paths = TaskUtilities.RetrieveFiles(dir);
                    _currentTask.AddToLog($"DWG: Found {paths.Count()} output files in {dir} : {String.Join(",", paths)}");
                    paths = TaskUtilities.RetrieveFiles(dir);
                }
            }
            catch(Exception ex)
            {
                // On failure the method returns null, which handleOutputFiles then reports as "No
                // output files to process".
                Console.WriteLine(ex.Message);
                paths = null;
            }
            return paths;
        }

        /// <summary>
        /// Output files for PDF is just XREF PDFS and then combines the dst as one PDF optionally
        /// </summary>
        /// <param name="fileList">files to combine</param>
        private void handleOutputFiles(IList<string> fileList, string artifactFolder)
        {
            //Clean JSON or log files if any in the file list
            if (fileList != null)
            {
                // Strips the script's JSON and log files; the suffix match is case-sensitive.
                fileList = fileList.Where(x => !x.EndsWith(".json")).ToList();
                fileList = fileList.Where(x => !x.EndsWith(".log")).ToList();
            }
            // An empty list after filtering throws, so a run that produced no PDFs never reports
            // success.
            if (fileList == null || fileList.Count == 0)
            {
                if (_turnOnLogging)
                    throw new ApplicationException("No output files to process! Check command logs for script details and verify any LSP or external program locations are listed in AutoCAD trusted locations.");
                else
                    throw new ApplicationException("No output files to process! Turn on command logs for script details and verify any LSP or external program locations are listed in AutoCAD trusted locations.");
            }
            // Same DST and "Single PDF" test as elsewhere; "Single PDF" defaults to true when the
            // parameter is not set.
            if (_documentPath.ToLower().EndsWith(".dst") && _currentTask.GetParameterBool("Single PDF", true))
            {
                combineDSTPdfs(fileList, artifactFolder);
            }
            else
            {
                _currentTask.AddToLog("Moving files to artifact path", true);

                int ctr = 0;
                // Cleared so that the task lists only the PDFs copied in this loop.
                _currentTask.OutputFiles.Clear();
                string cadExtension = ".PDF";                
                
                foreach (string outputFile in fileList)
                {
                    // Extensions are compared upper-cased, so ".pdf" and ".PDF" both pass and
                    // every other file is skipped.
                    if (Path.GetExtension(outputFile).ToUpper() != cadExtension ) continue;

                    string artifactName = outputFile;
                    artifactName = Path.Combine(artifactFolder, Path.GetFileName(outputFile));
                    _currentTask.AddToLog($"Processing output file {++ctr}/{fileList.Count} - {Path.GetFileName(artifactName)}", true);
                    // Overwrites an existing artifact of the same name; two outputs with the same
                    // file name leave only the last one copied.
                    File.Copy(outputFile, artifactName, true);
                    _currentTask.OutputFiles.Add(artifactName);
                }
            }
        }

        /// <summary>
        /// Combines files as one PDF document - ordered per DST
        /// </summary>
        /// <param name="fileList">Listo f files to combine</param>
        private void combineDSTPdfs(IList<string> fileList, string artifactFolder)
        {
            // Guards against being called for anything other than a sheet set.
            if (!_documentPath.ToLower().EndsWith(".dst")) return;

            List<string> orderedPdfs = new List<string>();

            List<AcadSheetSetDwg> steps = _fileToProcess;
            // If Execute left no file list, the sheet set is read again using the same subset rule
            // as getFilesToProcess.
            if (steps == null || steps.Count == 0)
            {
                AcadInternalSheetSetMgr acs = new AcadInternalSheetSetMgr(msg => _currentTask.AddToLog(msg, true));
                _currentTask.AddToLog("Combining sheet set", true);

                string subsetName = _currentTask.GetParameterValue("SheetSet Subset (only DST Files)"    , "");
                if (subsetName.ToLower() == "[all]") subsetName = "";

                if (!string.IsNullOrEmpty(subsetName))
                    _currentTask.AddToLog("Finding sheets in subset " + subsetName, true);

                steps = acs.GetAllSheetsDrawingFullPath(_documentPath, subsetName);
            }

            var allLayoutsToProcess = new List<string>();
            var ctr = 0;
            var missingLayouts = new List<string>();
            //Read DST and check the layouts from the drawing
            foreach (AcadSheetSetDwg step in steps)
            {
                // The merged PDF follows the sheet order first, then the enumeration order of each
                // drawing's layout map.
                foreach (KeyValuePair<string, string> lay in step.LayoutToName)
                {
                    ctr++;
                   
                    _currentTask.AddToLog($"({ctr}) Looking for layout {lay.Key} : {lay.Value} to consolidate", false);
                    //AcadPdf renames the output PDF not to the layout name but to the Sheet Title
                    string layoutTitleFilename = lay.Value + ".pdf";
                    // Fallback name used when the script kept the layout name instead of the sheet
                    // title.
                    string layoutNameFilename = lay.Key + ".pdf";

                    // Matches the file name case-insensitively. Example: a sheet titled "A-101
                    // Plan" must appear as "A-101 Plan.pdf".
                    var outputFileSheet = fileList.FirstOrDefault(x => Path.GetFileName(x).ToUpper() == layoutTitleFilename.ToUpper());

                    // Makes up to 4 more attempts 800 ms apart (about 3.2 s), matching by a
                    // case-sensitive suffix of the full path.
                    for (int i = 0; outputFileSheet==null && i < 4; i++)
                    {
                        Thread.Sleep(800); //give a bit (4 x 800 more than needed)
                        outputFileSheet = fileList.FirstOrDefault(x => x.EndsWith(layoutTitleFilename));
                    }
                    
                    if (outputFileSheet == null)
                    {
                        //Sometimes the PDF is created but still with Layout name. For any reason this could appear - sometimes the filename is lost.
                        //Just in case, check if the PDF with the layout name exists
                        var outputFileSheetLay = fileList.FirstOrDefault(x => Path.GetFileName(x).ToUpper() == layoutNameFilename.ToUpper());
                        // A PDF named after the layout counts as that sheet's page.
                        if (outputFileSheetLay != null)
                        {
                            outputFileSheet = outputFileSheetLay;
                            _currentTask.AddToLog("Output file " + outputFileSheetLay + " added to ordered pdfs list to consolidate", false);
                        }
                        else
                        {
                            // The sheet is recorded under its title-based file name and left out
                            // of the merge.
                            missingLayouts.Add(layoutTitleFilename);
                            _currentTask.AddToLog($"({missingLayouts.Count}) Output file {layoutTitleFilename} is missing",false);
                            continue;
                        }
                    }
                    else
                        _currentTask.AddToLog("Output file " + layoutTitleFilename + " added to ordered pdfs list to consolidate", false);
                    orderedPdfs.Add(outputFileSheet);
                }
            }
            
            // Example: 10 layouts with 8 PDFs found appends "2/10 files failed to print as PDF."
            // plus the missing names; the 8 found are still merged.
            if (orderedPdfs.Count != ctr) //missing ones
            {
                _currentTask.ErrorMessage += $"{ctr - orderedPdfs.Count}/{ctr} files failed to print as PDF. {Environment.NewLine} Missing Layouts : {string.Join(",", missingLayouts)}";
                _currentTask.AddToLog("Files found in Output: " +   string.Join(", ", fileList), true);
            }

            _currentTask.AddToLog($"Combining {orderedPdfs.Count} files in artifact path", true);

            CombinePDFs dstCombPdf = new CombinePDFs(msg => _currentTask.AddToLog(msg) );

            // Throws before merging if the configured name would place the file outside the
            // artifact folder.
            string combinedPdfPath = getCombinedPdfPath();
            dstCombPdf.CombineIntegratedPDFs(orderedPdfs, combinedPdfPath, true);
            // The combined file replaces every earlier output, so it becomes the task's only
            // output.
            _currentTask.OutputFiles.Clear();
            _currentTask.OutputFiles.Add(combinedPdfPath);
        }

        /// <summary>
        /// Builds the path of the combined PDF and makes sure it stays inside the artifact folder
        /// </summary>
        private string getCombinedPdfPath()
        {
            // A rooted name makes Path.Combine return that name unchanged; the check below catches
            // it.
            string combinedPath = Path.Combine(_artifactFolder, _pdfFileName);
            // The trailing separator keeps a sibling folder like "C:\out\pdfs2" from passing as
            // inside "C:\out\pdfs".
            string baseFolder = Path.GetFullPath(_artifactFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullTarget = Path.GetFullPath(combinedPath);
            // Example: folder "C:\out\pdfs" with name "..\set.pdf" resolves to "C:\out\set.pdf"
            // and throws; "set.pdf" resolves to "C:\out\pdfs\set.pdf" and is accepted.
            if (!fullTarget.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                throw new ApplicationException(String.Format("The PDF file name: {0} must point to a file inside the destination folder.", _pdfFileName));
            return combinedPath;
        }

        private void getTaskConfig()
        {
            _commandLine = _currentTask.GetTaskParameterValue(  "Command Line"    );

            // Defaults: Core Console, any product, any version and a 5-minute timeout.
            _coreConsole = true;
            _cadProduct = "Any";
            _cadVersion = "ANYVERSION";
            _timeout = _currentTask.GetParameterDouble("Timeout (Minutes)", 5);
   
            // Only the exact value "Yes" (case-sensitive) switches to the product, version and
            // console choice given in the parameters.
            if (_currentTask.GetParameterValue("Specify AutoCAD Execution", "No") == "Yes")
            {
                _currentTask.AddToLog("Reading Autocad to run from the task parameters", true);
                _cadProduct = _currentTask.GetParameterValue("AutoCAD Product", "Any");
                _cadVersion = _currentTask.GetParameterValue("AutoCAD Version");
                _coreConsole = _currentTask.GetParameterBool("Use AutoCAD Core Console", true);
            }

            // Logging is always on, so the run's log folder is attached to the task in Execute.
            _turnOnLogging = true;
            var strippedFileName = Path.GetFileName(_documentPath);

            string pdfFileName;
            
            pdfFileName = _currentTask.GetParameterValue("PDF FileName");

            // Example: document "C:\p\site.dst" with no "PDF FileName" parameter gives "site.pdf".
            if (string.IsNullOrEmpty(pdfFileName)) 
                pdfFileName = Path.ChangeExtension(strippedFileName, ".pdf");
            
            string outputFileName = pdfFileName;

            // "[document]" becomes the document name without extension, so "[document]-set.pdf"
            // turns into "site-set.pdf".
            if (!String.IsNullOrEmpty(strippedFileName))
                outputFileName = outputFileName.ReplaceKeyword("[document]", Path.GetFileNameWithoutExtension(_documentPath));
            
            // "[date]" uses the yyyy-MM-dd form, and "[fulldate]" adds hours and minutes; custom
            // date keywords are expanded last.
            outputFileName = outputFileName.ReplaceKeyword("[date]", DateTime.Now.ToString("yyyy-MM-dd"));
            outputFileName = outputFileName.ReplaceKeyword("[fulldate]", DateTime.Now.ToString("yyyy-MM-dd-HH-mm"));
            outputFileName = outputFileName.ReplaceCustomDate(m => _currentTask.AddToLog(m));
                        
            // Used only to name the combined PDF of a sheet set.
            _pdfFileName = outputFileName;
        }
    }
}
