/*
 * Runs a Revit publish task. Execute reads the task parameters into the fields, checks the target
 * folder, then publishes one of two things: the single document the host opened (file scope) or
 * every model of the project (project scope). Each model can be cleaned up (links or revisions
 * deleted, views stripped, purged, schemas erased), saved as a copy, marked or unmarked for
 * transmission, relinquished, given an XML metadata file, and have its Revit links collected,
 * including a recursive ACC link download. Results go straight to the target folder, or into a
 * per-run temp folder that is zipped and/or uploaded to ProjectWise. Initialize must run before
 * Execute, because the document, application wrapper and file accessors it stores are used
 * throughout.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using DalviVia;
using Clarity.SysUtils;
using System.Text.RegularExpressions;
using Clarity.PluginAPI;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System.Diagnostics;
using Clarity.RevitTaskUtils;
using Clarity.FileAccessor;
using Clarity.ProjectWiseUtils;
using Microsoft.Win32;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Models;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.OAuth;
using Clarity.SkyScraperApiProxy;
using Clarity.SkyScraperApiProxy.Models;
using Task = Telsavia.PluginAPI.Task;
using TaskErrorCodes = Clarity.PluginAPI.TaskErrorCodes;

namespace Telsavia.RevitTaskPlugins
{
    public partial class PublishRevitModel : ITaskProcessor, IRevitPlugin, ICentralLockedCallback, ISaveSharedCoordinatesCallback
    {
        // Config data
        private Task _task;
        /// <summary>
        /// _doc starts as the document passed to Initialize. publishFile may replace it with a
        /// cached BIM360 copy, and remapLinksViaTransmission may replace it with a reopened file,
        /// so later steps act on whichever document was assigned last.
        /// </summary>
        private Document _doc;
        private DalviVia.RevitApplication _app;
        /// <summary>
        /// The host's artifact location. Execute compares the target folder against it,
        /// case-insensitively, to decide whether outputs must be uploaded, and
        /// TaskUtilities.ParseFolder receives it when resolving the target.
        /// </summary>
        private string _artifactFolder = "";

        /// <summary>
        /// Resolved by getTaskConfiguration, and an empty value makes Execute throw. A value that
        /// ProjectWiseServerUtils recognises as a ProjectWise target is not a local path; it also
        /// triggers lazy extraction of _pwiseServer and _pwiseDatabase.
        /// </summary>
        private string _targetFolder = "";

        private bool _unloadLinks;
        private RevitUtils.StripViewsOption _stripViews = RevitUtils.StripViewsOption.None;
        /// <summary>
        /// View names handed to RevitUtils.StripViews together with _stripViews, in both file and
        /// project scope.
        /// </summary>
        private IList<string> _stripViewExceptions;

        private bool _compact;
        private bool _purge;
        private bool _audit;
        private bool _deleteLinks;
        private bool _deleteRevisions;
        private bool _appendDateToFile;
        private bool _includeLinks;
        /// <summary>
        /// getTaskConfiguration forces this off whenever _deleteLinks is set, so remapping never
        /// runs on a model whose links are being deleted.
        /// </summary>
        private bool _remapLinks;

        /// <summary>
        /// When set, saved models go into the per-run temp folder so that folder can be zipped, and
        /// Execute does not request an upload.
        /// </summary>
        private bool _zipFiles;
        /// <summary>
        /// File name of the task's original path, used as the zip base name at file scope and
        /// passed to RevitUtils.ParseFileName by parseFilename.
        /// </summary>
        private string _originalTitle = "";
        private string _zipFilename = string.Empty;

        private bool _eraseSchemas;
        /// <summary>
        /// Schema GUIDs given to RevitUtils.EraseSchemas; only publishFile erases schemas, project
        /// scope does not.
        /// </summary>
        private IList<string>? _schemasToErase;

        // We need Access to the file accessors
        private IDictionary<string, IProjectFileAccessor>? _projectFileAccessor;

        // When PW we need a connection to the Server 
        // We do not get a content for this at this point
        private string _pwiseServer;
        /// <summary>
        /// _pwiseServer and _pwiseDatabase are filled from the target folder the first time
        /// IsTargetFolderProjectWise sees a ProjectWise target while both are empty.
        /// validateTargetFolder rejects the target if either is still empty, and uploads join them
        /// as "server:database".
        /// </summary>
        private string _pwiseDatabase;
        private bool _cleanFolder;
        /// <summary>
        /// Set by remapLinksViaTransmission when it closes and reopens a non-workshared file-scope
        /// document; publishFile then closes that reopened document before zipping.
        /// </summary>
        private bool _closedDocumentNoWorksharing = false;
        /// <summary>
        /// Reset at the start of each relinquish so ShouldWaitForLockAvailability can log how long
        /// Revit has been waiting for the central lock.
        /// </summary>
        private DateTime _relinquishStart = DateTime.Now;
        private bool _makeXMLs;
        private string _projectRegion;
        private bool _markForTransmit;

        /// <summary>
        /// Created on first use by getBIM360Api and reused for every later ACC call on this
        /// instance.
        /// </summary>
        private BIM360Api _bim360api;
        /// <summary>
        /// Created on the first ACC link download and reused for the rest.
        /// </summary>
        private RestFileDownload _downloadClient;
        /// <summary>
        /// Built once from the task's external project id and region; it turns a model id into a
        /// versioned URN before the ACC publish-status and tip calls.
        /// </summary>
        private IdtoUrnValidator _urnValidator = null;
        /// <summary>
        /// Maps a link's version id (or its model name when it has no version id) to its data.
        /// getRevitLinks uses the keys to stop on links already seen, and includeRevitLinksAcc
        /// downloads every entry present, including any left from models processed earlier by the
        /// same instance.
        /// </summary>
        private Dictionary<string, RevitModelData> _visitedLinks = new Dictionary<string, RevitModelData>() { };
        /// <summary>
        /// This is the basic interface to the GUI, describing how the task should be configured in the website
        /// </summary>
        /// <param name="plugIn">PlugIn object that has had the Set() performed, setting up all the necessary information.</param>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the plugin with the host: the capability names, the embedded configuration
            // XML, the supported scopes, the user-facing description and the help topic, plus
            // fixed flags and category labels whose meaning PlugIn.Set defines.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(),
                "(Formerly known as 'Publish Revit Model') Opens the original model, provides cleanup tools and the ability to save the Revit file to a new central location.",
                GetHelpURL(), true, "", null, "CLOUD, REVIT, HYBRID", "Collaboration", "Transmit Revit Model", true, "RVT");
        }

        /// <summary>
        /// This is used to tell the task executor where in the HTML Help the help information is.
        /// This allows the program to be "context" sensitive, and open the help to the right topic.
        /// </summary>
        public string GetHelpURL()
        {
            // Help info for use in GUI
            string helpInfo = "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FPublish_Revit_Model.htm";
            return helpInfo;
        }

        /// <summary>
        /// This function is checked before instantiating a task type to make sure this plugin can process a given task type.
        /// The "Supports()" must return a type name here..
        /// </summary>
        public bool CanProcess(string taskType)
        {
            // Case-insensitive match against the one capability GetCapabilities advertises, so
            // "publishrevitmodel" is accepted as well.
            if (taskType.ToUpper() == "PUBLISHREVITMODEL")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Can this task processor run this task?
        /// </summary>
        /// <param name="t"></param>
        public bool CanProcessTask(Task t, PluginExtraData? pluginExtraData)
        {
            // Only the publish folder matters for eligibility. The raw parameter is read without
            // token resolution and is normalised below only for the ProjectWise test.
            string publishFolder = TaskParameterUtilities.GetTaskParameterValue(t, "PUBLISH FOLDER", "");
            if (string.IsNullOrEmpty(publishFolder))
            {
                //Returning true here indicates that this task processor can run the task to show as an option for the telsavia admin when
                //configuring task server exclusions.
                return true;
            }

            publishFolder = publishFolder.Replace('/', '\\');
            if (!publishFolder.EndsWith("\\"))
                publishFolder = publishFolder + "\\";

            // A ProjectWise destination is refused only when extra data was supplied and lacks a
            // PROJECTWISE accessor. With no extra data at all, the task falls through to the plain
            // type check.
            if ((Clarity.ProjectWiseUtils.ProjectWiseServerUtils.IsProjectWiseTarget(publishFolder))
                && (pluginExtraData != null)
                && (!pluginExtraData.ProjectFileAccessor.ContainsKey("PROJECTWISE"))) //If it's destined for PROJECTWISE but we do not have a PROJECTWISE accessor... skip on through
            {
                t.AddToLog("Processor " + System.Environment.MachineName + " replied that it cannot output to ProjectWise.. skipping!", true);
                return false;
            }
            else
            {
                return CanProcess(t.TypeName);
            }
        }

        /// <summary>
        /// This is the main "run the task" function.
        /// </summary>
        public bool Execute(Task t)
        {
            string tempFolder = "";

            // Everything runs inside one try, so each failure maps to a task error type. The
            // finally block removes the temp folder and the resolver hook whether publishing
            // succeeded or not.
            try
            {
                // When Revit deserializes the task, it seems to have issues passing in the RevitApp instance, so we need to init the app in the execute
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

                // Set the current Task param, this will be the main task being passed in. 
                _task = t;
                _originalTitle = System.IO.Path.GetFileName(t.OriginalPath);

                //sets all applicable task config parameters
                getTaskConfiguration(t);

                // Outside the cloud, getTaskConfiguration leaves _targetFolder empty when no
                // publish folder is configured; that case is reported as a configuration error
                // before anything is opened.
                if (string.IsNullOrEmpty(_targetFolder))
                {
                    throw new ClarityException("No publish folder was specified for the task!",
                        Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.CONFIG_ERROR_NO_PUBLISH_PATH);
                }

                // An upload is requested only when not zipping and the target lies inside the
                // artifact folder, compared upper-case. For example, target "C:\Art\Job\Output"
                // with artifact "c:\art\job" uploads; any other target does not.
                t.ShouldUploadFiles = false;
                if (!_zipFiles && _targetFolder.ToUpper().Contains(_artifactFolder.ToUpper()))
                {
                    log("Upload Required: Target folder is in the artifact path, so we WILL upload");
                    t.ShouldUploadFiles = true;
                }
                else
                {
                    log($"No Upload Required: Target folder '{_targetFolder}' is not the artifact path '{_artifactFolder}', so we will NOT upload");
                }

                // Must follow getTaskConfiguration. For local targets it creates the folder and
                // tests that it is writable; for ProjectWise it requires the accessor and a parsed
                // server and database.
                validateTargetFolder();

                // Per-run working folder named by the current tick count. It is used for zipping,
                // ProjectWise staging and cached cloud copies, and the finally block cleans it up.
                tempFolder = System.IO.Path.GetTempPath().CombineAndCreate(DateTime.Now.Ticks.ToString());

                // Scopes other than Project and File fall through without publishing, and Execute
                // still returns true.
                switch (t.Scope)
                {
                    case Task.TaskScopeEnum.Project:
                        publishProjectFiles(t, tempFolder);
                        break;
                    case Task.TaskScopeEnum.File:
                        log("Publishing File...");
                        publishFile(t, tempFolder);
                        break;
                }
            }
            catch (ClarityException exc)
            {
                // We consider this a "fail" that we can handle explicitly and whose
                // ErrorType and ErrorNumber we can set
                t.ErrorMessage = exc.Message;
                // ClarityException carries its own error type and numeric code, so this is the
                // only branch that sets ErrorNumber.
                t.ErrorType = exc.ErrorType;
                t.ErrorNumber = (int)exc.ClarityErrorCode;
                return false;
            }
            // A more general Revit exception
            catch (Autodesk.Revit.Exceptions.ApplicationException exc)
            {
                // Revit API exceptions report the native function, file and line from FunctionId,
                // and the task is marked fatal.
                string desc = "Exception: " + exc.GetType().Name + ": " + exc.Message + Environment.NewLine + exc.FunctionId.Function + " in " + exc.FunctionId.File + " line " + exc.FunctionId.Line;
                log(desc);
                t.ErrorMessage = desc;
                t.ErrorType = Task.TargetErrorType.FATAL;
                return false;
            }
            catch (AccessViolationException exc)
            {
                t.ErrorType = Task.TargetErrorType.BAD_REQUEST_PARAMETER;

                string msg = "Access Violation Exception: " + exc.GetType().Name + ": " + exc.Message;
                log(msg);
                t.ErrorMessage = msg;

                return false;
            }
            catch (Exception exc)
            {
                // Anything else ends here and is reported as a bad request parameter with the
                // exception type and message. That includes the System.ApplicationException
                // instances thrown by the helpers in this class.
                t.ErrorType = Task.TargetErrorType.BAD_REQUEST_PARAMETER;

                // We do not know what this is... need to better handle these fatal conditions.
                log("Exception during execution", exc);
                t.ErrorMessage = exc.GetType().Name + ": " + exc.Message;
                return false;
            }
            finally
            {
                TempLocationUtils.CleanupTemp(tempFolder);
                // A new delegate over the same instance method compares equal to the one added, so
                // this -= really removes the handler registered at the start.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }

            return true;
        }

        /// <summary>
        /// Resolves only the zip, permissions and code-page assemblies, from the folder holding
        /// this plugin's assembly. For example, a request for "Ionic.Zip, Version=...,
        /// Culture=neutral" looks for "&lt;plugin folder&gt;\Ionic.Zip.dll". Returning null leaves
        /// the request unresolved for other resolvers.
        /// </summary>
        Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // If you are being asked to resolve assemblies that are likely in the Lib directory, we should search there
            if (args.Name.ToUpper().Contains("IONIC") || args.Name.ToUpper().Contains("DOTNETZIP") || args.Name.ToUpper().Contains("SYSTEM.SECURITY.PERMISSIONS") || args.Name.ToUpper().Contains("SYSTEM.TEXT.ENCODING.CODEPAGES"))
            {
                string p = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                log("Attempting to resolve assembly: " + args.Name + " to " + p);
                // The text before the first comma of a full assembly name is its simple name.
                string lookFor = args.Name.Substring(0, args.Name.IndexOf(","));
                string path = Path.Combine(p, lookFor + ".dll");
                if (File.Exists(path))
                {
                    Assembly asm = Assembly.LoadFrom(path);
                    if (asm != null)
                    {
                        return asm;
                    }
                }
            }
            return null;
        }

        public string[] GetCapabilities()
        {
            return new string[] { "PublishRevitModel" };
        }

        public string GetConfiguration()
        {
            // Get the configuration from the embedded PublishRevitModel-Config.xml, so we can type the config in a real editor!
            try
            {
                // The resource name is the default namespace plus the file name. If the resource
                // is missing the stream is null, the StreamReader constructor throws, and the
                // catch returns null instead of a configuration.
                System.IO.Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.PublishRevitModel-Config.xml");
                string configuration = null;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(s))
                {
                    configuration = reader.ReadToEnd();
                }
                return configuration;
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            // Comma-separated scope names that match the TaskScopeEnum values Execute switches on.
            return "FILE,PROJECT";
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData? extraData)
        {
            // Set the current Revit instance we were "started" with -- Apparently we need to keep the Revit.Document instance fully disposed
            _doc = doc;
            // The host application is wrapped here. log writes journal comments through this
            // wrapper, so nothing reaches the journal before Initialize runs.
            _app = _app = new DalviVia.RevitApplication(doc.Application); // <-- This is the current Revit instance we are executing from...

            _artifactFolder = artifactFolder;
            // Null when no extra data is given. In that case project-scope ProjectWise runs throw
            // at the start, and ProjectWise uploads and validation fail.
            _projectFileAccessor = extraData?.ProjectFileAccessor;
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            // Built before the task runs. GetChangesTheModel loads the whole configuration into
            // the fields as a side effect, so these fields are already set when the host opens the
            // model.
            return new OpeningOptions()
            {
                ChangesTheModel = GetChangesTheModel(t),
                Audit = TaskParameterUtilities.GetTaskParameterBool(t, "Audit", false),
                DetachDiscardWorksets = t.GetParameterBool("Discard Worksets", false)
            };
        }

        /// <summary>
        /// Only a file-scope task with a resolved target folder reports that it changes the opened
        /// model; a missing target or project scope returns false.
        /// </summary>
        public bool GetChangesTheModel(Task t)
        {
            // We have to get the config params here first
            getTaskConfiguration(t);

            if (string.IsNullOrEmpty(_targetFolder))
                return false;

            if (t.Scope == Task.TaskScopeEnum.Project)
                return false; // <-- We are not authorized to change the opened file/project. 

            return true;
        }

        #region ICentralLockedCallback Implementation
        /// <summary>
        /// Revit calls this while the central model is locked during relinquish. It logs the time
        /// elapsed since _relinquishStart and returns true, so Revit keeps waiting rather than
        /// abandoning the relinquish.
        /// </summary>
        public bool ShouldWaitForLockAvailability()
        {
            TimeSpan ts = DateTime.Now - _relinquishStart;
            log("Waiting for Lock Availability... Waiting for: " + ts.ToString());
            return true;
        }
        #endregion

        /// <summary>
        /// Publishes each model of the project to the target folder, post processing the models as configured.
        /// </summary>
        /// <param name="t">TelsaviaTask</param>
        /// <param name="tempFolder">Temp location to work in</param>
        private void publishProjectFiles(Task t, string tempFolder)
        {
            // A ProjectWise source needs the accessor to fetch the project models, so this is
            // checked before any work starts.
            if ((t.TargetType == "PROJECTWISE") && (_projectFileAccessor == null))
            {
                throw new Exception("The plugin has not been initialized with a " + t.TargetType + " file accessor!");
            }

            // Get list of files from the project
            List<ProjectTaskModelTargetEx> projectModels = ProjectTaskModels.getProjectFiles(t);
            _task.AddToLog("There are " + projectModels.Count.ToString() + " file(s) to publish from the project.", true);

            bool hadErrorsDuringProcessing = false;

            // Collects every model and link path with a success flag. CopyFile receives it by
            // reference and includeLinks receives it too, and at the end it decides both the
            // output list and the error message.
            FilesDownloaded projectFiles = new FilesDownloaded();

            int fileCount = 0;

            // Desktop Connector checks are read from the server's config file only outside the
            // cloud. A failed PrepareToOpenDocument is logged but does not stop the run, and the
            // connector's mutex is released after the loop.
            DesktopConnectorManager desktopConnector = DesktopConnectorManager.Factory.getTaskExecuteDesktopConnectorMgr(_task.TargetType,
                t.Environment != Task.EnvironmentType.Cloud ? ReadTaskConfig.Read("ClarityRevitTaskServer.dll.config", "DesktopConnectorChecks", true) : false,
                new System.Action<string, bool>(_task.AddToLog));
            if (desktopConnector != null && !desktopConnector.PrepareToOpenDocument())
            {
                _task.AddToLog("Unable to launch a valid desktop connector instance for " + WindowsIdentity.GetCurrent().Name + ". BIM360 links might not resolve correctly.", true);
            }

            t.AddToLog($"Beginning publish of {projectModels.Count} file(s)...", true);
            foreach (ProjectTaskModelTargetEx projectModel in projectModels)
            {
                // Pre-increment gives a 1-based counter, e.g. "Publishing file 1/3".
                _task.AddToLog($"Publishing  file {++fileCount}/{projectModels.Count} - {projectModel.Name}", true);
                try
                {
                    string newPath = "";

                    bool openLive = true;
                    bool downloaded = false;

                    // When NeedsDownload is true, the model is copied to a local path first and
                    // opened from that copy. Otherwise only the destination name is computed,
                    // openLive is cleared, and the model is opened from the path GetModelPath
                    // builds for a model that was not downloaded.
                    if (projectModel.NeedsDownload(t))
                    {
                        downloaded = true;

                        // Set the original file
                        newPath = FileAccessorTaskUtils.GetFileAccessorUtils(t, _projectFileAccessor, _doc.Application.VersionNumber.ToString())
                            .CopyFile(projectModel, ref projectFiles, (_zipFiles || IsTargetFolderProjectWise() ? tempFolder : _targetFolder), false, _appendDateToFile);

                        // A missing file after CopyFile aborts only this model; the loop's catch
                        // records the error and moves on to the next one.
                        if (!File.Exists(newPath))
                            throw new ApplicationException("The file was not actually downloaded: " + newPath);

                        // Transmission data is written into the downloaded copy before it is
                        // opened, with links unloaded when Force Unload Links is set.
                        TransmissionDataHelper.transmitDocument(newPath, _unloadLinks, new System.Action<string, bool>(_task.AddToLog));

                        if (_remapLinks)
                            remapLinksViaTransmission(newPath);

                        if (t.IsBIM360DocTarget())
                            log("No support for opening BIM360 Docs as live models.  Using the published model.");
                    }
                    else
                    {
                        // Only the destination name is built here, with the date suffix when
                        // configured; nothing is copied yet.
                        newPath = FileAccessorTaskUtils.GetTargetFileName(projectModel, (_zipFiles || IsTargetFolderProjectWise() ? tempFolder : _targetFolder), _appendDateToFile);

                        if (_remapLinks)
                            log("Remap links is not available for BIM360 Docs Work in progress.", true);

                        openLive = false;
                    }

                    // Only report the workset details for the first file
                    Action<string> worksetLog = (string msg) => { log(msg, true); };
                    // Workset details are logged only for the first model, and later models get a
                    // no-op logger.
                    if (fileCount > 1)
                        worksetLog = (string msg) => { };

                    // The final argument is true for models that were not downloaded, so
                    // GetModelPath builds their cloud path instead of using newPath as a local
                    // file.
                    ModelPath modelPath = BIM360ModelPathUtils.GetModelPath(t, new BIM360ModelPathUtils.ModelDownloadDetails() { Path = newPath, ModelGuid = projectModel.Guid, ProjectGuid = "", Region = _projectRegion }, _app.LoginUserId,
                        !downloaded);

                    WorkSharingUtilsExt ds = null;

                    string currentWorksets = TaskParameterUtilities.GetTaskParameterValue(t, "WORKSETS", "");
                    log("Overriding model open options for BIM360 live document...", false);

                    // The workset selection comes from the server's workset manager for this
                    // project and model name, combined with the WORKSETS parameter. A missing
                    // manager aborts this model.
                    IWorksetManager worksetManager = DistributedTasksFactory.GetWorksetManager(t.Server);
                    if (worksetManager == null)
                        throw new ApplicationException("Unable to get the WorksetManager for " + t.Server);

                    ds = new WorkSharingUtilsExt(worksetManager.GetWorksets(TaskParameterUtilities.GetTaskParameterValue(t, "Clarity.ProjectExternalID"), Path.GetFileName(projectModel.Name)), currentWorksets, worksetLog);

                    List<string> postProcessActions = new List<string>();

                    // Changing the model if something like stripping views or links or purging data, regardless of running at the project or file level
                    if (_stripViews != RevitUtils.StripViewsOption.None ||
                        _compact || _audit ||
                        _deleteLinks ||
                        _deleteRevisions ||
                        !openLive)
                    {
                        // The model is opened for any cleanup option, and also for any model that
                        // was not downloaded, since that is how its local file gets written.
                        // _purge alone does not cause an open, and schema erasing is not applied
                        // at project scope.
                        _task.AddToLog("Post Processing " + projectModel.Name, true);

                        if (_deleteLinks)
                            postProcessActions.Add("delete links");

                        if (_deleteRevisions)
                            postProcessActions.Add("delete revisions");

                        if (_stripViews != RevitUtils.StripViewsOption.None)
                            postProcessActions.Add("strip views");

                        if (_compact)
                            postProcessActions.Add("compact");

                        if (_audit)
                            postProcessActions.Add("audit");

                        if (postProcessActions.Count > 0)
                        {
                            if (!openLive)
                                log("Must open BIM360 live model in order to: " + string.Join(",", postProcessActions), false);
                            else
                                log("Must open model in order to: " + string.Join(",", postProcessActions), false);
                        }

                        // The open options carry the workset selection and the audit flag;
                        // openLive changes how RevitOpenUtils builds them.
                        OpenOptions openOptions = RevitOpenUtils.GetRevitOpenOptionsForTask(ds, _audit, openLive);

                        Document? newDoc;

                        // now we do this... since we cannot programmatically open in the Revit UI any more
                        newDoc = _app.OpenDocumentFile(modelPath, openOptions);

                        // A null document skips saving entirely, so a non-downloaded model then
                        // has no file and is not added to projectFiles.
                        if (newDoc != null)
                        {
                            // This checks to see if you are referencing another "live" document...
                            if (newDoc.IsLinked)
                            {
                                // A document returned as linked is reported and flagged as an
                                // error, and its cleanup is skipped, but it is still saved below.
                                _task.AddToLog("WARNING: " + projectModel + " is loaded as a linked document! This means it was likely already in memory?", true);
                                hadErrorsDuringProcessing = true;
                            }
                            else
                            {
                                // Cleanup runs in the order links, revisions, views, then purge,
                                // so the purge works on what the deletions leave behind.
                                if (_deleteLinks)
                                    deleteLinks(newDoc);

                                if (_deleteRevisions)
                                    deleteRevisions(newDoc);

                                if (_stripViews != RevitUtils.StripViewsOption.None)
                                    stripViewsFromModel(newDoc);

                                if (_purge)
                                    purgeModel(newDoc);
                            }

                            _task.AddToLog("Saving Document..." + Path.GetFileName(newPath), true);
                            // SaveAs writes newPath, compacting when configured. This is the file
                            // that is later zipped, uploaded or listed as output.
                            _app.SaveAsFile(newDoc, newPath, _compact);

                            // Transmission data on the saved file is set when Mark for Transmit is
                            // on and removed otherwise, so a copy of a previously transmitted
                            // model is not left marked.
                            if (_markForTransmit)
                            {
                                _task.AddToLog("Marking document as transmitted.", true);
                                TransmissionDataHelper.transmitDocument(newPath, false, (Action<string, bool>)_task.AddToLog);
                            }
                            else
                            {
                                TransmissionDataHelper.removeTransmitFromDocument(newPath, (Action<string, bool>)_task.AddToLog);
                            }

                            // Downloaded models were already recorded by CopyFile. Live models are
                            // recorded here, with success decided by whether the save actually
                            // produced the file.
                            if (!projectModel.NeedsDownload(t))
                                projectFiles.Add(projectModel.Name, newPath, File.Exists(newPath), false);

                            if (newDoc.IsWorkshared)
                            {
                                // Workshared documents give back their worksets and elements
                                // before closing, so the central model is not left with them
                                // checked out.
                                relinquishAllMine(newDoc);
                            }

                            if (_makeXMLs)
                            {
                                _task.AddToLog("Making document metadata file...", true);
                                // The metadata file sits beside the model with the same name:
                                // "C:\Out\Tower.rvt" gives "C:\Out\Tower.xml". It is listed as
                                // output only if it was created.
                                string xmlFile = Path.ChangeExtension(newPath, "xml");
                                AssociateXml.CreateDocumentXML(newDoc, xmlFile, Path.GetFileName(newPath), "");
                                if (File.Exists(xmlFile))
                                {
                                    t.OutputFiles.Add(xmlFile);
                                }
                            }

                            try
                            {
                                log("Attempting to close document...", false);
                                // Close failures are only logged, so the model still counts as
                                // published.
                                newDoc.Close(false);
                            }
                            catch (Exception ex)
                            {
                                log("Note: encountered issue attempting to close document...", ex);
                            }

                            // Removes _BACKUP and REVIT_TEMP subfolders from the folder the model
                            // was saved in.
                            if (_cleanFolder)
                                cleanFolder(Path.GetDirectoryName(newPath));

                        }
                    }

                    // Handle including the links on a project - like the file scoped handling
                    if (_includeLinks && !getLinksIncludedByFileAccessor(t))
                    {
                        // Links are collected unless a ProjectWise accessor already includes them.
                        // BIM360 Docs targets pass the saved local path and other targets pass the
                        // project model name; BIM360 targets also pull links through ACC into the
                        // temp folder.
                        includeLinks(_task.TargetType == "BIM360DOCS" ? newPath : projectModel.Name, projectFiles, tempFolder);
                        if (_task.IsBIM360DocTarget())
                            includeRevitLinksAcc(projectModel.Name, projectModel.ExternalId, tempFolder);
                    }

                    // Success is judged from projectFiles, not from whether earlier steps logged
                    // errors.
                    if (!projectFiles.FileFailed(projectModel.Name))
                        _task.AddToLog("Successfully published file: " + Path.GetFileName(newPath), true);
                    else
                        _task.AddToLog("Failed to publish file: " + Path.GetFileName(newPath), true);
                }
                catch (Exception exc)
                {
                    // The full exception with its stack goes only to the journal; the UI gets just
                    // the message. hadErrorsDuringProcessing then lets the remaining models
                    // continue.
                    log("Unable to publish file : " + projectModel.Name + ". Details: " + exc.ToString() + ".  Continuing to publish other files...", false);
                    log("Unable to publish file : " + projectModel.Name + ". Details: " + exc.Message + ".  Continuing to publish other files...", true);
                    hadErrorsDuringProcessing = true;
                }
            }

            if (desktopConnector != null)
                desktopConnector.releaseMutex();

            // Zip Up The Files, or, Leave them in their current location?
            if (_zipFiles)
            {
                // Zipping covers everything in the temp folder, so models, XML files and
                // downloaded links all end up in one archive.
                _task.AddToLog("Zipping output files", true);
                ZipTask z = new ZipTask(log, "PublishProject");
                string zipFolder = _targetFolder;
                if (IsTargetFolderProjectWise())
                    zipFolder = tempFolder;

                // Entries matching the backup, REVIT_TEMP and CENTRALCACHE patterns are left out.
                // For ProjectWise the zip is written to the temp folder and then uploaded;
                // otherwise it goes straight to the target folder.
                string zipFile = z.CreateZip(tempFolder, zipFolder, t, false, new List<string>() { ".+_BACKUP", "REVIT_TEMP", "CENTRALCACHE" });
                t.OutputFiles.Add(zipFile);

                if (IsTargetFolderProjectWise())
                {
                    DoProjectWiseFileUpload(zipFile);
                }
            }
            else
            {
                // Without zipping, each successful file is uploaded when the target is
                // ProjectWise, and it is listed as output only if it is .rvt or .xml.
                foreach (KeyValuePair<string, DownloadedFile> file in projectFiles.Files.Where(x => x.Value.Success))
                {
                    if (!_zipFiles && IsTargetFolderProjectWise())
                    {
                        DoProjectWiseFileUpload(file.Value.FullPath);
                    }

                    if (IsInValidFileTypes(file.Value.FullPath, new List<string>() { "rvt", "xml" }, (string msg) => { _task.AddToLog(msg, false); }))
                    {
                        t.OutputFiles.Add(file.Value.FullPath);
                    }
                }
            }

            // Indicate we are done with anything we might have opened and got some files...
            if (hadErrorsDuringProcessing)
            {
                // Errors inside the loop only set a message, and Execute still returns true. A
                // failed download throws a fatal error only when every file failed, e.g. 3 of 3; 1
                // of 3 failing just sets the message.
                t.ErrorMessage = "Errors occurred during processing. Check the logs.";
            }
            else if (projectFiles.Failed > 0)
            {
                if (projectFiles.AllFailed)
                {
                    throw new ClarityException("Publish file unable to download all " + projectFiles.Failed.ToString() +
                    " files. Check the logs.", TaskErrorCodes.ClarityErrorCode.INTERNAL_CODE_ERROR_REMOTE_FILE_DOWNLOAD_NONE_SUCCEEDED,
                    Task.TargetErrorType.FATAL);
                }
                else
                {
                    t.ErrorMessage = "Publish file unable to download " + projectFiles.Failed.ToString() +
                        " linked files. Check the logs.";
                }
            }
        }

        private void DoProjectWiseFileUpload(string newPath)
        {
            try
            {

                // The ProjectWise accessor comes from Initialize's extra data under the key
                // "PROJECTWISE".
                if (_projectFileAccessor == null || !_projectFileAccessor.TryGetValue("PROJECTWISE", out IProjectFileAccessor pwAccessor))
                {
                    throw new ClarityException("Unable to access ProjectWise file accessor to upload files.",
                        TaskErrorCodes.ClarityErrorCode.INTERNAL_PROJECTWISE_UPLOAD_FILE_FAILED, Task.TargetErrorType.FATAL);
                }

                // The destination is the target folder plus the local file name:
                // "pw:\\srv:db\Folder" and "C:\Temp\123\Tower.rvt" give
                // "pw:\\srv:db\Folder\Tower.rvt".
                string pwFileName = Path.Combine(_targetFolder, Path.GetFileName(newPath));
                // Route the file accessor logging through this task
                pwAccessor.DefaultLogFunction = this.log;

                // Connection data is rebuilt for each upload from the project, its external id,
                // the server, the "server:database" string and the project's ProjectWise plugin
                // settings. Those settings are null when no settings manager is returned.
                pwAccessor.InitializeProjectData(ProjectWiseServerUtils.getDataForProjectwiseConnection(_task.Project, _task.GetParameterValue("CLARITY.PROJECTEXTERNALID", ""),
                    _task.Server, _pwiseServer + ":" + _pwiseDatabase, (Action<string>)((string msg) => { _task.AddToLog(msg, false); }),
                    DistributedTasksFactory.GetProjectPluginSettingsManager(_task.Server)?.GetProjectSettings("PROJECTWISE", _task.GetParameterValue("CLARITY.PROJECTEXTERNALID", ""))));

                // create folders for file transfers
                IProjectFileAccessorCreate createFileAcs = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorCreate>(pwAccessor);

                if (createFileAcs == null)
                    throw new ClarityException("Unable to create folders or files in ProjectWise!",
                        TaskErrorCodes.ClarityErrorCode.INTERNAL_PROJECTWISE_UPLOAD_FILE_FAILED, Task.TargetErrorType.FATAL);

                // Get existing file accessor
                IProjectFileAccessorQuery queryAcc = FileAccessorTypeCast.getFileAccessor<IProjectFileAccessorQuery>(pwAccessor);

                if (queryAcc == null)
                    throw new ClarityException("Unable to query folders or files in ProjectWise!",
                        TaskErrorCodes.ClarityErrorCode.INTERNAL_PROJECTWISE_UPLOAD_FILE_FAILED, Task.TargetErrorType.FATAL);

                // New files use UploadNew and existing ones UploadExisting; a null result from
                // either counts as a failure.
                if (!queryAcc.FileExists(pwFileName))
                {
                    if ((createFileAcs.UploadNew(newPath, pwFileName, "") == null))
                        throw new ClarityException(
                            "Unable to upload new file " + Path.GetFileName(newPath) +
                            " to ProjectWise " + _pwiseServer + "-" + _pwiseDatabase,
                            TaskErrorCodes.ClarityErrorCode.INTERNAL_PROJECTWISE_UPLOAD_FILE_FAILED, Task.TargetErrorType.FATAL);

                }
                else
                {
                    if ((createFileAcs.UploadExisting(newPath, pwFileName, false, "") == null))
                        throw new ClarityException(
                            "Unable to upload new version of file " + Path.GetFileName(newPath) +
                            " to ProjectWise " + _pwiseServer + "-" + _pwiseDatabase,
                            TaskErrorCodes.ClarityErrorCode.INTERNAL_PROJECTWISE_UPLOAD_FILE_FAILED, Task.TargetErrorType.FATAL);
                }
            }
            catch (Exception exc)
            {
                // Any failure here, including the specific ClarityExceptions thrown above, is
                // logged in detail and replaced by one generic fatal ClarityException. Only the
                // log keeps the specific cause.
                log(newPath + " - Unable to upload file to ProjectWise. Check ProjectWise login settings on task server '" + System.Environment.MachineName + "' and Clarity Website", exc);

                throw new ClarityException("Unable to upload file to ProjectWise. Check ProjectWise login settings on task server '" + System.Environment.MachineName + "' and Clarity Website",
                    TaskErrorCodes.ClarityErrorCode.INTERNAL_PROJECTWISE_UPLOAD_FILE_FAILED, Task.TargetErrorType.FATAL

                    );
            }
        }


        /// <summary>
        /// Publishes the document the host opened. The steps run in a fixed order: break any
        /// central link, switch to a cached cloud copy if needed, clean up, save to newPath, remap
        /// or unload links and set transmission data, relinquish, gather links, clean the folder,
        /// write the XML, then zip or upload and list the outputs.
        /// </summary>
        private void publishFile(Task t, string tempFolder)
        {
            // The file is saved to a temporary location when zipping or uploading to ProjectWise,
            // otherwise directly into the target folder.
            string fileName = Path.GetFileName(t.OriginalPath);
            if (_appendDateToFile)
            {
                // The date goes before the extension: "Tower.rvt" becomes "Tower" + yyyyMMdd +
                // ".rvt".
                fileName = Path.GetFileNameWithoutExtension(t.OriginalPath) + DateTime.Now.ToString("yyyyMMdd") + Path.GetExtension(t.OriginalPath);
            }

            string currentFolder = (_zipFiles || IsTargetFolderProjectWise() ? tempFolder : _targetFolder);
            string newPath = Path.Combine(currentFolder, fileName);

            // Hmm, we don't want to mess with cloud models that have worksharing... we want a "Detached" model
            if (_doc.IsWorkshared && !_doc.IsDetached)
            {
                // Discard Worksets was requested, yet the document is still attached to a central
                // model, so the request is only logged.
                if (t.GetParameterBool("Discard Worksets", false))
                {
                    log(
                        "NOTE: We were NOT able to open the model detached/discard worksets in this environment. Sorry!");
                }

                // The workshared document is relinquished and saved as newPath, so later steps
                // work on the saved copy. The SaveAs after cleanup writes the same path again.
                _task.AddToLog("Model is not detached - we need to save first to sever the link to the central", true);
                _task.AddToLog("Need to relinquish, just in case...", true);
                relinquishAllMine(_doc);
                relinquishAllMine(_doc); // do it twice for luck?
                _task.AddToLog("Saving...", true);
                _app.SaveAsFile(_doc, newPath, _compact);
            }

            bool docOpen = false;
            // A non-workshared, non-detached BIM360 model with a model GUID is replaced by a local
            // copy from the Revit cloud cache. docOpen records that this method opened that copy
            // and must close it at the end.
            if (!_doc.IsWorkshared && t.IsBIM360DocTarget() && !string.IsNullOrEmpty(_task.GetBIMModelGuid()) && !_doc.IsDetached)
            {
                _task.AddToLog("Aquiring Cached Cloud Model", true);
                _doc = openedCachedCopy(fileName, tempFolder);
                if (_doc == null)
                    throw new ApplicationException("Unable to open cached copy of bim 360 model " + Path.GetFileName(fileName));
                docOpen = true;
            }


            // Tracks this file and any links added for it; its Failed count sets the final warning
            // message.
            FilesDownloaded proc = new FilesDownloaded();

            //Before Save HouseKeeping.

            if (_deleteRevisions)
            {
                // Cleanup runs before the save in the order revisions, links, views, purge,
                // schemas; unlike project scope, purge and schema erasing need no other trigger.
                deleteRevisions(_doc);
            }

            if (_deleteLinks)
            {
                deleteLinks(_doc);
            }

            if (_stripViews != RevitUtils.StripViewsOption.None)
            {
                stripViewsFromModel(_doc);
            }

            if (_purge)
            {
                purgeModel(_doc);
            }

            if (_eraseSchemas)
            {
                eraseSchemas(_doc);
            }

            _task.AddToLog("Saving file " + Path.GetFileName(newPath) + " to temporary location.", true);

            // After SaveAs the open document refers to newPath, so the later Save and the
            // transmission calls act on the published copy, not the original.
            _app.SaveAsFile(_doc, newPath, _compact);

            if (_remapLinks)
            {
                _task.AddToLog("Remapping links", true);
                // Remapping may close and reopen _doc for a non-workshared file, so after this
                // call _doc can be a new document.
                remapLinksViaTransmission(newPath);
            }

            // Handle "unloaded" linking...
            if (_unloadLinks)
            {
                _task.AddToLog("Unloading links", true);
                // For SKYSCRAPER and BIM360 targets, links are unloaded inside the open document,
                // which is then saved again. After that, the transmission data of the saved file
                // is marked with links unloaded; other targets get only the transmission data.
                if ((t.TargetType == "SKYSCRAPER") || t.IsBIM360DocTarget())
                {
                    unloadRevitC4RLinks(_doc);
                    SaveOptions so = new SaveOptions() { Compact = _compact };
                    _doc.Save(so);
                }

                // let transmit!
                _task.AddToLog("Marking document as transmitted.", true);
                TransmissionDataHelper.transmitDocument(newPath, true, (Action<string, bool>)_task.AddToLog);
            }
            else if (_markForTransmit)
            {
                _task.AddToLog("Marking document as transmitted.", true);
                // Without forced unloading, transmission data is set when Mark for Transmit is on
                // and removed otherwise.
                TransmissionDataHelper.transmitDocument(newPath, false, (Action<string, bool>)_task.AddToLog);
            }
            else if (!_markForTransmit)
            {
                // Remove transmit data submitted... you might get this if you downloaded a previously transmitted BIM360 document.
                TransmissionDataHelper.removeTransmitFromDocument(newPath, (Action<string, bool>)_task.AddToLog);
            }

            if (_doc.IsWorkshared)
            {
                relinquishAllMine(_doc);
            }

            // The published model is recorded as successful; link downloads added afterwards can
            // add failures.
            proc.Add(t.OriginalPath, newPath, true, false);

            if (_includeLinks)
            {
                string envPath = t.Environment == Task.EnvironmentType.Cloud ? "cloud" : "on premise";
                string fpath = t.OriginalPath;
                // Cloud, SKYSCRAPER and BIM360 targets collect links from the saved copy;
                // on-premise ones use the original path.
                if ((t.TargetType == "SKYSCRAPER") || t.IsBIM360DocTarget() || t.Environment == Task.EnvironmentType.Cloud)
                {
                    fpath = newPath;
                }

                _task.AddToLog($"Including links for {t.TargetType} file {fpath} - ({envPath})", false); 

                includeLinks(fpath, proc, currentFolder);

                // Only do Acc links for file level
                if (_task.IsBIM360DocTarget())
                {
                    _task.AddToLog("Using ACC to include Revit links that were missing in the model cache", false);
                    // ACC links use the task target and the model's external id, and are
                    // downloaded into the same folder as the model.
                    includeRevitLinksAcc(_task.Target, TaskParameterUtilities.GetTaskParameterValue(_task, "CLARITY.MODELEXTERNALID", ""), currentFolder);
                }
            }

            if (_cleanFolder)
                cleanFolder(Path.GetDirectoryName(newPath));

            if (_makeXMLs)
            {
                // The XML takes the original file name, not the dated one: "Tower.rvt" saved as
                // "Tower" + yyyyMMdd + ".rvt" yields "Tower.xml" beside it.
                string curPath = Path.Combine(Path.GetDirectoryName(newPath),
                    Path.GetFileName(t.OriginalPath));
                _task.AddToLog("Making XML metadata file for document", true);
                string xmlFile = Path.ChangeExtension(curPath, "xml");
                AssociateXml.CreateDocumentXML(_doc, xmlFile, Path.GetFileName(t.OriginalPath), "");
                if (File.Exists(xmlFile))
                {
                    t.OutputFiles.Add(xmlFile);
                }
            }

            if (_zipFiles)
            {
                _task.AddToLog("Zipping files", true);

                // Project parameters are read while the document is still open, before it may be
                // closed below, and are added to the zip.
                Dictionary<string, string> projectParameters = RevitUtils.GetProjectParameters(_doc);

                // When remapping closed and reopened the document, the reopened one is closed here
                // before zipping, and docOpen is cleared so it is not closed twice.
                if (_closedDocumentNoWorksharing)
                {
                    log("Attempting to close document because of non-worksharing open...", false);
                    try
                    {
                        _doc.Close(false);
                        docOpen = false;
                    }
                    catch (Exception ex)
                    {
                        log("Note: encountered issue attempting to close document...", ex);
                    }
                }

                // Zip the file up and set the location to the Zip file
                ZipTask z = new ZipTask(log, _originalTitle);
                z.AddProjectParams(projectParameters);

                string zipFolder = _targetFolder;
                if (IsTargetFolderProjectWise())
                    zipFolder = tempFolder;

                string zipFile = z.CreateZip(tempFolder, zipFolder, t, false, new List<string>() { ".+_BACKUP", "REVIT_TEMP", "CENTRALCACHE" });

                t.OutputFiles.Add(zipFile);

                if (IsTargetFolderProjectWise())
                {
                    DoProjectWiseFileUpload(zipFile);
                }
            }
            else
            {
                // Without zipping, each successful file is uploaded for ProjectWise targets, and
                // .rvt or .xml files are listed as outputs.
                foreach (KeyValuePair<string, DownloadedFile> file in proc.Files.Where(x => x.Value.Success))
                {
                    if (IsTargetFolderProjectWise())
                    {
                        DoProjectWiseFileUpload(file.Value.FullPath);
                    }

                    if (IsInValidFileTypes(file.Value.FullPath, new List<string>() { "rvt", "xml" }, (string msg) => { _task.AddToLog(msg, false); }))
                    {
                        t.OutputFiles.Add(file.Value.FullPath);
                    }
                }
            }

            // docOpen is true only for a cached copy this method opened and did not already close
            // before zipping.
            if (docOpen)
            {
                log("Attempting to close document because of non-worksharing open...", false);
                try
                {
                    _doc.Close(false);
                }
                catch (Exception ex)
                {
                    log("Note: encountered issue attempting to close document...", ex);
                }
            }

            // Link download failures leave a warning message but do not fail the task.
            if (proc.Failed > 0)
                t.ErrorMessage = "Publish file unable to download " + proc.Failed.ToString() +
                    " linked file(s). Check the logs.";

            _task.AddToLog("Successfully published file: " + Path.GetFileName(newPath), true);
        }

        /// <summary>
        /// Copies the cached BIM360 model for the task's model GUID from Revit's cache folder for
        /// this build into the temp folder, under the given file name, and opens it. A missing
        /// cache folder or missing copy throws. Worksets come from the workset manager outside the
        /// cloud and from the copied file in the cloud.
        /// </summary>
        private Document openedCachedCopy(string fileName, string tempFile)
        {
            string cache = BIM360Path.GetCacheDirectory(_app.VersionBuild);
            if (Directory.Exists(cache))
            {
                log("BIM360 Cached Directory : " + cache, false);
            }
            else
            {
                throw new ApplicationException("Unable to find BIM360 Cache location: " + cache);
            }

            string localFile = BIM360Path.GetCachePath(_task.GetBIMModelGuid(), cache, true);
            string outFile = Path.Combine(tempFile, Path.GetFileName(fileName));

            if (!string.IsNullOrEmpty(localFile) && File.Exists(localFile))
            {
                log("Processing cached model", true);
                log("Copying cached model: " + localFile, false);
                File.Copy(localFile, outFile, true);
            }
            else
            {
                log("Cached model not found in : " + BIM360Path.GetCacheDirectory(_app.VersionBuild) + "!", true);
                log($"Cached model for {Path.GetFileName(tempFile)} not found in : {BIM360Path.GetCacheDirectory(_app.VersionBuild)}!", false);
            }

            // A cache miss is only logged above; it becomes fatal here because nothing was copied
            // to outFile.
            if (!File.Exists(outFile))
                throw new ApplicationException("Unable to find temporary local file created from cached BIM360 document");

            WorkSharingUtilsExt ds = null;
            // -- BROKEN FOR BIM360, but needed for Self Hosted, for now...
            if (
                _task.Environment != Task.EnvironmentType.Cloud)
            {
                ds = new WorkSharingUtilsExt(DistributedTasksFactory.GetWorksetManager(_task.Server).GetWorksets(TaskParameterUtilities.GetTaskParameterValue(_task, "Clarity.ProjectExternalID"), Path.GetFileName(fileName)), TaskParameterUtilities.GetTaskParameterValue(_task, "WORKSETS", ""), new Action<string>(log));
            }
            else
            {
                ds = new WorkSharingUtilsExt(new FilePath(outFile), TaskParameterUtilities.GetTaskParameterValue(_task, "WORKSETS", ""), (Action<string>)(m => { log(m, false); }));
            }

            // Discard Worksets is passed through to the open options for the cached copy.
            return _app.OpenDocumentFile(new FilePath(outFile),
                RevitOpenUtils.GetRevitOpenOptions(ds, _audit, true, _task.GetParameterBool("Discard Worksets", false)));
        }

        /// <summary>
        /// Deletes only the direct subfolders whose path ends in _BACKUP or whose name is
        /// REVIT_TEMP, compared upper-case. For example, "Tower_backup" and "Revit_Temp" are
        /// removed and "Backup" stays. Files are deleted one by one first so each failure is
        /// logged, then the folder is removed recursively; failures never stop the publish.
        /// </summary>
        private void cleanFolder(string path)
        {
            try
            {
                log("Cleaning folder " + path, false);
                foreach (string folder in Directory.GetDirectories(path))
                {
                    bool delete = false;
                    if (folder.ToUpper().EndsWith("_BACKUP"))
                        delete = true;

                    if (Path.GetFileName(folder).ToUpper() == "REVIT_TEMP")
                        delete = true;

                    if (delete)
                    {
                        try
                        {
                            log("Cleaning up folder: " + folder, false);
                            foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                            {
                                try
                                {
                                    File.Delete(file);
                                }
                                catch (Exception ex)
                                {
                                    log("Unable to delete file: " + file + " : " + ex.GetType().Name + ": " + ex.Message, false);
                                }
                            }
                            Directory.Delete(folder, true);

                        }
                        catch (Exception ex)
                        {
                            // Incomplete cleanups are shown in the UI only outside the cloud.
                            log("Unable to full cleanup temp folder: " + folder + ": " + ex.GetType().Name + ": " + ex.Message, (_task.Environment != Task.EnvironmentType.Cloud));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log("Error during the folder cleanup process: " + ex.GetType().Name + ": " + ex.Message, false);
            }
        }

        /// <summary>
        /// Gives back every workset and element the current session holds in the central model. It
        /// returns at once for cloud tasks that are not live models, and any exception is logged
        /// rather than thrown, so callers continue either way.
        /// </summary>
        private void relinquishAllMine(Document newDoc)
        {
            try
            {
                /// https://forums.autodesk.com/t5/revit-api-forum/design-automation-revit-occasionally-hangs-while-closing-quot/m-p/10621014

                // Clear worksharing references.
                // Make sure nothing else is going to download via revit.
                // After closing Revit you can call Autodesk.Revit.DB.WorksharingUtils.RelinquishOwnership for the current Revit DLL process ID and checked-out items, to release the checked-out elements. 
                // This will ensure that no other files hold references to the current dll process ID.
                if (_task.Environment == Task.EnvironmentType.Cloud && !_task.LiveModel)
                    return; // We cannot do this!

                _task.AddToLog("  Attempting to Relinquish All...", true);
                // Restarted for each relinquish so the wait time logged by
                // ShouldWaitForLockAvailability covers only this call.
                _relinquishStart = DateTime.Now;
                // RelinquishOptions(true) asks to relinquish everything this user holds, not a
                // chosen subset.
                RelinquishOptions ro = new RelinquishOptions(true);

                TransactWithCentralOptions to = new TransactWithCentralOptions();
                // Registering this object as the lock callback makes Revit call
                // ShouldWaitForLockAvailability while the central model is locked.
                to.SetLockCallback(this);

                RelinquishedItems ri = WorksharingUtils.RelinquishOwnership(newDoc, ro, to);
                // A null result and empty sets are both reported as nothing relinquished.
                if (ri != null && (ri.GetRelinquishedWorksets().Count > 0 || ri.GetRelinquishedElements().Count > 0))
                {
                    _task.AddToLog("  Relinquished " + ri.GetRelinquishedWorksets().Count.ToString() + " workset(s) and " + ri.GetRelinquishedElements().Count.ToString() + " element(s)", true);
                }
                else
                {
                    _task.AddToLog("Nothing was relinquished...", true);
                }
            }
            catch (Exception ex)
            {
                log("Exception during relinquish: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void purgeModel(Document doc)
        {
            try
            {
                _task.AddToLog("Purging Model...", true);
                // The returned count is the number of purged elements; PurgeUnused's progress
                // messages go to the task log.
                int no = RevitUtils.PurgeUnused(doc,
                    delegate (string msg)
                    {
                        _task.AddToLog(msg, true);
                    });
                _task.AddToLog("Purged " + no.ToString() + " elements from the model.", true);
            }
            catch (Exception ex)
            {
                log("Error while purging model: " + ex.GetType().Name + ": " + ex.Message, ex);
            }
        }

        private void eraseSchemas(Document doc)
        {
            try
            {
                _task.AddToLog("Attempting to Erase Schemas/Entities...", true);
                // A null schema list is passed through as is; RevitUtils.EraseSchemas decides what
                // that means.
                RevitUtils.EraseSchemas(doc, _schemasToErase, (Action<string>)((string m) => { log(m, true); }));
            }
            catch (Exception ex)
            {
                log("Error while attempting to erase schemas: " + ex.GetType().Name + ": " + ex.Message, ex);
                // Schema erasing failures are logged with a hint and publishing continues.
                log("NOTE: This may indicate that the schema is in memory in other documents?");
            }
        }

        /// <summary>
        /// Returns true when the file's extension matches one of fileTypes, ignoring case and
        /// leading dots: "C:\Out\Tower.RVT" matches "rvt" and ".rvt", while a file with no
        /// extension matches neither.
        /// </summary>
        private bool IsInValidFileTypes(string filename, IList<string> fileTypes, Action<string> log)
        {
            string ext = Path.GetExtension(filename);
            for (int i = 0; i < fileTypes.Count; i++)
            {
                if (ext.ToLower().TrimStart('.') == fileTypes[i].ToLower().TrimStart('.'))
                    return true;
            }

            return false;
        }

        private void stripViewsFromModel(Document doc)
        {
            try
            {
                _task.AddToLog("Stripping Views from Model", true);
                // Removes views according to the _stripViews option, keeping the names in
                // _stripViewExceptions, and returns the count removed; failures are logged and
                // publishing continues.
                int no = RevitUtils.StripViews(doc, _stripViews, _stripViewExceptions);
                _task.AddToLog("Stripped " + no.ToString() + " view(s)...", true);
            }
            catch (Exception ex)
            {
                log("Problem while stripping views!", ex);
                log("Attempting to continue");
            }
        }

        private bool extractServer(string folder, ref string server, ref string database)
        {
            // Captures the server and the database from a ProjectWise path:
            // "pw:\\srv:db\Folder\Sub" gives server "srv" and database "db". A folder not in this
            // form returns false and leaves both references unchanged.
            Regex regEx = new Regex(@"pw:\\\\(.+):([^\\]+)\\(.+)", RegexOptions.IgnoreCase);
            Match match = regEx.Match(folder);
            if (match.Success)
            {
                server = match.Groups[1].Value;
                database = match.Groups[2].Value;
                return true;
            }

            return false;
        }

        private void validateTargetFolder()
        {
            _task.AddToLog("Validating target folders", true);

            // Repeats Execute's empty-target check, but reports a bad request parameter instead of
            // a configuration error.
            if (string.IsNullOrEmpty(_targetFolder))
            {
                throw new ClarityException("The Target Folder must be configured as the location to deliver the Revit Files.",
                    TaskErrorCodes.ClarityErrorCode.CONFIG_ERROR_NO_PUBLISH_PATH, Task.TargetErrorType.BAD_REQUEST_PARAMETER);
            }

            if (!IsTargetFolderProjectWise())
            {
                // Local targets must be absolute, so a relative value such as "Output\Models" is
                // rejected.
                if (!Path.IsPathRooted(_targetFolder))
                    throw new ClarityException("The Target Folder must be configured as a full file path.",
                        TaskErrorCodes.ClarityErrorCode.CONFIG_ERROR_NO_PUBLISH_PATH, Task.TargetErrorType.BAD_REQUEST_PARAMETER);

                // Missing local folders are created rather than rejected, and then tested for
                // write access.
                if (!Directory.Exists(_targetFolder))
                    Directory.CreateDirectory(_targetFolder);

                // Check to see if we can access?
                _targetFolder.TestWritable();
            }
            else
            {
                // We have to have the file accessor to manipulate ProjectWise folders,
                // Validate the ProjectWise folder if the Folder is a ProjectWise folder
                if (_projectFileAccessor == null || !_projectFileAccessor.TryGetValue("PROJECTWISE", out IProjectFileAccessor pwAccessor))
                {
                    throw new ApplicationException("Unable to access ProjectWise file accessor to upload files.");
                }

                // IsTargetFolderProjectWise has just run and filled these when the target parsed,
                // so empty values mean the path was not in the expected form.
                if (string.IsNullOrEmpty(_pwiseDatabase) || string.IsNullOrEmpty(_pwiseServer))
                {
                    throw new ApplicationException("Invalid ProjectWise target path input.");
                }
            }
        }

        private bool IsTargetFolderProjectWise()
        {
            // Besides answering, this fills _pwiseServer and _pwiseDatabase from the target on the
            // first call that finds both empty; later calls keep those values.
            if (ProjectWiseServerUtils.IsProjectWiseTarget(_targetFolder))
            {
                if (string.IsNullOrEmpty(_pwiseDatabase) && string.IsNullOrEmpty(_pwiseServer))
                {
                    ProjectWiseServerUtils.ExtractProjectWiseServer(_targetFolder, ref _pwiseServer, ref _pwiseDatabase);
                }
                return true;
            }
            return false;
        }

        private bool getLinksIncludedByFileAccessor(Task t)
        {
            // A ProjectWise target with an accessor is treated as including links through the
            // accessor, so publishProjectFiles skips its own link collection.
            if ((t.TargetType == "PROJECTWISE") && (_projectFileAccessor != null))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Downloads every Revit link of an ACC model into downloadFolder. It gets a versioned URN,
        /// checks the model's publish status, finds the latest version, walks links recursively
        /// into _visitedLinks, then downloads each one and logs a summary. Any exception is logged
        /// and swallowed, so the publish continues without those links.
        /// </summary>
        private void includeRevitLinksAcc(string name, string modelUrn, string downloadFolder)
        {
            try
            {

                // This is the RestAPI BIM 360 HTTP Client object
                getBIM360Api();

                if (_urnValidator == null)
                {
                    // This object will consult the BIM360 API to convert revit guid model ids
                    // to BIM360 Versioned URN ids so that we can open the model
                    _urnValidator = new IdtoUrnValidator(BIM360ProjectLookup.Get(_task.ExternalProjectId, _projectRegion));
                }

                // Make sure we have a versioned URN
                modelUrn = _urnValidator.ValidateModelUrn(modelUrn, false);

                // We need to check the model to see if it has been "Published"
                JobResultModel itemPublishStatus = _bim360api.GetItemPublishStatus(_task.ExternalProjectId, modelUrn);
                // No status or an empty status stops the link download, since links are read from
                // the published version.
                if (itemPublishStatus == null)
                {
                    log("ERROR: Could not determine the publish status of the model", true);
                    return;
                }
                else
                {
                    if (string.IsNullOrEmpty(itemPublishStatus.data?.attributes?.status))
                    {
                        log("✗ ERROR: Is it possible that the source documnet has never been published? Unable to determine a publish status.");
                        return;
                    }
                    else if (itemPublishStatus.data?.attributes?.status.ToLower() != "complete")
                    {
                        if (itemPublishStatus.data?.attributes?.status.ToLower() != "processing") // Models might be currently processing if they are actively being downloaded
                        {
                            log("WARNING: The selected Revit model links are based on the previously published version of " + name + ", Status = " + itemPublishStatus.data?.attributes?.status, true);
                        }
                    }
                }


                // get the ItemId
                ItemTipModel tipModel = _bim360api.GetItemTip(_task.ExternalProjectId, modelUrn);

                // The tip gives the latest version id and name, which start the recursive link
                // walk.
                if (tipModel == null)
                {
                    log("Could not find latest version of file to get Revit Links. ExternalProjectId : " + _task.ExternalProjectId + ", ModelUrn : " + modelUrn, true);
                    return;
                }

                getRevitLinks(tipModel.data.id, tipModel.data.attributes.name);

                // Download Revit Links
                List<(string, long, string, string, string)> revitLinks = new List<(string, long, string, string, string)>();
                foreach (RevitModelData item in _visitedLinks.Values)
                {
                    try
                    {
                        // The same download client serves all links of this and later calls.
                        if (_downloadClient == null)
                            _downloadClient = new RestFileDownload();

                        string path = Path.Combine(downloadFolder, item.modelName);
                        // A file already at the target path is not downloaded again and is
                        // reported as "Previously Downloaded".
                        if (File.Exists(path))
                        {
                            revitLinks.Add((item.modelName, item.size, path, "Previously Downloaded", item.publishStatus));
                            continue;
                        }

                        // A false Result is recorded as "Failed". An exception is recorded as
                        // "Failed: <message>" with an empty path, and the loop goes on to the next
                        // link.
                        var dl = _downloadClient.FileDownload(item.signedUrl, item.size, path);
                        if (!dl.Result)
                        {
                            revitLinks.Add((item.modelName, item.size, path, "Failed", item.publishStatus));
                        }
                        else
                        {
                            revitLinks.Add((item.modelName, item.size, path, "Success", item.publishStatus));
                        }
                    }
                    catch (Exception e)
                    {
                        log("ERROR downloading linked model " + item.modelName + " : " + e.Message, true);
                        revitLinks.Add((item.modelName, item.size, "", "Failed: " + e.Message, item.publishStatus));
                    }
                }

                // Log Summary
                int successCount = revitLinks.Count(r => r.Item4 == "Success");
                // Outcome strings drive the counts; "Failed" and "Failed: ..." both count as
                // failures through StartsWith.
                int failCount = revitLinks.Count(r => r.Item4.StartsWith("Failed"));
                int existsCount = revitLinks.Count(r => r.Item4 == "Previously Downloaded");
                int totalCount = revitLinks.Count;

                log($"ACC Revit link download complete: {successCount} succeeded, {failCount} failed, {existsCount} skipped (already exists) out of {totalCount} total link(s)", true);

                // Log each link with its details
                foreach (var result in revitLinks)
                {
                    // Sizes are shown in mebibytes to two decimals: 5242880 bytes prints "5.00
                    // MB".
                    string sizeInMB = (result.Item2 / 1024.0 / 1024.0).ToString("F2") + " MB";
                    log($"  [{result.Item4}] {result.Item1} ({sizeInMB}) - Path: {result.Item3} - Publish Status: {result.Item5}", true);
                }
            }
            catch (Exception ex)
            {
                // This is fatal to the file probably... it means Revit is not going to be able to open the file due to references
                log($"ERROR when trying to include Revit ACC links: {ex.Message}: {ex.InnerException}",true);
            }

        }

        /// <summary>
        /// Depth-first walk of ACC links starting from one version. Each link found is added to
        /// _visitedLinks under its version id, or its model name when it has none, and then its own
        /// links are walked. For example, if A links B and C and B links C, then C is reached
        /// through B, skipped when A reaches it, and downloaded once.
        /// </summary>
        private void getRevitLinks(string versionId, string modelName)
        {
            try
            {
                RevitLinkData refModels = _bim360api.GetAccRevitLinks(_task.GetExternalProjectId(), versionId);
                if (refModels == null)
                {
                    log("WARNING: Returned link data was null for " + modelName, true);
                    return;
                }
                else if (refModels.LinkedModels == null)
                {
                    log("Returned link data had no model links for " + modelName, true);
                    return;
                }
                else if (refModels.LinkedModels.Count > 0)
                {
                    log($"=> There are {refModels.LinkedModels.Count} Revit ACC link(s) to include from {modelName}.", true);
                    foreach (RevitModelData item in refModels.LinkedModels)
                    {
                        // Already recorded keys are skipped, which stops cycles as well as
                        // duplicates shared by several models.
                        if (_visitedLinks.ContainsKey((item.versionId ?? item.modelName)))
                        {
                            log("Circular links detected, skipping traversal", false);
                            continue;
                        }
     
                        log("Found linked Revit model " + item.modelName + " with publish status: " + item.publishStatus, false);
                        _visitedLinks.Add((item.versionId ?? item.modelName), item);

                        // Unpublished links have no version id, so they are recorded under their
                        // name but cannot be walked further.
                        if (item.versionId == null)
                        {
                            log("The linked model " + item.modelName + " is not published, skipping traversal", false);
                            continue;
                        }

                        getRevitLinks(item.versionId, item.modelName);
                    }

                }
            } catch (Exception ex)
            {
                // This is fatal to the file probably... it means Revit is not going to be able to open the file due to references
                log("ERROR: There was an issue attempting to get the ACC links for " + modelName + " -- " + ex.Message);
            }

        }

        private BIM360Api getBIM360Api()
        {
            // One client per instance: the OAuth token access and the log routing are set up only
            // the first time.
            if (_bim360api != null)
            {
                return _bim360api;
            }

            _task.AddToLog("Getting connection to acc for project " + _task.GetClarityProjectId(), true);

            // Tokens come from the server's BIM360 OAuth accessor for this project, and the API
            // client logs to the task log.
            ITokenDataAccess tokenAccess = OAuthFileAccessorTokenAccess.Get(_task.Server, _task.AddToLog, _task.GetClarityProjectId(), "BIM360");
            _bim360api = new BIM360Api(tokenAccess);

            _bim360api.DefaultLogFunction = this._task.AddToLog;

            return _bim360api;
        }

        #region Obsolete BIM 360 Links Downloader
        /// <summary>
        /// Copies each external file reference into newFolder, recursing through includeLinks for
        /// every copied link. filesDownloaded deduplicates by upper-case file name, and each link
        /// is recorded as a success or a failure. The final message counts the value returned by
        /// each downloadLinksInternal call.
        /// </summary>
        private void downloadLinks(string basePath, string newFolder, IList<ExternalFileReference> links, FilesDownloaded filesDownloaded, string tempFolder)
        {
            int count = 0;
            int file = 0;
            foreach (ExternalFileReference efr in links)
            {
                // Get the Path, handle Absolute paths and relative paths the same
                DownloadLinksShared d = new DownloadLinksShared(_task.TargetType, new FileAccessorTaskUtils(_task, _projectFileAccessor), log, _app.GetApp());

                // Relative references are resolved against basePath through DownloadLinksShared,
                // and absolute ones use their absolute path, both converted to a user-visible
                // path.
                string linkFileName = (ModelPathUtils.ConvertModelPathToUserVisiblePath(efr.PathType == PathType.Relative ? d.getRelativePath(basePath, efr.GetPath()) : efr.GetAbsolutePath()));// remove any cloud: or other references.

                // Pull off filename
                string linkFileNameUpper = linkFileName.ToUpper();
                // Only the file name is kept: "\\srv\proj\Links\Arch.rvt" gives "Arch.rvt", and a
                // path without separators is used whole.
                int idx = linkFileName.LastIndexOfAny(new char[] { '\\', '/' });
                if (idx >= 0)
                {
                    linkFileNameUpper = linkFileName.Substring(idx + 1);
                }
                string linkFileNameOriginal = linkFileNameUpper;

                log(string.Format("  => Downloading link {0}/{1} ", ++file, links.Count), false);
                // The key is upper-cased, so "Arch.rvt" and "ARCH.RVT" count as the same link.
                if (filesDownloaded.ContainsKey(linkFileNameUpper.ToUpper()))
                {
                    // This has already been downloaded
                    log(string.Format("  => File  {0}/{1} - {2}  has already been downloaded. Ignore.", file, links.Count, linkFileName), false);
                    continue;
                }

                if (_appendDateToFile)
                {
                    // A dated name changes only the destination; the link is still recorded under
                    // its original name.
                    linkFileNameUpper = Path.GetFileNameWithoutExtension(linkFileName) + DateTime.Now.ToString("yyyyMMdd") + Path.GetExtension(linkFileName);
                }

                string newPath = Path.Combine(newFolder, linkFileNameUpper);

                _task.AddToLog(string.Format("     ==> Copying link from: {0} to: {1}", linkFileName, newPath), true);

                try
                {
                    int i = d.downloadLinksInternal(efr, basePath, newPath, filesDownloaded);
                    count += i;

                    // Recorded under the undated name so later references to the same link are
                    // recognised. includeLinks then runs on the link's source path and can add
                    // further entries.
                    filesDownloaded.Add(linkFileNameOriginal, newPath, true, false);
                    includeLinks(linkFileName, filesDownloaded, tempFolder);

                }
                catch (Exception exc)
                {
                    // A failed copy is still recorded, with the source path and no success, so it
                    // counts toward the Failed total.
                    filesDownloaded.Add(linkFileNameOriginal, linkFileName, false, false);

                    log("     Error downloading link: " + linkFileName + ": " + exc.GetType().Name + ": " + exc.Message, false);
                }
            }

            // Zero means no file was copied; otherwise the copied count is reported against the
            // number of references.
            if (count == 0)
                _task.AddToLog("  ==> Failed to copy link file(s).", true);
            else
                _task.AddToLog(string.Format("  ==> Successfully copied {0}/{1} link file(s).", count, links.Count), true);


        }



        #endregion

        /// <summary>
        /// Rewrites the links stored in the saved file at filePath to relative paths. For a
        /// non-workshared file-scope document, the open _doc is closed first and reopened
        /// afterwards, which replaces _doc. Errors are logged and publishing continues.
        /// </summary>
        private void remapLinksViaTransmission(string filePath)
        {
            try
            {
                _task.AddToLog("Remapping links to relative...", true);

                // Server and absolute Revit links, and absolute CAD links, are all forced to
                // relative paths in every project.
                List<LinkRemapInstruction> remapInstructions = new List<LinkRemapInstruction> {
                    new LinkRemapInstruction { ForceMakeRelative=true, LinkType="RevitLink", PathType="Server", ProjectName="*"},
                    new LinkRemapInstruction { ForceMakeRelative=true, LinkType="RevitLink", PathType="Absolute", ProjectName="*"},
                    new LinkRemapInstruction { ForceMakeRelative=true, LinkType="CADLink", PathType="Absolute", ProjectName="*"}
                };

                if (_task.TargetType == "PROJECTWISE")
                {
                    _task.AddToLog("Remapping ProjectWise links...", true);
                    // For ProjectWise, relative Revit links are also remapped, and that
                    // instruction goes first in the list.
                    remapInstructions.Insert(0, new LinkRemapInstruction { ForceMakeRelative = true, PathType = "Relative", LinkType = "RevitLink", ProjectName = "*" });
                }

                // Cleared on every call, so publishFile only sees true when this call closed and
                // reopened the document.
                _closedDocumentNoWorksharing = false;

                if (remapInstructions.Count > 0)
                {
                    // since we are going to remap this link out... we have to save this, but ONLY do so if the doc is not workshared and the scope of task is file
                    if ((_task.Scope == Task.TaskScopeEnum.File) && (_doc.IsWorkshared == false))
                    {
                        // Only a non-workshared document at file scope is closed before the file
                        // on disk is changed. A failed close is logged and the remap still runs.
                        _task.AddToLog("Closing document to set links in transmission data for a non-workshared file.", true);
                        _closedDocumentNoWorksharing = true;
                        try
                        {
                            _doc.Close();
                        }
                        catch (Exception exc)
                        {
                            _task.AddToLog("Closing document failed: " + exc.Message, true);
                        }
                    }

                    // Every remapped link is logged with its old and new path types and paths.
                    IList<RemapLinkResult> results = RevitFileDependencies.RemapLinksWithResults(filePath, remapInstructions);
                    int remapped = results.Count;

                    _task.AddToLog("Remapped " + remapped.ToString() + " link(s).", true);
                    foreach (RemapLinkResult r in results)
                        _task.AddToLog("  " + r.OldPathType.ToString() + ": " + r.OldPath + " => " + r.NewPathType.ToString() + ": " + r.NewPath, true);
                }

                if (_closedDocumentNoWorksharing)
                {
                    _task.AddToLog("Reopening a non-workshared file.", true);
                    // The reopened document replaces _doc, so later saves, relinquish, XML and
                    // closing act on it.
                    _doc = _app.OpenDocumentFile(filePath);
                }
            }
            catch (Exception exc)
            {
                _task.AddToLog("Error while remapping links: " + exc.GetType().Name + ": " + exc.Message, true);
                _task.AddToLog("Attempting to continue", true);
            }
        }

        /// <summary>
        /// Unloads every top-level Revit link type in the document; nested links are only logged. A
        /// failure on one link is logged and the loop continues, and a failure listing the links is
        /// logged too.
        /// </summary>
        private void unloadRevitC4RLinks(Document doc)
        {
            try
            {
                // List all links
                ISet<ElementId> links = ExternalResourceUtils.GetAllExternalResourceReferences(doc, ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink);
                _task.AddToLog("Unloading " + links.Count.ToString() + " link/resources", true);

                foreach (ElementId lid in links)
                {
                    Element link = doc.GetElement(lid);
                    if (link is RevitLinkType)
                    {
                        RevitLinkType l = link as RevitLinkType;
                        ExternalResourceReference efr = link.GetExternalResourceReference(ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink);
                        string path = efr.InSessionPath;

                        // Really can't find a way to determine transmitted file vs local files. 
                        // Assuming unload will work for both...

                        if (l.IsNestedLink)
                        {
                            log("Link is a nested link: " + path, false);
                        }
                        else
                        {
                            log("Unloading: " + path, false);
                            try
                            {
                                // Passing this supplies the shared-coordinates callback, which
                                // answers DoNotSaveLinks if Revit asks about saving links.
                                l.Unload(this);
                            }
                            catch (Exception exc)
                            {
                                _task.AddToLog("Exception unloading model: " + exc.GetType().Name + ": " + exc.Message, true);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                _task.AddToLog("Exception trying to unlink BIM360 links..." + exc.GetType().Name + ": " + exc.Message, true);
            }
        }

        /// <summary>
        /// Keeps only the file name of the reference's path, e.g. "\\srv\proj\Links\Arch.rvt" gives
        /// the model path "Arch.rvt".
        /// </summary>
        private ModelPath getRelativeModelPath(ExternalFileReference efr)
        {
            string fullFile = ModelPathUtils.ConvertModelPathToUserVisiblePath(efr.GetPath());
            string fullPresentation = fullFile;
            int idx = fullPresentation.LastIndexOfAny(new char[] { '\\', '/' });

            // Strip off the front
            if (idx >= 0)
            {
                fullPresentation = fullPresentation.Substring(idx + 1);
            }

            log("  From Path: " + fullFile + " to path: " + fullPresentation, false);

            return ModelPathUtils.ConvertUserVisiblePathToModelPath(fullPresentation);


        }

        /// <summary>
        /// Keeps the file name and puts it under currentFolder: "\\srv\proj\Links\Arch.rvt" with
        /// "C:\Out" gives "C:\Out\Arch.rvt".
        /// </summary>
        private ModelPath getAbsoluteModelPath(ExternalFileReference efr, string currentFolder)
        {
            string fullFile = ModelPathUtils.ConvertModelPathToUserVisiblePath(efr.GetPath());
            string fullPresentation = fullFile;
            int idx = fullPresentation.LastIndexOfAny(new char[] { '\\', '/' });

            // Strip off the front
            if (idx >= 0)
            {
                fullPresentation = fullPresentation.Substring(idx + 1);
            }

            // Now fullPresentation should just be a filename, so add the current folder in front of it
            fullPresentation = Path.Combine(currentFolder, fullPresentation);

            log("  From Path: " + fullFile + " to path: " + fullPresentation, false);

            return ModelPathUtils.ConvertUserVisiblePathToModelPath(fullPresentation);
        }

        /// <summary>
        /// Probably not the best to do this in code, this is an easy way to wipe out all of the links.
        /// </summary>
        private void deleteLinks(Document doc)
        {
            // As in the other cleanup wrappers, a failure is logged and publishing continues with
            // the document as it was left.
            try
            {
                _task.AddToLog("Delete Links from Model", true);
                int no = RevitUtils.DeleteLinks(doc);
                _task.AddToLog("Deleted " + no.ToString() + " links(s)...", true);
            }
            catch (Exception ex)
            {
                log("Problem while deleting links!", ex);
                log("Attempting to continue");
            }
        }

        /// <summary>
        /// This is a potentially damaging cleanup method
        /// </summary>
        private void deleteRevisions(Document doc)
        {
            try
            {
                _task.AddToLog("Delete Revisions from Model", true);
                // Returns the number of revisions deleted, which is logged for the task.
                int no = RevitUtils.DeleteRevisions(doc);
                _task.AddToLog("Deleted " + no.ToString() + " revision(s)...", true);
            }
            catch (Exception ex)
            {
                log("Problem while deleting revisions!", ex);
                log("Attempting to continue");
            }
        }

        /// <summary>
        /// Loads every task option into the fields. It runs from GetChangesTheModel before the
        /// model opens and again from Execute, so each call overwrites the previous values.
        /// </summary>
        private void getTaskConfiguration(Task t)
        {
            // Pull public params into the program above

            t.AddToLog("Reading task configuration", false);

            // In the cloud, the publish folder parameter is ignored and output goes to "Output"
            // under the current working directory.
            if (t.Environment == Task.EnvironmentType.Cloud)
                _targetFolder = Path.Combine(System.Environment.CurrentDirectory, "Output");
            else
                _targetFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Publish Folder");

            // With no target, every other option keeps its current value; Execute's empty-target
            // check is what stops the run.
            if (!string.IsNullOrEmpty(_targetFolder))
            {
                // Folder tokens are resolved against the task and the artifact folder before the
                // target is logged or validated.
                _targetFolder = TaskUtilities.ParseFolder(_targetFolder, t, _artifactFolder);
                t.AddToLog("Target Folder: " + _targetFolder, true);

                _unloadLinks = TaskParameterUtilities.GetTaskParameterBool(t, "Force Unload Links", false);
                _stripViews = TaskParameterUtilities.GetTaskParameterEnum(t, "Strip Views", RevitUtils.StripViewsOption.None);
                _stripViewExceptions = TaskParameterUtilities.GetTaskParamStringList(t, "Strip Views Exceptions");
                _purge = TaskParameterUtilities.GetTaskParameterBool(t, "Purge", false);
                _compact = TaskParameterUtilities.GetTaskParameterBool(t, "Compact", false);
                _audit = TaskParameterUtilities.GetTaskParameterBool(t, "Audit", false);
                _deleteLinks = TaskParameterUtilities.GetTaskParameterBool(t, "Delete Links", false);
                _deleteRevisions = TaskParameterUtilities.GetTaskParameterBool(t, "Delete Revisions", false);
                _remapLinks = TaskParameterUtilities.GetTaskParameterBool(t, "Remap Links to Relative", false);
                if (_deleteLinks)
                    _remapLinks = false;

                _appendDateToFile = TaskParameterUtilities.GetTaskParameterBool(t, "Append Date To Filename", false);
                _includeLinks = TaskParameterUtilities.GetTaskParameterBool(t, "Include Links", false);

                _eraseSchemas = t.GetParameterBool("Erase Schemas", false);
                _schemasToErase = t.GetParamStringList("Schema GUIDs to Erase");

                // Zipping is on only for the exact value "Zip File"; the ZIP Filename parameter is
                // then expanded through parseFilename.
                if (TaskParameterUtilities.GetTaskParameterValue(t, "Output Type") == "Zip File")
                {
                    _zipFiles = true;
                    _zipFilename = TaskParameterUtilities.GetTaskParameterValue(t, "ZIP Filename");
                    _zipFilename = parseFilename(_zipFilename, t);
                }
                else
                {
                    _zipFiles = false;
                }

                // Clean Publish Folder defaults to on in the cloud and off elsewhere.
                _cleanFolder = TaskParameterUtilities.GetTaskParameterBool(t, "Clean Publish Folder", t.Environment == Task.EnvironmentType.Cloud);

                _markForTransmit = t.GetParameterBool("Mark for Transmit", false);
                _makeXMLs = TaskParameterUtilities.GetTaskParameterBool(t, "Include Metadata file", false);

                // The region defaults to "US" and is normalised by BIM360DocsSchema.GetRegion
                // before use.
                _projectRegion = TaskParameterUtilities.GetTaskParameterValue(t, "CLARITY.BIM360REGION", "US");
                _projectRegion = BIM360DocsSchema.GetRegion(_projectRegion); // Don't trust what the driver demands as valid input
            }
        }

        private string parseFilename(string filename, Task t)
        {
            // "[project]" becomes the cleaned project name (default "Project") and "[date]"
            // becomes yyyyMMdd. RevitUtils.ParseFileName then processes the result with the
            // document and the original title.
            return RevitUtils.ParseFileName(TextReplace.ReplaceKeyword(TextReplace.ReplaceKeyword(filename,
                    "[project]", TaskUtilities.CleanFileName(TaskParameterUtilities.GetTaskParameterValue(t, "Clarity.Project", "Project"))),
                    "[date]", DateTime.Now.ToString("yyyyMMdd")),
                _doc, _originalTitle, true,
                t);
        }

        private void log(string msg)
        {
            // Shortcut that always shows the message in the UI as well as the journal.
            log(msg, true);
        }

        /// <summary>
        /// Writes to the Revit journal whenever Initialize has run, and to the task log only when
        /// showInUI is true and a task is set.
        /// </summary>
        private void log(string msg, bool showInUI)
        {
            if (_app != null)
            {
                _app.WriteJournalComment(msg, true);
            }

            if (_task != null)
            {
                if (showInUI)
                    _task.AddToLog(msg, true);
            }
        }
        /// <summary>
        /// Writes the message, exception type, message, stack trace and any inner exception to the
        /// journal, then a short summary to the task log with the journal file name. Before
        /// Initialize it returns at once, so nothing is logged anywhere.
        /// </summary>
        private void log(string msg, Exception ex)
        {

            if (_app == null)
            {
                return;
            }

            _app.WriteJournalComment("Exception: " + msg, true);
            _app.WriteJournalComment("Exception Info: " + ex.GetType().Name, false);
            _app.WriteJournalComment("Exception Message: " + ex.Message, false);
            _app.WriteJournalComment("Stacktrace: " + ex.StackTrace, false);
            if (ex.InnerException != null)
            {
                _app.WriteJournalComment("  ==> Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, false);
            }

            if (_task != null)
            {
                _task.AddToLog("Exception: " + msg + ": " + ex.GetType().Name + ": " + ex.Message, true);
                _task.AddToLog("More information available in " + _app.RecordingJournalFilename, true);
            }
        }


        #region ISaveSharedCoordinatesCallback Implementation
        /// <summary>
        /// This is to let Revit know that we do not want to save the link with modified shared coordinates if it needs it
        /// </summary>
        public SaveModifiedLinksOptions GetSaveModifiedLinksOption(RevitLinkType link)
        {
            //Return False as we don't want to save link with modified coordinates
            log("Revit asked about saving modified shared coordinate links, responding no.", false);
            // Revit asks this while links are unloaded; declining means linked models keep their
            // own shared coordinates on disk.
            return SaveModifiedLinksOptions.DoNotSaveLinks;
        }
        #endregion
    }
}
