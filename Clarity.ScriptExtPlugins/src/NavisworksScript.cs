/*
 * Implements a task plug-in that gathers model files from a network folder, ProjectWise or BIM
 * 360/ACC for a Navisworks run, and delivers the results to a network folder, ProjectWise or ACC,
 * either one output per input or one combined file. The host first calls CanProcessTask to decide
 * whether this server may claim a task, by checking the input and output connectors and the
 * installed Navisworks versions, and calls Initialize to hand over the artifact folder, file
 * accessors and cancel token. getTaskConfig then reads the task parameters into private fields
 * that the gathering, download and output methods all share, including whether an appearance
 * profiler file still has to be found among the inputs. handleOutput takes the produced files and
 * judges them by write time or uploads them, then decides success. The ACC API client, folder
 * cache, project and scopes are created lazily and kept in fields for reuse.
 */
using System;
using System.IO;
using System.Linq;
using Telsavia.PluginAPI;
using Clarity.FileAccessor;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using System.Collections.Generic;
using Clarity.ProjectWiseUtils;
using static Clarity.ProjectWiseUtils.ProjectWiseUploadOptions;
using System.ComponentModel;
using System.Threading;
using System.Reflection;
using Clarity.SkyScraperApiProxy;
using Clarity.BIM360Utils.Cache;
using static Clarity.SkyScraperApiProxy.BIM360Download;
using Clarity.BIM360Utils;
using Clarity.OAuth;

namespace Clarity.ScriptExtPlugins
{
    partial class NavisworksScript : ITaskProcessor, IWindowsPlugIn
    {
        /// <summary>
        /// Folder for task artifacts, set in Initialize and passed to ParseFolder whenever folder
        /// and file-name parameters are resolved.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Set in Initialize; stays the default token when the host supplies none, and that token
        /// never reports cancellation, so checkTaskKilled then has no effect.
        /// </summary>
        private System.Threading.CancellationToken _cancelToken;
        /// <summary>
        /// Task being checked or run; CanProcessTask assigns it before anything else, and every
        /// parameter read and log call in this class goes through it.
        /// </summary>
        private Task _currentTask;
        /// <summary>
        /// Accessors keyed by name, copied from the extra data in Initialize; null when no extra
        /// data was given.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        /// <summary>
        /// Connection handed to the ProjectWise upload call in handleOutput.
        /// </summary>
        private ProjectWiseConnection _projectWiseConnection;
        /// <summary>
        /// Read from the "Versioned File" parameter for ProjectWise output only; "Yes" enables it,
        /// any other or missing value leaves it false.
        /// </summary>
        private bool _versionedFile;
        /// <summary>
        /// True unless "Process Input Files" is set to something other than "Individually"; when
        /// true, getTaskConfig clears the output file name.
        /// </summary>
        private bool _processIndividually;
        /// <summary>
        /// True while the appearance profiler was given as a relative name and must still be found
        /// among the gathered inputs; whichever gatherer resolves the full path clears it.
        /// </summary>
        private bool _stillNeedToRetrieveDAT;
        private bool _hasAppearanceProfiler;
        /// <summary>
        /// Holds the configured profiler name at first, then the full local path once a gatherer
        /// finds it.
        /// </summary>
        private string _appearanceProfilerDATfile;
        /// <summary>
        /// Minutes; 5 when the parameter is absent.
        /// </summary>
        private double _timeout;
        /// <summary>
        /// Navisworks version from the task, compared as an integer year when deciding profiler
        /// support.
        /// </summary>
        private string _nwVersion;
        /// <summary>
        /// Filter spec from "Input File(s)"; the ACC and ProjectWise paths may append a dat entry,
        /// so its value can change during a run.
        /// </summary>
        private string _inputFiles;
        private bool _includeSubFolders;
        /// <summary>
        /// Name for a combined output; empty when files are processed individually.
        /// </summary>
        private string _outputFileName;
        private IOTypes _outputType;
        private IOTypes _inputType;
        private string _inputFolder;
        private string _outputFolder;
        /// <summary>
        /// Created lazily by getBIM360Api and shared by every ACC call in this class.
        /// </summary>
        private BIM360Api _bim360api;
        /// <summary>
        /// Built once on first use; later calls to getFolderCache reuse it whatever project they
        /// pass.
        /// </summary>
        private BIM360CreateFolderCache _folderCache;
        /// <summary>
        /// Resolved at the end of getTaskConfig when input or output is ACC; gatherFilesFromACC and
        /// uploadACCFile depend on it.
        /// </summary>
        private SkyScraperApiProject _bim360apiProject;
        /// <summary>
        /// Project scopes fetched by getACCScopes and attached to each ACC upload.
        /// </summary>
        private string _accScopes;

        /// <summary>
        /// Comparison is case-insensitive through ToUpper, so "NavisworksConversion" and
        /// "navisworksconversion" both return true.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "NAVISWORKSCONVERSION";
        }

        /// <summary>
        /// Decides whether this server may claim the task by checking, in order, the input
        /// connector, the output connector and the installed Navisworks version, and only then the
        /// task type. Each refusal writes a claim message keyed by the machine name and returns
        /// false, so the reason appears in the task log.
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Stored first because GetParameter and AddLog read through _currentTask.
            _currentTask = t;

