/*
 * Pushes Revit documents into a BIM 360 Docs project as cloud models, then repoints their Revit
 * links at the uploaded copies and publishes them. Both constructors gather project details and
 * call Init, which sets up the project utilities and folder cache and resolves the target folder
 * id; every other member reads those fields. AddOrUpdateModel picks the destination folder,
 * applies the exists-action, saves through BIM360CloudSaveAsUtil and records each model's guid,
 * URN and path in the caller's UploadedBim360Models. UpdateA360ModelLinksAndPublish later reads
 * those records to open each model, reload its top-level links, synchronize, close and publish.
 * Name searches go through GetModelDataByName, which caches one folder listing per project and
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Telsavia.PluginAPI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using DalviVia;
using Clarity.FileAccessor;
using Clarity.FileAccessor.Models;
using Clarity.BIM360Utils.Cache;
using Clarity.BIM360Utils.Validator;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.RevitTaskPlugins.BIM360_Helpers;
using Clarity.SkyScraperApiProxy;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.RevitTaskUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;

namespace Telsavia.RevitTaskPlugins.BIM360_Helpers
{

    internal class UpdateRevitBIM360Docs : IUpdateBIM360
    {
        /// <summary>
        /// Task that supplies parameters, scope, server and logging; log and most messages write
        /// through it, and `?.` guards let logging silently do nothing when it is null.
        /// </summary>
        private Task _currentTask;
        /// <summary>
        /// Empty unless the disk-update constructor sets it to "rvt"; GetModelDataByName passes it
        /// as the file-type content filter for every project search this instance makes.
        /// </summary>
        private readonly string _filterByFileContent = "";
        private RevitApplication _revitApp;
        /// <summary>
        /// Default destination folder built in Init; its Id seeds per-file folder resolution and
        /// its Id/Name scope link and existing-model searches.
        /// </summary>
        private IFileAccessorFolderDetails _targetFolderDetails;
        /// <summary>
        /// Chosen action when a same-named model already exists at the destination; DeleteFile
        /// refuses to delete unless this is FE_DELETE, and RenameFile only logs its rename message
        /// when it is not.
        /// </summary>
        private eFileExistsAction _actionIfFileExists;
        /// <summary>
        /// Project details shared by all calls; AddOrUpdateModel may replace its Guid with the
        /// project guid read back from a saved document, and later link paths use that replaced
        /// value.
        /// </summary>
        private BIM360ProjectAndFolderDetails _toProjectDetails;

        /// <summary>
        /// This determines the action if the file already exists in BIM360
        /// </summary>
        public enum eFileExistsAction
        {
            /// <summary>
            /// We'll not publish the model to the cloud
            /// </summary>
            FE_SKIP = 0,
            /// <summary>
            /// We will delete the existing file in the BIM360 project
            /// </summary>
            FE_DELETE = 1,
            /// <summary>
            /// We will rename the created cloud model
            /// </summary>
            FE_RENAME = 2
        };
        /// <summary>
        /// Must be assigned before Init runs, because Init hands this field to the folder cache;
        /// the first constructor sets it first and the second builds it before calling Init.
        /// </summary>
        private BIM360Api _bim360Api;
        /// <summary>
        /// Resolves folder paths to folder ids within the project; both Init and
        /// getOrCreateFolderPathFromFile go through it.
        /// </summary>
        private BIM360CreateFolderCache _folderCacheAndCreate;
        private BIM360DocsProjectUtilsNew _bim360ProjectUtils;

        #region "BIM360 Docs Project Initalization"
        /// <summary>
        /// Sets the shared fields in a fixed order: project utilities, project guid, folder cache,
        /// target folder, then validation. Throws when a project-scoped task cannot resolve its
        /// destination folder or when validateProject rejects the details.
        /// </summary>
        public void Init(Task t, RevitApplication revitApp, BIM360ProjectAndFolderDetails toProjectDetails, IDictionary<string, IProjectFileAccessor> projectFileAccessor, eFileExistsAction actionIfFileExists, bool revitFilesOnly)
        {

            _currentTask = t;
            _revitApp = revitApp;
            // Created first because the guid lookup below and the Initialize call both rely on it
            // being ready.
            _bim360ProjectUtils = new BIM360DocsProjectUtilsNew(revitApp, t.TaskLogger, true,t.GetParameterBool("EnableVerboseLoggingOfRequestApis", false));

            /* Try to resolve a guid from Collaboration For Revit, if the config doesn't have it and there is a shared model openned already. */
            if (string.IsNullOrEmpty(toProjectDetails.Guid))
            {
                log("No Project Guid, looking up via reflection", false);
                BIM360ProjectGuidLookup projectGuidLookup = new BIM360ProjectGuidLookup(_revitApp, (m) =>
                {
                    log(m, true);
                },new HubInfo(){ Name=toProjectDetails.HubName, Id=toProjectDetails.HubId});
                // When the lookup fails the Guid stays empty and setup continues; the cloud save
                // then depends on the derived project guid, and link updates build paths with
                // Guid.Empty as the project guid.
                if (!projectGuidLookup.GetBIM360ProjectGUIDViaReflection(toProjectDetails.Name, toProjectDetails.Id, out var projectGuid))
                {                    
                    log($"Unable to find Project guid for {toProjectDetails.Name}.  Please add one file to the project so the project is initialized in BIM360", false);
                }
                else
                {
                    toProjectDetails.Guid = projectGuid;
                    log($"Project Guid Acquired with Reflection={toProjectDetails.Guid}", false);
                }
            }

            // Runs after the guid lookup so the utilities see the resolved guid, if any.
            _bim360ProjectUtils.Initialize(toProjectDetails, _currentTask.Server, _currentTask.GetClarityProjectId(), revitFilesOnly);
            _toProjectDetails = toProjectDetails;
            _actionIfFileExists = actionIfFileExists;

            // Built from the _bim360Api field, so it is null here unless the constructor assigned
            // the field before calling Init. The callback ignores the incoming flag and always
            // logs with toScreen true.
            _folderCacheAndCreate = new BIM360CreateFolderCache(_bim360Api, _toProjectDetails.createBIM360ProjectNoRoot(),(m,b) =>
            {
                this.log(m, true);
            });
            // For non-MODEL tasks a single destination folder is required up front; MODEL tasks
            // resolve folders per file later in getOrCreateFolderPathFromFile, so an empty id is
            // tolerated in that branch.
            if (t.Scope != Task.TaskScopeEnum.MODEL)
            {
                string folderPath = _toProjectDetails.FirstFolder;
                string folderId = _toProjectDetails.FolderId;
                _targetFolderDetails = new Clarity.FileAccessor.Models.FileAccessorFolderDetails() { Name = folderPath };
 
                // The configured id wins; only when it is missing and a folder path exists is the
                // path looked up through the cache, with its flag false unlike the MODEL branch.
                if (string.IsNullOrEmpty(folderId) && !string.IsNullOrEmpty(folderPath))
                {
                    log($"Getting folder id for the destination folder {_toProjectDetails.FirstFolder}", false);
                    folderId = _folderCacheAndCreate.GetFolderId(_toProjectDetails.FirstFolder, false);
                }
                // Covers both a failed lookup and a configuration with neither id nor path, so a
                // project-scoped task stops here instead of uploading to an unknown place.
                if (string.IsNullOrEmpty(folderId))
                {
                    throw new ApplicationException($"Unable to find the folder path '{folderPath}' in the BIM360 Docs Project {_toProjectDetails.Name}");
                }
                _targetFolderDetails.Id = folderId;
                _targetFolderDetails.Name = folderPath;
                log($"Target Folders Information In Project Based Task: Retrieved Collaboration for Revit Name (input): {_targetFolderDetails.Name}, Id: {_targetFolderDetails.Id}", true);
            }
            else
            {
                log($"Getting folder id for the destination folder {_toProjectDetails.FirstFolder}", false);
                // No emptiness check follows here; an empty id in MODEL scope is caught later when
                // getOrCreateFolderPathFromFile falls back to this value and throws.
                string folderId = _folderCacheAndCreate.GetFolderId(_toProjectDetails.FirstFolder, true);
                _targetFolderDetails = new Clarity.FileAccessor.Models.FileAccessorFolderDetails() { Name = _toProjectDetails.FirstFolder, Id = folderId };
                log($"Target Folders Information In Project Based Task: Retrieved Collaboration for Revit Name (lookup): {_targetFolderDetails.Name}, Id: {_targetFolderDetails.Id}", true);
            }

            // Its return value is ignored; it throws when the project id is empty or when a
            // non-MODEL target folder has neither id nor name.
            validateProject();
        }
        #endregion
        /// <summary>
        /// Whole folder listings keyed as project id, "__", then the folder id, else folder name,
        /// else "Root"; for example project "p1" and folder id "f9" give "p1__f9". The shown code
        /// only adds entries, so a listing fetched once is reused for every later lookup in that
        /// folder for the life of this object.
        /// </summary>
        private ConcurrentDictionary<string, IList<SkyScraperApiModel>> _modelCache = new ConcurrentDictionary<string, IList<SkyScraperApiModel>>();

        #region "Constructor"
        /// <summary>
        /// Uses a caller-supplied API client, stored before Init so the folder cache receives it.
        /// The first log uses the default toScreen of true and omits guids; the second goes to the
        /// log only and includes them.
        /// </summary>
        public UpdateRevitBIM360Docs(Task t, RevitApplication revitApp, BIM360ProjectAndFolderDetails toProjectDetails, IDictionary<string, IProjectFileAccessor> projectFileAccessor, eFileExistsAction actionIfFileExists, bool revitFilesOnly,BIM360Api  bim360Api)
        {
            _bim360Api = bim360Api;
            Init(t, revitApp, toProjectDetails, projectFileAccessor, actionIfFileExists, revitFilesOnly);
            log($"BIM360 Migrate: Retrieved Collaboration for Revit Project: {_toProjectDetails.Name}, Region: {_toProjectDetails.Region}");
            log($"BIM360 Migrate: Retrieved Collaboration for Revit Project: {_toProjectDetails.Name}(Guid: {_toProjectDetails.Guid} Derived: {_toProjectDetails.GuidDerived}, Region: {_toProjectDetails.Region})", false);
        }

        /// <summary>
        /// Builds everything from task parameters: an OAuth-backed API client, project details with
        /// folder paths, and the exists-action. It then restricts uploads to Revit files and
        /// searches to "rvt" content.
        /// </summary>
        public UpdateRevitBIM360Docs(Task t, IDictionary<string, IProjectFileAccessor> projectFileAccessor, RevitApplication revitApp)
        {
            _currentTask = t;
            _revitApp = revitApp;
            // Client is created before Init so the folder cache and later model searches share it;
            // verbose request logging follows the same task parameter that Init gives the
            // utilities.
            _bim360Api = new BIM360Api(OAuthFATokenAccess.Get(_currentTask.Server, (string msg, bool toScreen) => { t.AddToLog(msg, toScreen); }, _currentTask.GetClarityProjectId(), "BIM360"))
            {
                DefaultLogFunction = _currentTask.AddToLog,
                EnableVerboseLoggingOfRequestApis = t.GetParameterBool("EnableVerboseLoggingOfRequestApis", false)
            };

            BIM360ProjectAndFolderDetails pd = BIM360ProjectAndFolderDetails.createFromTaskParameters(t, BIM360ProjectDetailsParameterOverrides.Create());
            // Same reflection lookup Init performs; when it succeeds here pd.Guid is set, so Init
            // skips its own lookup.
            if (string.IsNullOrEmpty(pd.Guid))
            {
                log("No Project Guid, looking up via reflection", true);
                BIM360ProjectGuidLookup projectGuidLookup = new BIM360ProjectGuidLookup(_revitApp, (m) =>
                 {
                     log(m,true);
                 }, new HubInfo() { Name = pd.HubName, Id = pd.HubId });
                if (!projectGuidLookup.GetBIM360ProjectGUIDViaReflection(pd.Name, pd.Id, out var projectGuid))
                {
                    
                    log($"Unable to find Project guid for {pd.Name}.  Please add one file to the project so the project is initialized in BIM360", true);
                }
                else
                {
                    pd.Guid = projectGuid;
                    log($"Project Guid Acquired with Reflection={pd.Guid}", true);
                }

            }
            /// folder details now support multiple folders.
            /// The UpdateRevitBIM360Docs is shared with Syncing files to BIM360
            /// The pre 10791 syncing task only has 1 folder to transfer the file into
            /// At the time of implementation a destination only allows for 1 folder.
            /// BIM360FolderPath --> BIM360FolderPathAsList

            pd.AddFolderPaths(t, "To Folder");

            // "DELETE IF EXISTS" true gives FE_DELETE, otherwise FE_RENAME; this constructor never
            // selects FE_SKIP.
            eFileExistsAction a = (TaskParameterUtilities.GetTaskParameterBool(t, "DELETE IF EXISTS", false)) ? eFileExistsAction.FE_DELETE : eFileExistsAction.FE_RENAME;
            Init(t, revitApp, pd, projectFileAccessor, a, true);
            log($"Update Revit Model From Disk: Retrieved Collaboration for Revit Project: {_toProjectDetails.Name}(Guid: {_toProjectDetails.Guid} Derived: {_toProjectDetails.GuidDerived}, Region: {_toProjectDetails.Region})", false);
            log($"Update Revit Model From Disk: Retrieved Collaboration for Revit Project: {_toProjectDetails.Name}, Region: {_toProjectDetails.Region}");

            // Assigned after Init, which runs no model searches, so every search made through this
            // instance carries the "rvt" filter.
            _filterByFileContent = "rvt";
        }
        #endregion

        #region "Upload Files Into The Project"",
        /// <summary>
        /// Uploads a file from disk without a Revit document. With fileExists false it uploads
        /// directly; with true it first deletes the existing model only under FE_DELETE. Any other
        /// action throws inside the try and becomes a logged false.
        /// </summary>
        public bool AddOrUpdatePublishedModel(string filenameOnDisk, string destinationFolder, string folderId, bool fileExists = false)
        {
            string fileName = System.IO.Path.GetFileName(filenameOnDisk);
            try
            {
                /// we don't do any new structure logic here.  The files are placed into the exact folder structure.
                if (fileExists)
                {
                    if (_actionIfFileExists == eFileExistsAction.FE_DELETE)
                    {
                        _currentTask?.AddToLog($"File Exists {fileName}. Deleting...");
                        // The existing model is matched by the disk file's name inside the given
                        // folder; a failed delete stops the upload so no duplicate name is
                        // created.
                        if (!DeleteFile(filenameOnDisk, new FileAccessorFolderDetails()
                        {
                            Name = destinationFolder,
                            Id = folderId
                        }))
                        {
                            _currentTask?.AddToLog($"Unable to delete the existing file: {System.IO.Path.Combine(destinationFolder, fileName)}");
                            return false;
                        }
                    }
                    else
                    {
                        throw new ApplicationException($"File Exists but unrecognized action {_actionIfFileExists}!");
                    }

                }

                _currentTask?.AddToLog($"Uploading {fileName} as published model");
                // The utilities' upload result becomes this method's result.
                return _bim360ProjectUtils.UploadModel(filenameOnDisk, destinationFolder, folderId);
            }
            catch (Exception e)
            {
                log($"Error uploading published model : {filenameOnDisk}. Details: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Saves an open document to a known folder id and records the result in uploadedModels
        /// under the fileName argument as passed. Returns false when the document is zipped, the
        /// save fails or any exception occurs, logging each case.
        /// </summary>
        public bool AddOrUpdateModel(string folderId, string folderName, string fileName, Autodesk.Revit.DB.Document docToPush,  WorkSetManager worksetManager,
         UploadedBim360Models uploadedModels)
        { 
            // A zipped model is refused before any save is tried; isZip logs the reason.
            if (isZip(docToPush.PathName)) { return false; }
            string fileNameOnCloud = System.IO.Path.GetFileName(fileName);
            try
            {
                /// we don't do any new structure logic here.  The files are placed into the exact folder structure.
                 Guid guidToCloudMdl = Guid.Empty;
                if (docToPush == null)
                {
                    throw new ApplicationException("No document to push!");
                }
                // Worksharing is requested when the workset manager reports the document as
                // workshared; saveAsCloudModel2020Plus also enables it when the task parameter
                // asks for cloud worksharing.
                if (!saveAsCloudModel2020Plus(docToPush, new FileAccessorFolderDetails()
                {
                    Id = folderId,
                    Name=folderName
                }, fileNameOnCloud, (worksetManager != null && worksetManager.IsWorkshared)))
                {
                    return false;
                }
                /// To be backwards compatible with 2020+, it is important to 
                /// recreate the worksets after the model is pushed into the cloud.
                if ((worksetManager != null && worksetManager.IsWorkshared))
                {
                    // Runs only after a successful save, against the same document that now lives
                    // in the cloud.
                    worksetManager.RecreateWorksets(docToPush);
                }
                // getModelGuid throws when it cannot find a guid, which the outer catch turns into
                // a logged false.
                guidToCloudMdl = getModelGuid(docToPush);
                if (guidToCloudMdl == Guid.Empty)
                {
                    _currentTask?.AddToLog($"Failed to save into BIM360Docs.  Unique id not returned when uploading BIM360Docs file:  {fileName}", false);
                    return false;
                }

                _currentTask?.AddToLog($"Successfully Added BIM360Docs cloud model: {fileName} - {guidToCloudMdl}.", false);
                // Guid and URN are keyed by the fileName argument; UpdateA360ModelLinksAndPublish
                // later looks files up by the same names, so callers must use matching strings in
                // both places.
                uploadedModels.AddOrReplaceFileGuid(fileName, guidToCloudMdl);
                uploadedModels.AddOrReplaceFileUrn(fileName, docToPush.GetCloudModelUrn());

                /// record what we think the project id should be
                try
                {
                    // A failure anywhere in this block is only logged; the save still counts as
                    // successful.
                    uploadedModels.AddOrReplaceFilePath(fileName, docToPush.GetCloudModelPath());
                    // The project guid read from the saved document replaces the configured one
                    // when they differ, so later cloud link paths use the guid the service
                    // actually assigned.
                    if (_toProjectDetails.Guid != docToPush.GetCloudModelPath().GetProjectGUID().ToString())
                    {
                        _currentTask?.AddToLog($"Replacing old project guid: {_toProjectDetails.Guid} with one found in document: {docToPush.GetCloudModelPath().GetProjectGUID()}.", false);
                        _toProjectDetails.ReplaceGuid(docToPush.GetCloudModelPath().GetProjectGUID().ToString());
                    }
                }
                catch (Exception e)
                {
                    _currentTask?.AddToLog($"Unable to acquire model path from api: {fileName} : {e.Message}. Using guid.", false);
                }

                return true;
            }
            catch (Exception e)
            {
                _currentTask?.AddToLog($"Exception adding BIM360 cloud model:  {fileNameOnCloud}. Exception: {e.ToString()}", false);
            }
            return false;
        }

        /// <summary>
        /// Higher-level upload: resolves the destination folder for the file, applies the
        /// exists-action, calls the folder-id overload, then passes the old and new URN and model
        /// guid to ProjectTaskModels.UpdateTargetsWithNewInfo. Folder lookup, delete and rename
        /// failures throw and end up as a logged false.
        /// </summary>
        public bool AddOrUpdateModel(string filename, Autodesk.Revit.DB.Document docToPush, WorkSetManager worksetManager,
            UploadedBim360Models uploadedModels)
        {
            if (isZip(docToPush.PathName)) { return false; }
            // Starts as the target folder id; getOrCreateFolderPathFromFile may overwrite it
            // through its ref parameter.
            string folderId = _targetFolderDetails?.Id;
            string fileNameOnCloud = System.IO.Path.GetFileName(filename);
            // Drops a trailing ".IFC" of any case, e.g. "Tower.ifc" becomes "Tower"; this value
            // feeds only the messages here, while the inner overload derives its own name from
            // filename.
            if (fileNameOnCloud.ToUpper().EndsWith(".IFC"))
            {
                fileNameOnCloud = fileNameOnCloud.Substring(0, fileNameOnCloud.Length - 4);
            }
            try
            {
                // Returns the folder sub-path relative to the project or target folder, not the
                // combined path, and throws when no folder id can be found.
                string folderPath = getOrCreateFolderPathFromFile(filename, _targetFolderDetails?.Name,ref folderId);


                FileAccessorModelData fileAccessorModel = null;
                // MODEL scope always takes the existing-model branch without a search, leaving
                // fileAccessorModel null; other scopes search, and a hit fills fileAccessorModel
                // for the URN update below.
                if (_currentTask.Scope == Task.TaskScopeEnum.MODEL || FileExistsInt(filename, folderId, folderPath, out fileAccessorModel))
                {
                    log($"Add/Replace Existing Model : {fileNameOnCloud} to BIM360 Path {folderPath} ({folderId})", false);

                    bool bFileDeleted = false;
                    string renamedFile = null;

                    switch (_actionIfFileExists)
                    {
                        // Nothing is uploaded and the method returns false.
                        case eFileExistsAction.FE_SKIP:
                            _currentTask?.AddToLog($"Model {fileNameOnCloud}' in the BIM360 Docs Project ");
                            return false;
                        // A failed delete is fatal only if the model can still be found; in MODEL
                        // scope, where no existing model may exist at all, a failed delete lets
                        // the upload continue.
                        case eFileExistsAction.FE_DELETE:
                            bFileDeleted = DeleteFile(filename, new FileAccessorFolderDetails()
                            {
                                Id = folderId,
                                Name = folderPath
                            });
                            FileAccessorModelData fileData = null;
                            if (!bFileDeleted && FileExistsInt(filename, folderId, folderPath, out fileData))
                            {
                                throw new ClarityException(
                                    $"Unable to delete model '{fileNameOnCloud}' in project.",
                                    ClarityErrorCode.BIM360_DeleteFailed);
                            }
                            break;
                        // The existing model stays in place; the new upload goes in under a dated
                        // name such as "Tower_yyyyMMdd.rvt". filename becomes a bare file name
                        // without its directory, and uploadedModels records the model under that
                        // new name.
                        case eFileExistsAction.FE_RENAME:
                            renamedFile = RenameFile(filename, folderPath, folderId);
                            if (string.IsNullOrEmpty(renamedFile))
                            {
                                throw new ClarityException(
                                    $"Unable to rename model '{fileNameOnCloud}' in project.",
                                    ClarityErrorCode.BIM360_DeleteFailed);
                            }
                            filename = renamedFile;
                            break;

                    }
                    // Picks the log label: a delete wins, then a rename, otherwise the model was
                    // found and left as is.
                    string action = (bFileDeleted) ? "Deleted Existing" : (renamedFile != null) ? "Renamed Existing" : "Found Existing";

                    _currentTask?.AddToLog($" => Add/Replace Existing Model : {fileNameOnCloud} - With Action: {action}");
                }
                else
                {
                    _currentTask?.AddToLog($"Add New Model : {filename}");
                    log($"Add NEW Model : {filename} to BIM360 Path {folderPath} ({folderId})", false);
                }

                // Receives the possibly renamed filename and the resolved folder id and path.
                bool b = AddOrUpdateModel(folderId, folderPath, filename, docToPush, worksetManager, uploadedModels);

                // Runs only after a successful save, because the new URN and model guid are read
                // from the saved document.
                if (b)  //  need to update guid in concat targets.
                {
                    log("Attempting to update the Clarity information about the model URN/Guid", false);
                    string newUrn = docToPush.GetCloudModelUrn();
                    Guid cloudMdlGuid = docToPush.GetCloudModelPath().GetModelGUID();
                    // The old URN comes from the model found at the destination when there was
                    // one, otherwise from the task's ModelExternalId parameter, defaulting to
                    // empty.
                    string oldUrn = fileAccessorModel != null ? fileAccessorModel.Urn : _currentTask.GetParameterValue("Clarity.ModelExternalId", "");
                    var rtn = ProjectTaskModels.UpdateTargetsWithNewInfo(_currentTask, oldUrn, newUrn, cloudMdlGuid.ToString());
                    log($"Update of Clarity information about the model URN/Guid {(rtn ? "succeeded" : "failed")}", false);

                }
                return b;
            }
            catch (Exception e)
            {
                _currentTask?.AddToLog($"Exception uploading file:  {filename}" + $"Exception: {e.ToString()}", false);
            }

            return false;
        }


        #endregion

        #region "Update Linked Files After Upload"
        /// <summary>
        /// Runs after all uploads: for each file recorded in uploadedModels it opens the cloud
        /// copy, reloads each top-level Revit link against a cloud reference, synchronizes when
        /// links changed, closes, releases the connector mutex and publishes. The returned count
        /// covers only documents that failed to open as null; link, sync and publish errors are
        /// logged but not counted.
        /// </summary>
        public int UpdateA360ModelLinksAndPublish(string[] files, string errMsg, UploadedBim360Models uploadedModels)
        {

            /// All the files in this task have been uploaded into the cloud.  
            /// We will do this linking update in the proper project, folder selected (or all projects, root folder)
            /// We will not resolve links in places not uploaded. We will not resolve in DWF or IFC files obviously.
            /// We call it Phase 2, but it should really be Stage 1 of phase
            /// Phase one is uploading the target file locally to this Task's THISDEVICE area (or cluster)
            /// Stage 1. OPEN LOCALLY but resolving from the cloud.  Update the links to all the other 'consumed' models (latest of course) - 
            /// The models will be either consumed or part of the upload task. If not one of the two, the link will not be updated.
            /// Of course we need the consumption URN and the cloud model guid.
            /// Stage 2. Once complete, we will sync back to the central model (cloud), and release the mutexes
            /// Stage 3. We announce the file through publish again. We need to holddown publish so that the project knows to add a new version of the model.
            if (!uploadedModels.HasUpdatedModels)
            {
                errMsg = "No uploaded cloud models found.";

                // Nothing was uploaded, so no file is opened and zero failures are reported.
                return 0;
            }

            log("Refreshing file accessor cache.", false);

            log("***** Phase 2 -- Stage 1 Find and Update Links  *****");
            _bim360ProjectUtils.RefreshBIM360FileAccessorCache(true, false);
            // Empty configured guid yields Guid.Empty; a non-empty value that is not a guid makes
            // the Guid constructor throw here, outside any try, ending the whole pass.
            Guid projDocGUID = Guid.Empty;
            if (!string.IsNullOrEmpty(_toProjectDetails.Guid))
            {
                projDocGUID = new Guid(_toProjectDetails.Guid);
            }
            log("Reassociating links to files located in BIM360 project", false);
            log($"Reassociating links to files located in BIM360 project {projDocGUID}");
            log($"Total files to re-link: {files.Length}");

            int fails = 0;
            int fileNumber = 0;

            // May return null; the `?.` below then leaves desktopConnectorOk null and no warning
            // is logged.
            DesktopConnectorManager dtmgr = DesktopConnectorManager.Factory.getTaskExecuteDesktopConnectorMgr(
                _currentTask.TargetType,
                ReadTaskConfig.Read("ClarityRevitTaskServer.dll.config", "DesktopConnectorChecks", true),
                (msg, toScreen) =>
                {
                    _currentTask.AddToLog(msg, toScreen);
                }
            );
            bool? desktopConnectorOk = dtmgr?.PrepareToOpenDocument();
            // Only an explicit false warns, and the pass continues either way.
            if (desktopConnectorOk.HasValue && !desktopConnectorOk.Value)
            {
                _currentTask?.AddToLog($"Unable to launch a valid desktop connector instance for {WindowsIdentity.GetCurrent().Name}. BIM360 links might not resolve correctly.");
            }

            // Copy of the target folder used to scope link and existing-model searches; null when
            // there is no target folder.
            IFileAccessorFolderDetails folderDetails = (_targetFolderDetails != null) ? new FileAccessorFolderDetails()
            {
                Id = _targetFolderDetails.Id,
                Name = _targetFolderDetails.Name
            }:null;

            foreach (string fileName in files)
            {
                fileNumber++;

                // Files that were never recorded as uploaded are skipped before any document is
                // opened.
                if (!uploadedModels.GetCloudFileId(fileName, out var cloudFileGuid))
                {
                    log($"[{fileNumber}/{files.Length}] File {Path.GetFileName(fileName)} not found to update BIM360 links. Skipping.");
                    continue;
                }

                log($"[{fileNumber}/{files.Length}] Updating Links in {fileName}{Environment.NewLine}");
                
                // The lookup key is the uppercased full path when the records were saved with full
                // names, otherwise the uppercased file name; the cloud path is built from region,
                // project guid and the recorded file guid.
                ModelPath uploadFilePath = uploadedModels.GetUpdatedFilePath((uploadedModels.SavedFullFilename) ? fileName.ToUpper() : System.IO.Path.GetFileName(fileName).ToUpper(), _toProjectDetails.Region, projDocGUID, cloudFileGuid);
                if (uploadFilePath == null)
                {
                    log($"[{fileNumber}/{files.Length}] Unable to find cloud model path for linked file: {Path.GetFileName(fileName)}. Skipping.");
                    continue;
                }

                Document doc = null;
                IList<string> changedLinks = new List<string>();
                IList<string> failedLinks = new List<string>();
                string selfUrn = null;

                try
                {
                    /// Regardless of this active project, the document opened could be anywhere. 
                    doc = _revitApp.OpenDocumentFile(uploadFilePath, new OpenOptions());
                    if (doc == null)
                    {
                        log($"Unable to open BIM360 Docs document to update links :{fileName}");
                        fails++;
                        // continue inside the try still runs the finally block below, but skips
                        // the mutex release and publish steps for this file.
                        continue;
                    }

                    /// ignore revit-link nested links here.
                    IEnumerable<Element> revitLinks = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RvtLinks);
                    if (revitLinks == null || revitLinks.Count() == 0)
                    {
                        log($"No linked elements to update in {Path.GetFileName(fileName)}. Skipping...", false);
                        // A document without links goes through the finally block but, because of
                        // continue, is neither published nor followed by a mutex release.
                        continue;
                    }
                    // Captured only once the document has links; stage 3 publishes with this URN
                    // and falls back to a name search when it is still null.
                    selfUrn = doc.GetCloudModelUrn();

                    int li = 0;
                    foreach (Element elem in revitLinks)
                    {
                        if (elem is RevitLinkType)
                        {
                            li++;
                            log($" => Update Link [{li}]: {elem.Name} link is being processed");
                            RevitLinkType ret = elem as RevitLinkType;
                            // Nested links belong to another linked model, so only links placed
                            // directly in this document are reloaded.
                            if (ret != null && ret.IsNestedLink)
                            {
                                log($" => Update Link [{li}]: {elem.Name} is a nested link. Skipping....");
                                continue;
                            }
                            try
                            {

                                Guid linkedFileGuid = Guid.Empty;
                                string linkedFileDmUrn = "";
                                // Models uploaded in this task are matched first by the link
                                // element's name; only when that fails is the project searched.
                                if (uploadedModels.GetCloudFileIdAndUrn(elem.Name, ref linkedFileGuid, ref linkedFileDmUrn))
                                {
                                    log($" => Update Link [{li}]: Found Linked Model {elem.Name} (In Task Set Of Files) ");
                                }
                                else
                                {
                                    log($" => Update Link [{li}]: Using Autodesk Data Management API to Search for Model {elem.Name}");
                                    FileAccessorModelData linkedModelResult = findLinkedModel(elem.Name, folderDetails != null && folderDetails.IsSharedConsumed(), folderDetails);
                                    if (linkedModelResult != null)
                                    {
                                        linkedFileDmUrn = linkedModelResult.Urn;

                                        // A result whose guid does not parse leaves linkedFileGuid
                                        // empty, which the check below turns into a failed link.
                                        if (Guid.TryParse(linkedModelResult.Guid, out linkedFileGuid) && !string.IsNullOrEmpty(linkedFileDmUrn))
                                        {
                                            log($" => Update Link [{li}]: Found {elem.Name} linked file in API Search Results data:{linkedFileGuid}, {linkedFileDmUrn}");
                                        }
                                        else
                                        {
                                            log($" => Update Link [{li}]: NOT FOUND Linked Model {elem.Name} in API Search Results");
                                        }
                                    }
                                    else
                                    {
                                        log($" =>  Update Link [{li}]: NOT FOUND Linked Model {elem.Name} in any API Search. Link will not be updated");
                                    } 
                                }

                                // Both checks throw into the catch below, which records the link
                                // as failed instead of aborting the document.
                                if (linkedFileGuid.Equals(Guid.Empty))
                                {
                                    throw new ApplicationException($"Linked Model {elem.Name} found in project has an empty model guid. Skipping...");
                                }

                                if (string.IsNullOrEmpty(linkedFileDmUrn))
                                {
                                    throw new ApplicationException($"Linked Model {elem.Name} found in project has an empty urn. Skipping...");
                                }


                                log($"Update Link [{li}]: Updating Revit Link: {elem.Name} in file: {Path.GetFileName(fileName)} in region {_toProjectDetails.Region}{Environment.NewLine}", false);
                                var refDictionary = new Dictionary<string, string>
                                {
                                    /// These are the only three required inputs to create a proper ServerDocumentState10 object
                                    {"ForgeDmItemUrn",
                                        linkedFileDmUrn },
                                    { "ForgeDmProjectId",
                                        _toProjectDetails.Id.ToString() },

                                    /// saving the model guid and project guid in the Path below is just more consistent, the model path and URN will often not match the guid outside the datamanagement.  

                                    {"LinkedModelProjectId",
                                        projDocGUID.ToString() },
                                    {"LinkedModelModelId",
                                        linkedFileGuid.ToString() },
                                    {"LinkedModelRegion",
                                        _toProjectDetails.Region }
                                };
                                // Writes each key/value of the reference data to the log only.
                                refDictionary.OutputDictionary(m => this.log(m, false));

                                // Looked up again for every link; an empty result is not checked
                                // here and goes straight into the reference.
                                Guid serverId = GetServerId();

                                // Get a constructor for CloudPath that has a Guid and a ProjectModelGuids
                                var cloudPathConstructor = typeof(
                                    Autodesk.Revit.ApplicationServices.Application)
                                        .Assembly
                                        .GetType("Autodesk.Revit.DB.CloudPath")
                                        .GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
                                        .FirstOrDefault(c => c.GetParameters().Count() == 4);

                                log($" => Update Link [{li}]: Creating model path for link: {elem.Name}", false);
                                WorksetConfiguration ops = null;
                                // Built from the region, the project guid and the linked model
                                // guid; its user-visible form becomes the path stored in the
                                // reference.
                                var cloudPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(_toProjectDetails.Region, projDocGUID, linkedFileGuid);
                                log($" => Update Link [{li}]: Reloading model Link:  {elem.Name}", false);
                                var newref = new Autodesk.Revit.DB.ExternalResourceReference(serverId,
                                    refDictionary,
                                    "",
                                    ModelPathUtils.ConvertModelPathToUserVisiblePath(cloudPath)
                                );

                                (elem as RevitLinkType).LoadFrom(newref, ops);
                                log($" => Update Link [{li}]: Success");
                                // Only successfully reloaded links count toward the sync decision
                                // in stage 2.
                                changedLinks.Add(elem.Name);
                            }
                            catch (Exception ex)
                            {
                                log($" => Update Link [{li}]: Error updating link {elem.Name}: {ex.GetType()} : {ex.Message}");
                                log($"{li} Exception updating link {elem.Name}: {ex.GetType()} : {ex.Message}");
                                failedLinks.Add(elem.Name);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    log($"Error updating BIM360 links in {Path.GetFileNameWithoutExtension(fileName)}.  Exception: {e}", false);
                }
                finally
                {
                    // Runs for every file that reached the try, whether or not its links were
                    // processed, so each opened document is closed.
                    try
                    {
                        log($"***** Phase 2 Stage 2 Sync to Central [{fileNumber}/{files.Length} - {Path.GetFileNameWithoutExtension(fileName)}] *****");
                        TransactWithCentralOptions twcOptions = new TransactWithCentralOptions();

                        SynchronizeWithCentralOptions syncOptions = new SynchronizeWithCentralOptions();
                        /// Abandon all the changes we had to make on our tiny machine with a cached copy.
                        RelinquishOptions reop = new RelinquishOptions(true);
                        syncOptions.SetRelinquishOptions(reop);
                        if (changedLinks.Count > 0)
                        {
                            if (failedLinks.Count > 0)
                            {
                                log($"{failedLinks.Count } links failed to update! Successfully updated {changedLinks.Count} links in document '{Path.GetFileName(fileName)}' : {string.Join(",", changedLinks)}. Failed to update: {string.Join(",", failedLinks)}", false);
                            }
                            else
                            {
                                string msg = string.Join("\n  - ", changedLinks);
                                log($"Changed {changedLinks.Count} links in document '{Path.GetFileName(fileName)}':\n  - {msg}", false);
                            }
                        }
                        else
                        {
                            log($"No elements changed in document: {Path.GetFileName(fileName)}", false);
                        }
                        // Sync happens only for a workshared document with at least one changed
                        // link; a non-workshared document is closed below without saving, so its
                        // reloaded links are not kept.
                        if (doc.IsWorkshared && changedLinks.Count > 0)
                        {
                            doc.SynchronizeWithCentral(twcOptions, syncOptions);
                        }
                        // Close(false) closes without saving local changes; a false result is only
                        // logged.
                        if (!doc.Close(false))
                        {
                            log("  WARNING: Unable to close model?", false);
                        }
                    }
                    catch (Exception e)
                    {
                        log($"Revit file could not be synchronized with central after link update: {Path.GetFileName(fileName)} EXCEPTION ERROR: {e.Message}");
                    }
                }

                /// finish releasing the file mutex
                if (dtmgr != null)
                {
                    dtmgr.releaseMutex();
                }

                log($"***** Phase 2 Stage 3 Publish changes to Autodesk [{fileNumber}/{files.Length}] - {Path.GetFileNameWithoutExtension(fileName)} *****");
                /// PART (3)
                /// finally publish the model changes to the autodesk data manager
                try
                {
                    /// This should occur only if the sync occurred successfully
                    if (string.IsNullOrEmpty(selfUrn))
                    {
                        log($"No current document urn for {fileName} .  Legacy publish.");
                        string oldUrn = "";
                        FileAccessorModelData md = getExistingModel(fileName, folderDetails != null && folderDetails.IsSharedConsumed(), folderDetails);
                        if (md != null)
                        {
                            oldUrn = md.Urn;
                        }
                        if (!string.IsNullOrEmpty(oldUrn))
                        {
                            log($"Old urn from lookup: {oldUrn}", false);
                            _bim360ProjectUtils.PublishModel(Path.GetFileName(fileName), cloudFileGuid.ToString(), oldUrn, true, false, false);
                        }
                    }
                    else
                    {
                        // Publishes under the file name with the recorded cloud guid and the
                        // document's own URN.
                        _bim360ProjectUtils.PublishModel(Path.GetFileName(fileName), cloudFileGuid.ToString(), selfUrn, true, false, false);
                    }

                    log($"Publish Model latest version completed", false);

                }
                catch (Exception e)
                {
                    log($"Error publishing model [{fileNumber}/{files.Length}] {Path.GetFileNameWithoutExtension(fileName)}.  Details: {e.Message}");
                }

            }

            log("***** Phase 2 Completed *****");
            return fails;
        }

        /// <summary>
        /// Asks the external service registry first and uses reflection only when that finds
        /// nothing; returns Guid.Empty when both fail.
        /// </summary>
        private Guid GetServerId()
        {
            // get the server id based on version of Collaboration for Revit

            log("Starting GetServerId method", false);

            // alternate method to get server id from external services in 2025 and newer
            Guid serverId = getServerIdFromExternalServices();
            if (serverId != Guid.Empty) return serverId;

            // For Revit 2024 and older, need to use reflection to get server id


            Guid sid = getServerIdFromReflection();
            if (sid != Guid.Empty)
            {
                log($"GetServerId: Retrieved ServerId from Reflection: {sid}", false);
                return sid;
            }


            return Guid.Empty; 
        }

        /// <summary>
        /// Finds the A360ResourceServer type, preferring an already loaded CollaborateDB assembly,
        /// then loading it from the Collaboration for Revit directory, then falling back to the
        /// Revit API assembly. It reads a non-public field named "serverid" and, if that yields
        /// nothing, creates an instance and calls its GetServerId. Each failure is logged and
        /// leaves Guid.Empty.
        /// </summary>
        private Guid getServerIdFromReflection()
        {
            // get collab for revit dir path
            string telsaviaPath = BIM360Utils.GetCollaborationForRevitDirectory();
            log($"C4R Directory from registry: {telsaviaPath}", false);

            // construct path to CollaborateDB.dll
            string collabdllPath = Path.Combine(telsaviaPath, "CollaborateDB.dll");
            log($"CollabDB DLL path: {collabdllPath}", false);
            log($"CollabDB DLL exists: {File.Exists(collabdllPath)}", false);

            // try load by assembly name
            var assemblyCollabDB = AssemblyHelper.GetLoadedAssemblyByName("COLLABORATEDB");
            log($"Loaded assembly by name 'COLLABORATEDB': {assemblyCollabDB != null}", false);

            if (assemblyCollabDB == null)
            {
                // try loading from file path
                log($"Attempting to get assembly by filename", false);
                // Reached only when no assembly named COLLABORATEDB is already loaded; the path
                // was built from the registry directory above.
                assemblyCollabDB = ReflectionUtils.getAssemblyByFilename(collabdllPath);
                log($"Assembly loaded by filename: {assemblyCollabDB != null}", false);
            }

            // Attempt to get serverId from static field
            Guid serverId = new Guid();
            log($"Initial serverId (empty): {serverId}", false);

            Type resourceType1 = null;
            if (assemblyCollabDB != null)
            {
                log("Using collab assembly to get A360ResourceServer type", false);
                resourceType1 = assemblyCollabDB.GetType("A360ExternalResources.A360ResourceServer");
                log($"A360ResourceServer type from collab assembly: {resourceType1 != null}", false);
            }
            else
            {
                log("Using Revit application assembly to get A360ResourceServer type", false);
                resourceType1 = typeof(Autodesk.Revit.ApplicationServices.Application)
                    .Assembly
                    .GetType("A360ExternalResources.A360ResourceServer");
                log($"A360ResourceServer type from Revit assembly: {resourceType1 != null}", false);
            }

            if (resourceType1 != null)
            {
                log($"Found resourceType1: {resourceType1.FullName}", false);
                try
                {
                    var db1fields = resourceType1.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                    log($"Total fields found in resourceType1: {db1fields.Length}", false);

                    foreach (var field in db1fields)
                    {
                        log($"Field found: {field.Name} (Type: {field.FieldType}, IsStatic: {field.IsStatic})", false);
                    }

                    // Field name match ignores case.
                    var sidFieldInfo = db1fields.FirstOrDefault(x => x.Name.ToLower() == "serverid");
                    log($"ServerID field found: {sidFieldInfo != null}", false);

                    if (sidFieldInfo != null)
                    {
                        log($"ServerID field details - Name: {sidFieldInfo.Name}, Type: {sidFieldInfo.FieldType}, IsStatic: {sidFieldInfo.IsStatic}", false);

                        // GetValue(null) reads the field as static; if the matched field is an
                        // instance field the call throws and the catch below logs it, leaving
                        // serverId empty.
                        var sidFieldObject = sidFieldInfo.GetValue(null);
                        log($"Static field value retrieved: {sidFieldObject != null}", false);

                        if (sidFieldObject != null)
                        {
                            log($"Static field value type: {sidFieldObject.GetType()}", false);
                            log($"Static field value: {sidFieldObject.ToString()}", false);
                        }

                        // A null value becomes Guid.Empty; a value of another type fails the cast
                        // and is caught below.
                        serverId = (Guid)(sidFieldObject ?? default(Guid));
                        log($"ServerId from static field: {serverId}", false);
                    }
                    else
                    {
                        log("No serverid field found in resourceType1", false);
                    }
                }
                catch (Exception e)
                {
                    log($"Exception getting ServerId from static field: {e.GetType().Name} - {e.Message}", false);
                    log($"Exception stack trace: {e.StackTrace}", false);
                    _currentTask.AddToLog($"Exception getting ServerId : {e.Message}. Default to instance of A360ResourceServer.", false);
                }
            }
            else
            {
                log("resourceType1 is null - cannot proceed with reflection", false);
            }

            log($"ServerId after static field attempt: {serverId}", false);

            // Fallback when the static field gave nothing: a non-public constructor taking the
            // Revit Application object is invoked.
            if (serverId == Guid.Empty)
            {

                log("ServerId is empty, attempting to create instance", false);

                object instantiatedType = null;
                if (resourceType1 != null)
                {
                    try
                    {
                        log("Attempting to create instance of A360ResourceServer", false);
                        log($"RevitApp.GetApp() is null: {_revitApp.GetApp() == null}", false);

                        instantiatedType = Activator.CreateInstance(
                            resourceType1,
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                            null, new object[] { _revitApp.GetApp() }, null
                        );
                        log($"Instance created successfully: {instantiatedType != null}", false);
                    }
                    catch (Exception e)
                    {
                        log($"Exception creating instance: {e.GetType().Name} - {e.Message}", false);
                        log($"Exception stack trace: {e.StackTrace}", false);
                    }
                }

                if (instantiatedType == null)
                {
                    log("instantiatedType is null, returning empty serverId", false);
                    // No instance means no further way to get the id, so the empty guid is
                    // returned.
                    return serverId;
                }

                log($"Instance type: {instantiatedType.GetType().FullName}", false);

                try
                {
                    var gsiMethod1 = instantiatedType.GetType().GetMethod("GetServerId", (BindingFlags.Public | BindingFlags.Instance));
                    log($"GetServerId method found: {gsiMethod1 != null}", false);

                    if (gsiMethod1 != null)
                    {
                        log($"GetServerId method details - Name: {gsiMethod1.Name}, ReturnType: {gsiMethod1.ReturnType}", false);

                        var gsivalue1 = gsiMethod1.Invoke(instantiatedType, new object[] { });
                        log($"Method invoked, result is null: {gsivalue1 == null}", false);

                        if (gsivalue1 != null)
                        {
                            log($"Method result type: {gsivalue1.GetType()}", false);
                            log($"Method result value: {gsivalue1.ToString()}", false);
                        }

                        // Same null-to-empty rule as the field read; a non-Guid return fails the
                        // cast and is caught below.
                        serverId = (Guid)(gsivalue1 ?? default(Guid));
                        log($"Final serverId from instance method: {serverId}", false);
                    }
                    else
                    {
                        log("GetServerId method not found on instance", false);
                    }
                }
                catch (Exception e)
                {
                    log($"Exception calling GetServerId method: {e.GetType().Name} - {e.Message}", false);
                    log($"Exception stack trace: {e.StackTrace}", false);
                }
            }

            log($"Final serverId being returned: {serverId}", false);
            return serverId;
        }

        /// <summary>
        /// Scans every registered external service for the one named "External Resource Service"
        /// and returns the first of its servers whose lowercased name contains both "autodesk" and
        /// "docs", or both "bim360" and "docs". For example "Autodesk Docs" matches, while "BIM 360
        /// Docs" does not, because of the space. Returns Guid.Empty when no server matches.
        /// </summary>
        private Guid getServerIdFromExternalServices()
        {

            var registeredExternalServices = ExternalServiceRegistry.GetServices();
            foreach (ExternalService externalService in registeredExternalServices)
            {
                var externalServiceName = externalService?.Name;

                log($"Service: {externalServiceName}", false);

                if (externalServiceName == "External Resource Service")
                {
                    IList<Guid> registeredServerIds = externalService.GetRegisteredServerIds();

                    log($"Found {registeredServerIds.Count} registered server IDs for External Resource Service", false);
                    foreach (Guid serverId in registeredServerIds)
                    {
                        IExternalServer externalResourceServer = externalService.GetServer(serverId);
                        string serverName = externalResourceServer.GetName();
                        if (serverName.ToLower().Contains("autodesk") &&
                                   serverName.ToLower().Contains("docs"))
                        {
                            log($"Found Autodesk Docs Resource Server", false);
                            return serverId;
                        }
                        else if (serverName.ToLower().Contains("bim360") &&
                                   serverName.ToLower().Contains("docs"))
                        {
                            log($"Found bim360 Docs Resource Server", false);
                            return serverId;
                        }
                    }
                }
            }

            return Guid.Empty;

        }
        #endregion
        #region "Protected Methods and Properties"

        #region "Helpers"
        protected internal string GetFolderSubPathFromFilename(string filename,string projectName)
        {
            if (string.IsNullOrEmpty(filename)) { return ""; }
            // Backslashes become forward slashes so Windows-style paths can match the "/"-based
            // pattern.
            string tempFilename = filename.Replace("\\", "/");
            string addHomeFolder = "";
            string mtchExpr = "";
            // This containment test ignores case, but the pattern below is case-sensitive, so a
            // lowercase "project files" in the path fails the match and only "Project Files" is
            // returned.
            if (filename.ToLower().Contains("project files"))
            {
                addHomeFolder = "Project Files";
                mtchExpr = $@"BIM360://(.+)/(Project Files/.+)/{Regex.Escape(Path.GetFileName(filename))}";
            }
            else if (filename.ToLower().Contains("plans"))
            {
                addHomeFolder = "Plans";
                mtchExpr = $@"BIM360://(.+)/(Plans/.+)/{Regex.Escape(Path.GetFileName(filename))}";
            }
            else
            {
                if (string.IsNullOrEmpty(projectName)) { return ""; }
                mtchExpr=$@"BIM360://{Regex.Escape(projectName)}/(.+)/{Regex.Escape(Path.GetFileName(filename))}";
            }

            if (string.IsNullOrEmpty(mtchExpr)) { return ""; }
            Regex r = new Regex(mtchExpr);
            Match m = r.Match(tempFilename);
            if (!m.Success) { return addHomeFolder; }
            if (m.Groups.Count < 2) { return addHomeFolder; }
            return m.Groups[m.Groups.Count-1].Value;
        }
        #endregion
        /// <summary>
        /// Resolves the folder id for one file and returns the folder path relative to the project
        /// or base folder; throws when no id results.
        /// </summary>
        private string getOrCreateFolderPathFromFile(string filename, string baseFolderName,ref string folderId)
        {
            string folderName = "";
            if (_currentTask.Scope== Task.TaskScopeEnum.MODEL)
            {
                /// for model based migrations.  The full path with prefix is required.
                folderName =GetFolderSubPathFromFilename(filename,_toProjectDetails.Name);
                if (!string.IsNullOrEmpty(folderName))
                {
                    folderId = _folderCacheAndCreate.GetFolderId(folderName, _currentTask.Scope == Task.TaskScopeEnum.CLOUD);
                }
                else
                {
                    /// for syncing older tasks.  The folder prefix will be missing but we know the destination folder id.
                    folderId = _targetFolderDetails.Id;

                }
            }
            else
            {
                /// for older project based migrations 
                folderName = SysIOExtension.PathGetDirectoryNameLongPath(filename).Replace('\\', '/').Trim('/');
                if (!string.IsNullOrEmpty(folderName))
                {
                    // On Windows Path.Combine joins with a backslash, giving a mixed path such as
                    // "Project Files\Arch/Sub" for the cache lookup; the method still returns only
                    // the relative part.
                    string combinedPath = Path.Combine(baseFolderName, folderName);
                    folderId = _folderCacheAndCreate.GetFolderId(combinedPath, _currentTask.Scope == Telsavia.PluginAPI.Task.TaskScopeEnum.CLOUD);
                }
            }

            if (string.IsNullOrEmpty(folderId))
            {

                throw new ClarityException($"Unable to find folder {folderName} in project {_toProjectDetails.Name}.");
            }

            _currentTask?.AddToLog($"Created or found cached folder: {folderId} in project.", false);
            return folderName;
        }

        /// <summary>
        /// Reads the model guid from the document's cloud path; if the API throws, a non-public
        /// "cloudmodelguid" property found by case-insensitive name is read instead. Throws when
        /// both yield nothing.
        /// </summary>
        private Guid getModelGuid(Document docToPush)
        {
            Guid guidToCloudMdl = Guid.Empty;
            try
            {
                guidToCloudMdl = docToPush.GetCloudModelPath().GetModelGUID();
            }
            catch (Exception e)
            {
                _currentTask?.AddToLog($"Unable to acquire model guid from api: {docToPush.Title}. {e.Message}", false);
                var cloudPathProperty = docToPush.GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic).ToList().FirstOrDefault(i => i.Name.ToLower() == "cloudmodelguid");
                if (cloudPathProperty != null)
                {
                    var cloudModelGuid = cloudPathProperty.GetValue(docToPush);
                    if (cloudModelGuid != null)
                    {
                        guidToCloudMdl = (Guid)cloudModelGuid;
                    }
                }
            }
            if (guidToCloudMdl == Guid.Empty)
            {
                throw new ApplicationException($"No guid found for model: {docToPush.Title}!");
            }

            return guidToCloudMdl;
        }

        /// <summary>
        /// Any exception from the zip check is swallowed and treated as not zipped, so only a
        /// positive result blocks an upload.
        /// </summary>
        private bool isZip(string pathName)
        {

            try
            {
                if (ZipTask.IsZip(pathName))
                {
                    log($"Revit file {Path.GetFileName(pathName)} is a zipped file.  Please unzip and try again!");
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// renaming happens if the file exists and we are to rename it. Depending on the _actionIfFileExists type.
        /// it is possible to delete all the models that exists by this same name. We will only add the file with a new name if need be.
        /// </summary>
        private string RenameFile(string filename, string folderName, string folderId)
        {
            string fileNameOnly = Path.GetFileName(filename);
            // Dated name in local time, e.g. "Tower.rvt" becomes "Tower_yyyyMMdd.rvt" with today's
            // digits.
            string outfilename = $"{Path.GetFileNameWithoutExtension(filename)}_{DateTime.Now:yyyyMMdd}{Path.GetExtension(filename)}";
            if (_actionIfFileExists != eFileExistsAction.FE_DELETE)
            {
                _currentTask?.AddToLog($"Model {fileNameOnly} exists in project.  Renaming so task will succeed.");
            }
            {
                // Letters 'A' to 'Z' (character codes 65 to 90) used as tie-breakers when the
                // dated name is already taken.
                IEnumerable<char> chars = Enumerable.Range(0, 26).Select(i => Convert.ToChar(65 + i));

                FileAccessorModelData faModel = null;
                // When the dated name exists, letters are tried in order and the first free name
                // is kept, e.g. "Tower_yyyyMMddA.rvt"; if all 26 are taken the loop ends holding
                // the "Z" name.
                if (FileExistsInt(outfilename, folderId, folderName, out faModel))
                {
                    foreach (var c in chars)
                    {
                        outfilename = $"{Path.GetFileNameWithoutExtension(filename)}_{DateTime.Now:yyyyMMdd}" + c + $"{Path.GetExtension(filename)}";
                        if (!FileExistsInt(outfilename, folderId, folderName, out faModel))
                        {
                            break;
                        }
                    }
                }
            }
                fileNameOnly = outfilename;
            if (_actionIfFileExists != eFileExistsAction.FE_DELETE)
            {
                _currentTask?.AddToLog($"Model {filename} created as renamed model {outfilename}");
            }

            if (_currentTask.Scope == Task.TaskScopeEnum.CLOUD)  //  rename the cloud model.
            {
                _currentTask?.AddToLog($"BIM360Docs file:  {filename} exists in project. Adding new model as {outfilename}.", false);
            }
            // Returns just the file name, without any directory from the input path.
            return fileNameOnly;
        }

        /// <summary>
        /// Deletes the same-named model in the given folder, but only under FE_DELETE; any other
        /// action returns false at once. folderDetails must be non-null since it is read before the
        /// search.
        /// </summary>
        internal bool DeleteFile(string filename, IFileAccessorFolderDetails folderDetails)
        {
            bool bDeleted = false;
            string fileNameOnly = Path.GetFileName(filename);
            if (_actionIfFileExists != eFileExistsAction.FE_DELETE)
            {
                return false;
            }
            FileAccessorModelData faModel =
                getExistingModel(filename, folderDetails.IsSharedConsumed(), folderDetails);
            if (faModel != null)
            {
                _currentTask?.AddToLog($"Model {fileNameOnly} exists in project.  Deleting...", false);
                bDeleted = _bim360ProjectUtils.DeleteBIM360Document(faModel.Id, faModel.Name);
            }
            else
            {
                _currentTask?.AddToLog($"Unable to find model  {fileNameOnly} to delete in folder {folderDetails.Name} ({folderDetails.HasId})");
            }
            if (!bDeleted)
            {
                _currentTask?.AddToLog($"Delete failed, model {fileNameOnly} from folder {folderDetails.Name} ({folderDetails.HasId})");
            }
            return bDeleted;
        }

        /// <summary>
        /// Saves the document as a cloud model through BIM360CloudSaveAsUtil and, only after a
        /// successful save, enables cloud worksharing when the task parameter or the caller asks
        /// for it.
        /// </summary>
        private bool saveAsCloudModel2020Plus(Document docToPush, IFileAccessorFolderDetails folderDetails, string modelName, bool enableWorksharing)
        {

            BIM360CloudSaveAsUtil saveAs = new BIM360CloudSaveAsUtil(_currentTask, _toProjectDetails.HubId, _toProjectDetails.Id, _toProjectDetails.Guid);
            _currentTask?.AddToLog($"Saving the 2020+ model to the cloud - Account {saveAs.AccountGuid}, " +
                $"ProjectGuid {saveAs.ProjectGuid}, Derived ProjectGuid {saveAs.DerivedProjectGuid}", false);
            _currentTask?.AddToLog($"Saving the model {modelName} to the cloud", false);
            if (saveAs.Save(docToPush, folderDetails.Name, folderDetails.Id, modelName))
            {


                if (EnableCloudWorksharing|| enableWorksharing)
                {
                    addCloudWorkshareToModel(docToPush, modelName);
                }
                return true;
            }

            return false;
        }
        #region "Nested Class BIM360CloudSaveAsUtil"
        /// <summary>
        /// Holds the account and project guids needed to save a cloud model and tries the save with
        /// them. Each guid is computed once in the constructor, and a failure to get one is logged
        /// and leaves Guid.Empty.
        /// </summary>
        internal class BIM360CloudSaveAsUtil
        {
            internal Task _currentTask;
            internal BIM360CloudSaveAsUtil(Task t, string hubId, string projectid, string projectGuid)
            {
                _currentTask = t;
                try
                {
                    // Account guid derived from the hub id; the derived project guid below comes
                    // from the project id the same way, and ProjectGuid parses the configured guid
                    // text.
                    AccountGuid = new Guid(IdValidator.GetAccountGuid(hubId));
                }
                catch (Exception e)
                {
                    _currentTask.AddToLog($"Error acquiring guids (derived hub) '{hubId}' : {e.GetType()} : {e.Message}");
                    AccountGuid = Guid.Empty;
                }

                try
                {
                    DerivedProjectGuid = new Guid(IdValidator.GetProjectGuid(projectid));
                }
                catch (Exception e)
                {
                    _currentTask.AddToLog($"Error acquiring guids (derived project) '{projectid}' : {e.GetType()} : {e.Message}");
                    DerivedProjectGuid = Guid.Empty;
                }
                try
                {
                    ProjectGuid = new Guid(projectGuid);
                }
                catch (Exception e)
                {
                    _currentTask.AddToLog($"Error acquiring guids (input) '{projectGuid}': {e.GetType()} : {e.Message}");
                    ProjectGuid = Guid.Empty;
                }
            }

            /// <summary>
            /// Checks guids in order: an empty account guid, or both project guids empty, goes to
            /// legacySaveAs, which only logs and returns false. Otherwise saveAs2020Plus runs. A
            /// Revit ArgumentException is rethrown to the outer catch, which reports whether
            /// folderId was the rejected parameter.
            /// </summary>
            internal bool Save(Document docToPush, string folderName, string folderId, string modelName)
            {
                bool triedLegacy = false;
                try
                {
                    try
                    {
                        if (!validAccount())
                        {
                            triedLegacy = true;
                            return legacySaveAs(docToPush, "Invalid BIM360 Account Id in Task", folderId, modelName);
                        }

                        if (!validProjectGuid() && !validDerivedProjectGuid())
                        {
                            triedLegacy = true;
                            return legacySaveAs(docToPush, "Invalid BIM360 project Guid in Task", folderId, modelName);
                        }
                        return saveAs2020Plus(docToPush, folderId, modelName);
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { throw; }
                    catch (Exception e2)
                    {
                        // IsR21 is constant false, so any other exception reaching here is logged
                        // and the method returns false without a legacy attempt.
                        if (IsR21 && !triedLegacy)
                        {
                            return legacySaveAs(docToPush, $"Legacy Save As Cloud failed with exception: {e2.Message}. Invalid BIM360 Guids {this.AccountGuid} : {this.ProjectGuid} in Task", folderId, modelName);
                        }
                        else
                        {
                            _currentTask.AddToLog($"Save As Cloud failed with exception: {e2.Message} .  Unable to process.");
                            _currentTask.AddToLog($"Invalid BIM360 Guids {this.AccountGuid} : {this.ProjectGuid}, Derived {this.DerivedProjectGuid} in Task.  Unable to process.");
                        }
                    }

                }
                catch (Autodesk.Revit.Exceptions.ArgumentException e)
                {

                    if (e.ParamName.ToLower() == "folderid")
                    {
                        _currentTask.AddToLog($"Failed to save into BIM360Docs. Folder {folderName}-({folderId}) was not an acceptable parameter for the save api");
                    }
                    else
                    {
                        _currentTask.AddToLog($"Failed to save into BIM360Docs.  Parameter  {e.ParamName} was not an acceptable parameter for the save api");
                    }
                }

                return false;
            }
            /// <summary>
            /// Logs the reason and returns false; no save is attempted.
            /// </summary>
            internal bool legacySaveAs(Document docToPush, string reasonToTry, string folderId, string modelName)
            {
                _currentTask.AddToLog($"{reasonToTry}. Using 2020 Save As Cloud command. Unable to process!");

                return false;
            }
            // we attempt to use the project guid in the job xml first, we will fail if that folder or project guid doesn't exist 
            // If it does, Save As will generally fail.  In that case try the derived guid from the hub and project. i.e. b.{substitute parameter}
            internal bool saveAs2020Plus(Document docToPush, string folderId, string modelName)
            {
                try
                {

                    if (!validDerivedProjectGuid())
                    {
                        throw new ApplicationException($"Invalid derived project guid: {DerivedProjectGuid}.");
                    }
                    _currentTask.AddToLog($"First: Trying with derived guid : {DerivedProjectGuid}, ModelName = {modelName},  FolderId = {folderId}", false);
                    docToPush.SaveAsCloudModel(AccountGuid, DerivedProjectGuid, folderId, modelName);
                    _currentTask.AddToLog($"Successfully added cloud model {modelName} to BIM360.", false);
                    return true;
                }
                catch (Exception e)
                {
                    if (ProjectGuid != DerivedProjectGuid)
                    {
                        _currentTask.AddToLog($"Second: Trying with project guid {ProjectGuid}.", false);
                        try
                        {

                            if (!validProjectGuid())
                            {
                                throw new ApplicationException($"Invalid default project guid: {ProjectGuid}.");
                            }
                            docToPush.SaveAsCloudModel(AccountGuid, ProjectGuid, folderId, modelName);
                            _currentTask.AddToLog($"Successfully added cloud model {modelName} to BIM360.", false);
                            return true;
                        }
                        catch (Exception e2)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Failure to save to cloud results:");
                            sb.AppendLine($"=> Derived Project Guid Save As Cloud {this.DerivedProjectGuid} failed with exception: {e.Message}({e.GetType()}).");
                            sb.AppendLine($"=> Inputted Project Guid Save As Cloud {this.ProjectGuid} failed with exception: {e2.Message}({e2.GetType()}).");
                            _currentTask.AddToLog(sb.ToString());
                            return false;

                        }
                    }
                    else
                    {
                        this._currentTask.AddToLog($"Error returned from Revit API to create cloud model: {e.GetType()} - {e.Message}");
                    }

                }
                return false;

            }
            internal Guid AccountGuid { get; }
            internal Guid DerivedProjectGuid { get; }
            internal Guid ProjectGuid { get; }

            /// <summary>
            /// Fixed false; it controls the legacy retry in Save.
            /// </summary>
            internal bool IsR21 => false;

            internal bool validAccount()
            {
                return validGuid(AccountGuid);
            }
            internal bool validProjectGuid()
            {
                return validGuid(ProjectGuid);

            }
            internal bool validDerivedProjectGuid()
            {
                return validGuid(DerivedProjectGuid);

            }

            /// <summary>
            /// A guid is usable exactly when it is not Guid.Empty.
            /// </summary>
            internal bool validGuid(Guid guidToCheck)
            {
                return (guidToCheck != Guid.Empty);
            }

        }
        #endregion
        /// <summary>
        /// Enables cloud worksharing unless the document is already workshared or the API reports
        /// it cannot be enabled; the second case returns without a log, and an exception is logged
        /// rather than thrown.
        /// </summary>
        private void addCloudWorkshareToModel(Document docToPush, string modelName)
        {

            if (docToPush.IsWorkshared)
            {
                log($"Revit file {Path.GetFileName(docToPush.PathName)} is already workshared.", false);
                return;
            }
            if (!docToPush.CanEnableCloudWorksharing())
            {
                return;
            }
            try
            {
                _currentTask?.AddToLog("Enabling cloud worksharing.", false);
                docToPush.EnableCloudWorksharing();
            }
            catch (Exception e)
            {
                log($"Exception making document workshared.  Exception: {e.Message}");
            }
        }


        #endregion

        /// <summary>
        /// The reference to the revit link type needs to know the urn.
        /// Some linked models are not generated in the same task as this one.  We look at the list of models in the project with the same name and try to determine the proper URN.
        /// </summary>
        private FileAccessorModelData findLinkedModel(string file, bool includeSharedConsumed, IFileAccessorFolderDetails folderDetails = null)
        {
            log("FIND Linked models in Autodesk Datamanagement Search", false);
            List<FileAccessorModelData> modelDataInTargetFolder = new List<FileAccessorModelData>();
            List<FileAccessorModelData> modelDataInProject = new List<FileAccessorModelData>();
            if (GetModelDataByName(FileAccessorModelDataLookup.getLookupByFilename(Path.GetFileName(file),includeSharedConsumed,folderDetails), ref modelDataInTargetFolder))
            { 
                log($"Found {modelDataInTargetFolder.Count} models named {Path.GetFileName(file)} in target directory", false);
                if (modelDataInTargetFolder.Count == 1)
                {
                    log($"=> Found Linked Model {Path.GetFileName(file)} (Found in Destination Folder Search in ACC/BIM 360)", false);
                    return modelDataInTargetFolder.FirstOrDefault();
                }
            }
            // Reached both when the folder search found nothing and when it found several models.
            log($"Unable to find model {Path.GetFileName(file)} in target folder {folderDetails.Name} ({folderDetails.HasId}). Will look in the entire project.");

            if (GetModelDataByName(FileAccessorModelDataLookup.getLookupByFilename(Path.GetFileName(file), true, null), ref modelDataInProject))
            {
                log($"Found {modelDataInProject.Count} models named {Path.GetFileName(file)} in Full Project Search", false);
                if (modelDataInProject.Count == 0)
                {
                    return null;
                }

                /// If we found multiple shared and consumed models, let the user choose which one takes preference.
                /// I toyed around with a few different ideas.  Due to the somewhat complicated nature of the consumed concept
                /// the easiest thing is to create a job registry where it can be selected.
                if (modelDataInProject.Count == 1)
                {
                    log($"=> Found Linked Model {Path.GetFileName(file)} (Found in ALL Folder Search in ACC/BIM 360)", false);
                    return modelDataInProject.FirstOrDefault();
                }

                log($"Link Resolution needed for {modelDataInProject.Count} models named {Path.GetFileName(file)}", false);
                switch (getLinkResolutionAction())
                {
                    case eLinkResolutionPreference.Consumed:
                        // First model in search order whose path is consumed; no match returns
                        // null rather than falling back to another rule.
                        var foundLink1 = modelDataInProject.FirstOrDefault(x => ValidatePaths.IsConsumed(x.FullPath));
                        if (foundLink1 != null)
                        {
                            log($"=> Found Linked Model {Path.GetFileName(file)} (Found in Consumed Folder in Full Project ACC/BIM 360 Search)", false);
                            return foundLink1;
                        }
                        return null;
                    case eLinkResolutionPreference.Shared:
                        var foundLink2 = modelDataInProject.FirstOrDefault(x => ValidatePaths.IsShared(x.FullPath));
                        if (foundLink2 != null)
                        {
                            log($"=> Found Linked Model {Path.GetFileName(file)} (Found in Shared Folder in Full Project ACC/BIM 360 Search)", false);
                            return foundLink2;
                        }
                        return null;
                    case eLinkResolutionPreference.ShortestPath:
                        // Shortest full path wins, e.g. "/Project Files/A.rvt" beats "/Project
                        // Files/Shared/A.rvt"; OrderBy is stable, so equal lengths keep search
                        // order.
                        var foundLink3 = modelDataInProject.OrderBy(obj => obj.FullPath.Length).FirstOrDefault();
                        if (foundLink3 != null)
                        {
                            log($"=> Found Linked Model {Path.GetFileName(file)} (Found via Shortest Path Algorithm in Full Project ACC/BIM 360 Search)", false);
                            return foundLink3;
                        }
                        return null;
                    case eLinkResolutionPreference.Skip:
                        log($"Unable to choose a model because we found {modelDataInProject.Count} models named {Path.GetFileName(file)}", false);
                        return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Using the filname, look at the project data and set the file id and the urn if the file is found.
        /// </summary>
        /// <param name="fileLookup"></param>
        /// <param name="modelData"></param>
        /// <returns></returns>
        public bool GetModelDataByName(IFileAccessorModelDataLookup fileLookup, ref List<FileAccessorModelData> modelData)
        {
            StringBuilder sbTf = new StringBuilder();
            if (fileLookup == null || fileLookup.FileAccessorParentFolderDetails == null)
            {
                sbTf.AppendLine("Starting GetModelDataByName command for Root Folder");

            }
            else
            {
                sbTf.AppendLine($"Starting GetModelDataByName command for Top Folder: ");
                if (fileLookup.FileAccessorParentFolderDetails.HasName)
                {
                    sbTf.AppendLine($"=> Name: {fileLookup.FileAccessorParentFolderDetails.Name}");
                }
                if (fileLookup.FileAccessorParentFolderDetails.HasId)
                {
                    sbTf.AppendLine($"=> Id: {fileLookup.FileAccessorParentFolderDetails.Id}");
                }
            }
            log(sbTf.ToString(), false);
            try
            {
                // A null lookup fails here with an exception that the catch below turns into
                // false.
                if  (string.IsNullOrEmpty(fileLookup.FileName))
                {
                    throw new ApplicationException("Filename not passed into GetModelDataByName!");
                }

                IList<SkyScraperApiModel> docList = new List<SkyScraperApiModel>();

                // *** Caching the models search per folder name or id. First check if models in cache
                string folderCacheKey= "Root";
                if (fileLookup.FileAccessorParentFolderDetails != null && fileLookup.FileAccessorParentFolderDetails.HasId)
                {
                    folderCacheKey = fileLookup.FileAccessorParentFolderDetails.Id;
                    
                }
                else if (fileLookup.FileAccessorParentFolderDetails != null && fileLookup.FileAccessorParentFolderDetails.HasName)
                {
                    folderCacheKey = fileLookup.FileAccessorParentFolderDetails.Name;
                }

                // The key ignores the file name, so one listing serves lookups for every name in
                // that folder.
                string modelCacheKey = _toProjectDetails.Id + "__" + folderCacheKey;
                if (_modelCache.ContainsKey(modelCacheKey))
                {
                    log($"Found ModelCache key in cache: {modelCacheKey}", false);
                    // if yes, assign from the cache
                    docList = _modelCache[modelCacheKey];
                }
                else
                {

                    // Else conduct the search and add to the cache
                    string content = _filterByFileContent;
                    // Search is scoped to the lookup's folder when given, otherwise to the project
                    // root, and filtered by this instance's file-type content.
                    ISearchParameters parms = SearchParameters.getFilterByFileTypeContent(content,
                        (fileLookup.FileAccessorParentFolderDetails != null) ?new SearchParameters.SearchFolderDetails()
                        {
                            Id = fileLookup.FileAccessorParentFolderDetails.Id,
                            Name = fileLookup.FileAccessorParentFolderDetails.Name
                        }
                        :null, false);

                    _bim360Api.GetModelsInProject(docList, _toProjectDetails.createBIM360ProjectNoRoot(),
                         new CurrentSkyscraperModels(), parms);

                    log($"Adding ModelCache key to cache: {modelCacheKey} with {docList.Count} documents", false);
                    // Stored whether or not the search returned anything, so an empty listing is
                    // also reused later.
                    _modelCache[modelCacheKey] = docList;
                }
                
                if (docList != null)
                {

                    IList<SkyScraperApiModel> models = docList.Where(x => x.Name.ToLower() ==
                    Path.GetFileName(fileLookup.FileName).ToLower()).ToList();

                    if (models != null && models.Count > 0)
                    {
                        log("Found " + models.Count.ToString() + " models with the filename : " + Path.GetFileName(fileLookup.FileName), false);
                        if (fileLookup.IncludeSharedConsumed)
                        {
                            log("Including shared/consumed in model search by name", false);
                        }
                        else
                        {
                            log("Filtering out models that are in shared/consumed", false);
                        }

                        foreach (SkyScraperApiModel model in models)
                        {
                            /// Convert the SkyScraperModel to the FileAccessorModel for our purposes.
                            FileAccessorModelData md = new FileAccessorModelData(model.ProjectId, model.Id, model.Urn, model.Name, model.FolderId, model.FolderPath, model.Guid, model.ProjectGuid);
                            // A size that does not parse leaves size at 0 and the model is still
                            // added.
                            if (!long.TryParse(model.Size, out long size))
                            {
                                log($"Unable to parse size for BIM360 model: {model.Name} in {model.FolderPath}", false);
                            }
                            md.Size=size;
                            md.ModificationDate = model.LastUpdated;
                            // Models in shared/consumed folders are kept only when the lookup
                            // allows them.
                            if (!ValidatePaths.IsSharedConsumed(md.FullPath) || fileLookup.IncludeSharedConsumed)
                            {
                                modelData.Add(md);
                            }
                        }
                        return (modelData.Count > 0);

                    }

                }

            }

            catch (AggregateException aex)
            {
                this.log($"GetModelDataByName failed for project. {aex.GetType().Name}: {aex.Message}", false);
                foreach (var ex in aex.InnerExceptions)
                {
                    this.log($"  ==> Inner Exception: {ex.GetType().Name}: {ex.Message}", false);
                }
                this.log($"StackTrace: {aex.StackTrace}", false);
                return false;
            }
            catch (Exception e)
            {
                this.log($"GetModelDataByName failed, {e.GetType().Name}: {e.Message}", false);
                this.log($"StackTrace: {e.StackTrace}", false);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Finds the existing model for a file. In MODEL scope, when the task carries a
        /// ModelExternalId and the file name equals the task target, the model data comes from the
        /// task itself without a search. Otherwise a name search prefers a match on folder id, then
        /// on folder name; a single match in another folder or several matches return null, so the
        /// upload is treated as new.
        /// </summary>
        private FileAccessorModelData getExistingModel(string file, bool includeSharedConsumed, IFileAccessorFolderDetails folderDetails)
        {
            if (_currentTask.Scope == Task.TaskScopeEnum.MODEL &&
                _currentTask.GetParameterValue("Clarity.ModelExternalId", "") != "" &&
                Path.GetFileName(file).ToLower() == Path.GetFileName(_currentTask.Target).ToLower())
            {
                log($"Using existing model data from task for file: {_currentTask.Target}", false);
                return _currentTask.FromTask();
            }

            List<FileAccessorModelData> modelData = new List<FileAccessorModelData>();
            if (GetModelDataByName(FileAccessorModelDataLookup.getLookupByFilename(Path.GetFileName(file), includeSharedConsumed, folderDetails), ref modelData))
            {
                log($"Found {modelData.Count} models named {Path.GetFileName(file)} in BIM360 Doc folder: {((folderDetails == null) ? "Root Folder" : (!folderDetails.HasName) ? folderDetails.Id : folderDetails.Name)}", false);
                if (modelData.Count == 0) { return null; }

                if (folderDetails != null)
                {
                    FileAccessorModelData fileAccessorModel = null;
                    if (folderDetails.HasId)
                    {
                        // With several same-named models, one in folder "F1" and one in "F2", a
                        // folder id of "F1" picks the first.
                        fileAccessorModel = modelData.FirstOrDefault(x => x.FolderId == folderDetails.Id);
                        log($"Found model '{Path.GetFileName(file)}' in folder with id {folderDetails.HasId}.", false);
                    }
                    if (fileAccessorModel == null && folderDetails.HasName)
                    {
                        fileAccessorModel = modelData.FirstOrDefault(x => x.FolderName == folderDetails.Name);
                        log($"Found model '{Path.GetFileName(file)}' in folder with Name {folderDetails.Name}.", false);
                    }
                    if (fileAccessorModel != null)
                    {
                        return fileAccessorModel;
                    }

                }

                // Several matches and none in the expected folder: no model is chosen for
                // replacement.
                if (modelData.Count > 1)
                {
                    log($"Assuming a new model in destination . Unable to replace a model because we found {modelData.Count} models named {Path.GetFileName(file)}. All models found: {string.Join(",", modelData.Select(x => x.FullPath))}", true);
                    return null;
                }

                StringBuilder sbLi = new StringBuilder();
                sbLi.Append($"Assuming a new model in destination directory. Unable to replace because we found existing model '{Path.GetFileName(file)}' in a different folder than expected.");
                sbLi.Append($"Found In: {modelData.FirstOrDefault().FolderPath}.");
                if (folderDetails != null)
                {
                    sbLi.Append($"Expected In: {folderDetails?.Id} ");
                }
                else
                {
                    sbLi.Append("Expected In: Unknow folder details");
                }
                log(sbLi.ToString(), true);

                return null;
            }

            return null;
        }
        /// <summary>
        /// Returns whether a same-named model exists in the given folder and hands back its data.
        /// The folder id is preferred in getExistingModel's matching; when both id and name are
        /// empty the search covers the project root.
        /// </summary>
        protected internal bool FileExistsInt(string filename, string folderId, string folderNameOptional, out FileAccessorModelData faModel)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ApplicationException("No filename to check for existence.");
            }
            /// You can specify a folder name (under the project root), or folder id.  Id takes priority
            if (string.IsNullOrEmpty(folderId) && string.IsNullOrEmpty(folderNameOptional))
            {
                log($"No folder id or name specified to check for existence on file {filename}.", false);
            }
            IFileAccessorFolderDetails folderDetails = ((string.IsNullOrEmpty(folderId) && string.IsNullOrEmpty(folderNameOptional)) ? null : new FileAccessorFolderDetails()
            {
                Id = folderId,
                Name = folderNameOptional
            });

            // Shared/consumed folders are searched only when the folder being checked is itself
            // shared or consumed.
            faModel = getExistingModel(filename, (folderDetails != null) && (folderDetails.IsSharedConsumed()),folderDetails);

            return faModel != null;
        }


        /// <summary>
        /// Read from the task each time it is used, so no value is cached.
        /// </summary>
        internal bool EnableCloudWorksharing => TaskParameterUtilities.GetTaskParameterBool(_currentTask,"ENABLE CLOUD WORKSHARING", false);

        public enum eLinkResolutionPreference { Shared, Consumed, ShortestPath,Skip }
        /// <summary>
        /// Maps the "Link Resolution Preference" parameter, ignoring case, onto the enum; missing
        /// or unrecognised text falls back to ShortestPath, e.g. "shared" gives Shared but
        /// "Shortest" gives ShortestPath.
        /// </summary>
        private eLinkResolutionPreference getLinkResolutionAction()
        {
            string linkAction = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Link Resolution Preference", "Shortest Path");
            var result = eLinkResolutionPreference.ShortestPath;
            switch (linkAction.ToUpper())
            {
                case "SHORTEST PATH":
                    result = eLinkResolutionPreference.ShortestPath;
                    break;
                case "SKIP":
                    result = eLinkResolutionPreference.Skip;
                    break;
                case "SHARED":
                    result = eLinkResolutionPreference.Shared;
                    break;
                case "CONSUMED":
                    result = eLinkResolutionPreference.Consumed;
                    break;
            }
            return result;
        }
        // Excessive validation slows the upload process with additional calls.
        // There's an argument to be made that failures should not occur because every project was validated when migrating.
        // However, users could have deleted the project after migration, or the consumable design models removed.
        private bool validateProject()
        {
            if (string.IsNullOrEmpty(_toProjectDetails.Id))
            {
                throw new ApplicationException($"Invalid BIM360 Project Id!");
            }

            if (_currentTask?.Scope != Task.TaskScopeEnum.MODEL && !_targetFolderDetails.HasId && !_targetFolderDetails.HasName)
            {
                throw new ApplicationException($"Invalid BIM360 folder path!");
            }

            return true;
        }



        /// <summary>
        /// Defaults to showing the message on screen; does nothing when there is no current task.
        /// </summary>
        private void log(string msg, bool toScreen=true)
        {
            _currentTask?.AddToLog(msg, toScreen);

        }

    }
}
