/*
 * Updates a project's Revit or IFC model from a source file and puts it back at the task's target:
 * a Revit Server path, a file folder, a ProjectWise datasource or a BIM 360 / cloud project.
 * ReplaceModel is the main path. It optionally remaps links in the file on disk, then opens the
 * file detached from central. Next it reloads links, runs the cleanup steps the task parameters
 * ask for, and saves the model as a new central. Last, it relinquishes ownership and uploads or
 * hands the model to the cloud helper. GetFileTarget and the remap-instruction builders turn a
 * downloaded file's path into its destination path, and helpers gather, copy, open and clean files
 * around that flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Clarity.FileAccessor;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using DalviVia;
using Telsavia.RevitTaskPlugins.BIM360_Helpers;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Also acts as the central-lock callback passed to RelinquishOwnership, so Revit asks this
    /// object whether to keep waiting when the central model is locked.
    /// </summary>
    internal class UpdateRevitFile : ICentralLockedCallback
    {
        /// <summary>
        /// Accessors keyed by name; the constructor insists on a non-null dictionary for
        /// ProjectWise targets, and it is handed on to the ProjectWise connection and the BIM 360
        /// update helper.
        /// </summary>
        private readonly IDictionary<string, IProjectFileAccessor> _projectFileAccessor;
        private readonly Task _currentTask;
        /// <summary>
        /// The feature flags and workset names below are filled from task parameters by
        /// getTaskParameters during construction; each keeps that value for the life of the object.
        /// </summary>
        private bool _remapLinks;
        private readonly RevitApplication _revitApp;
        private bool _deleteLinks;
        private bool _deleteRevisions;
        private bool _purge;
        private RevitUtils.StripViewsOption _stripViews;
        private ProjectWiseConnection _projectWiseConnection;
        private bool _audit;
        private string _defaultSharedGridWorkset;
        private string _defaultOtherWorkset;
        private IList<string> _stripViewsExceptions;
        /// <summary>
        /// Created lazily by getA360Update and then reused, so every model in one run shares the
        /// same cloud update helper and uploaded-model list.
        /// </summary>
        private IUpdateBIM360 _updateA360;
        private UploadedBim360Models _uploadedModels;
        private bool _manuallyCreateWorksets;
        public UploadedBim360Models UploadedModels { get { return _uploadedModels; } }
        /// <summary>
        /// For BIM360 targets, ReplaceModel copies this into its local model path before handing
        /// the document to the cloud helper.
        /// </summary>
        public ModelPath OriginalModelPath { get; set; }

        /// <summary>
        /// True only for tasks of type UPDATEREVITFILEFROMDISK (compared upper-cased); only these
        /// get extra link-remap instructions that point at other files in the same task.
        /// </summary>
        public bool SupportsProjectLinkInstructions
        {
            get { return _currentTask != null && _currentTask.TypeName.ToUpper() == "UPDATEREVITFILEFROMDISK"; }
        }

        /// <summary>
        /// Returns the cached helper if there is one. Otherwise it returns null for tasks that are
        /// not BIM 360 document targets. In the remaining case it builds the helper together with
        /// the list of uploaded models.
        /// </summary>
        internal IUpdateBIM360 getA360Update(Task t)
        {
            if (_updateA360 != null) return _updateA360;
            if (!t.IsBIM360DocTarget()) return null;
            _updateA360 = new UpdateRevitBIM360Docs(t, _projectFileAccessor, _revitApp);
            _uploadedModels = new UploadedBim360Models(t.TaskLogger);
            return _updateA360;
        }

        /// <summary>
        /// Task parameters are read before the accessor check, so a ProjectWise task with no
        /// accessor fails here, before any model is touched.
        /// </summary>
        public UpdateRevitFile(Task t, IDictionary<string, IProjectFileAccessor> projectFileAccessor, RevitApplication revitApp)
        {
            _projectFileAccessor = projectFileAccessor;
            _currentTask = t;
            _revitApp = revitApp;
            getTaskParameters();

            if (t.IsProjectWiseTarget() && _projectFileAccessor == null)
                throw new Exception("The plugin has not been initialized with a " + t.TargetType + " file accessor!");
        }

        /// <summary>
        /// Returns true when the model was saved and uploaded or handed off, and false when the
        /// document could not be opened or any step threw. Exceptions are caught, logged and
        /// written into task.ErrorMessage rather than passed to the caller. remapInstructions is
        /// only used when the Re-map Links parameter is set, and ifcOpts only for .IFC files.
        /// </summary>
        public bool ReplaceModel(Task task, Document doc, string fullFile, string target,
            List<LinkRemapInstruction> remapInstructions, IFCImportOptions ifcOpts)
        {
            Document newDoc = null;
            try
            {
                WorkSetManager wsM = null;
                IList<RemapLinkResult> remapResults = null;
                // Remapping edits the file on disk before Revit opens it, so the opened document
                // already carries the new link paths.
                if (_remapLinks) remapResults = remapRevitLinks(task, fullFile, remapInstructions);
                
               
                // IFC files are opened through the IFC importer, with or without the supplied
                // options, and skip the detach and workset handling used for Revit files.
                if (fullFile.ToUpper().EndsWith(".IFC"))
                {
                    if (ifcOpts == null) newDoc = _revitApp.GetApp().OpenIFCDocument(fullFile);
                    if (ifcOpts != null) newDoc = _revitApp.GetApp().OpenIFCDocument(fullFile, ifcOpts);
                   
                }
                else
                {
                    //160359: Shutdown connection only for point scope and skip the local removes from this point onward. 
                    if(task.TargetType == "SKYSCRAPER" || task.IsBIM360DocTarget())
                    {
                        // In point scope the document passed in is closed before the replacement
                        // is opened; other scopes and target types keep it open.
                        if (task.Scope == Task.TaskScopeEnum.Point)
                        {
                            CloseDocument(doc);
                        }
                    }

                    // The parameter defaults to true. It picks whether worksets survive the
                    // detach.
                    bool recreateWorksets = task.GetParameterBool("RECREATE WORKSETS", true);
                    DetachFromCentralOption detach = recreateWorksets ? DetachFromCentralOption.DetachAndPreserveWorksets : DetachFromCentralOption.DetachAndDiscardWorksets;                    
                    // For BIM 360 with manual workset creation, the workset layout is captured
                    // from the file before opening, while worksets are discarded on open. The
                    // captured WorkSetManager is later passed to the cloud upload so the worksets
                    // can be rebuilt.
                    if (task.IsBIM360DocTarget() && recreateWorksets && _manuallyCreateWorksets)
                    {
                        // We want to bypass the 'CreateNewLocal' logic in Revit here. Force detach & ensure elements are owned by me.
                        detach = DetachFromCentralOption.DetachAndDiscardWorksets;
                        wsM = new WorkSetManager(fullFile, _revitApp, _defaultSharedGridWorkset, _currentTask.AddToLog);
                        if (!wsM.initialize()) 
                            _currentTask.AddToLog("Unable to save worksets for : " + Path.GetFileName(fullFile), true);
                    }
                    newDoc = OpenDocument(fullFile, _audit, _revitApp, _currentTask.AddToLog, task.TargetType, detach);
                    // OpenDocument throws on failure rather than returning null; that exception
                    // lands in the outer catch, so this branch only handles a null result from
                    // Revit.
                    if (newDoc == null)
                    {
                        _currentTask.AddToLog("Unable to open document : " + fullFile, true);
                        return false;
                    }
                }

  
                // if there are any links that need to be re-loaded, do that now.
                if (_remapLinks)
                {
                    // Selects links that were loaded in the source file but whose remap result did
                    // not mark them to load. They are loaded again by element id now that the
                    // document is open. A link that has gone or changed type is logged and
                    // skipped, and one failed reload does not stop the others.
                    var toReLoad = remapResults.Where(r => r.OriginalStatus == LinkedFileStatus.Loaded && !r.SetShouldLoad).ToList();
                    if (toReLoad.Count > 0)
                    {
                        log("There are " + toReLoad.Count + " links that must be re-loaded now that the model is open.");
                        foreach (var item in toReLoad)
                        {
                            try
                            {
                                var elem = newDoc.GetElement(item.Id);
                                if (elem == null)
                                {
                                    log("  The remapped link no longer exists? Id=" + item.Id + "");
                                    continue;
                                }

                                var link = elem as RevitLinkType;
                                if (link == null)
                                {
                                    log("  The specified link Id is not a RevitLinkType anymore? it is a " + elem.GetType().Name);
                                    continue;
                                }

                                log("  Reloading: " + item.NewPath);
                                link.Load();
                            }
                            catch (Exception ex)
                            {
                                log("  ERROR attempting reload of link: " + item.NewPath + " Exception: " + ex.GetType().Name + ": " + ex.Message);
                            }
                        }

                    }
                }

                // Cleanup steps run in this order and each one catches its own errors, so a
                // failing step is logged and the update goes on. Purge runs last, after links,
                // revisions and views may have been removed.
                if (_deleteLinks) deleteLinks(newDoc);
                if (_deleteRevisions) deleteRevisions(newDoc);
                if (_stripViews != RevitUtils.StripViewsOption.None) stripViewsFromModel(newDoc);
                if (_purge) purgeModel(newDoc);

                // Enable worksharing if the model requires it and currently isn't workshared.
                bool sharedCheck = (!newDoc.IsWorkshared);
                if (task.IsBIM360DocTarget()) sharedCheck = false;
                if (sharedCheck)
                {
                    _currentTask.AddToLog("Enabling worksharing", true);
                    newDoc.EnableWorksharing(_defaultSharedGridWorkset, _defaultOtherWorkset);
                }

                ModelPath modelPath = null;
                string newTarget = "";

                // Picks the save location per target type. Revit Server and file targets are saved
                // straight to their destination. ProjectWise is saved to a temp file and uploaded
                // afterwards. The cloud targets hand the open document to the update helper, close
                // it and return at once, so they never reach the save below.
                switch (task.TargetType)
                {
                    case "REVITSERVER":
                        // newTarget is the target with backslashes turned into forward slashes;
                        // the non-RSN branch adds the /Projects/ prefix to it through the ref
                        // parameter.
                        newTarget = target.Replace('\\', '/');
                        if (target.ToUpper().StartsWith("RSN://"))
                        {
                            log("This is a vanilla RS path: " + target, false);
                            string server;
                            string modelPath1;
                            if (!RevitServerAPIHelper.GetUrlPieces(target, out server, out modelPath1))
                                throw new ApplicationException("Unexpected bad Revit Server path: " + target);
                            
                            // Revit needs to know it is absolute!
                            if (!modelPath1.StartsWith("/")) modelPath1 = "/" + modelPath1;
                            modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(target);
                        }
                        else
                        {
                            modelPath = absoluteRevitServerTargetFailureCheckCase(task, target, ref newTarget);
                        }
                        break;
                    case "FILE":
                        {
                            newTarget = target;
                           
                            modelPath = new FilePath(newTarget);
                            break;
                        }
                    case "SKYSCRAPER":
                        // Skyscraper uploads are keyed by file name alone and get no
                        // WorkSetManager.
                        bool skyscraperResult = getA360Update(task).AddOrUpdateModel(Path.GetFileName(target), newDoc, null, _uploadedModels);
                        CloseDocument(newDoc);
                        return skyscraperResult;
                    case "BIM360DOCS":
                    case "BIM360":
                        modelPath = OriginalModelPath;
                        var result = getA360Update(task).AddOrUpdateModel(target.Replace('\\', '/'), newDoc, wsM, _uploadedModels);
                        CloseDocument(newDoc);
                        return result;
                    case "PROJECTWISE":
                        // Each update gets its own temp subfolder named from the current tick
                        // count, keeping the original file name. Example: fullFile C:\dl\A.rvt
                        // gives <temp>\UpdateTask<ticks>\A.rvt.
                        var tempFolder = Path.Combine(Path.GetTempPath().CombineAndCreate("UpdateTask" + DateTime.Now.Ticks), Path.GetFileName(fullFile));
                        modelPath = new FilePath(tempFolder);
                        newTarget = tempFolder;
                        break;
					default:
                        break;
                }

                log("  Saving file...");
                // Saves as a new central and overwrites any existing file at the destination. The
                // worksharing options are created when the save options have none.
                var saveOpts = new SaveAsOptions();
                saveOpts.OverwriteExistingFile = true;
                var wsOpt = saveOpts.GetWorksharingOptions();
                if (wsOpt == null) wsOpt = new WorksharingSaveAsOptions();
                wsOpt.SaveAsCentral = true;
                saveOpts.SetWorksharingOptions(wsOpt);

                newDoc.SaveAs(modelPath, saveOpts);
                        

                //New or re-added file didn't respect Relinquish setting so manually relinquish worksets owned
                log("  Attempting to Relinquish All...");
                // Marks the start of relinquishing so ShouldWaitForLockAvailability can report how
                // long it has waited for the central lock.
                _relinquishStart = DateTime.Now;
                RelinquishOptions ro = new RelinquishOptions(true);
                TransactWithCentralOptions tmOptions = new TransactWithCentralOptions();
                tmOptions.SetLockCallback(this);
                // RelinquishOptions(true) asks to relinquish all kinds of ownership. Passing this
                // object as the lock callback lets Revit call back into it while central is
                // locked.
                var relinquished = WorksharingUtils.RelinquishOwnership(newDoc, ro, tmOptions);
                if (relinquished != null)
                {
                    log("  Relinquished " + relinquished.GetRelinquishedWorksets().Count + " workset(s) and " + relinquished.GetRelinquishedElements().Count + " element(s)");
                }


                // Release the file.
                CloseDocument(newDoc);

                // Do any components of the target that needed to be uploaded?
                if (task.TargetType == "PROJECTWISE")
                {
                    // Builds the ProjectWise path and its parent folder. The literal "pw:\\\\"
                    // yields pw: followed by two backslashes. Example: target /Proj/Models/A.rvt
                    // with datasource DS gives pw:\\DS\Proj\Models\A.rvt. removeLength is 5 for
                    // the name plus 1 for the separator, so the folder passed to the connection is
                    // pw:\\DS\Proj\Models.
                    var area = target.Replace('/', '\\');
                    var area2 = "pw:\\\\" + task.ProjectExternalDatasource + area;
                    var removeLength = Path.GetFileName(area2).Length + 1;

                    var projectWiseData = new ProjectWiseDalrafenProjectData
                    {
                        DalrafenHostServer = _currentTask.Server,
                        DalrafenProjectId = _currentTask.GetParameterValue("CLARITY.PROJECTEXTERNALID", ""),
                        ProjectName = _currentTask.Project,
                        ProjectWiseSettings = Clarity.DistributedTasks.DistributedTasksFactory.GetProjectPluginSettingsManager(_currentTask.Server)?.GetProjectSettings("PROJECTWISE", _currentTask.GetParameterValue("CLARITY.PROJECTEXTERNALID", ""))
                    };

                    // Tasks that have actions are flagged to the upload options as unsupported.
                    var opts = new ProjectWiseUploadOptions.DalrafenUploadOptions()
                    {
                        ActionsAreNotSupported = _currentTask.HasActions
                    };
                    _projectWiseConnection = ProjectWiseConnection.GetUploadTaskConnection(
                                                    _projectFileAccessor,
                                                    projectWiseData,
                                                    opts,
                                                    _currentTask.TaskLogger.Log,
                                                    area2.Remove(area2.Length - removeLength, removeLength)
                                                );

                    if (_projectWiseConnection == null)
                        throw new ApplicationException("Invalid ProjectWise initialization!");

                    // ProjectWise upload
                    var uploadPars = new ProjectWiseUploadOptions.ClarityUploadParameters(newTarget, area2, false, false, false, "");
                    bool dmsSuccess = ProjectWiseUploadUtils.doProjectWiseFileUpload(_projectWiseConnection,
                                                                                    _currentTask.AddToLog,
                                                                                    uploadPars
                                                                                    );
                    return (dmsSuccess);
                }
                else if (task.TargetType == "FILE")
                {
                    // We copies the update to the target, successful complete
                    return (true);
                }
                else
                {
                    // Cloud Server task success.
                    return true;
                }

            }
            catch (Exception ex)
            {
                log("An error occurred while updating file: " + target + ": " + ex.GetType().Name + ": " + ex.Message);
                log("StackTrace: " + ex.StackTrace, false);
                log("Attempting to continue...");
                // The user-facing error points at the Revit journal. Messages mentioning
                // ProjectWise also get error number 506. The new document is closed only if it was
                // opened and is still valid, so the catch does not fail on a half-finished open.
                task.ErrorMessage = "An unexpected error occurred: " + ex.GetType().Name + ": " + ex.Message + ": See journal file " + _revitApp.RecordingJournalFilename + " for more information";
                if (task.ErrorMessage.ToUpper().Contains("PROJECTWISE"))
                    task.ErrorNumber = 506;
                if (newDoc != null && newDoc.IsValidObject) CloseDocument(newDoc);
                return false;
            }
        }

        private ModelPath absoluteRevitServerTargetFailureCheckCase(Task task, string target, ref string newTarget)
        {
            log("This is a Dalrafen Connect RS path: " + target, false);
            // Assume we are a Point-in-project RS style target.
            if (!newTarget.StartsWith("/Projects/")) newTarget = "/Projects/" + newTarget;
            return new ServerPath(task.Server, newTarget);
        }

        /// <summary>
        /// Starts from the instructions file beside the plugin. It appends one instruction per task
        /// file only when SupportsProjectLinkInstructions holds, files were given and topFolder is
        /// non-empty, so links between files in the same task point at their new locations.
        /// </summary>
        public List<LinkRemapInstruction> GetAllRemapInstructions(Task task, string absoluteTarget, string[] allFiles, string topFolder)
        {
            var ret = getRemapInstructions(task, absoluteTarget);
            if (SupportsProjectLinkInstructions && allFiles.Length > 0 && !String.IsNullOrEmpty(topFolder))
            {
                // Get the instructions that target other files in the task. (Downstream fix use case).
                var newOnes = getProjectRemapTargets(task, allFiles, topFolder);
                ret.AddRange(newOnes);
            }
            return ret;
        }

        private void getTaskParameters()
        {
            // Defaults: all on/off switches are off, views are not stripped, and the workset names
            // are "Shared Grids and Levels" and "Other".
            _remapLinks = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Re-map Links", false);
            _deleteLinks = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Delete Links", false);
            _deleteRevisions = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Delete Revisions", false);
            _stripViews = TaskParameterUtilities.GetTaskParameterEnum(_currentTask, "Strip Views", RevitUtils.StripViewsOption.None);
            _purge = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Purge", false);
            _audit = TaskParameterUtilities.GetTaskParameterBool(_currentTask, "Audit", false);
            _defaultSharedGridWorkset = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Default Shared Grid Workset", "Shared Grids and Levels");
            _defaultOtherWorkset = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Default Other Workset", "Other");
            _stripViewsExceptions = TaskParameterUtilities.GetTaskParamStringList(_currentTask, "Strip Views Exceptions");
        }

        /// <summary>
        /// Maps a file under fromFolder to its destination, and returns null for unknown target
        /// types. The relative part comes from cutting off fromFolder by length and then any
        /// leading backslashes. Example: fromFolder C:\dl and file C:\dl\Sub\A.rvt give Sub\A.rvt.
        /// </summary>
        public string GetFileTarget(Task t, string fromFolder, string file)
        {
            var pathDifference = file.Substring(fromFolder.Length);
            pathDifference = pathDifference.TrimStart('\\');
            string target = null;
            switch (t.TargetType)
            {
                case "REVITSERVER":
                    if (!String.IsNullOrEmpty(t.AbsoluteTarget) && t.AbsoluteTarget.ToUpper().StartsWith("RSN://"))
                    {
                        _revitApp.WriteJournalComment("This is a vanilla RS path: " + t.AbsoluteTarget, false);
                        target = t.AbsoluteTarget.TrimEnd('/') + "/" + pathDifference;
                        target = target.Replace('\\', '/');
                    }
                    else
                    {
                        _revitApp.WriteJournalComment("This is a Dalrafen Connect Project.", false);
                        target = t.Project + "\\" + pathDifference;
                        target = target.Replace('\\', '/');
                        if (!target.StartsWith("/Projects/")) target = "/Projects/" + target;
                    }
                    break;
                case "FILE":
					{
						// File targets need an absolute target folder; the relative path is
						// combined onto it.
						if (String.IsNullOrEmpty(t.AbsoluteTarget)) throw new ApplicationException("The Project's Absolute Target could not be found. Do you have the updated Web Services?");
						target = Path.Combine(t.AbsoluteTarget, pathDifference);
						break;
					}
                case "SKYSCRAPER":
                case "BIM360DOCS":
                case "BIM360":
                    // Cloud targets keep only the relative path; getProjectRemapTargets adds the
                    // scheme and project id.
                    target = pathDifference;
                    break;
                case "PROJECTWISE":
                    target = t.AbsoluteTarget + "\\" + pathDifference;
                    break;
			    default:
                    break;
            }
            return target;
        }


        /// <summary>
        /// Builds one full-replacement instruction per non-IFC file. It matches links by file name
        /// in any project and path type, and forces the link to unload. The destination is
        /// rewritten into the form each target type needs.
        /// </summary>
        private List<LinkRemapInstruction> getProjectRemapTargets(Task t, string[] files, string topFolder)
        {
            var ret = new List<LinkRemapInstruction>();
            foreach (var file in files)
            {
                if (file.ToLower().EndsWith(".ifc")) continue;
                var target = GetFileTarget(t, topFolder, file);
                if (t.TargetType == "REVITSERVER")
                {
                    if (t.Scope == Task.TaskScopeEnum.Project)
                    {
                        if (String.IsNullOrEmpty(t.AbsoluteTarget))
                        {
                            log("this is a Dalrafen Connect Project Update", false);
                            target = "RSN://" + t.Server + "/" + target.TrimStart(new char[] { '/', '\\' });
                        }
                        else
                        {
                            log("this is a Remote Revit Server update: " + t.AbsoluteTarget, false);
                            target = t.AbsoluteTarget.Trim('/') + "/" + target.TrimStart('/');
                        }
                    }
                    else if (t.Target.ToUpper().StartsWith("RSN://"))
                    {
                        log("This is an External Model/Remote RS", false);
                        var pos = t.AbsoluteTarget.LastIndexOf('/');
                        target = t.AbsoluteTarget.Substring(0, pos).TrimEnd('/') + "/" + target;
                    }
                    else
                    {
                        log("This is a Dalrafen Connect project task.", false);
                        target = "RSN://" + t.Server + "/" + target.TrimStart(new char[] { '/', '\\' });
                    }

                    target = target.Replace('\\', '/');
                    log("  File: " + file + " => New Target: " + target, false);
                }

                if (t.TargetType == "SKYSCRAPER")
                {
                    target = "A360://" + t.GetExternalProjectId() + "/" + target.TrimStart(new char[] { '/', '\\' });
                }

                if (t.IsBIM360DocTarget())
                {
                    target = "BIM360://" + t.GetExternalProjectId() + "/" + target.TrimStart(new char[] { '/', '\\' });
                }

                LinkRemapInstruction instruction = new LinkRemapInstruction
                {
                    SearchFor = Path.GetFileName(file),
                    LinkType = "RevitLink",
                    PathType = "*",
                    ProjectName = "*",
                    ReplaceWith = target,
                    FullReplacement = true,
                    ForceUnload = true
                };
                ret.Add(instruction);
            }

            log("Built " + ret.Count + " in-project remap targets.");
            return ret;
        }

        private List<LinkRemapInstruction> getRemapInstructions(Task task, string absoluteTarget)
        {
            // Instructions are read from LinkRemapInstructions.txt in the parent of the folder
            // holding this assembly. A missing parent or file, or nothing read, gives an empty
            // list.
            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (location == null) return new List<LinkRemapInstruction>();
            var di = new DirectoryInfo(location);

            // Disgustingly awkward, but all the logic below relies on a parent existing.
            if (di.Parent == null) return new List<LinkRemapInstruction>();

            var file2Find = Path.Combine(di.Parent.FullName, "LinkRemapInstructions.txt");
            if (!File.Exists(file2Find))
            {
                log("  The Remap instructions file did not exist here: " + file2Find);
                return new List<LinkRemapInstruction>();
            }

            List<LinkRemapInstruction> allInstructions = LinkRemapInstructionUtils.ReadFromFile(file2Find,
                                                                                                    _currentTask.AddToLog);
            if (allInstructions == null)
            {
                log("  There are no instructions (at all) in the file?");
                return new List<LinkRemapInstruction>();
            }

            var uncServerName = "394839439835958498594584958498684858"; // Can't find a better null-test for a string guid, so this.
            // For a UNC absolute target the server name is the text between the leading double
            // backslash and the next backslash. For \\srv\share\x it is srv. Instructions naming
            // that server then apply.
            if (!String.IsNullOrEmpty(absoluteTarget) && absoluteTarget.StartsWith(@"\\"))
            {
                var endServerName = absoluteTarget.IndexOf(@"\", 3);
                uncServerName = absoluteTarget.Substring(2, endServerName - 2); // skip '\\'
            }

            // ReSharper disable StringCompareToIsCultureSpecific - this is not a culture specific operation, we want exact match.
            allInstructions = allInstructions.Where(
                                                i => i.ProjectName == "*" ||
                                                     i.ProjectName.ToUpper() == task.Project.ToUpper() ||
                                                     i.ProjectName.ToUpper() == uncServerName.ToUpper()

                                                ).ToList();
            // ReSharper restore StringCompareToIsCultureSpecific

            log("  Retrieved " + allInstructions.Count + " matching instruction(s) for this situation.");
            if (allInstructions.Count == 0)
                return new List<LinkRemapInstruction>();
            return allInstructions;
        }

        private void stripViewsFromModel(Document newDoc)
        {
            try
            {

                log("  Stripping Views from Model...");
                // The exception list from the task parameters is passed along with the chosen
                // option; the returned count is only logged.
                var strips = RevitUtils.StripViews(newDoc, _stripViews, _stripViewsExceptions);
                log("  Stripping Views from Model... Stripped: " + strips + " - Completed.");
            }
            catch (Exception ex)
            {
                log("  Encountered an error stripping views: " + ex.GetType().Name + ": " + ex.Message);
                log("  Attempting to continue...");
            }
        }

        /// <summary>
        /// Errors are logged with their details and swallowed, so the update continues with the
        /// links left in place.
        /// </summary>
        private void deleteLinks(Document doc)
        {
            try
            {
                log("Delete Links from Model");
                int count = RevitUtils.DeleteLinks(doc);
                log("Deleted " + count + " links(s)...");
            }
            catch (Exception ex)
            {
                log("Problem while deleting links!", ex);
                log("Attempting to continue");
            }
        }

        /// <summary>
        /// Same error handling as link deletion: any failure is logged and the model is saved with
        /// its revisions.
        /// </summary>
        private void deleteRevisions(Document doc)
        {
            try
            {
                log("Delete Revisions from Model");
                int count = RevitUtils.DeleteRevisions(doc);
                log("Deleted " + count + " revision(s)...");
            }
            catch (Exception ex)
            {
                log("Problem while deleting revisions!", ex);
                log("Attempting to continue");
            }
        }

        private void purgeModel(Document doc)
        {
            try
            {
                log("Purging Model...");
                // Per-element purge messages go to the private log; only the total and errors
                // reach the public log.
                int changes = RevitUtils.PurgeUnused(doc, s => log(s, false));
                log("Purged " + changes + " elements from the model.");
            }
            catch (Exception ex)
            {
                log("Error while purging model: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Works on the file path before the model is opened. IFC files and failures both give an
        /// empty list, and ReplaceModel then has no links to reload.
        /// </summary>
        private IList<RemapLinkResult> remapRevitLinks(Task task, string fullFile, List<LinkRemapInstruction> instructions)
        {
            try
            {
                if (fullFile.ToUpper().EndsWith(".IFC"))
                {
                    log("No link remapping for IFC...");
                    return new List<RemapLinkResult>();
                }

                log("  Attempting to remap links of " + fullFile);
                var results = RevitFileDependencies.RemapLinksWithResults(fullFile, instructions);
                int changes = results.Count;
                log("  There were " + changes + " changes made to links in the file...");
                return results;
            }
            catch (Exception ex)
            {
                log("  An error occurred while attempting to remap links: " + ex.GetType().Name + ": " + ex.Message);
            }
            return new List<RemapLinkResult>();
        }

        /// <summary>
        /// Copies the files into a new subfolder of recordLocation named from the current time, to
        /// the second. The root must already exist. Any failure, including a copy onto an existing
        /// file, is logged and appended to the task's error message instead of being thrown.
        /// </summary>
        internal void MakeRecordCopy(Task t, IList<string> files, string recordLocation)
        {
            log("Making record copy location to: " + recordLocation);
            try
            {
                if (!Directory.Exists(recordLocation)) throw new ApplicationException("The specified record location folder doesn't exist: " + recordLocation);
                var targetDir = recordLocation.CombineAndCreate(DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"));
                foreach (var file in files)
                {
                    var targetFileNamePath = Path.Combine(targetDir, Path.GetFileName(file));
                    log("Copying " + Path.GetFileName(file) + " to " + targetDir);
                    File.Copy(file, targetFileNamePath);
                }
            }
            catch (Exception ex)
            {
                log("Error attempting to make record copy: " + ex.GetType().Name + ": " + ex.Message);
                t.ErrorMessage += " Error attempting to make record copy.";
            }
        }

        /// <summary>
        /// Each file is downloaded into tmpFolder and its size logged. The returned array holds the
        /// lower-cased requested names, not the download paths.
        /// </summary>
        internal String[] GetAllFTPFiles(Tasks.FTPClient ftp, String location, String[] filenames, String tmpFolder)
        {
            var files = new List<String>();
            foreach (String filename in filenames)
            {
                log("Downloading " + filename);
                var downloadPath = ftp.DownloadFile(location, filename, tmpFolder);
                var di = new FileInfo(downloadPath);
                log("Downloaded to " + downloadPath + " Size: " + di.Length + " bytes");
                files.Add((filename.ToLower()));
            }
            return files.ToArray();
        }

        /// <summary>
        /// Collects .rvt and .ifc files from the whole tree. Backup copies that end in a dot, four
        /// digits and .rvt, like A.0001.rvt, are excluded.
        /// </summary>
        internal String[] GetAllFiles(String targetFolder)
        {
            var files = new List<String>();

            // Get all Revit files
            var allRvtFiles = Directory.GetFiles(targetFolder, "*.rvt", SearchOption.AllDirectories);
            // Remove all backed up files
            var backupRegex = new Regex(".+\\.[0-9]{4}\\.rvt", RegexOptions.IgnoreCase);
            foreach (var rvtFile in allRvtFiles)
            {
                if (!backupRegex.IsMatch(rvtFile))
                    files.Add(rvtFile);
            }

            // Get all IFC Files
            var allIfcFiles = Directory.GetFiles(targetFolder, "*.ifc", SearchOption.AllDirectories);
            foreach (var ifcFile in allIfcFiles)
            {
                // Append ifc to this list, except where a corresponding rvt is in the list.
                var tempStr = ifcFile.Substring(0, ifcFile.LastIndexOf('.')) + ".rvt";
                if (!files.Contains(tempStr))
                    files.Add(ifcFile);
            }

            return files.ToArray();
        }
        /// <summary>
        /// Empties a folder but leaves the folder itself. Files are deleted first, then subfolders
        /// with the longest paths first, so nested folders go before their parents. Each failure is
        /// logged and the rest go on.
        /// </summary>
        public static void CleanFolder(string folder, ITaskLogger logger)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var s in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                try
                {
                    File.Delete(s);
                }
                catch (Exception ex)
                {
                    logger.Log("Unable to delete file: " + s + " Error: " + ex.GetType().Name + ": " + ex.Message, true);
                }
            foreach (var s in Directory.EnumerateDirectories(folder).OrderByDescending(s => s.Length).ToList())
                try
                {
                    Directory.Delete(s, true);
                }
                catch (Exception ex)
                {
                    logger.Log("Unable to delete subfolder: " + s + " Error: " + ex.GetType().Name + ": " + ex.Message, true);
                }
        }

        /// <summary>
        /// Opens a model from a local file path. A failure is logged in full to the private log and
        /// rethrown as an ApplicationException that names only the file.
        /// </summary>
        public static Document OpenDocument(string fullFile, bool audit, RevitApplication revitApp,
            Action<string, bool> log, string targetType, DetachFromCentralOption detached = DetachFromCentralOption.DetachAndPreserveWorksets, 
            WorksetConfiguration wsConfig = null)
        {
            Document newDoc;
            try
            {
                var extModelPath = new FilePath(fullFile);

                // The file header is read without opening the model, so the detach choice can
                // depend on whether it is workshared.
                var docInfo = BasicFileInfo.Extract(fullFile);
                // defaults open all worksets, RevitServer tasks want all worksets closed.
                var action = DetachFromCentralOption.DoNotDetach;

                                // only detach workshared files.
                if (detached != DetachFromCentralOption.DoNotDetach)
                {
                    if (docInfo.IsWorkshared) action = detached;

                    // Filenames that end in ~\d\d\d\d.rvt, and are workshared need to be detached from central.
                    // see: http://forums.autodesk.com/t5/Revit-Architecture-Forum/Transmitted-Revit-Server-File-Unable-to-complete-the-requested/m-p/5098720#5098720
                    if (docInfo.IsWorkshared && RevitServerUtils.IsTransmitted(fullFile))
                        action = DetachFromCentralOption.ClearTransmittedSaveAsNewCentral;
                }

                log("Opening file: " + fullFile + " with detach from central option: " + action, false);
    
                // Opening as a local owned by another user is allowed. Worksets are all closed
                // unless a configuration is given.
                var opts = new OpenOptions { AllowOpeningLocalByWrongUser = true, DetachFromCentralOption = action, Audit = audit};
                if (wsConfig != null)
                {
                    log("Setting to open model with inputted workset configuration.", false);
                    opts.SetOpenWorksetsConfiguration(wsConfig);
                }
                else
                {
                    log("Setting to open model with all worksets closed.", false);
                    opts.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
                }

                newDoc = revitApp.OpenDocumentFile(extModelPath, opts);
            }
            catch (Exception ex)
            {
                log("Failed to open the document '" + Path.GetFileName(fullFile) + "' in Revit! Details: " + ex.ToString(), false);
                throw new ApplicationException("Failed to open the document '" + Path.GetFileName(fullFile) + "'  in Revit! Details: " + ex.Message);
            }
            return newDoc;
        }

        private void CloseDocument(Document newDoc)
        {
            // Closes without saving. A failed close only logs a warning.
            if (!newDoc.Close(false)) log("  WARNING: Unable to close model?");
        }

        /// <summary>
        /// The flag passed to AddToLog is the reverse of isPublic.
        /// </summary>
        private void log(string msg, bool isPublic = true)
        {
            if (isPublic)
                _currentTask.AddToLog(msg, false); // On the server verbose messages aren't used.
            else
                _currentTask.AddToLog(msg, true); // Private log
        }

        /// <summary>
        /// Writes the exception's type, message, stack trace and first inner exception to the Revit
        /// journal, then a summary to the task log. Nothing is logged at all when there is no Revit
        /// application.
        /// </summary>
        private void log(string msg, Exception ex)
        {
            if (_revitApp == null) return;
            _revitApp.WriteJournalComment("Exception: " + msg, true);
            _revitApp.WriteJournalComment("Exception Info: " + ex.GetType().Name, false);
            _revitApp.WriteJournalComment("Exception Mesage: " + ex.Message, false);
            _revitApp.WriteJournalComment("Stacktrace: " + ex.StackTrace, false);
            if (ex.InnerException != null)
                _revitApp.WriteJournalComment("  ==> Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, false);
            if (_currentTask != null)
            {
                _currentTask.AddToLog("Exception: " + msg + ": " + ex.GetType().Name + ": " + ex.Message, true);
                _currentTask.AddToLog("More information available in " + _revitApp.RecordingJournalFilename, true);
            }
        }

        private DateTime _relinquishStart = DateTime.Now;
        /// <summary>
        /// Called by Revit while the central model is locked during relinquish. It logs the time
        /// since _relinquishStart and returns true each time, so Revit keeps waiting.
        /// </summary>
        public bool ShouldWaitForLockAvailability()
        {
            TimeSpan dur = DateTime.Now - _relinquishStart;
            log("Waiting for Lock Availability... Waiting for: " + dur.ToString());
            return true;
        }
    }
}