            IOTypes io_type;
            if (!IOMapper.TryGetTarget(GetParameter("Input File Location"), out io_type))
            {
                AddLog("Could not map input type", true);
            }
            switch (io_type)
            {
                case IOTypes.Network:
                    string inPath = t.GetParameterValue("Input Folder");
                    // A network input path may still be a ProjectWise target; then the server
                    // needs a "PROJECTWISE" accessor. When pluginExtraData is null this check is
                    // skipped and the input is accepted.
                    if (!string.IsNullOrEmpty(inPath) && ProjectWiseServerUtils.IsProjectWiseTarget(inPath))
                    {
                        if(pluginExtraData != null && !pluginExtraData.ProjectFileAccessor.ContainsKey("PROJECTWISE"))
                        {
                            t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Unable to connect to ProjectWise on this task server: " + Environment.MachineName, true);
                            return false;
                        }
                    }
                    break;
                case IOTypes.Projectwise:
                    string pwInPath = t.GetParameterValue("ProjectWise Input Folder");
                    // An empty ProjectWise input folder refuses the task, while a non-ProjectWise
                    // path passes without any accessor check.
                    if (!string.IsNullOrEmpty(pwInPath))
                    {
                        if (ProjectWiseServerUtils.IsProjectWiseTarget(pwInPath))
                        {
                            if (pluginExtraData != null && !pluginExtraData.ProjectFileAccessor.ContainsKey("PROJECTWISE"))
                            {
                                t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Unable to connect to ProjectWise on this task server: " + Environment.MachineName, true);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        t.AddOneTimeClaimMessageToLog(Environment.MachineName, "ProjectWise input is configured, but the folder is empty?", true);
                        return false;
                    }
                    break;

                case IOTypes.AdskAcc:
                    string accInPath = t.GetParameterValue("BIM 360/ACC Input Folder");
                    if (!string.IsNullOrEmpty(accInPath))
                    {
                        // The call is made only for its exception: if it throws, the task's
                        // project is not linked to BIM 360/ACC and the task is refused; the
                        // returned name is not used.
                        try
                        {
                            var bim360projName = t.GetBIM360ProjectName();
                        }
                        catch (Exception e)
                        {
                            t.AddOneTimeClaimMessageToLog(Environment.MachineName, "BIM 360/ACC input is configured, but this is not a BIM 360/ACC project?" + e.Message, true);
                            return false;
                        }
                    }
                    break;
                // Any input type without its own case refuses the task.
                default:
                    t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Unknown input type: " + io_type.ToString(), true);
                    return false;
            }

            IOTypes o_type;
            if (!IOMapper.TryGetTarget(GetParameter("Output File Location"), out o_type))
            {
                AddLog("Could not map input type", true);
            }
            // Output types without a case here, such as a network folder, pass without a check.
            switch (o_type)
            {
                case IOTypes.Projectwise:
                    string outPath = t.GetParameterValue("ProjectWise Folder Or URN");
                    if (!string.IsNullOrEmpty(outPath))
                    {
                        if (ProjectWiseServerUtils.IsProjectWiseTarget(outPath))
                        {
                            if (pluginExtraData != null && !pluginExtraData.ProjectFileAccessor.ContainsKey("PROJECTWISE"))
                            {
                                t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Processor replied that it cannot output to ProjectWise on this task server: " + Environment.MachineName + ".. skipping!", true);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        t.AddOneTimeClaimMessageToLog(Environment.MachineName, "ProjectWise output is configured, but the folder is empty?", true);
                        return false;
                    }
                    break;
                case IOTypes.AdskAcc:
                    string accOutPath = t.GetParameterValue("BIM 360/ACC Output Location");
                    if (!string.IsNullOrEmpty(accOutPath))
                    {
                        try
                        {
                            var bim360projName = t.GetBIM360ProjectName();
                        }
                        catch (Exception e)
                        {
                            t.AddOneTimeClaimMessageToLog(Environment.MachineName, "BIM 360/ACC output is configured, but this is not a BIM 360/ACC project?" + e.Message, true);
                            return false;
                        }
                    }
                    break;
            }

            // Also stored in the field, so _nwVersion reflects the task most recently checked.
            _nwVersion = _currentTask.GetParameterValue("Navisworks Version");
            if (!NavisworksManager.IsAnyAvailable(_nwVersion, getLaunchLocationFromConfig()))
            {
                t.AddOneTimeClaimMessageToLog(Environment.MachineName, "Unable to find any Navisworks " + _nwVersion + " installed on task server: " + Environment.MachineName, true);

                // Installed versions are listed only to explain the refusal in the log.
                var inst = NavisworksManager.GetAvailableVersions(getLaunchLocationFromConfig());
                if(inst.Count == 0)
                    t.AddOneTimeClaimMessageToLog(Environment.MachineName, "(NOTE: NO Navisworks installs found on "+ Environment.MachineName+ ")", true);
                else
                    t.AddOneTimeClaimMessageToLog(Environment.MachineName, "(NOTE: Navisworks version(s) " + string.Join(",", inst)+ " ARE installed on "+ Environment.MachineName + ")", true);
                return false;
            }

            // Reached only after every connector and install check has passed.
            return CanProcess(t.TypeName);

        }

        /// <summary>
        /// Registers the plug-in with the host: capabilities, embedded configuration XML, scope,
        /// description, help path, ID, category and the name shown in the Task Editor.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(
                GetCapabilities(),
                GetConfiguration(),
                GetSupportedScopes(),
                "Runs a Navisworks process on inputted files to produce a combined NavisWorks file, or a converted NWD.",
                GetHelpURL(),
                true,
                "NAVISWORKSSINGLEPROCESS", // ID
                null, //Supported Groups
                getSupportedPlatforms(),
                "Collaboration", //category
                "Navisworks Conversion", // Name shown in Task Editor
                true,
                ""
                );
        }
        string getSupportedPlatforms()
        {
            // Reports only the host's default Windows platform.
            return PlugIn.defaultWindowsPlatform;
        }

        public string[] GetCapabilities()
        {
            return new string[]
            {
                "NavisworksConversion"
            };
        }

        public string GetHelpURL()
        {
            // Relative help path in which %26 and %2F are URL-encoded "&" and "/".
            return @"index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FNavisworks_Conversion_Task.htm";
        }

        /// <summary>
        /// Reads the configuration XML from the embedded resource named below; any failure,
        /// including a missing resource, returns null instead of throwing.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                string rval;
                using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Clarity.ScriptExtPlugins.NavisworkScriptConfig.xml")))
                {
                    rval = reader.ReadToEnd();
                }
                return rval;
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            return "Project";
        }

