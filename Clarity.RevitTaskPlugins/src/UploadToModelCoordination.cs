/*
 * Runs one task that takes an open cloud workshared Revit model and puts a copy of it into a
 * target BIM360 folder, in one of two ways chosen by a task parameter. The first way saves the
 * model to a temporary folder and uploads that file. The second way publishes the cloud model and
 * then copies it by its URN. Initialize must run first and store the document and application
 * wrapper. Execute then reads the task parameters, checks the target and the login, dispatches to
 * uploadFile or publishAndCopy, and maps any exception onto the task's error fields. Both paths
 * build the shared project utilities through InitializeBIM360Utils. While Execute runs, an
 * assembly resolve handler supplies DLLs that the runtime cannot find on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Telsavia.RevitPluginAPI;
using Telsavia.PluginAPI;
using DalviVia;
using Telsavia.RevitTaskPlugins.BIM360_Helpers;
using Clarity.RevitTaskPlugins.BIM360_Helpers;
using Clarity.TaskPlugInUtility;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// State is held in fields between calls: Initialize sets _doc and _revitApp, and
    /// getOptionsFromParameters fills the folder, upload type, project details and model
    /// identifiers that the later steps read.
    /// </summary>
    public class UploadToModelCoordination : ITaskProcessor, IRevitPlugin
    {
        private Document _doc;
        private RevitApplication _revitApp;
        private string _artifactFolder;
        private string _targetFolder;
        private string _originalTitle;
        private Task _currentTask;
        /// <summary>
        /// Stays null unless assigned elsewhere. When a BIM360 (non-Docs) target has no logged-in
        /// Revit user, a null or false value here makes Execute throw.
        /// </summary>
        private bool? _a360LoginEnabled = null;
        /// <summary>
        /// Selects the path Execute takes: UploadFile saves and uploads, PublishandCopy publishes
        /// and copies.
        /// </summary>
        private UploadType _uploadType;
        private IBIM360ProjectUtils _bim360ProjectUtils;

        private IDictionary<string, Clarity.FileAccessor.IProjectFileAccessor> _fileAccessors;

        /// <summary>
        /// UploadFile is 0 and is also the default used when the "Upload/Copy" parameter is absent.
        /// </summary>
        enum UploadType{UploadFile=0, PublishandCopy};

        /// <summary>
        /// When true, Execute skips the check for a logged-in Revit user.
        /// </summary>
        private bool _isBIM360Docs = false;
        /// <summary>
        /// Both identifiers come from task parameters. The guid and the URN are passed to
        /// PublishModel, and the URN is also the source for CopyModel.
        /// </summary>
        private string _modelGuid;
        private string _modelURN;

        private Clarity.RevitTaskPlugins.BIM360_Helpers.BIM360ProjectAndFolderDetails _bim360ProjectDetails;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // The platform parameter XML declares a single "Worksets" textbox whose default is
            // ALL.
            plugIn.Set(this.GetCapabilities(),
                    this.GetConfiguration(),
                    this.GetSupportedScopes(), "Opens the model and either saves to a new BIM360 location or publishes and copies to a new BIM360 location, typically a Model Coordination folder. Note: this is only available on BIM360 projects.",
                    this.GetHelpURL(), false, "",
                    "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                    "", "Collaboration", "Upload To Model Coordination", false, "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FPublish_to_BIM360.htm";
        }

        public bool CanProcess(string taskType)
        {
            // The comparison is case-insensitive because the incoming name is upper-cased before
            // it is compared.
            return taskType.ToUpper() == "UPLOADTOMODELCOORDINATION";
        }

        public string GetSupportedScopes()
        {
            return "File";
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // A blank or missing folder parameter accepts the task without checking its type. Any
            // other value leaves the decision to CanProcess on the task's type name.
            string bim360UploadFolder = TaskParameterUtilities.GetTaskParameterValue(t, "BIM360 Upload Folder", "");

            if (string.IsNullOrEmpty(bim360UploadFolder))
                return true;

            // Normalises the folder text, e.g. "Project/Models" becomes "Project\Models\".
            bim360UploadFolder = bim360UploadFolder.Replace('/', '\\');

            if (!bim360UploadFolder.EndsWith("\\"))
                bim360UploadFolder = bim360UploadFolder + "\\";

            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            _currentTask = t;
            // Precondition: Initialize must have been called with a document before Execute.
            if (_doc == null)
                throw new Exception("The plugin has not been initialized with a document!");

            _currentTask.AddToLog("Beginning Upload/Copy To BIM360  process...", true);

            Transaction trans = null;
            bool retVal = false;
            string tmpFolder = null;
            // The handler is attached only for the duration of this call. The finally block
            // detaches it, and that works because delegates built from the same instance method
            // compare equal.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
            try
            {
                _originalTitle = Path.GetFileName(t.OriginalPath);
                _currentTask.AddToLog("Getting options from parameters...", true);
                getOptionsFromParameters(t);

                // A target that is not a cloud model is reported through a ClarityException with a
                // non-fatal error type.
                if (!t.IsBIM360DocTarget())
                    throw new ClarityException("Only Cloud Workshared BIM360 Revit Documents are supported in the Upload To Model Coordination task!", ClarityErrorCode.PublishNotBim360CloudModel, Task.TargetErrorType.NonFatal);

                // The login check applies only to non-Docs hubs. There, a missing Revit login user
                // fails the task unless _a360LoginEnabled is true.
                if (!_isBIM360Docs && string.IsNullOrEmpty(_revitApp.LoginUserId) )
                {
                    if (!_a360LoginEnabled.HasValue || !_a360LoginEnabled.Value)
                        throw new ApplicationException("Task Server " + Environment.MachineName + " does not have a logged in Autodesk 360 User, and so can not Upload models to Collaboration for Revit.");
                }
                // Each run gets its own subfolder of the system temp path, named by the current
                // tick count. uploadFile saves or copies the model into it.
                tmpFolder = Path.GetTempPath().CombineAndCreate(DateTime.Now.Ticks.ToString());

                if (_uploadType == UploadType.UploadFile)
                    retVal = uploadFile(t, tmpFolder);
                else
                    retVal = publishAndCopy(t, tmpFolder);

                // A failed path that left no message still gets a generic one, so the task is
                // never marked failed with an empty message.
                if (!retVal && string.IsNullOrEmpty(t.ErrorMessage))
                    t.ErrorMessage = "Unknown error occured when uploading the model";
            }
            catch (ClarityException ex)
            {
                // ClarityException carries its own error type and numeric code, and both are
                // copied onto the task.
                t.ErrorMessage = ex.Message;
                t.ErrorType = ex.ErrorType;
                t.ErrorNumber = (int)ex.ClarityErrorCode;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // Revit API exceptions are recorded as non-fatal.
                t.ErrorType = Task.TargetErrorType.NonFatal;
                t.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                // Any other exception, including ApplicationException thrown by this class, is
                // recorded as fatal.
                t.ErrorMessage = ex.Message;
                t.ErrorType = Task.TargetErrorType.Fatal;
            }
            finally
            {
                if (trans != null)
                {
                    //cleanup the transaction
                    if (trans.HasStarted())
                        trans.RollBack();
                }
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(currentDomain_AssemblyResolve);
                // Deletion errors are swallowed so that cleanup cannot replace the task's recorded
                // result.
                if (!string.IsNullOrEmpty(tmpFolder) && Directory.Exists(tmpFolder))
                {
                    try { Directory.Delete(tmpFolder, true); }
                    catch { }
                }
            }

            // An activity is created only when the upload or copy succeeded. The activity message
            // is still set in every case.
            t.CreateActivity = retVal;
            // The message names the target folder only when one was configured.
            if (String.IsNullOrEmpty(_targetFolder))
            {
                t.ActivityMessage = "Uploaded file " + _originalTitle + " to BIM360";
            }
            else
            {
                t.ActivityMessage = "Uploaded file " + _originalTitle + " to BIM360 folder " + _targetFolder;
            }
            return retVal;
        }

        /// <summary>
        /// Returns true only when PublishModel does not report PublishFailure and CopyModel then
        /// succeeds. Every other outcome returns false with the task's error fields set as far as
        /// the utilities report them.
        /// </summary>
        private bool publishAndCopy(Task t, string tmpFolder)
        {
            _currentTask.AddToLog("Publish and copy " + t.Target, true);
            var model360Path = t.Target;

            InitializeBIM360Utils(t);

            _currentTask.AddToLog($"Publishing model {model360Path} ", false);
            ePublishStatus publishStatus = _bim360ProjectUtils.PublishModel(model360Path, _modelGuid, _modelURN, true, true, false);

            // The task's message is taken from the publish status before branching. On a failure
            // it is extended below with the utilities' own details.
            t.ErrorMessage = BIM360PublishUtils.GetErrorMessage(publishStatus, t.TaskLogger.Log);
                
            _currentTask.AddToLog($"Publish Status returned: {publishStatus}", false);

            if (publishStatus != ePublishStatus.PublishFailure)
            {
                //if a publish is in progress, wait
                System.Threading.Thread.Sleep(3000);
                _currentTask.AddToLog("Copying model", false);
                // The copy is addressed by the model URN into _targetFolder, with an empty folder
                // id.
                if (!_bim360ProjectUtils.CopyModel(this._modelURN, _targetFolder, folderId: ""))
                {
                    // The utilities' message replaces the one from the publish status only when it
                    // is non-empty. Otherwise any status message remains, or Execute's generic
                    // fallback applies.
                    if (!String.IsNullOrEmpty(_bim360ProjectUtils.GetErrorMessage()))
                    {
                        t.ErrorMessage = _bim360ProjectUtils.GetErrorMessage();
                    }

                    return false;
                }

                return true;
            }
            else
            {
                if (publishStatus == ePublishStatus.PublishFailure)
                {
                    if (!String.IsNullOrEmpty(_bim360ProjectUtils.GetErrorMessage()))
                        t.ErrorMessage = t.ErrorMessage + "  Details: " + _bim360ProjectUtils.GetErrorMessage();

                    // A failed publish is marked non-fatal.
                    t.ErrorType = Task.TargetErrorType.NonFatal;
                }
            }

            return false;
        }

        /// <summary>
        /// First tries to save the open document into tmpFolder under its original file name. If
        /// that throws, it copies the latest locally cached copy of the model, found by the task's
        /// model guid, into the same path. Failures in that fallback are only logged, so the
        /// existence check that follows is the single point that decides whether the upload can go
        /// ahead.
        /// </summary>
        private bool uploadFile(Task t, string tmpFolder)
        {
            _currentTask.AddToLog("Save and upload " + t.Target, true);
            //save the file
            string fileName = Path.GetFileName(t.OriginalPath);
            string destPath = Path.Combine(tmpFolder, fileName);

            try
            {
                this._revitApp.SaveAsFile(this._doc, destPath, false);
            }
            catch
            {
                //retrieve the doc from the cache
                try
                {
                    _currentTask.AddToLog("Unable to open live model directly. Trying cached model.", false);

                    // The cache location depends on the running Revit version build. A missing
                    // directory throws, and the catch below logs it.
                    var cachedBim360Folder = Clarity.BIM360Utils.BIM360Path.GetCacheDirectory(_revitApp.VersionBuild);
                    if (System.IO.Directory.Exists(cachedBim360Folder))
                    {
                        _currentTask.AddToLog("BIM360 Cached Directory : " + cachedBim360Folder, false);
                    }
                    else
                        throw new ApplicationException("Unable to find BIM360 Cache location: " + cachedBim360Folder);

                    // latest: true asks for the most recent cached copy for this model guid.
                    string cachedBim360File = Clarity.BIM360Utils.BIM360Path.GetCachePath(t.GetBIMModelGuid(), cachedBim360Folder, latest: true);
                    if (!string.IsNullOrEmpty(cachedBim360File) && System.IO.File.Exists(cachedBim360File))
                    {
                        _currentTask.AddToLog("Uploading cached model", true);
                        _currentTask.AddToLog("Copying cached model: " + cachedBim360File, false);
                        // Overwrites any partial file the failed save may have left at destPath.
                        System.IO.File.Copy(cachedBim360File, destPath, true);
                    }
                    else
                    {
                        // A missing cached file is only logged here. The check after the try block
                        // turns it into a fatal failure.
                        _currentTask.AddToLog("Cached model not found in : " + Clarity.BIM360Utils.BIM360Path.GetCacheDirectory(_revitApp.VersionBuild) + "!", true);
                        _currentTask.AddToLog($"Cached model for {t.GetBIMModelGuid()} not found in : {Clarity.BIM360Utils.BIM360Path.GetCacheDirectory(_revitApp.VersionBuild)}!", false);
                    }
                }
                catch (Exception ex2)
                {
                    //sometimes we will throw an exception if the cached model isn't found!
                    _currentTask.AddToLog($"Unable to open live model directly. Details: {ex2.GetType()} : {ex2.Message}", true);
                }
            }

            // Applies to both the direct save and the cache copy. Without the file, Execute
            // records an ApplicationException as a fatal error.
            if (!File.Exists(destPath))
                throw new ApplicationException("Unable to save or retrieve the model to upload: " + destPath);

            // The utilities are built only after a file exists to upload.
            InitializeBIM360Utils(t);

            _currentTask.AddToLog("Uploading file to BIM360", true);
            // On failure, the task message is replaced only if the utilities report one. Otherwise
            // Execute's generic message applies.
            if (!_bim360ProjectUtils.UploadModel(destPath, _targetFolder, ""))
            {
                if (!String.IsNullOrEmpty(_bim360ProjectUtils.GetErrorMessage()))
                {
                    t.ErrorMessage = _bim360ProjectUtils.GetErrorMessage();
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds new project utilities on every call, requiring a logged-in BIM360 user. Verbose
        /// request logging follows the "EnableVerboseLoggingOfRequestApis" parameter, which
        /// defaults to false. It must run after getOptionsFromParameters, because it passes
        /// _bim360ProjectDetails to Initialize. A false result from Initialize throws, which
        /// Execute records as fatal.
        /// </summary>
        private void InitializeBIM360Utils(Task t)
        {
            _bim360ProjectUtils = BIM360DocsProjectUtilsNew.GetProjectUtils(_revitApp, t.TaskLogger, needsBIM360Logged: true,
                enableVerboseLogging: t.GetParameterBool("EnableVerboseLoggingOfRequestApis", false));

            if (!_bim360ProjectUtils.Initialize(_bim360ProjectDetails, t.Server, t.GetClarityProjectId(), revitModelsOnly: true))
                throw new ApplicationException("No BIM360 project utils object could be created!");
            
            _currentTask.AddToLog("Retrieved Collaboration for Revit Project. : " + _bim360ProjectDetails.Name, true);
        }

        #region IRevitPlugin Members

        public string[] GetCapabilities()
        {
            return new string[] { "UploadToModelCoordination" };
        }

        public string GetConfiguration()
        {
            try
            {
                // A missing resource gives a null stream, so the StreamReader constructor throws.
                // The catch then returns null instead of XML.
                System.IO.Stream outStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.UploadToModelCoordination-Config.xml");
                string retVal = null;
                using (System.IO.StreamReader sr = new System.IO.StreamReader(outStream))
                {
                    retVal = sr.ReadToEnd();
                }
                return retVal;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Must run before Execute. A null extraData leaves _fileAccessors null.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _revitApp = new RevitApplication(doc.Application);
            _artifactFolder = artifactFolder;
            _fileAccessors = extraData?.ProjectFileAccessor;
        }

        /// <summary>
        /// Records each assembly loaded from the Collaboration for Revit directory, keyed by its
        /// upper-cased simple name. Assemblies loaded from the plugin folder are not recorded.
        /// </summary>
        Dictionary<string, System.Reflection.Assembly> _loadedAssemblies = new Dictionary<string, System.Reflection.Assembly>();

        System.Reflection.Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        { 
            string[] nameInfo = args.Name.Split(',');
            //see if this one resides in the BIM360 folder, otherwise return no assembly
            string fullPath;
            try
            {
                fullPath = Path.Combine(DalviVia.BIM360Utils.GetCollaborationForRevitDirectory(), nameInfo[0].Trim() + ".dll");
                // Uses _currentTask, which Execute sets before it attaches this handler.
                _currentTask.AddToLog("UploadToBIM360 AssemblyResolve loading: " + fullPath, false);

                if (File.Exists(fullPath))
                {
                    var retVal = System.Reflection.Assembly.LoadFrom(fullPath);
                    _loadedAssemblies[nameInfo[0].Trim().ToUpper()] = retVal;
                    return retVal;
                }
            }
            catch
            {
                // Any error while looking up or loading from the Collaboration directory falls
                // through to the plugin-folder attempt.
                _currentTask.AddToLog("ignore load error", true);
            }

            //file wasn't found in the Collaboration for Revit directory, maybe it's next to the current executing assembly
            fullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + nameInfo[0].Trim() + ".dll";
            if (File.Exists(fullPath))
            {
                _currentTask.AddToLog("UploadToBIM360 AssemblyResolve returning " + fullPath + args.Name, false);
                return System.Reflection.Assembly.LoadFrom(fullPath);
            }

            return null;
        }

        /// <summary>
        /// Audit and "Discard Worksets" both default to false when the parameters are absent.
        /// </summary>
        public OpeningOptions GetOpenOptions(Task t)
        {
            return new OpeningOptions
            {
                ChangesTheModel = GetChangesTheModel(t),
                Audit = TaskParameterUtilities.GetTaskParameterBool( t, "Audit", false),
                DetachDiscardWorksets = t.GetParameterBool("Discard Worksets", false)
            };
        }

        /// <summary>
        /// Depends on _targetFolder, which is set only by getOptionsFromParameters during Execute.
        /// While the field is still null or empty, this returns false.
        /// </summary>
        public bool GetChangesTheModel(Task t)
        {
            if (String.IsNullOrEmpty(_targetFolder))
                return false;

            return true;
        }
        #endregion
        private void getOptionsFromParameters(Task t)
        {
            // Leaves a null or empty folder when the parameter is absent. The activity message and
            // GetChangesTheModel both test for that case.
            _targetFolder = TaskParameterUtilities.GetTaskParameterValue(t, "BIM360 Upload Folder");

            _uploadType = TaskParameterUtilities.GetTaskParameterEnum(t, "Upload/Copy", UploadType.UploadFile);

            if (!String.IsNullOrEmpty(_targetFolder))
                _currentTask.AddToLog("Target Folder: " + _targetFolder, true);

            // These project details are later used by InitializeBIM360Utils, so this call must
            // come first.
            _bim360ProjectDetails = BIM360ProjectAndFolderDetails.createFromTaskParameters(_currentTask, BIM360ProjectDetailsParameterOverrides.Create());

            // The hub is classed as BIM360 Docs from the task's external project id and the hub
            // type. Execute uses this to decide whether it checks for a logged-in Revit user.
            _isBIM360Docs = FileAccessorTaskUtils.IsBIM360DOCS(t.ExternalProjectId, _bim360ProjectDetails.HubType);

            _modelGuid = TaskParameterUtilities.GetTaskParameterValue(t, "CLARITY.BIM360MODELGUID");
            _modelURN = TaskParameterUtilities.GetTaskParameterValue(t, "CLARITY.MODELEXTERNALID");
        }
    }
}
