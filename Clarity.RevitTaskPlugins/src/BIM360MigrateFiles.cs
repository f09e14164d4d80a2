/*
 * Copies documents from a source BIM360/ACC project into the task's target project, running as a
 * Revit task plugin. Execute reads the task parameters, resolves the source and target projects,
 * then takes one filtered batch of source documents per configured source folder from
 * getModelsToMigrate. Cloud models, and uploaded Revit files when conversion is on, are opened in
 * Revit and saved as new cloud models through openAndSaveAsCloudModel; other files are downloaded
 * and uploaded again as published files. Counters in _migrateResults and the folder index
 * _lastUsedFolder carry state across batches. Initialize must run before Execute, because Execute
 * relies on the Revit application it stores.
 */
using Autodesk.Revit.DB;
using Clarity;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Cache;
using Clarity.BIM360Utils.Models;
using Clarity.BIM360Utils.Validator;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.FileAccessor;
using Clarity.FileAccessor.Models;
using Clarity.OAuth;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProjectWiseUtils;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskPlugins.BIM360_Helpers;
using Clarity.RevitTaskUtils;
using Clarity.SkyScraperApiProxy;
using Clarity.SysUtils;
using static Clarity.SysUtils.FindFilesByRegex;
using Clarity.TaskPlugInUtility;
using DalviVia;
using IMAGINiT.GlueAdapter;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Utility = Clarity.BIM360Utils.BIM360Path;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins.BIM360_Helpers;
using Telsavia.Tasks;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// One instance keeps all per-run state in fields. Execute does not reset _migrateResults,
    /// _lastUsedFolder or the validator cache, so these carry their values into any later Execute
    /// call on the same instance.
    /// </summary>
    public class BIM360MigrateFiles : Telsavia.PluginAPI.ITaskProcessor, Telsavia.RevitPluginAPI.IRevitPlugin
    {
        /// <summary>
        /// Keyed by the upper-cased simple assembly name; only assemblies loaded from the
        /// collaboration directory in currentDomain_AssemblyResolve are recorded here.
        /// </summary>
        readonly Dictionary<string, Assembly> _loadedAssemblies = new Dictionary<string, Assembly>();
        /// <summary>
        /// Warning header handed to the host with the plugin options in GetPlugInOptions.
        /// </summary>
        readonly private string _configXMLHeader = "Please use this task with caution. This task is intended to migrate BIM360/ACC files from a specified BIM360/ACC Account/Project/Folder into THIS BIM360/ACC Clarity project. Source and target BIM360/ACC projects should be accessible from the OAuth assigned to this project in Clarity.";

        /// <summary>
        /// Created on first use in openDocument and reused for every later cloud open in the run.
        /// </summary>
        private IOpenFromCloudCallback _openFromCloudCallback;
        /// <summary>
        /// Static, so every instance shares the Revit application wrapper last set by Initialize.
        /// </summary>
        private static RevitApplication _revitApp = null;
        private Telsavia.PluginAPI.Task _currentTask = null;
        /// <summary>
        /// Taken from the extra data in Initialize and is null when no extra data is given; it is
        /// only passed on to each batch's UpdateRevitBIM360Docs.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;

        /// <summary>
        /// Filled the first time a hub-scoped search finds nothing in getBIM360Projects, so a later
        /// lookup (the target after the source) reuses the full list instead of querying all hubs
        /// again.
        /// </summary>
        private IList<SkyScraperApiProject> _allBIM360ProjectsInAllHubs;
        /// <summary>
        /// Rebuilt by getTaskConfig on each run; a single "*.*" entry means no name filtering in
        /// postFilter.
        /// </summary>
        readonly private IList<string> _fileWildcards = new List<string>();

        /// <summary>
        /// These option fields hold their defaults until getTaskConfig reads the matching task
        /// parameters at the start of Execute.
        /// </summary>
        private bool _includeSubfolders = false;
        private bool _createSubfolders = false;
        private bool _convertUploadedToCloud = false;
        private eFilterFiles _filterFiles = eFilterFiles.FF_ALLFILES;
        /// <summary>
        /// Only the parameter value "DELETE EXISTING" changes this away from skipping; any other
        /// value keeps FE_SKIP.
        /// </summary>
        private UpdateRevitBIM360Docs.eFileExistsAction _actionIfFileExists = UpdateRevitBIM360Docs.eFileExistsAction.FE_SKIP;

        /// <summary>
        /// Created in Execute once the server is known; getModelsToMigrate, downloadModel and
        /// getBIM360Projects all depend on it being set.
        /// </summary>
        private BIM360Api _bim360Api = null;
        /// <summary>
        /// Compiled from _fileWildcards on the first postFilter call and reset to null by
        /// getTaskConfig, so each run compiles its own patterns.
        /// </summary>
        private List<System.Text.RegularExpressions.Regex> _expressions = null;
        /// <summary>
        /// Replaced at the start of every batch; the one from the last batch also performs the
        /// final link update for all migrated cloud models.
        /// </summary>
        private UpdateRevitBIM360Docs _bim360CloudImport = null;
        /// <summary>
        /// Index into the paired source and target folder lists, advanced once per folder read;
        /// with no source folder it only marks that the single whole-project pass is done.
        /// </summary>
        private int _lastUsedFolder = 0;
        /// <summary>
        /// Created per run in Execute and passed to both AddOrUpdateModel and the final link
        /// update, so uploads and link updates share one record.
        /// </summary>
        private UploadedBim360Models _uploadedModels = null;

        /// <summary>
        /// Returns "Unknown" before a task is assigned, otherwise the name NamingUtils derives from
        /// the task's target type; it is used only in log and error text.
        /// </summary>
        public string BIM360Type => _currentTask == null ? "Unknown" : NamingUtils.BIM360Type(_currentTask.TargetType);

        /// <summary>
        /// FF_LIVEMODELS makes postFilter drop every file that is not a cloud model.
        /// </summary>
        private enum eFilterFiles { FF_ALLFILES, FF_LIVEMODELS };
        

        private enum eFoundBIM360Project { FP_INHUB, FP_INALL };

        /// <summary>
        /// When true, worksets are captured into a WorkSetManager by extractWorksets and the cloud
        /// save detaches with discarded worksets; when false the detach keeps the worksets.
        /// </summary>
        private bool _manuallyCreateWorksets;

        /// <summary>
        /// Run-wide totals summed over all batches; Execute's return value and error message are
        /// computed from them.
        /// </summary>
        MigrateResults _migrateResults = new MigrateResults();
        /// <summary>
        /// Counters for the whole run plus the target paths of every cloud model saved, which are
        /// needed afterwards for the link update.
        /// </summary>
        internal class MigrateResults
        {
            public int SuccessfulFiles { get; set; }
            public int SkippedFiles { get; set; }
            public int TotalFilesToProcess { get; set; }
            /// <summary>
            /// For example 10 files to process with 7 successes and 2 skips gives 9, so Execute
            /// reports "1/10" as not migrated and returns false.
            /// </summary>
            public int SuccessAndSkipped { get => SuccessfulFiles + SkippedFiles; }

            /// <summary>
            /// Guards the final link update so it runs only when at least one cloud model was
            /// saved.
            /// </summary>
            public bool HasCloudModels { get => CloudModels != null && CloudModels.Count > 0; }
            /// <summary>
            /// Holds target locations added by openAndSaveAsCloudModel after each successful cloud
            /// save.
            /// </summary>
            public IList<string> CloudModels = new List<string>();
        }
        /// <summary>
        /// Per-file state inside the file loop; ReasonForFailure starts as "Unknown" and is
        /// replaced by version-check hints that the live-model failure log prefers over the
        /// exception message.
        /// </summary>
        internal class OneFileResults
        {
            public bool Success { get; set; }
            public bool FileExists { get; set; }
            public string ReasonForFailure { get; internal set; }
        }

        /// <summary>
        /// Cache of folder-id validators keyed by project id, filled by getIdValidator.
        /// </summary>
        protected IDictionary<string, IValidateIds> _bim360ValidateIds = new Dictionary<string, IValidateIds>();

        #region Initialization

        /// <summary>
        /// Hands the capabilities, embedded configuration XML, project scope, warning header, help
        /// page and the "Synchronization" group and "BIM360/ACC Migrate" display name to the host
        /// in one call.
        /// </summary>
        public void GetPlugInOptions(Telsavia.PluginAPI.PlugIn plugIn)
        {
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), _configXMLHeader, GetHelpURL(), false, "", null, "", "Synchronization", "BIM360/ACC Migrate", false, "");
        }

        public string GetHelpURL() { return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FSynchronization%2FBIM360_Migrate.htm"; }
        /// <summary>
        /// Case-insensitive through ToUpper, so "bim360migrate" also matches; a null task type
        /// throws NullReferenceException.
        /// </summary>
        public bool CanProcess(string taskType) { return taskType.ToUpper() == "BIM360MIGRATE"; }
        public bool CanProcessTask(PluginAPI.Task t, PluginExtraData pluginExtraData) { return CanProcess(t.TypeName); }

        /// <summary>
        /// Builds a validator the first time a project id is seen and returns the cached one
        /// afterwards, so the region only matters on that first call for each id.
        /// </summary>
        private IValidateIds getIdValidator(string projectId, string projectRegion)
        {
            if (_bim360ValidateIds.ContainsKey(projectId))
                return _bim360ValidateIds[projectId];
            _bim360ValidateIds[projectId] = new IdtoUrnValidator(BIM360ProjectLookup.Get(projectId, projectRegion));
            return _bim360ValidateIds[projectId];
        }

        /// <summary>
        /// Runs the whole migration and returns true only when every counted file was migrated or
        /// skipped; errors are reported through the task's error fields and logs instead of being
        /// thrown.
        /// </summary>
        public bool Execute(PluginAPI.Task t)
        {
            // Registered for the duration of the run and removed in the finally block, so assembly
            // loads that fail during the migration are retried from the collaboration directory
            // and then from this plugin's folder.
            AppDomain.CurrentDomain.AssemblyResolve += currentDomain_AssemblyResolve;
            string tmpFolder = "";
            try
            {
                _currentTask = t;
                // A fresh record per run keeps uploads from an earlier Execute call out of this
                // run's link update.
                _uploadedModels = new UploadedBim360Models(t.TaskLogger);
                if (!t.IsBIM360DocTarget()) { throw new ApplicationException("Only BIM360 Docs Projects support Migration."); }

                // Must come before getModelsToMigrate, because postFilter and the file loop read
                // the wildcards and options stored here.
                getTaskConfig();

                // The source details are read first; they compare their hub and project parameters
                // with the target's to decide which target ids they may reuse.
                BIM360ProjectAndFolderDetails fromBIM360ProjectDetails = getTaskConfigFromProjectDetails();
                BIM360ProjectAndFolderDetails toBIM360ProjectDetails = getTaskConfigToProjectDetails();

                if (_currentTask == null || string.IsNullOrEmpty(_currentTask.Server))
                {
                    throw new ApplicationException("No server specified for task.");
                }

                // The OAuth token is looked up by server and the task's project; verbose request
                // logging is off unless the task parameter says otherwise.
                _bim360Api = new BIM360Api(OAuthFATokenAccess.Get(_currentTask.Server, t.AddToLog, t.GetClarityProjectId(), "BIM360"))
                {
                    DefaultLogFunction = _currentTask.AddToLog,
                    EnableVerboseLoggingOfRequestApis = t.GetParameterBool("EnableVerboseLoggingOfRequestApis", false)
                };
                // The folder name is made unique with the current tick count and the folder is
                // created under the system temp path; the finally block deletes it again.
                tmpFolder = SysIOExtension.CombineAndCreate(Path.GetTempPath(), "UpdateTask" + DateTime.Now.Ticks);

                // The source is resolved before the target, so a full all-hubs search made for the
                // source is cached and reused for the target lookup.
                SkyScraperApiProject fromBIM360Project = getBIM360Projects(fromBIM360ProjectDetails);
                SkyScraperApiProject toBIM360Project = getBIM360Projects(toBIM360ProjectDetails);

                _currentTask.AddToLog("Finding " + BIM360Type + " source project " + fromBIM360ProjectDetails.Name, true);

                // Caches target-project folders by path, so repeated lookups or creations of the
                // same subfolder during the run avoid extra requests.
                var bim360CreateFolders = new BIM360CreateFolderCache(_bim360Api, toBIM360Project, (msg, toLog) => _currentTask.AddToLog(msg, toLog));
                // Root folders are only starting values; getModelsToMigrate overwrites both paths
                // for every batch.
                string targetFolder = toBIM360Project.RootFolder;
                string sourceFolder = fromBIM360Project.RootFolder;

                // Passed by ref and cleared on each getModelsToMigrate call, then replaced with
                // the filtered list for the current folder.
                IList<SkyScraperApiModel> FilesToMigrate = new List<SkyScraperApiModel>();
                var batchCounter = 0;

                // Each true result brings one non-empty, filtered batch for the next source
                // folder; false ends the loop. Exceptions thrown there, such as a missing source
                // folder or a batch filtered down to nothing, end the whole run through the outer
                // catch blocks.
                while (getModelsToMigrate(fromBIM360Project, ref FilesToMigrate, fromBIM360ProjectDetails, toBIM360ProjectDetails, ref sourceFolder, ref targetFolder) == true)
                {
                    _currentTask.AddToLog($"Migrating batch#{++batchCounter} of {FilesToMigrate.Count} models", true);
                    //find the target subfolder
                    if (!string.IsNullOrEmpty(targetFolder))
                    {
                        if (bim360CreateFolders.FolderExists(targetFolder))
                        {
                            toBIM360ProjectDetails.FolderId = bim360CreateFolders.GetFolderId(targetFolder);
                        }
                        else
                        {
                            throw new ClarityException("Unable to find target folder: " + targetFolder + "!", ClarityErrorCode.TASK_NONCRITICAL_ERROR, Telsavia.PluginAPI.Task.TargetErrorType.TargetSystemError);
                        }
                    }
                    // A new importer per batch binds the FolderId just resolved for this batch's
                    // target folder.
                    _bim360CloudImport = new UpdateRevitBIM360Docs(t, _revitApp, toBIM360ProjectDetails, _projectFileAccessor, _actionIfFileExists, true, _bim360Api);
                    int fileCount = 0;

                    // Added before any file is handled, so a file that throws or cannot be
                    // uploaded still counts as one not migrated.
                    _migrateResults.TotalFilesToProcess += FilesToMigrate.Count;
                    foreach (SkyScraperApiModel bim360Doc in FilesToMigrate)
                    {
                        _currentTask.AddToLog($"[{++fileCount}/{FilesToMigrate.Count}] migrating {bim360Doc.Name} " + (bim360Doc.IsCloudModel ? "(Cloud Model)" : "(Published Model)"), true);

                        // Any exception inside stays with the current file: it is logged and the
                        // loop moves to the next document.
                        try
                        {
                            //each file gets converted to a target file
                            var fileConverter = new TargetFileConverter(sourceFolder, targetFolder, t.AddToLog, true);
                            string subFolderPath_bim360 = "";
                            string subFolderId_bim360 = "";
                            string convertedPath = fileConverter.ConvertFilePath(bim360Doc.FullName, ref subFolderPath_bim360);
                            string convertedFolder = convertedPath.PathGetDirectoryNameLongPath();
                            // With Create Subfolders on and a non-empty relative subfolder, the
                            // matching target folder is looked up or created through the cache,
                            // and an empty id fails this file only.
                            if (_createSubfolders && !string.IsNullOrEmpty(subFolderPath_bim360))
                            {
                                bim360CreateFolders.FolderExists(convertedFolder, true);
                                subFolderId_bim360 = bim360CreateFolders.GetFolderId(convertedFolder);
                                if (string.IsNullOrEmpty(subFolderId_bim360))
                                {
                                    throw new ApplicationException("Unable to find or create subfolder in Forge: " + subFolderPath_bim360);
                                }
                                _currentTask.AddToLog(" To SubfolderId created " + subFolderId_bim360, false);
                            }
                            else
                            {
                                // Otherwise every file of the batch lands in the batch's target
                                // folder, so the source subfolder structure is not kept.
                                subFolderId_bim360 = toBIM360ProjectDetails.FolderId;
                                _currentTask.AddToLog(" To SubfolderId from to Project Details " + subFolderId_bim360, false);
                            }

                            // Checks the chosen folder id against the target project before
                            // anything is downloaded or uploaded.
                            var idValidator = getIdValidator(toBIM360ProjectDetails.Id, toBIM360ProjectDetails.Region);
                            idValidator.ValidateFolderId(subFolderId_bim360, false);

                            var MigrateResults = new OneFileResults { Success = false, FileExists = false, ReasonForFailure = "Unknown"};
                            FileAccessorModelData existingFile = null;
                            // Name-based lookup in the target folder; existingFile receives the
                            // match, whose URN is later swapped for the new one in the task
                            // targets.
                            MigrateResults.FileExists = _bim360CloudImport.FileExistsInt(bim360Doc.Name, subFolderId_bim360, "", out existingFile);
                            // With the skip policy an existing file is counted as skipped and
                            // nothing is downloaded; with the delete policy
                            // openAndSaveAsCloudModel or the published upload deals with it.
                            if (MigrateResults.FileExists && _actionIfFileExists == UpdateRevitBIM360Docs.eFileExistsAction.FE_SKIP)
                            {
                                _currentTask.AddToLog(" => Model " + bim360Doc.Name + " exists in project.  Skipping...", true);
                                _migrateResults.SkippedFiles++;
                                continue;
                            }
                            // Cloud models always take the live path; uploaded Revit files take it
                            // only when Convert Uploaded to Cloud Model is on.
                            if ((bim360Doc.IsCloudModel || (bim360Doc.IsRevitModel && _convertUploadedToCloud)))
                            {
                                WorkSetManager wkSetMgr = null;
                                // Without a Revit login Success stays false: a cloud model then
                                // counts as failed, while an uploaded Revit file falls through to
                                // the published upload below.
                                if (string.IsNullOrEmpty(_revitApp.LoginUserId))
                                {
                                    log("Unable to upload live models without a valid logged in Autodesk 360 user in Revit!", true);
                                    MigrateResults.Success = false;
                                }
                                else
                                {
                                    _currentTask.AddToLog("Trying to open live cloud model: " + bim360Doc.Name, false);
                                    try
                                    {

                                        //Try to open on BIM360 first
                                        bool TryToSavePublished = true;
                                        // The same local path is used by every branch, so the live
                                        // save, the cache copy and the published download all
                                        // write one file that later steps read.
                                        string downloadedFile = Path.Combine(tmpFolder, bim360Doc.Name);
                                        // Without both GUIDs the live model cannot be addressed,
                                        // so the published download is used directly.
                                        if (!string.IsNullOrEmpty(bim360Doc.Guid) && !string.IsNullOrEmpty(bim360Doc.ProjectGuid))
                                        {
                                            try
                                            {
                                                // Builds the cloud path from the model and project
                                                // GUIDs in the source project's region for the
                                                // logged-in Revit user.
                                                var modelPath = BIM360ModelPathUtils.GetModelPath(t, new BIM360ModelPathUtils.ModelDownloadDetails() { Path = "", ModelGuid = bim360Doc.Guid, ProjectGuid = bim360Doc.ProjectGuid, Region = fromBIM360ProjectDetails.Region }, _revitApp.LoginUserId, true);
                                                // DoNotDetach opens the model as it is, only to read
                                                // worksets and save a local copy.
                                                Document doc = openDocument(modelPath, new OpenOptions() { DetachFromCentralOption = DetachFromCentralOption.DoNotDetach });
                                                extractWorksets(ref wkSetMgr, doc);

                                                //save as the cloud doc
                                                try
                                                {
                                                    // Overwrites any earlier copy at the temp path; when
                                                    // this fails the copy in Revit's local cache for
                                                    // this build is used instead.
                                                    _revitApp.SaveAsFile(doc, downloadedFile, true);
                                                }
                                                catch
                                                {
                                                    try
                                                    {
                                                        _currentTask.AddToLog("Unable to open live model directly. Trying cached model.", false);

                                                        // The cache directory depends on the Revit build, so
                                                        // a model cached by another build is not found here.
                                                        string cachePath = Utility.GetCachePath(bim360Doc.Guid, Utility.GetCacheDirectory(_revitApp.VersionBuild), true);
                                                        if (!string.IsNullOrEmpty(cachePath) && File.Exists(cachePath))
                                                        {
                                                            _currentTask.AddToLog("Uploading cached model", true);
                                                            _currentTask.AddToLog("Copying cached model: " + cachePath, false);
                                                            File.Copy(cachePath, downloadedFile, true);
                                                        }
                                                        else
                                                        {
                                                            _currentTask.AddToLog("Cached model not found in : " + Utility.GetCacheDirectory(_revitApp.VersionBuild) + "!", true);
                                                            _currentTask.AddToLog($"Cached model for {bim360Doc.Guid} not found in : {Utility.GetCacheDirectory(_revitApp.VersionBuild)}!", false);
                                                        }
                                                    }
                                                    catch(Exception ex)
                                                    {
                                                        _currentTask.AddToLog($"Unable to open live model directly. Details: {ex.GetType()} : {ex.Message}", true);
                                                    }
                                                }
                                                finally
                                                {
                                                    // The opened model is closed whether the save, the
                                                    // cache copy or neither produced a file.
                                                    closeDocument(doc);
                                                }
                                                // Set even when neither the save nor the cache
                                                // produced a file; the published download is then
                                                // not attempted, and the File.Exists check below
                                                // throws so the file is logged as failed.
                                                TryToSavePublished = false;
                                            }
                                            catch (Exception ex)
                                            {
                                                // Reached when getting the path or opening fails;
                                                // TryToSavePublished is still true, so the published
                                                // download below runs.
                                                _currentTask.AddToLog("Unable to open live model directly. Uploading the published model instead. Details: " + ex.Message, true);
                                            }
                                        }
                                        if (TryToSavePublished)
                                        {
                                            bool isSkipped = false;
                                            // A download that fails without being marked as
                                            // skipped throws here; a skipped download (file
                                            // without a valid size) does not throw, and the later
                                            // steps fail on the missing file instead.
                                            if (!downloadModel(fromBIM360Project, bim360Doc, downloadedFile, ref isSkipped) && !isSkipped)
                                            {
                                                throw new ApplicationException("Unable to download published file!");
                                            }
                                            try
                                            {
                                                // The build comparison only records a hint for the
                                                // failure log and never stops the open; Later means
                                                // this Revit is newer than the file's build, so the
                                                // file will be upgraded on open.
                                                BasicFileInfo bfi = BasicFileInfo.Extract(downloadedFile);
                                                if (RevitFile.CompareBuilds(_revitApp.VersionBuild, bfi.SavedInVersion()) == RevitFile.BuildComparisonEnum.Later)
                                                {
                                                    _currentTask.AddToLog($"Opening published file {bim360Doc.Name} with upgrade from {bfi.SavedInVersion()} to {_revitApp.VersionBuild}", false);
                                                    MigrateResults.ReasonForFailure = "Upgrading issue.";
                                                }
                                                else if (RevitFile.CompareBuilds(_revitApp.VersionBuild,bfi.SavedInVersion()) == RevitFile.BuildComparisonEnum.Older)
                                                {
                                                    _currentTask.AddToLog($"Published file {bim360Doc.Name} is a newer version {bfi.SavedInVersion()} and may have issues when be migrated in Revit {_revitApp.VersionBuild}", false);
                                                    MigrateResults.ReasonForFailure = "Newer document.";
                                                }
                                                else
                                                {
                                                    _currentTask.AddToLog("Opening published file " + bim360Doc.Name, false);
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                MigrateResults.ReasonForFailure = "Corrupted document.";
                                                _currentTask.AddToLog("Error querying file version for " + bim360Doc.Name + ". Details: " + ex.Message, false);
                                            }
                                            // The published copy is opened only so extractWorksets
                                            // can read its worksets, and is closed right after; it
                                            // is opened even when manual worksets are off.
                                            _currentTask.AddToLog("Opening Temp Doc " + downloadedFile, false);
                                            Document tempDoc = openDocument(new FilePath(downloadedFile), new OpenOptions() { DetachFromCentralOption = DetachFromCentralOption.DoNotDetach });
                                            extractWorksets(ref wkSetMgr, tempDoc);
                                            closeDocument(tempDoc);
                                        }

                                        // Every branch above must leave a local file; a missing
                                        // one fails this file with the catch below.
                                        if (string.IsNullOrEmpty(downloadedFile) || !File.Exists(downloadedFile))
                                        {
                                            throw new ApplicationException("Temporary Local file doesn't exist!");
                                        }

                                        // Clears the transmission data in the local file before it
                                        // is opened for the cloud save.
                                        TransmissionDataHelper.removeTransmitFromDocument(downloadedFile, _currentTask.AddToLog);

                                        // Only a successful cloud save increases the success
                                        // count; a false result leaves this file counted as not
                                        // migrated.
                                        MigrateResults.Success = openAndSaveAsCloudModel(bim360Doc, subFolderId_bim360, convertedPath, wkSetMgr, downloadedFile, MigrateResults.FileExists, existingFile);
                                        if (MigrateResults.Success)
                                            _migrateResults.SuccessfulFiles++;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Prefers the version-check hint over the exception
                                        // message when one was recorded.
                                        _currentTask.AddToLog("Unable to migrate live model : " + Path.GetFileName(bim360Doc.FullName) + ". Potential Reason: " + (string.IsNullOrEmpty(MigrateResults.ReasonForFailure) ? ex.Message : MigrateResults.ReasonForFailure), true);
                                    }
                                }
                            }
                            // Non-cloud documents get the published upload when the live path was
                            // not taken or failed; cloud models never reach it, so a failed cloud
                            // model stays failed.
                            if (!MigrateResults.Success && !bim360Doc.IsCloudModel)
                            {
                                //saving as published file
                                string downloadedFile = Path.Combine(tmpFolder, bim360Doc.Name);
                                bool isSkipped = false;
                                // A failed or skipped download ends this file here without an
                                // upload; downloadModel has already logged why.
                                if (downloadModel(fromBIM360Project, bim360Doc, downloadedFile, ref isSkipped) && !isSkipped)
                                {
                                    // On failure the file is logged and the loop continues
                                    // directly, which also skips the pause below.
                                    if (!_bim360CloudImport.AddOrUpdatePublishedModel(downloadedFile, convertedFolder, subFolderId_bim360, MigrateResults.FileExists))
                                    {
                                        _currentTask.AddToLog($"Unable to migrate published model: {Path.GetFileName(bim360Doc.FullName)} to folder '{subFolderId_bim360}'.", true);
                                        continue;
                                    }
                                    _migrateResults.SuccessfulFiles++;
                                }
                            }
                            // Pauses 300 ms after each file that reaches this point; skipped files
                            // and the continue above bypass it.
                            Thread.Sleep(300);
                        }
                        catch (Exception ex)
                        {
                            _currentTask.AddToLog($"Unable to add file {bim360Doc.Name} to target project. Details: {ex.GetType()} : {ex.Message}", true);
                            _currentTask.AddToLog($"Unable to add file {bim360Doc.Name} to target project. Details: {ex}", false);
                        }
                    }
                }

                //handle success and skiped files
                if (_migrateResults.TotalFilesToProcess > _migrateResults.SuccessAndSkipped)
                {
                    t.ErrorMessage = $"{_migrateResults.TotalFilesToProcess - _migrateResults.SuccessAndSkipped}/{_migrateResults.TotalFilesToProcess} document(s) could not be migrated in the project. " + t.ErrorMessage;
                }
                else
                {
                    _currentTask.AddToLog($"{_migrateResults.SuccessfulFiles}/{_migrateResults.TotalFilesToProcess} files successfully migrated.", true);
                    if (_migrateResults.SkippedFiles > 0)
                    {
                        _currentTask.AddToLog($"{_migrateResults.SkippedFiles} files skipped because they already existed.", true);
                    }
                }

                //handle cloud model updates
                var failures = "";
                // Uses the importer from the last batch to update links and publish all cloud
                // models saved in the run; only the count of failures is added to the error
                // message and does not change the return value.
                if (_migrateResults.HasCloudModels)
                {
                    _currentTask.AddToLog($"Updating links for the {_migrateResults.CloudModels.Count} migrated live cloud models.", false);
                    var unsuccessfulResults = _bim360CloudImport.UpdateA360ModelLinksAndPublish(_migrateResults.CloudModels.ToArray(), failures, _uploadedModels);
                    if (unsuccessfulResults > 0)
                        t.ErrorMessage += unsuccessfulResults.ToString() + " model(s) could not update links and publish to BIM360. ";
                }

                // Appends whatever text is in failures to the error message when it is not empty.
                if (!string.IsNullOrEmpty(failures))
                {
                    t.ErrorMessage += failures;
                }

                // With no documents at all (empty source project) both counts are 0, so the run
                // logs 0/0 and reports success.
                return _migrateResults.SuccessAndSkipped == _migrateResults.TotalFilesToProcess;
            }
            catch (ClarityException e)
            {
                // Task-specific exceptions carry their own error type and code, which are copied
                // onto the task as they are.
                t.ErrorMessage = e.Message;
                t.ErrorType = e.ErrorType;
                t.ErrorNumber = (int)e.ClarityErrorCode;
                if (e.InnerException != null)
                {
                    t.AddToLog("=> Inner Exception: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message, true);
                }
                return false;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // Exceptions from the Revit API are reported as target-system errors with their
                // message only.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.TargetSystemError;
                t.ErrorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Anything else is reported as an internal error with type, message and stack
                // trace in the task log and a pointer to the Revit journal file.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.ClarityError;
                t.AddToLog("Exception: " + ex.GetType().Name + ": " + ex.Message, true);
                t.AddToLog("StackTrace: " + ex.StackTrace, true);
                if (ex.InnerException != null)
                {
                    t.AddToLog("=> Inner Exception: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, true);
                }
                t.ErrorMessage = "An unexpected error occurred: " + ex.GetType().Name + ": " + ex.Message + ": See journal file " + _revitApp.RecordingJournalFilename + " for more information";
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early throws before the temp folder
                // exists, where cleanupTemp returns at once on the empty path.
                cleanupTemp(tmpFolder);
                AppDomain.CurrentDomain.AssemblyResolve -= currentDomain_AssemblyResolve;
            }
        }

        /// <summary>
        /// Takes the simple name before the first comma of the requested assembly name (for "Name,
        /// Version=..., ..." that is "Name") and looks for Name.dll first in the collaboration
        /// directory, then in this plugin's folder. Errors in the first lookup are logged and
        /// ignored; null is returned when neither file exists so normal load failure continues.
        /// </summary>
        private Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string[] sp = args.Name.Split(',');
            string location;
            try
            {
                location = Path.Combine(BIM360Utils.GetCollaborationForRevitDirectory(), sp[0].Trim() + ".dll");
                _currentTask.AddToLog("BIM360 AssemblyResolve loading: " + location, false);

                if (File.Exists(location))
                {
                    Assembly result = Assembly.LoadFrom(location);
                    // Records the assembly under its upper-cased simple name; a later load of the
                    // same name replaces the entry.
                    _loadedAssemblies[sp[0].Trim().ToUpper()] = result;
                    return result;
                }
            }
            catch
            {
                // ignore exceptions here - to catch issue where collaboration for revit dir deos not exist, or file does not exist;
                // precaution: log this... but don't stop the add in!
                _currentTask.AddToLog("ignore load error", false);


            }

            // Fallback to the folder of this plugin's own assembly.
            location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + sp[0].Trim() + ".dll";

            if (File.Exists(location))
            {

                log("C4R AssemblyResolve returning " + location + args.Name, false);
                return Assembly.LoadFrom(location);
            }
            return null;
        }

        public string[] GetCapabilities()
        {
            return new string[] { "BIM360Migrate" };
        }

        /// <summary>
        /// returns the xml configuration file as a string
        /// </summary>
        /// <returns></returns>
        public string GetConfiguration()
        {
            try
            {
                string configFile;
                using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.BIM360MigrateFiles-Config.xml")))
                {
                    configFile = sr.ReadToEnd();
                }
                return configFile;
            }
            catch { return null; }
        }
        public string GetSupportedScopes()
        {
            return "PROJECT";
        }

        /// <summary>
        /// Stores the Revit application wrapper needed by every open and save in Execute; a null
        /// extraData leaves the file accessor map null.
        /// </summary>
        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, Telsavia.PluginAPI.PluginExtraData extraData)
        {
            _revitApp = new DalviVia.RevitApplication(doc.Application);
            _projectFileAccessor = extraData?.ProjectFileAccessor;
        }

        /// <summary>
        /// Tells the host that the task changes the model and that the model is to be detached.
        /// </summary>
        public Telsavia.RevitPluginAPI.OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            return new Telsavia.RevitPluginAPI.OpeningOptions() { ChangesTheModel = true, DetachModel = true };
        }

        #endregion

        #region Migrate

        /// <summary>
        /// Creates and initializes a manager from the given document only when manual worksets are
        /// on; otherwise wkSetMgr is left as passed in. Returns whether a manager is available
        /// afterwards.
        /// </summary>
        private bool extractWorksets(ref WorkSetManager wkSetMgr, Document docToGetWorksets)
        {
            log($"Manully Creating Workset: {_manuallyCreateWorksets}");
            if (_manuallyCreateWorksets)
            {
                wkSetMgr = new WorkSetManager(docToGetWorksets, _revitApp, _currentTask.AddToLog);
                wkSetMgr.initialize();
            }
            return wkSetMgr != null;
        }

        /// <summary>
        /// Retrieves BIM360 Files to potentially migrate, one source folder per call (a folder without documents is passed over)
        /// </summary>
        /// <returns>True while files are found for the next source folder, otherwise false.</returns>
        private bool getModelsToMigrate(SkyScraperApiProject bim360SourceProject, ref IList<SkyScraperApiModel> fromBIM360Documents, BIM360ProjectAndFolderDetails fromBIM360ProjectDetails, BIM360ProjectAndFolderDetails toBIM360ProjectDetails, ref string sourceFolder, ref string targetFolder)
        {
            fromBIM360Documents.Clear();
            // With Include Subfolders off, a content-only search with subfolders disabled is used
            // instead of the full search.
            SearchParameters search = SearchParameters.getBIM360Search();
            if (_includeSubfolders == false)
            {
                search = SearchParameters.getBIM360Content();
                search.IncludeSubfolders = false;
            }
            if (fromBIM360ProjectDetails.HasAFolder)
            {
                // Source and target folders are paired by position, so the Nth source folder
                // always goes to the Nth target folder.
                sourceFolder = fromBIM360ProjectDetails.FolderGet(_lastUsedFolder);
                targetFolder = toBIM360ProjectDetails.FolderGet(_lastUsedFolder);

                string[] sourceFolderGetSplit = fromBIM360ProjectDetails.FolderGetSplit(_lastUsedFolder);
                if (sourceFolderGetSplit == null || sourceFolderGetSplit.Length == 0 || string.IsNullOrEmpty(targetFolder))
                {
                    return false;
                }
                else if (string.IsNullOrEmpty(_bim360Api.GetFolderUtil().FolderExists(bim360SourceProject, sourceFolder, false)))
                {
                    throw new ApplicationException($"Target folder '{sourceFolder}' does not exist in source project {fromBIM360ProjectDetails.Name}. Please use a folder that exists or [ALL] migrate all files in the source project.");
                }

                _currentTask.AddToLog("Gathering files to migrate from source folder: '" + sourceFolder + "'", true);
                // The call returns true on error, which is why its result is named bError.
                bool bError = _bim360Api.GetModelsInProjectWithPath(fromBIM360Documents, bim360SourceProject, search, sourceFolderGetSplit, new CurrentSkyscraperModels());

                // Advanced before the error checks, so the recursive call for an empty folder
                // moves on to the next pair.
                _lastUsedFolder++;
                if (bError)
                {
                    _currentTask.AddToLog("Unable to get documents BIM360 project: " + fromBIM360ProjectDetails.Name + "!", true);
                    throw new ApplicationException("Unable to get documents BIM360 project: " + fromBIM360ProjectDetails.Name + "!");
                }
                else if (fromBIM360Documents == null || (fromBIM360Documents.Count == 0))
                {
                    _currentTask.AddToLog($"No documents found in BIM360 project '{fromBIM360ProjectDetails.Name}', Folder '{sourceFolder}' to copy!", true);
                    return getModelsToMigrate(bim360SourceProject, ref fromBIM360Documents, fromBIM360ProjectDetails, toBIM360ProjectDetails, ref sourceFolder, ref targetFolder);
                }
            }
            else
            {
                // Without source folders the whole project is read once; the second call sees
                // _lastUsedFolder above 0 and returns false.
                sourceFolder = "";
                targetFolder = "";
                if (_lastUsedFolder > 0) { return false; }

                // Only the first target folder is used in whole-project mode.
                if (toBIM360ProjectDetails.HasAFolder) { targetFolder = toBIM360ProjectDetails.FirstFolder; }

                _currentTask.AddToLog("Gathering all files in project to migrate", true);
                bool bError = _bim360Api.GetModelsInProject(fromBIM360Documents, bim360SourceProject, new CurrentSkyscraperModels(), search);

                _lastUsedFolder++;
                if (bError)
                {
                    _currentTask.AddToLog("Unable to get documents BIM360 project: " + fromBIM360ProjectDetails.Name + "!", true);
                    throw new ApplicationException("Unable to get documents BIM360 project: " + fromBIM360ProjectDetails.Name + "!");
                }
                else if (fromBIM360Documents == null || (fromBIM360Documents.Count == 0))
                {
                    _currentTask.AddToLog("No documents found in BIM360 project: " + fromBIM360ProjectDetails.Name + " to copy!", true);
                    // An empty source project ends the loop before any batch, leaving the run with
                    // zero files to process.
                    return false;
                }
            }

            _ = fromBIM360Documents.Count;
            // Replaces the caller's list with a new filtered list; postFilter may also trim each
            // kept document's FolderPath.
            fromBIM360Documents = fromBIM360Documents.Where(f => { return postFilter(f, fromBIM360ProjectDetails); }).ToList();

            if (!string.IsNullOrEmpty(sourceFolder))
            {
                _currentTask.AddToLog($"Found {fromBIM360Documents.Count} files to migrate from project '{fromBIM360ProjectDetails.Name}' in source folder '{sourceFolder}'", true);
            }
            else
            {
                _currentTask.AddToLog($"Found {fromBIM360Documents.Count} files to migrate from project '{fromBIM360ProjectDetails.Name}'", true);
            }

            // A batch filtered down to nothing throws and ends the whole run, even after earlier
            // batches were migrated.
            if (fromBIM360Documents.Count == 0)
            {
                _currentTask.AddToLog("No models found in the project after filtering.  Check the parameters for the task!", true);
                throw new ApplicationException("No models found in the project after filtering.  Check the parameters for the task!");
            }

            return true;
        }

        /// <summary>
        /// Delete the temporary folder and downloaded files
        /// </summary>
        /// <param name="tmpFolder"></param>
        private void cleanupTemp(string tmpFolder)
        {
            //remove temporary folder and connected subfolders
            if (string.IsNullOrEmpty(tmpFolder)) { return; }
            // Delete errors are only logged, so cleanup in Execute's finally block never replaces
            // the run's result.
            if (Directory.Exists(tmpFolder))
            {
                try
                {
                    // remove the task's temp folder with the files in it (not its parent, the system's temp folder)
                    SysIOExtension.DeleteDirectory(tmpFolder);
                }
                catch (Exception e)
                {
                    log($"Clean up of temp directory '{tmpFolder} was unable to complete ({e.Message}).");
                }
            }
        }

        #region Utility Functions (Open / Close / Download / Get Projects)

        /// <summary>
        /// Opens the local file, saves it as a cloud model in the target folder
        /// and updates the task targets with the new URN/GUID
        /// </summary>
        /// <param name="bim360Doc"></param>
        /// <param name="subFolderId"></param>
        /// <param name="targetLocation"></param>
        /// <param name="wkSetMgr"></param>
        /// <returns></returns>
        internal bool openAndSaveAsCloudModel(SkyScraperApiModel bim360Doc, string subFolderId, string targetLocation, WorkSetManager wkSetMgr, string temporaryLocalFile, bool exists, FileAccessorModelData existingFile)
        {
            log($"Saving {bim360Doc.Name} as cloud model");
            // Callers have already checked the file, so this only guards direct calls.
            if (!File.Exists(temporaryLocalFile)) { throw new ApplicationException("Save failed to create a local file!"); }
            string targetLocationFolder = targetLocation.PathGetDirectoryNameLongPath();
            //check if the file exists in the target folder
            if (exists && _actionIfFileExists == UpdateRevitBIM360Docs.eFileExistsAction.FE_DELETE)
            {
                _currentTask.AddToLog("File Exists " + bim360Doc.Name + ". Deleting...", true);
                if (!_bim360CloudImport.DeleteFile(bim360Doc.Name, new FileAccessorFolderDetails() { Id = subFolderId, Name = targetLocationFolder }))
                {
                    throw new ApplicationException("Unable to delete existing document " + bim360Doc.Name + "!");
                }
            }
            //open file, create workset as needed, and save as cloud model:
            DetachFromCentralOption option = _manuallyCreateWorksets ? DetachFromCentralOption.DetachAndDiscardWorksets : DetachFromCentralOption.DetachAndPreserveWorksets;
            Document revitDocument = UpdateRevitFile.OpenDocument(temporaryLocalFile, false, _revitApp, _currentTask.AddToLog, "BIM360DOCS", option)
                ?? throw new ApplicationException("Unable to open document : " + temporaryLocalFile);
            bool bSuccess = _bim360CloudImport.AddOrUpdateModel(subFolderId, targetLocationFolder, targetLocation, revitDocument, wkSetMgr, _uploadedModels);
            if (!bSuccess)
            {
                log($"Failed to upload cloud model {bim360Doc.Name}.", true);
            }
            else
            {
                // Collected so the final link update in Execute covers this model.
                _migrateResults.CloudModels.Add(targetLocation);

                // update URN/GUIDs
                // The newly created/saved model has new URN/GUIDs
                var newURN = revitDocument.GetCloudModelUrn();
                var newGuid = revitDocument.GetCloudModelPath().GetModelGUID();

                // An empty old URN is passed when nothing existed in the target before the save.
                var updated = ProjectTaskModels.UpdateTargetsWithNewInfo(_currentTask, existingFile?.Urn ?? "", newURN, newGuid.ToString());
                log($"Attempted to update the Model in Clarity with new URN/Guid. Success: {updated}", true);
            }
            closeDocument(revitDocument);
            return bSuccess;
        }

        /// <summary>
        /// Prepares a connector manager for the task's target type when the server config enables
        /// checks; a failed preparation only logs a warning and the open still proceeds. A null
        /// model path throws before any preparation.
        /// </summary>
        internal Document openDocument(ModelPath mp, OpenOptions options)
        {
            if (mp == null) { throw new ApplicationException("Unable to open document.  No Model Path!"); }
            string ct = _currentTask.TargetType;
            var desktopConnectorChecks = ReadTaskConfig.Read("ClarityRevitTaskServer.dll.config", "DesktopConnectorChecks", true);
            DesktopConnectorManager desktopConnectorMgr = DesktopConnectorManager.Factory.getTaskExecuteDesktopConnectorMgr(ct, desktopConnectorChecks, _currentTask.AddToLog);
            if (desktopConnectorMgr != null && !desktopConnectorMgr.PrepareToOpenDocument())
            {
                _currentTask.AddToLog("Unable to launch a valid desktop connector instance for " + WindowsIdentity.GetCurrent().Name + ". BIM360 links might not resolve correctly.", true);
            }

            if (_openFromCloudCallback == null)
            {
                // Created once and kept in the field, so every cloud open in the run shares one
                // callback that writes to the log.
                _openFromCloudCallback = new OpenFromCloudCallback((m) => { log(m); });
            }
            return _revitApp.GetApp().OpenDocumentFile(mp, options, _openFromCloudCallback);
        }

        /// <summary>
        /// Closes the document without synching
        /// </summary>
        /// <param name="newDoc"></param>
        private void closeDocument(Document newDoc)
        {
            try
            {
                if (!newDoc.Close(false))
                {
                    log("  WARNING: Unable to close model?");
                }
            }
            catch (Exception e)
            {
                log("  Error: Unable to close model? " + e.Message);
            }
        }


        /// <summary>
        /// Downloads the model as a published file
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="downloadedFile"></param>
        internal bool downloadModel(SkyScraperApiProject bim360SourceProject, SkyScraperApiModel doc, string downloadedFile, ref bool isSkipped)
        {
            _currentTask.AddToLog($"Downloading {doc.Name} as published file.", true);

            try
            {
                isSkipped = false;
                int index;
                bool isSkippedSize = false;
                string strError = "";
                // Retry if file does not exist
                for (index = 1; index <= 2; index++)
                {
                    var resultUnzip = _bim360Api.GetDownloadUtil().DownloadItem(bim360SourceProject.Id, bim360SourceProject.Scopes, doc.Urn, downloadedFile, BIM360Download.UnzipOptions.UNZIP, "");
                    if (resultUnzip.Item1 && File.Exists(downloadedFile))
                        break;
                    else if (!string.IsNullOrEmpty(resultUnzip.Item2))
                        strError = resultUnzip.Item2;
                    if (!doc.HasSize())
                    {
                        isSkippedSize = true;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                    log(index.ToString() + " try downloading from " + BIM360Type + " to destination : " + downloadedFile);
                }

                if (!File.Exists(downloadedFile))
                {
                    if (!string.IsNullOrEmpty(strError))
                        log("Error downloading " + doc.Name + ". " + strError);
                    // Both conditions are checked; a missing size marks the file as skipped,
                    // otherwise the missing file is logged as a failed download.
                    if (!doc.HasSize() | isSkippedSize) { log("Warning - file : " + doc.Name + " doesn't have a valid size.  Skipping!"); isSkipped = true; }
                    else { log("Warning - Downloaded " + BIM360Type + " file  :" + Path.Combine(Path.GetDirectoryName(downloadedFile), doc.Name) + " doesn't exist on disk after download!"); }
                    return false;
                }
                else
                {
                    log($"Downloaded {doc.Name} as published file");
                    return true;
                }
            }
            catch (Exception ClarityAPIRequests)
            {
                log($"Caught unknown error when downloading {doc.Name} : {ClarityAPIRequests.GetType()} : {ClarityAPIRequests.Message}");
            }
            return false;
        }

        /// <summary>
        /// Find the project matching the given details in the hub or in all hubs
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private SkyScraperApiProject getBIM360Projects(BIM360ProjectAndFolderDetails details)
        {
            IList<SkyScraperApiProject> allBIM360Projects = null;
            var fromBIM360Project = details.createBIM360ProjectNoRoot();
            // When the details already identify the project, no hub query is made and no region is
            // updated.
            if (fromBIM360Project != null) { return fromBIM360Project; }

            if (_allBIM360ProjectsInAllHubs != null)
                allBIM360Projects = _allBIM360ProjectsInAllHubs;
            else
            {
                if (!string.IsNullOrEmpty(details.HubName) || !string.IsNullOrEmpty(details.HubId))
                {
                    fromBIM360Project = _bim360Api.GetOneProjectInHub(details.HubId, details.HubName, details.Region, details.Name, "");
                    if (fromBIM360Project != null)
                    {
                        details.SetProjectDetails(fromBIM360Project);
                        return fromBIM360Project;
                    }
                    allBIM360Projects = _bim360Api.GetProjectsInHub(details.HubId, details.HubName, details.Region);
                }
                if (allBIM360Projects == null || allBIM360Projects.Count == 0)
                {
                    log("Unable to find hub. Searching all BIM360 projects in all hubs to try to match. First match for " + details.Name + " will be used.");
                    // An empty hub result is reused as the list to fill, and the filled list is
                    // cached for later lookups.
                    allBIM360Projects = allBIM360Projects ?? new List<SkyScraperApiProject>();
                    _bim360Api.GetAllProjects(allBIM360Projects, true);
                    _allBIM360ProjectsInAllHubs = allBIM360Projects;
                }
            }

            //get the to/target BIM360 project by unique id or project name
            if (allBIM360Projects.Count == 0) { throw new ApplicationException("No " + BIM360Type + " Projects found in any hubs.  Check oAuth token status."); }

            if (!string.IsNullOrEmpty(details.Id))
                fromBIM360Project = allBIM360Projects.FirstOrDefault(p => p.Id.ToUpper() == details.Id.ToUpper());

            if (fromBIM360Project == null && !string.IsNullOrEmpty(details.Name))
                fromBIM360Project = allBIM360Projects.FirstOrDefault(p => p.Name.ToUpper() == details.Name.ToUpper());

            if (fromBIM360Project == null)
            {
                throw new ApplicationException("Unable to find " + BIM360Type + " project " + details.Name + " in the list of all projects!  Projects Found: " + string.Join(", ", allBIM360Projects.Select(x => x.Name).ToList()));
            }

            //finally update name/id/region as needed
            details.Region = _bim360Api.GetHubRegion(details.HubName, details.HubId);
            if (details.Region != "US") { log("Updating region for " + fromBIM360Project.Name + " to " + details.Region); }
            details.SetProjectDetails(fromBIM360Project);
            return fromBIM360Project;
        }
        #endregion

        #region Parameter Processing
        /// <summary>
        /// Interpret and validate the target Project Details
        /// </summary>
        /// <returns></returns>
        private BIM360ProjectAndFolderDetails getTaskConfigToProjectDetails()
        {
            var details = BIM360ProjectAndFolderDetails.createFromTaskParameters(_currentTask, BIM360ProjectDetailsParameterOverrides.Create());
            details.CheckTargetHub(_currentTask);
            details.AddFolderPaths(_currentTask, "To Folder", "From BIM360 Folder");
            return details;
        }

        /// <summary>
        /// Interpret and validate the source Project Details
        /// </summary>
        /// <returns></returns>
        private BIM360ProjectAndFolderDetails getTaskConfigFromProjectDetails()
        {
            var paramOverrides = BIM360ProjectDetailsParameterOverrides.Create();
            var hubNamesMatchCurrent = string.Equals(_currentTask.GetParameterValue("From BIM360 Hub"), _currentTask.GetParameterValue(paramOverrides.HubNameParameter));
            var projectNamesMatchCurrent = hubNamesMatchCurrent && _currentTask.GetParameterValue("From BIM360 Project") == _currentTask.GetParameterValue(paramOverrides.ProjectNameParameter);

            var backupOverrides = BIM360ProjectDetailsParameterOverrides
                                    .Create()
                                    .SetHubNameParameter("From BIM360 Hub")
                                    .SetProjectNameParameter("From BIM360 Project");
            if (!hubNamesMatchCurrent)
                backupOverrides.AddIgnore(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.HubIdParameter);
            if (!projectNamesMatchCurrent)
            {
                backupOverrides.AddIgnore(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.ProjectIdParameter);
                backupOverrides.AddIgnore(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.ProjectGuidParameter);
                backupOverrides.AddIgnore(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.ProjectDerivedGuidParameter);
            }

            var fromDetails = BIM360ProjectAndFolderDetails.createFromTaskParameters(_currentTask, backupOverrides);
            fromDetails.CheckTargetHub(_currentTask);
            fromDetails.AddFolderPaths(_currentTask, "From BIM360 Folder");
            return fromDetails;
        }

        /// <summary>
        /// Store parameters...
        /// </summary>
        private void getTaskConfig()
        {
            // Cleared so postFilter compiles this run's wildcards instead of reusing earlier
            // patterns.
            _expressions = null;
            _fileWildcards.Clear();

            _includeSubfolders = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Include Subfolders", true);
            _createSubfolders = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Create Subfolders", true);
            _convertUploadedToCloud = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Convert Uploaded to Cloud Model", false);
            _filterFiles = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Files to Migrate", "All Files") == "All Files" ?
                                            eFilterFiles.FF_ALLFILES : eFilterFiles.FF_LIVEMODELS;
            string taskFileExists = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Action If File Exists", "Skip").ToUpper();
            switch (taskFileExists)
            {
                case "SKIP":
                default: _actionIfFileExists = UpdateRevitBIM360Docs.eFileExistsAction.FE_SKIP; break;
                case "DELETE EXISTING": _actionIfFileExists = UpdateRevitBIM360Docs.eFileExistsAction.FE_DELETE; break;
            }
            IList<string> wildcardParam = TaskParameterUtilities.GetTaskParamStringList(_currentTask, "File Wildcards");
            if (wildcardParam.Count == 0 || wildcardParam.Contains("[ALL]") || wildcardParam.Contains("*.*"))
            {
                _fileWildcards.Add("*.*");
            }
            else
            {

                foreach (string str in wildcardParam)
                {
                    _fileWildcards.Add(str);
                }
            }
        }

        /// <summary>
        /// Filter the received BIM360 Document list by wildcards and file type
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        internal bool postFilter(SkyScraperApiModel file, BIM360ProjectAndFolderDetails fromBIM360ProjectDetails)
        {
            if (_expressions == null)
            {
                _expressions = new List<System.Text.RegularExpressions.Regex>();
                // A lone "*" only counts as match-all when it is the single entry; next to other
                // patterns it is compiled like any other.
                if (!(_fileWildcards.Count == 1 && (_fileWildcards[0].Trim() == "*.*" || _fileWildcards[0].Trim() == "*")))
                {
                    foreach (String s in _fileWildcards)
                    {
                        _expressions.Add(FindFilesPatternToRegex.Convert(s));
                    }
                }
            }
            if (_expressions.Count > 0)
            {
                bool bAtLeastOneMatch = false;
                foreach (System.Text.RegularExpressions.Regex re in _expressions)
                {
                    // Every pattern is tried even after a match; one match is enough to keep the
                    // file.
                    if (re.IsMatch(file.Name)) { bAtLeastOneMatch = true; }
                }
                if (bAtLeastOneMatch == false) { return false; }
            }
            if (ValidatePaths.IsSharedConsumed(file.FullName))
            {
                log("Filter removed shared/consumed file: " + file.FullName);
                return false;
            }
            if (ValidatePaths.IsPlans(file.FullName))
            {
                log("Filter removed plans file: " + file.FullName);
                return false;
            }
            if (_filterFiles == eFilterFiles.FF_LIVEMODELS && !file.IsCloudModel)
            {
                log("Filter removed non-Cloud file: " + file.FullName);
                return false;
            }
            if (fromBIM360ProjectDetails.Id.StartsWith("a.") && file.FolderPath.StartsWith(fromBIM360ProjectDetails.Name))
                file.FolderPath = file.FolderPath.Substring(fromBIM360ProjectDetails.Name.Length);

            return true;
        }

        #endregion

        #endregion

        /// <summary>
        /// Drops the message when the task has no logger; otherwise passes the message and the
        /// toTaskLog flag, false by default, to AddToLog.
        /// </summary>
        private void log(string msg, bool toTaskLog = false)
        {
            if (_currentTask.TaskLogger != null)
            {
                _currentTask.AddToLog(msg, toTaskLog);
            }
        }
    }
}