        /// <summary>
        /// Explicit interface implementation, so it can be called only through IWindowsPlugIn. With
        /// null extraData the accessor map stays null and the cancel token is the default one.
        /// </summary>
        void IWindowsPlugIn.Initialize(ExecuteContext context, PluginExtraData extraData)
        {
            _projectFileAccessor = extraData?.ProjectFileAccessor;
            _artifactFolder = context.ArtifactFolder;
            _cancelToken = extraData?.CancelToken ?? default(System.Threading.CancellationToken);
        }

        /// <summary>
        /// Gives the manager the task's logon details so it runs as that user; when there are none
        /// the manager is left unchanged and nothing is logged.
        /// </summary>
        private void addUserInfo(NavisworksManager nwm)
        {
            if (_currentTask.UserLogonDetails != null)
            {
                nwm.UserLogonDetails = _currentTask.UserLogonDetails;
                _currentTask.AddToLog("Processing as user: " + _currentTask.UserLogonDetails.UserName, true);
            }
        }

        /// <summary>
        /// Throws OperationCanceledException once cancellation has been requested, so a killed task
        /// stops at the point where this is called.
        /// </summary>
        private void checkTaskKilled()
        {
            if (_cancelToken != null)
            {
                _cancelToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Reads NavisworksScriptLocation from the DLL config file; an empty string when unset,
        /// passed to NavisworksManager as the launch location.
        /// </summary>
        private string getLaunchLocationFromConfig()
        {
            return ReadTaskConfig.Read("Clarity.ScriptExtPlugins.dll.config", "NavisworksScriptLocation", "");
        }

        /// <summary>
        /// Collects network outputs whose write time predates the run; as an instance field its
        /// entries persist across calls on the same object.
        /// </summary>
        private List<string> unchangedFileNames = new List<string>();
        /// <summary>
        /// Accounts for the produced files per output type and returns whether delivery fully
        /// succeeded; an empty outputDir skips everything and returns true. Network results are
        /// judged by their timestamps, ProjectWise and ACC results are uploaded one by one, and a
        /// second pass turns the counts into a log summary, a false return or an exception.
        /// </summary>
        private bool handleOutput(List<string> fileToProcess, string outputDir, DateTime dateStarted)
        {
            if (!string.IsNullOrEmpty(outputDir))
            {
                bool success = true;
                int projectWiseCount = 0;
                int files_attempted = 0;
                int filesUploadedToACC = 0;

                foreach (var doc in fileToProcess)
                {
                    // The "(ProjectWise)" tag is added whenever the output folder is a ProjectWise
                    // target, whatever the output type.
                    _currentTask.AddToLog($"Processing output file {++files_attempted}/{fileToProcess.Count} - {doc}" + (ProjectWiseServerUtils.IsProjectWiseTarget(_outputFolder) ? "(ProjectWise)" : ""), true);

                    switch(_outputType)
                    {
                        case IOTypes.Network:
                            if (File.Exists(doc))
                            {
                                FileInfo fi = new FileInfo(doc);
                                // A file older than dateStarted was not rewritten by this run; for
                                // example a start of 10:00 and a write time of 09:58 marks it
                                // unchanged and keeps it out of OutputFiles.
                                if (fi.LastWriteTime < dateStarted)
                                {
                                    unchangedFileNames.Add(doc);
                                }
                                else
                                {
                                    _currentTask.OutputFiles.Add(doc);
                                }
                            }
                            else
                            {
                                _currentTask.AddToLog("NOTE: Output file was supposed to exist, but did not:" + doc, true);
                                success = false;
                            }
                            break;
                        case IOTypes.Projectwise:
                            // With ProjectWise output whose folder is not a ProjectWise target
                            // nothing is uploaded, and the summary below then throws.
                            if (ProjectWiseServerUtils.IsProjectWiseTarget(_outputFolder))
                            {
                                // Only the file name is kept, so local subfolders are flattened
                                // into the single ProjectWise folder.
                                string absFilePath = Path.Combine(_outputFolder, Path.GetFileName(doc));

                                // A missing local file is only logged here; the upload call below
                                // still runs and its result decides success.
                                if (!File.Exists(doc))
                                {
                                    _currentTask.AddToLog("Output File " + doc + " does not exist and cannot be pushed to ProjectWise!", true);
                                }
                                ClarityUploadParameters uploadParams = new ClarityUploadParameters(doc, absFilePath, false, false, _versionedFile, "");

                                if (!ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection, _currentTask.AddToLog, uploadParams))
                                {
                                    _currentTask.AddToLog("Unable to upload " + Path.GetFileName(doc) + ".", true);
                                    success = false;
                                }
                                else
                                    projectWiseCount++;
                            }
                            break;
                        case IOTypes.AdskAcc:
                            // uploadACCFile throws when the target folder cannot be found or
                            // created, which ends the loop and the method.
                            if (uploadACCFile(doc))
                                filesUploadedToACC++;
                            break;
                    }
                }

                switch (_outputType)
                {
                    case IOTypes.Network:
                        string msg = "";
                        // Summary is built only when fewer outputs were recorded than expected;
                        // for example 5 files with 3 rewritten and 2 unchanged give "2/5 files
                        // were not modified" and "3/5 files were successfully processed". It
                        // throws only when none were recorded.
                        if (_currentTask.OutputFiles.Count < fileToProcess.Count)
                        {
                            if (unchangedFileNames.Count > 0)
                            {
                                msg += $"{unchangedFileNames.Count}/{fileToProcess.Count} files were not modified: {string.Join(",", unchangedFileNames)}. ";
                                _currentTask.AddToLog("Task completion may be impacted by: \n1) Potentially locked files- enable 'Close NWC\\NWD files on load' in Navisworks to resolve file locking issues. \n2) Possible file corruption - use manual conversion to identify problematic files.", true);
                            }
                            if (_currentTask.OutputFiles.Count > 0)
                                msg += $"{_currentTask.OutputFiles.Count}/{fileToProcess.Count} files were successfully processed.";
                            else
                            {
                                msg += "None of the files were successfully processed. Check your Navisworks installation for issues.";
                                throw new ClarityException(msg, ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
                            }
                        }
                        break;
                    case IOTypes.Projectwise:
                        // Throws when nothing reached ProjectWise; a partial result is logged only
                        // when the upload count is below OutputFiles.Count.
                        if (!ProjectWiseServerUtils.IsProjectWiseTarget(_outputFolder) || projectWiseCount == 0)
                        {
                            throw new ApplicationException("No output files could be pushed to ProjectWise!");
                        }
                        else
                        {
                            if(projectWiseCount > 0 && projectWiseCount < _currentTask.OutputFiles.Count)
                                _currentTask.AddToLog($"Task Result: {projectWiseCount}/{_currentTask.OutputFiles.Count} files uploaded to ProjectWise.", true);
                        }
                        break;
                    case IOTypes.AdskAcc:
                        // Zero ACC uploads logs and fails; any shortfall also returns false, so 4
                        // of 5 uploaded logs "4/5" and still returns false.
                        if (filesUploadedToACC == 0)
                        {
                            _currentTask.AddToLog("No files were uploaded to BIM 360/ACC.", true);
                            success = false;
                        }
                        else
                            _currentTask.AddToLog($"Task Result: {filesUploadedToACC}/{fileToProcess.Count} files uploaded to BIM 360/ACC: " + _outputFolder, true);
                        if (filesUploadedToACC < fileToProcess.Count)
                        {
                            success = false;
                        }
                        break;
                }
                return success;
            }

            return true;
        }

        /// <summary>
        /// Uploads one local file to the ACC output folder and returns false when the upload
        /// returns no document. The folder id comes from the shared cache with creation enabled, so
        /// missing folders in the path are created, and an empty id throws. The upload uses the
        /// task's external project id and the scopes stored by getACCScopes.
        /// </summary>
        private bool uploadACCFile(string filePath)
        {
            var bim360api = getBIM360Api();
            var folderCache = getFolderCache(_bim360apiProject);
            string folderId = folderCache.GetFolderId(_outputFolder, true); // createIfNotFound, create folders in path if they do not exist
            if (string.IsNullOrEmpty(folderId))
            {
                throw new ClarityException("Unable to find or create ACC folder: " + _outputFolder, ClarityErrorCode.CWS_DOWNLOAD_ERROR);
            }
            
            var uploadDoc = bim360api.GetUploadUtil().UploadFile(_currentTask.GetExternalProjectId(), folderId, UploadingDocumentDetails.GetDocumentWithUnknownStatus(filePath, _accScopes));
            if (uploadDoc == null)
            {
                _currentTask.AddToLog("Unable to upload file: " + filePath + " to BIM 360/ACC. ", true);
                return false;
            }
            
            // Size is read from the local file after the upload; the version comes from the
            // returned document.
            _currentTask.AddToLog("Uploaded file: " + Path.GetFileName(filePath) + " size: " + new FileInfo(filePath).Length.ToString("N0") + " bytes, version: "+uploadDoc.Version, false);

            return true;
        }

        /// <summary>
        /// Lists input files from a local or network folder and returns the filtered model files.
        /// An empty input folder setting returns an empty list, while a missing or empty folder, or
        /// a filter that removes everything, throws. When the profiler still has to be found, every
        /// file whose path ends with the configured name is taken out of the model list, the last
        /// such file becomes the profiler path, and finding none throws.
        /// </summary>
        private List<string> gatherFilesFromDisk()
        {
            if (string.IsNullOrEmpty(_inputFolder))
            {
                return new List<string>();
            }

            if (!Directory.Exists(_inputFolder))
            {
                throw new ClarityException("Input folder '" + _inputFolder + "' was not found on disk. Check task parameters.", ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
            }
            // "*.*" lists every file, descending into subfolders only when _includeSubFolders is
            // set.
            var files = Directory.GetFiles(_inputFolder, "*.*", _includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

            if (files.Length == 0)
            {
                throw new ClarityException("Input folder : " + _inputFolder + " is empty!", ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
            }
            if (_stillNeedToRetrieveDAT)
            {
                var modelFiles = new List<string>();
                foreach (var fl in files)
                {
                    // Case-insensitive suffix test, so "colors.dat" matches "C:\in\sub\Colors.DAT"
                    // and also "C:\in\mycolors.dat".
                    if (fl.ToLower().EndsWith(_appearanceProfilerDATfile.ToLower()))
                    {
                        _appearanceProfilerDATfile = fl;
                        _stillNeedToRetrieveDAT = false;
                        _currentTask.AddToLog("NOTE: Found appearance profiler file: " + _appearanceProfilerDATfile, true);
                    }
                    else
                        modelFiles.Add(fl);
                }

                if (_stillNeedToRetrieveDAT)
                {
                    throw new ClarityException("Looked for specified appearance profiler in the input folders, but did not find: " + _appearanceProfilerDATfile, ClarityErrorCode.INVALID_INPUT_FILE_LOCATION);
                }
                files = modelFiles.ToArray();
            }
            FileFiltersModelData filter = new FileFiltersModelData((msg) => { _currentTask.AddToLog(msg, true); });
            // The _inputFiles filter runs after the profiler was removed, so the profiler file is
            // never treated as a model.
            var filteredFiles = filter.filterForExtensionsAndFiles(files.ToList(), _inputFiles);
            if (filteredFiles.Count == 0)
            {
                throw new ClarityException("All file were filtered out of the input folder! Check task parameters.", ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
            }

            return filteredFiles;
        }


        /// <summary>
        /// Downloads the ACC input models into tempFolder, keeping the ACC subfolder layout, and
        /// returns their local paths. It needs _bim360apiProject from getTaskConfig and throws when
        /// that is missing, when the input folder is not found (no folders are created here), when
        /// the listing is empty, and after the loop when any download failed.
        /// </summary>
        private List<string> gatherFilesFromACC(string tempFolder)
        {
            var rval = new List<string>();
            if (_bim360api == null)
            {
                // Return value is not needed: getBIM360Api stores the instance in _bim360api
                // itself.
                getBIM360Api();
            }
            if (_bim360apiProject == null)
            {
                throw new ClarityException("Unable to find BIM360/ACC project: " + _currentTask.GetBIM360ProjectName(), ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
            }

            var folderCache = getFolderCache(_bim360apiProject);
            string tgtFolderId = folderCache.GetFolderId(_inputFolder, false);
            if (string.IsNullOrEmpty(tgtFolderId))
            {
                throw new ClarityException("The specified BIM 360/ACC Folder is not found in the current project: " + _inputFolder, ClarityErrorCode.INVALID_INPUT_FILE_LOCATION);
            }
            var bim360models = new List<SkyScraperApiModel>();
            var deets = new SearchParameters.SearchFolderDetails() { Id = tgtFolderId, Name = _inputFolder };
            // getDMFilter may append "dat" to _inputFiles, so a profiler file is downloaded
            // together with the models.
            var searchparams = SearchParameters.getFilterByFileTypeContent(getDMFilter(), deets, false);
            searchparams.ForceContentsSearch = true;
            searchparams.IncludeSubfolders = _includeSubFolders;
            if (_bim360api.GetModelsInProject(bim360models,  _bim360apiProject, new CurrentSkyscraperModels(), searchparams))
            {
                throw new ClarityException("Unable to get files in BIM 360/ACC download path: " + _inputFolder, ClarityErrorCode.CWS_DOWNLOAD_ERROR, Task.TargetErrorType.ExternalService);
            }

            if (bim360models.Count == 0)
            {
                throw new ClarityException("Input folder : " + _inputFolder + " is empty!", ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
            }

            _currentTask.AddToLog($"Downloading {bim360models.Count} files from ACC for processing", true);

            int errcount = 0;
            string dmtype = int.Parse(_nwVersion) > 2025 ? ".xml" : ".dat";
            dmtype = ".dat";

            // Logged hidden, for diagnosing where downloads land.
            _currentTask.AddToLog("NOTE: Temp Folder: " + tempFolder, false);

            int filesDownloaded = 0;
            foreach (var doc in bim360models)
            {
                filesDownloaded++;
                string saveToPath = tempFolder;
                // Strips the input folder from the document's folder path; for example "Project
                // Files/Models/Level1" with input "Project Files/Models" gives "/level1", which
                // the next line turns into "level1". The result is lowercased, so local subfolders
                // are created in lower case.
                var subfoldername = doc.FolderPath.ToLower().Replace(_inputFolder.ToLower(), ""); //remove the input folder prefix path so we can keep the subfolder structure
                subfoldername = subfoldername.Replace("/", "\\").Replace("\\\\","\\").TrimStart(new char[] { '\\' }).TrimEnd(new char[]{ '\\' });
                if (!string.IsNullOrEmpty(subfoldername))
                {
                    saveToPath = Path.Combine(tempFolder, subfoldername);
                    if (!Directory.Exists(saveToPath))
                    {
                        Directory.CreateDirectory(saveToPath);
                    }
                }

                string localFilePath = Path.Combine(saveToPath, doc.Name);
                _currentTask.AddToLog($"Downloading file {filesDownloaded}/{bim360models.Count} - {doc.Name} to {localFilePath}", false);
                // Downloaded without unzipping; Item1 is the success flag and Item2 the message
                // logged on failure.
                var result = _bim360api.GetDownloadUtil().DownloadItem(_bim360apiProject.Id, _bim360apiProject.Scopes, doc.Urn, localFilePath, UnzipOptions.noUnzipping);
                if (!result.Item1)
                {
                    _currentTask.AddToLog("Unable to download file: " + doc.Name + " from BIM 360/ACC. " + result.Item2, true);
                    errcount++;
                }
                else
                {
                    // a downloaded DAT file may be the appearance profiler file rather than a model
                    if (localFilePath.ToLower().EndsWith(dmtype.ToLower()))
                    {
                        // While still searching, a .dat whose path ends with the configured name
                        // becomes the profiler; it is then added to the returned list below like
                        // any other download.
                        if (_stillNeedToRetrieveDAT)
                        {
                            if (localFilePath.ToLower().EndsWith(_appearanceProfilerDATfile.ToLower())) 
                            {
                                _stillNeedToRetrieveDAT = false;
                                _appearanceProfilerDATfile = localFilePath;
                                _currentTask.AddToLog("NOTE: Found appearance profiler config file: " + _appearanceProfilerDATfile, true);
                            }
                        }
                        // After a match this is false; any other .dat seen while still searching
                        // is left out of the list, while .dat files seen after the match are kept
                        // as models.
                        if (_stillNeedToRetrieveDAT)
                        {//we have another DAT file, but its not the one we want
                            _currentTask.AddToLog("Appearance Profiler file: " + Path.GetFileName(localFilePath) + " is a " + dmtype + " file, but not the one specified. We will ignore it.", false);
                            continue;
                        }
                    }
                    rval.Add(localFilePath);
                    FileInfo fi = new FileInfo(localFilePath);
                    _currentTask.AddToLog("Downloaded file: " + fi.Name + " size: "+fi.Length.ToString("N0") +" bytes", false);
                }
            }

            // Failures are counted instead of thrown at once, so every file is attempted before
            // the task fails.
            if(errcount > 0)
            {
                throw new ClarityException($"Unable to download {errcount} files from BIM 360/ACC. Check the log for details.", ClarityErrorCode.CWS_DOWNLOAD_ERROR, Task.TargetErrorType.ExternalService);
            }

            return rval;
        }

        /// <summary>
        /// Turns the filter spec into bare extensions for the ACC search; for example "*.nwc,*.NWD"
        /// becomes "nwc,nwd", and an empty spec falls back to "nwc".
        /// </summary>
        private string getDMFilter()
        {
            if (string.IsNullOrEmpty(_inputFiles))
            {
                _currentTask.AddToLog("Changing input filter to default: *.nwc", true);
                return "nwc";
            }

            // Appends to _inputFiles itself, so "*.nwc" becomes "*.nwc,dat" and is returned as
            // "nwc,dat"; the change persists for the rest of the run.
            if(_stillNeedToRetrieveDAT && !_inputFiles.ToLower().Contains("dat"))
            {
                _currentTask.AddToLog("NOTE: will also look for DAT files in the ACC input folder", false);
                _inputFiles = _inputFiles + ",dat";
            }

            return _inputFiles.ToLower().Replace("*","").Replace(".","");            
        }
        /// <summary>
        /// Also creates the API client if needed; the cache is built with the first project passed
        /// and reused afterwards.
        /// </summary>
        private BIM360CreateFolderCache getFolderCache(SkyScraperApiProject proj)
        {
            if (_bim360api == null)
            {
                _bim360api = getBIM360Api();
            }

            if (_folderCache == null)
            {
                _folderCache = new BIM360CreateFolderCache(_bim360api, proj, _currentTask.AddToLog);
            }

            return _folderCache;
        }

        /// <summary>
        /// Creates the ACC API once, using OAuth token access for the task's Clarity project under
        /// the "BIM360" name, and routes its log messages to the task log with their visibility
        /// flag.
        /// </summary>
        private BIM360Api getBIM360Api()
        {
            if (_bim360api != null)
                return _bim360api;

            ITokenDataAccess taskTokenDatAccess = OAuthFileAccessorTokenAccess.Get(_currentTask.Server, _currentTask.AddToLog, _currentTask.GetClarityProjectId(), "BIM360");
            _bim360api = new BIM360Api(taskTokenDatAccess);
            _bim360api.DefaultLogFunction = (msg, visible) => { _currentTask.AddToLog(msg, visible); };
            return _bim360api;
        }

        /// <summary>
        /// Fetches the scopes for the task's external project in its BIM hub and stores them in
        /// _accScopes for uploadACCFile.
        /// </summary>
        private void getACCScopes(SkyScraperApiProject proj)
        {
            _accScopes = getBIM360Api().GetProjectScopes(_currentTask.GetExternalProjectId(), _currentTask.GetBIMHubId());
        }
        /// <summary>
        /// Downloads the ProjectWise input files into tmpFolder and returns their local paths. The
        /// accessor must support querying; a failed query, an empty folder or a filter that removes
        /// everything throws, while single files that fail to download are skipped with a log
        /// entry.
        /// </summary>
        private List<string> downloadFromProjectWise(string tmpFolder, ProjectWiseConnection pwiseSettings)
        {
            var projectWiseFileAccessor = pwiseSettings.fileAccessor;
            List<string> rval = new List<string>();
            _currentTask.AddToLog("Getting ProjectWise File list...", true);
            List<FileAccessorModelData> inputPWFiles = new List<FileAccessorModelData>();
            IProjectFileAccessorQuery query = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(projectWiseFileAccessor);
            if (query == null)
            {
                throw new ApplicationException("Unable to query folders or files in ProjectWise!");
            }

            // Query by folder path
            if (!query.GetFiles(_inputFolder, _includeSubFolders, inputPWFiles))
            {
                throw new ApplicationException("Unable to get files in ProjectWise download path: " + _inputFolder + "!  Details: " + projectWiseFileAccessor.LastErrorMsg);
            }

            if (inputPWFiles.Count == 0)
            {
                throw new ApplicationException("Input folder : " + _inputFolder + " is empty!");
            }

            // Appends to _inputFiles so a profiler file survives the filter below; the change
            // persists for later uses of _inputFiles.
            if (_stillNeedToRetrieveDAT && !_inputFiles.ToLower().Contains(".dat"))
            {
                _currentTask.AddToLog("We will also look for dat files in the input folder", false);
                _inputFiles = _inputFiles + ",*.dat";
            }
            FileFiltersModelData filter = new FileFiltersModelData((msg) => { _currentTask.AddToLog(msg, true); });
            inputPWFiles = filter.filterForExtensionsAndFiles(inputPWFiles, _inputFiles);
            if (inputPWFiles.Count == 0)
            {
                throw new ClarityException("All file were filtered out of the input folder! Check task parameters.", ClarityErrorCode.INVALID_INPUT_FILE_LOCATION, Task.TargetErrorType.General);
            }

            int i = 0;
            foreach (var doc in inputPWFiles)
            {
                _currentTask.LogWithTime($"Downloading {++i}/{inputPWFiles.Count} - {doc.Name} document", true);
                if (string.IsNullOrEmpty(doc.Name))
                {
                    _currentTask.AddToLog("ProjectWise file api returned empty name!  Skipping!", true);
                    continue;
                }

                // Path.GetFileName drops any folder part, so files from subfolders are saved side
                // by side in tmpFolder.
                string saveDirect = Path.Combine(tmpFolder, Path.GetFileName(doc.Name));
                string pwfile = getFromPath(doc, pwiseSettings);

                // remove existing file in case it already exists -- don't want to rename the download if its already there
                if (File.Exists(saveDirect))
                {
                    saveDirect.DeleteIfExists();
                }

                _currentTask.AddToLog("Downloading " + pwfile + " to " + saveDirect, false);
                // Up to four attempts, with a 500 ms pause and a log line after each attempt that
                // returns nothing; success on the third try waits about one second in total.
                for (int t = 1; t <= 4; t++)
                {
                    var downloaded = projectWiseFileAccessor.Download(new DownloadData(pwfile, saveDirect, null, false, false, null, (msg, visible) => { _currentTask.AddToLog(msg, visible); }));

                    if (downloaded.Count > 0)
                    {
                        // Keeps saveDirect when the returned path equals it ignoring case, or when
                        // the file names differ; only a returned path with the same file name in a
                        // different location replaces saveDirect.
                        if (!(downloaded.First.ToUpper() != saveDirect.ToUpper()) || !(Path.GetFileName(downloaded.First) == Path.GetFileName(saveDirect)))
                        {
                            break;
                        }

                        saveDirect = downloaded.First;
                        break;
                    }

                    Thread.Sleep(500);
                    _currentTask.AddToLog(t.ToString() + " try downloading from ProjectWise to destination : " + saveDirect, false);
                }
                // A file still missing after all attempts is skipped rather than failing the task.
                if (!File.Exists(saveDirect))
                {
                    _currentTask.AddToLog("Downloaded ProjectWise file  :" + saveDirect + " doesn't exist!  Skipping script run for this file.", true);
                    continue;
                }
                else
                {
                    // While still searching, every .dat or .xml download is kept out of the model
                    // list, matching or not; once the profiler is found, later ones are treated as
                    // models.
                    if (_stillNeedToRetrieveDAT)
                    {
                        if (saveDirect.ToLower().EndsWith(".dat") || saveDirect.ToLower().EndsWith(".xml"))
                        {
                            if (saveDirect.ToLower().EndsWith(_appearanceProfilerDATfile.ToLower()))
                            {
                                _stillNeedToRetrieveDAT = false;
                                _appearanceProfilerDATfile = saveDirect;
                                _currentTask.AddToLog("NOTE: Found appearance profiler file: " + _appearanceProfilerDATfile, true);
                            }
                            else
                            {
                                _currentTask.AddToLog("NOTE: Found an appearance profiler file, but not the one specified: " + saveDirect + ". We will ignore it.", false);
                            }
                            continue;
                        }
                    }
                    _currentTask.AddToLog($"Downloaded {doc.Name}", false);
                    rval.Add(saveDirect);
                }
            }

            // Logging pass only; rval is returned unchanged.
            foreach (var f in rval)
            {
                if (!File.Exists(f))
                {
                    _currentTask.AddToLog($"Unable to find downloaded ProjectWise file {Path.GetFileName(f)}", true);
                    continue;
                }
                _currentTask.AddToLog($"Downloaded {Path.GetFileName(f)}", true);
            }

            return rval;
        }

        /// <summary>
        /// Builds the pw:\\ link for a queried document from the connection's server, data source
        /// and folder list. For example with folders ["Root","Proj"] and a document folder path
        /// "\Proj\Sub", the loop collects "Root" and the link becomes
        /// pw:\\server:source\Root\Proj\Sub plus the document name.
        /// </summary>
        private string getFromPath(FileAccessorModelData doc, ProjectWiseConnection pwSettings)
        {
            string[] splitPath = doc.FolderPath.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            int pwFolders = 0;
            string pwtarget = "";
            if (pwSettings.FolderPath != null)
            {
                foreach (string folder in pwSettings.FolderPath)
                {
                    pwFolders = 0;
                    // Stops at the configured folder equal to the first segment of the document
                    // path; folders before it are concatenated into pwtarget.
                    if (folder == splitPath[0])
                    {
                        break;
                    }
                    pwtarget = pwtarget + folder;
                    ++pwFolders;
                }
            }
            // The escaped literal yields pw:\\server:datasource\ with a trailing backslash.
            string dataSourcePath = string.Format("pw:\\\\{0}:{1}\\", pwSettings.Server, pwSettings.DataSource);
            string linkFromPath = dataSourcePath + pwtarget + doc.FolderPath;
            // When the folder path already ends with the name it is returned as is; otherwise the
            // name is appended.
            if (linkFromPath.EndsWith(doc.Name))
            {
                return linkFromPath;
            }
            return Path.Combine(linkFromPath, doc.Name);
        }
        /// <summary>
        /// Does nothing for an empty output folder; a folder reported as blocked throws, otherwise
        /// the folder is checked with TestWritable.
        /// </summary>
        private void validateTargetFolder()
        {
            if (string.IsNullOrEmpty(_outputFolder))
            {
                return;
            }
            if (SecDefinition.IsBlockedDir(_outputFolder, msg => { _currentTask.AddToLog(msg, false); }))
            {
                throw new ApplicationException("The destination folder: " + _outputFolder + " is protected. Tasks cannot run against protected folder locations.");
            }
            _outputFolder.TestWritable();
        }
        /// <summary>
        /// Missing parameters fall back to defaultValue, an empty string unless given.
        /// </summary>
        private string GetParameter(string parameterName, string defaultValue = "")
        {
            return _currentTask.GetParameterValue(parameterName, defaultValue);
        }

        private void AddLog(string msg, bool visible)
        {
            _currentTask.AddToLog(msg, visible);
        }

        /// <summary>
        /// Reads and validates every task parameter into the shared fields; gathering, downloading
        /// and handleOutput read only these fields, so this must run first. It throws on unknown
        /// input or output types, a missing output folder, a missing combined file name or
        /// extension, and a missing or absent profiler file, and resolves the ACC project last.
        /// </summary>
        private void getTaskConfig()
        {
            _inputFolder = "";
            _outputFolder = "";
            _nwVersion = GetParameter("Navisworks Version");

            if (!IOMapper.TryGetTarget(GetParameter("Input File Location"), out _inputType))
            {
                AddLog("Could not map input type", true);
            }
            switch (_inputType)
            {
                case IOTypes.Network:
                    // Trimmed, then expanded by ParseFolder against the task and artifact folder.
                    _inputFolder = GetParameter("Input Folder").Trim().ParseFolder(_currentTask, _artifactFolder);
                    AddLog("Input Network Folder: " + _inputFolder, false);
                    break;
                case IOTypes.Projectwise:
                    _inputFolder = GetParameter("ProjectWise Input Folder");
                    // ProjectWise input is used as given, without trimming or ParseFolder, and
                    // must be a ProjectWise path.
                    if (!ProjectWiseServerUtils.IsProjectWiseTarget(_inputFolder))
                    {
                        string msg = "Input folder is not a ProjectWise path: " + _inputFolder;
                        AddLog(msg, true);
                        throw new ClarityException(msg, ClarityErrorCode.INVALID_INPUT_FILE_LOCATION);
                    }
                    AddLog("Input ProjectWise Folder: " + _inputFolder, false);
                    break;
                case IOTypes.AdskAcc:
                    _inputFolder = GetParameter("BIM 360/ACC Input Folder").ParseFolder(_currentTask, _artifactFolder);
                    if (string.IsNullOrEmpty(_inputFolder))
                    {
                        string msg = "Input folder is not a BIM 360/ACC path: " + _inputFolder;
                        AddLog(msg, true);
                        throw new ClarityException(msg, ClarityErrorCode.INVALID_INPUT_FILE_LOCATION);
                    }
                    AddLog("Input BIM 360/ACC Folder: " + _inputFolder, false);
                    break;
                default:
                    throw new ApplicationException("Unknown input type: " + GetParameter("Input File Location"));
            }

            _inputFiles = GetParameter("Input File(s)");
            _processIndividually = GetParameter("Process Input Files", "Individually") == "Individually";

            _hasAppearanceProfiler = _currentTask.GetParameterBool("Apply Appearance Profiler?", false);
            if (_hasAppearanceProfiler)
            {
                int nwYear;
                // A parsed year below 2023 disables the profiler with a log line, so "2022" turns
                // it off while "2024" or a non-numeric version keeps it on.
                if (int.TryParse(_nwVersion, out nwYear) && nwYear < 2023) { 
                    AddLog("Appearance Profiler is not supported in Navisworks versions before 2023. Skipping.", true);
                    _hasAppearanceProfiler = false;
                }
            }
            if (_hasAppearanceProfiler)
            {
                _appearanceProfilerDATfile = _currentTask.GetParameterValue("Appearance Profiler config filename");
                if (string.IsNullOrEmpty(_appearanceProfilerDATfile))
                {
                    throw new ClarityException("The appearance profiler config file is not configured? Must specify an XML or DAT file (depending on version)", ClarityErrorCode.INVALID_INPUT_FILE_LOCATION);

                }

                // After expansion a rooted path must exist on this machine; a relative name is
                // left for the gatherers to find among the inputs.
                _appearanceProfilerDATfile = _appearanceProfilerDATfile.ParseFolder(_currentTask, _artifactFolder);
                if (Path.IsPathRooted(_appearanceProfilerDATfile))
                {
                    if (!File.Exists(_appearanceProfilerDATfile))
                    {
                        throw new ClarityException("The appearance profiler config file does not exist (at least on " + Environment.MachineName + " w/user: " + Environment.UserName + "): " + _appearanceProfilerDATfile, ClarityErrorCode.INVALID_INPUT_FILE_LOCATION);
                    }
                    _stillNeedToRetrieveDAT = false;
                    if(_appearanceProfilerDATfile.ToLower().EndsWith(".xml"))
                    {
                        AddLog("WARNING: appearance profiler file is an XML file - but to date, we are only aware of it supporting DAT files in Batch mode. But we'll try?", true);
                    }

                }else
                    _stillNeedToRetrieveDAT = true;
            }


            if (!IOMapper.TryGetTarget(GetParameter("Output File Location"), out _outputType))
            {
                AddLog("Could not map output type", true);
            }

            switch (_outputType)
            {
                case IOTypes.Network:
                    _outputFolder = GetParameter("Output Folder").Trim().ParseFolder(_currentTask, _artifactFolder);
                    if (string.IsNullOrEmpty(_outputFolder))
                    {
                        throw new ApplicationException("No Output folder specified in the parameters!");
                    }
                    // The network output folder is created when it does not exist yet.
                    _outputFolder.ExistsOrCreateFolder();
                    break;
                case IOTypes.Projectwise:
                    _outputFolder = GetParameter("ProjectWise Folder Or URN").Trim().ParseFolder(_currentTask, _artifactFolder);
                    _versionedFile = GetParameter("Versioned File", "No") == "Yes";
                    if (string.IsNullOrEmpty(_outputFolder))
                    {
                        throw new ApplicationException("No ProjectWise Output folder specified in the parameters!");
                    }
                    break;
                case IOTypes.AdskAcc:
                    // No emptiness check is made for ACC output here.
                    _outputFolder = GetParameter("BIM 360/ACC Output Location").Trim().ParseFolder(_currentTask, _artifactFolder);
                    break;
                default:
                    throw new ApplicationException("Unknown output type: " + GetParameter("Output File Location"));
            }

            _outputFileName = GetParameter("Output File Name").ParseFolder(_currentTask, _artifactFolder);
            _timeout = _currentTask.GetParameterDouble("Timeout (Minutes)", 5.0);
            _includeSubFolders = GetParameter("Include Input Subfolders", "No") == "Yes";


            // Combined output needs a name with an extension, so "Combined.nwd" passes while
            // "Combined" or an empty name throws; individual processing discards the name.
            if (_processIndividually)
            {
                _outputFileName = "";
            }
            else
            {
                if(string.IsNullOrEmpty(_outputFileName))
                    throw new ApplicationException("You must specify a output filename when combining files!");

                if (!Path.HasExtension(_outputFileName))
                {//requires either nwd or nwf
                    throw new ApplicationException("You must specify a output filename extension (.nwd/.nwf) when combining files!");
                }
            }

            // The ACC project is looked up by hub id and name, the literal region "US", and
            // project name and id, then its scopes are fetched for later uploads.
            if (_inputType == IOTypes.AdskAcc || _outputType == IOTypes.AdskAcc)
            {
                if (_bim360api == null)
                {
                    _bim360api = getBIM360Api();
                }

                _bim360apiProject = _bim360api.GetOneProjectInHub(
                    _currentTask.GetBIMHubId(),
                    _currentTask.GetBIM360HubName(),
                    "US",
                    _currentTask.GetBIM360ProjectName(),
                    _currentTask.GetExternalProjectId()
                );
                getACCScopes(_bim360apiProject);
            }
        }
    }
}
