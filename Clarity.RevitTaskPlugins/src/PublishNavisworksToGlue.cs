/*
 * Exports a Revit document to Navisworks NWC files and uploads them to a Glue project. The host
 * calls Initialize first, which stores the document and picks a temporary folder; Execute then
 * refuses to run without a document. Execute builds the export options from task parameters, loads
 * and checks the Glue settings through getGlueConfig, and exports either one file per selected
 * view or the whole model. It then hands the existing files to uploadModels, which signs in, finds
 * the project and the target folder, and uploads each file. Finally it deletes the files and the
 * temporary folder unless the task asks to keep copies. The fields carry state between these
 * steps, and log writes to both the Revit journal and the current task.
 */
using Autodesk.Revit.DB;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using TaskParameter = Telsavia.PluginAPI.TaskParameter;
using static Telsavia.RevitTaskPlugins.NavisworksViewGeometry;
using Telsavia.RevitPluginAPI;
using IMAGINiT.GlueAdapter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telsavia.RevitTaskPlugins
{
    public partial class PublishNavisworksToGlue : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set by Initialize. Execute throws when it is null, and log skips the journal while it is
        /// null.
        /// </summary>
        Document _doc;
        /// <summary>
        /// Set at the start of Execute so that log also writes to the task's own log.
        /// </summary>
        Task _currentTask;

        string _originalTitle;
        /// <summary>
        /// Starts as a temporary folder chosen in Initialize. It is replaced by the "NWC Publish
        /// Folder" parameter when copies are kept, and Execute's finally block deletes it
        /// recursively only when copies are not kept.
        /// </summary>
        string _targetFolder;


        /// <summary>
        /// These Glue settings are filled by getGlueConfig and checked there for non-empty values,
        /// then read by uploadModels when it signs in and finds the project.
        /// </summary>
        string _glueUrl;
        string _glueAPIkey;
        string _glueSecretkey;
        string _userId;
        string _password;
        string _companyId;
        string _glueProject;
        /// <summary>
        /// A slash- or backslash-separated folder path from the "SubFolder" parameter. When it is
        /// empty, lookupTargetGlueFolder returns null and that null node is passed to each upload.
        /// </summary>
        private string _targetGlueFolder;

        String _configXMLHeader = "Creates an NWC file and publishes to Glue. NOTE: This task requires that the " +
                                 "Autodesk Navisworks Exporters are installed on the task server(s), and you " +
                                 "must have configured the Glue Project Settings for the Clarity Project.";


        #region IRevitPlugIn Members
        public void GetPlugInOptions(PlugIn plugIn)
        {
            // The capabilities, configuration XML, scopes, header text and help link come from
            // this class; the remaining literal arguments are passed as they stand.
            plugIn.Set(GetCapabilities(),
                       GetConfiguration(),
                       GetSupportedScopes(),
                       _configXMLHeader,
                       GetHelpURL(),
                       true,
                       "",
                       null,
                       "REVIT",
                       "Collaboration",
                       "Publish Navisworks to Glue",
                       false,
                       "RVT");
        }




        public string GetHelpURL()
        {
            // A relative, URL-encoded help topic path rather than an absolute address.
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FPublish_Navisworks_to_Glue.htm";
        }

        public string[] GetCapabilities()
        {
            // This is the same type name that CanProcess compares against in upper case.
            return new string[] { "PublishNavisworksToGlue" };
        }

        public string GetSupportedScopes()
        {
            return ("File");
        }



        public string GetConfiguration()
        {
            try
            {
                // Reads the plugin's configuration XML from an embedded resource in this assembly.
                Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
                // If the resource name does not match, the stream is null and the StreamReader
                // constructor throws. The catch below turns that into a null result.
                Stream stream = assem.GetManifestResourceStream("Telsavia.RevitTaskPlugins.PublishNavisworksToGlue-Config.xml");
                string config = null;
                using (StreamReader sr = new StreamReader(stream))
                {
                    config = sr.ReadToEnd();
                }
                return config;
            }
            catch
            {
                return null;
            }
        }

        public Boolean CanProcess(String taskType)
        {
            // The comparison is in upper case, so any casing of the type name matches. A null
            // taskType throws here.
            if (taskType.ToUpper() == "PUBLISHNAVISWORKSTOGLUE")
            {
                return true;
            }
            return false;
        }


        public Boolean CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // The checks run in this order: exporter available, not in demo mode, then a matching
            // type name. Each refusal is logged on the task before it returns false.
            if (!OptionalFunctionalityUtils.IsNavisworksExporterAvailable())
            {
                t.AddToLog("Unable to claim a Navisworks task - the Navisworks exporter is not installed or available?", true);
                log("Unable to claim a Navisworks task - the Navisworks exporter is not installed or available?");
                return false;
            }

            string mode = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            // Only the exact value "1" blocks processing; any other non-empty value is ignored.
            if (!String.IsNullOrEmpty(mode) && mode == "1")
            {
                t.AddToLog("Unable to claim process the Navisworks export task!We are running in demo mode!", true);
                log("Unable to claim process the Navisworks export task! We are running in demo mode!");
                return false;
            }

            return CanProcess(t.TypeName);
        }




        public Boolean Execute(Task t)
        {
            // The resolver is attached before any Glue call so the adapter assemblies can load
            // from the plugin folder. It is removed on both exit paths: the early throw below and
            // the finally block. Removing with a new delegate works because delegates with the
            // same target and method compare equal.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            if (_doc == null)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                throw new Exception("The plugin has not been initialized with a document!");
            }

            // Stored so log() also records on this task for the whole run.
            _currentTask = t;
            Boolean createActivity = false;
            int addedFiles = 0;
            Boolean hasDesignViews = false;
            try
            {
                _originalTitle = Path.GetFileName(t.OriginalPath);
                log("Original Title: " + _originalTitle);

                // Options are built first. The scope is Model when "View(s) To Export" is missing
                // or "[WHOLEMODEL]", and View otherwise.
                NavisworksExportOptions options = getOptionsFromParameters(t);

                // Throws System.ApplicationException on missing or invalid settings before any
                // export runs. That exception lands in the general catch below as UnknownError,
                // not in the Revit-specific catch.
                getGlueConfig(t);

                string viewsToExport = getTaskParameterValue(t, "View(s) To Export");

                log("Views To Export: " + viewsToExport);

                ViewSetFinder vsf = new ViewSetFinder(_doc, _doc.Title, m => { log(m); });

                ViewSet viewsToPrint = vsf.GetSpecifiedViews(viewsToExport, true);

                // With Model scope the geometry check and ViewId are skipped, yet the loop still
                // runs once for each view returned here.
                log("Exporting " + viewsToPrint.Size + " view(s)...");

                List<string> skippedViews = new List<string>();
                List<FileViewModel> filesToPublish = new List<FileViewModel>();

                int count = 0;

                foreach (View v in viewsToPrint)
                {
                    count++;
                    // Re-read on every pass because the template parsing below rewrites filename.
                    // Starting from the raw parameter keeps one view's substitutions out of the
                    // next view's name.
                    string filename = getTaskParameterValue(t, "NWC Filename");
                    if (options.ExportScope == NavisworksExportScope.View)
                    {
                        log(String.Format("  Exporting View ({0}/{1}: {2}", count, viewsToPrint.Size, v.ViewName(_doc)));
                        options.ViewId = v.Id;
                        // A view without suitable geometry is skipped and listed. The list is
                        // reported only when no export happens at all.
                        if (viewHasNoSuitableGeometry(v))
                        {
                            log("  View: " + v.ViewName(_doc) + " has no suitable geometry? Skipping...");
                            skippedViews.Add(v.ViewName(_doc));
                            continue;
                        }
                    }

                    // Default name taken from the source file. For example, "Tower.rvt" becomes
                    // "Tower.nwc", while "Tower.rfa" becomes "Tower.rfa.nwc".
                    if (filename == null)
                    {
                        // get it from the file name...
                        filename = Path.GetFileName(t.OriginalPath);
                        if (filename.ToUpper().EndsWith(".RVT"))
                        {
                            filename = Path.ChangeExtension(filename, ".nwc");
                        }
                        else
                        {
                            filename = filename + ".nwc";
                        }
                    }

                    // The fourth argument is true when there is no view or no view name, so only
                    // file-level substitutions apply.
                    filename = RevitUtils.ParseFileName(filename, _doc, _originalTitle, v == null || v.Name == null, t);

                    if (v != null && v.Name != null)
                    {
                        // View-specific substitutions are applied only when the view has a name.
                        filename = RevitUtils.ParseViewFileName(filename, v, _doc, _originalTitle, t);
                    }

                    // Holds the "Keep Copy of NWC" flag, which defaults to false. It decides
                    // whether exports go to the publish folder and whether cleanup happens.
                    hasDesignViews = TaskParameterUtilities.GetTaskParameterBool(t, "Keep Copy of NWC", false);

                    if (hasDesignViews)
                    {
                        // When copies are kept, files go to the publish folder. The finally block
                        // never deletes it because the flag is true.
                        _targetFolder = TaskParameterUtilities.GetTaskParameterValue(t, "NWC Publish Folder");
                    }

                    // Does nothing if the folder already exists. Export needs the folder to exist.
                    Directory.CreateDirectory(_targetFolder);

                    log("  Exporting to Folder: " + _targetFolder + " Name: " + filename);
                    // Writes targetFolder/filename. The file's existence is checked afterwards
                    // instead of being assumed.
                    _doc.Export(_targetFolder, filename, options);

                    // Set as soon as Export returns, even if the expected file is not found. The
                    // upload can therefore run with fewer files than exports, or none.
                    createActivity = true;

                    string finalFilename = Path.Combine(_targetFolder, filename);

                    if (File.Exists(finalFilename))
                    {
                        // Whole-model exports with no view name are recorded with an empty view
                        // name.
                        filesToPublish.Add(new FileViewModel(finalFilename, v == null || v.ViewName(_doc) == null ? "" : v.ViewName(_doc)));
                        addedFiles++;
                    }
                    else
                    {
                        log("Expected to find file: " + finalFilename + " but did not?");
                    }

                    log("Files added : " + addedFiles);
                }

                if (createActivity)
                {
                    log("Now we will upload the models to Glue");

                    // Any exception from sign-in, project lookup or an upload stops the remaining
                    // uploads and goes to the catch blocks.
                    uploadModels(filesToPublish);
                }
                else if (skippedViews.Count > 0)
                {
                    log("Skipped Views : " + skippedViews.Count);
                    // This error is set only when no export happened and at least one view was
                    // skipped.
                    t.ErrorMessage = "Specifed " + viewsToPrint.Size + " view(s) to print, but these views had no suitable geometry: " + String.Join(",", skippedViews);
                }

                // When copies are not kept, the exported files are deleted one by one and failures
                // are ignored. The finally block also removes the whole folder.
                if (!hasDesignViews)
                {
                        _doc.Application.WriteJournalComment("Cleaning up files...", false);
                        foreach (FileViewModel data in filesToPublish)
                        {
                            try
                            {
                                File.Delete(data.Filename);
                            }
                            catch { }
                        }                    
                }
                else
                {
                    // When copies are kept, the file paths are reported as task outputs, and
                    // ShouldUploadFiles is cleared.
                    foreach (FileViewModel data in filesToPublish)
                    {
                        t.OutputFiles.Add(data.Filename);                        
                    }
                    t.ShouldUploadFiles = false;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aex)
            {
                // Revit API failures are reported as plugin processing errors.
                t.ErrorType = Task.TargetErrorType.PluginProcessingError;
                t.ErrorMessage = aex.Message;
            }
            catch (Exception e)
            {
                // Everything else, including the Glue configuration and upload errors thrown as
                // System.ApplicationException, is reported as unknown.
                t.ErrorMessage = e.Message;
                t.ErrorType = Task.TargetErrorType.UnknownError;

                log("Exception while processing Navisworks Export: " + e.GetType().Name + ": " + e.Message + " Trace: " + e.StackTrace);
            }
            finally
            {
                // This also runs after an exception. If the failure happened before the Keep Copy
                // flag was read, the flag is still false and the temporary folder is removed.
                if (!hasDesignViews && !String.IsNullOrEmpty(_targetFolder) && Directory.Exists(_targetFolder))
                {
                    try
                    {
                        Directory.Delete(_targetFolder, true);
                    }
                    catch { }
                }
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }

            // These are set after the finally block, even when an error occurred. The return value
            // equals createActivity.
            t.CreateActivity = createActivity;
            t.ActivityMessage = "Created " + addedFiles + " Navisworks NWC for File: " + Path.GetFileName(t.OriginalPath);
            // The braced tokens are left for the host to fill in.
            t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";

            return createActivity;

        }


        private Boolean getTempGlueConfig(Task t)
        {
            // Returns false, so getGlueConfig loads the settings from the project settings.
            return false;
        }

        private void getGlueConfig(Task t)
        {
            if (!getTempGlueConfig(t))
            {
                // Opens a task manager for the task's server in order to read the project
                // settings.
                ITaskManager _mgr = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.TIMER.ToString(), log, null);

                // Results come back by position in the key list: 0 UseGlue, 1 Server, 3 APIKey*, 4
                // SecretKey*, 5 UserID, 6 Password*, 7 CompanyID, 8 ProjectID.
                var kvs = _mgr.GetSettingsMgr().LookupProjectSettings(TaskParameterUtilities.GetTaskParameterValue(t, "Clarity.ProjectExternalId"), "Glue", new string[] { "UseGlue", "Server", "ViewerURL", "APIKey*", "SecretKey*", "UserID", "Password*", "CompanyID", "ProjectID" });
                string UseGlue = kvs[0];

                // Only an empty value or "false" (any casing) blocks. Any other text, such as
                // "no", passes.
                if (String.IsNullOrEmpty(UseGlue) || UseGlue.ToUpper() == "FALSE")
                {
                    throw new ApplicationException("The project is not configured to use Glue!");
                }

                _glueUrl = kvs[1];
                _glueAPIkey = kvs[3];
                _glueSecretkey = kvs[4];
                _userId = kvs[5];
                _password = kvs[6];
                _companyId = kvs[7];
                _glueProject = kvs[8];
            }


            // The checks run in this order, so the first missing setting is the one reported.
            if (String.IsNullOrEmpty(_glueUrl))
            {
                throw new ApplicationException("The Glue URL must be configured!");
            }

            if (String.IsNullOrEmpty(_companyId))
            {
                throw new ApplicationException("The Glue Company Id must be configured");
            }
            if (String.IsNullOrEmpty(_glueAPIkey))
            {
                throw new ApplicationException("The Glue API Key must be configured");
            }
            if (String.IsNullOrEmpty(_glueSecretkey))
            {
                throw new ApplicationException("The Glue Secret Key must be configured");
            }
            if (String.IsNullOrEmpty(_userId))
            {
                throw new ApplicationException("The Glue UserId must be configured!");
            }
            if (String.IsNullOrEmpty(_password))
            {
                throw new ApplicationException("The Glue Password must be configured!");
            }
            if (String.IsNullOrEmpty(_glueProject))
            {
                throw new ApplicationException("The Glue Project must be configured!");
            }


            try
            {
                // The Uri constructor rejects malformed or relative text. The object is discarded
                // because only the validation matters.
                Uri u = new Uri(_glueUrl);
            }
            catch
            {
                throw new ApplicationException("The Glue URL: " + _glueUrl + " was not in a valid format?");
            }

            // An empty default means uploads go to the project root.
            _targetGlueFolder = TaskParameterUtilities.GetTaskParameterValue(t, "SubFolder", String.Empty);
        }


        /// <summary>
        /// This method is called once before Execute is called for each Task.
        /// It allows the developer perform any per file initialization that should be applied to each Task.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="artifactFolder"></param>
        /// <param name="extraData"></param>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            // Called once per task before Execute, so each task gets its own document and a fresh
            // temporary folder.
            _doc = doc;
            // The current tick count makes the folder name unique per call. The folder is not
            // created until Execute runs.
            _targetFolder = Path.Combine(Path.GetTempPath(), "GlueUpload" + DateTime.Now.Ticks);
        }


        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }
        #endregion




        private void uploadModels(List<FileViewModel> models)
        {
            log("Signing in to Glue: " + _glueUrl + " userId: " + _userId);
            // Signs in with the configured credentials before any other call. The project and
            // folder lookups below depend on that session.
            GlueClient client = new GlueClient(_glueUrl, null, _glueAPIkey, _glueSecretkey, _companyId);
            client.Login(_userId, _password);
            log("Signed in. Retrieving projects...");

            // Matches the configured project id ignoring case. Only the first match is used.
            GlueProject thisProject = client.GetProjects().FirstOrDefault(p => p.project_id.ToUpper() == _glueProject.ToUpper());
            if (thisProject == null)
            {
                throw new ApplicationException("The Glue Project: " + _glueProject + " was not found!");
            }

            // Resolved once, so every file goes to the same folder.
            GlueNode targetFolder = lookupTargetGlueFolder(client, thisProject);

            log("Uploading " + models.Count.ToString() + " model(s)");

            foreach (FileViewModel model in models)
            {
                log("Uploading model: " + model.Filename);
                // Uploads run one at a time in list order. The result text is only logged and is
                // not checked.
                string result = client.UploadModel(thisProject, targetFolder, model.Filename);
                log("Uploading model: " + model.Filename + " Result: " + result);
            }

            log("Completed!");
        }

        private GlueNode lookupTargetGlueFolder(GlueClient client, GlueProject thisProject)
        {

            // No subfolder configured, so return null and the upload target is left as a null
            // node.
            if (String.IsNullOrEmpty(_targetGlueFolder))
            {
                return null;
            }
            GlueProject projinfo = client.GetProjectInfo(thisProject.project_id);

            log("Looking up Glue Folder: " + _targetGlueFolder);

            // "Models\MEP/" splits to ["Models","MEP"]. An input of only separators yields no
            // segments, so the loop never runs and null is returned.
            string[] folders = _targetGlueFolder.Split(new char[] { '\\' , '/' }, StringSplitOptions.RemoveEmptyEntries);
            // start at the base folder and work our way down?

            List<GlueNode> fc = projinfo.folder_tree;
            // Only top-level folders are collected, and only for the error message.
            List<GlueNode> allFolders = projinfo.folder_tree.Where(f => f.type == "FOLDER").ToList();

            // This lookup of "Models" is case-sensitive, unlike the segment matching below.
            GlueNode modelsNode = projinfo.folder_tree.FirstOrDefault(f => f.type == "FOLDER" && f.name == "Models");
            GlueNode target = null;
            for (int i = 0; i < folders.Length; i++)
            {
                string folderName = folders[i];
                // Each segment is searched only among the current level's children, ignoring case.
                target = fc.FirstOrDefault(f => f.type == "FOLDER" && f.name.ToUpper() == folderName.ToUpper());

                if (target == null)
                {
                    // Only the first segment may fall back to the Models folder. For example,
                    // "MEP" not found at the top level is looked up as Models/MEP.
                    if (i == 0  && modelsNode != null) // may be relative to the Models folder
                    {
                        target = modelsNode.folder_contents.FirstOrDefault(f => f.type == "FOLDER" && f.name.ToUpper() == folderName.ToUpper());
                    }

                    if (target == null)
                    {
                        throw new ApplicationException("Looking for Glue Folder '" + _targetGlueFolder + "' but could not find it! Existing Folders: " + String.Join(",", allFolders.Select(f => f.name)));
                    }
                }

                log("  Found SubFolder: " + folderName);

                // Moves down one level so the next segment is searched inside the folder just
                // found.
                fc = target.folder_contents;
            }

            return target;
        }

        private void log(String msg)
        {
            if (_doc != null)
            {
                // The journal gets a fixed prefix. The task log gets the plain message, marked
                // with true.
                _doc.Application.WriteJournalComment("CLARITY:DWF:" + msg, false);
            }
            if (_currentTask != null)
            {
                _currentTask.AddToLog(msg, true);
            }
        }

        private void log(Exception ex, string msg)
        {
            if (_doc != null)
            {
                // Writes three journal lines: the caller's message, then the exception type and
                // text, then the stack trace.
                _doc.Application.WriteJournalComment("CLARITY:GLUE:Unexpected Exception: " + msg, true);
                _doc.Application.WriteJournalComment("CLARITY:GLUE:Exception Info: " + ex.GetType().Name + ": " + ex.Message, false);
                _doc.Application.WriteJournalComment(ex.StackTrace, false);
            }
            if (_currentTask != null)
            {
                _currentTask.AddToLog("Unexpected Exception: " + msg + ": " + ex.Message, true);
            }
        }

        /// <summary>
        /// Returns a 'configured' NavisworksExportOptions for the Task.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private NavisworksExportOptions getOptionsFromParameters(Task t)
        {
            // Each parameter left out keeps the default value of the new options object.
            NavisworksExportOptions options = new NavisworksExportOptions();

            string viewsToExport = getTaskParameterValue(t, "View(s) To Export");

            if ((viewsToExport == null) || (viewsToExport.ToUpper().Trim() == "[WHOLEMODEL]"))
            {
                options.ExportScope = NavisworksExportScope.Model;
            }
            else
            {
                options.ExportScope = NavisworksExportScope.View;
            }

            string coordOption = getTaskParameterValue(t, "Coordinates");
            if (coordOption != null)
            {
                // Parsed ignoring case. An unknown name throws ArgumentException, which Execute
                // reports as UnknownError.
                options.Coordinates = (NavisworksCoordinates)Enum.Parse(typeof(NavisworksCoordinates), coordOption, true);
            }

            string paramOption = getTaskParameterValue(t, "Parameter Option");
            if (paramOption != null)
            {
                switch (paramOption.ToUpper())
                {
                    case "NONE":
                        options.Parameters = NavisworksParameters.None;
                        break;
                    case "FOUND ELEMENTS":
                        options.Parameters = NavisworksParameters.FoundElements;
                        break;
                    case "ALL":
                        options.Parameters = NavisworksParameters.All;
                        break;
                    default:
                        // An unrecognized value is logged, and Parameters keeps its default.
                        log("Unexpected option for Parameter Option: " + paramOption);
                        break;
                }
            }

            string divideKeyOption = getTaskParameterValue(t, "Divide File Into Levels");
            if (divideKeyOption != null)
            {
                // For this and the yes/no options below, only "YES" in any casing gives true; any
                // other present value sets false.
                options.DivideFileIntoLevels = (divideKeyOption.ToUpper() == "YES");
            }

            string convertElementPropsOption = getTaskParameterValue(t, "Convert Element Properties");
            if (convertElementPropsOption != null)
            {
                options.ConvertElementProperties = (convertElementPropsOption.ToUpper() == "YES");
            }

            string exportElementIdsOption = getTaskParameterValue(t, "Export ElementIds");
            if (exportElementIdsOption != null)
            {
                options.ExportElementIds = (exportElementIdsOption.ToUpper() == "YES");
            }

            string exportLinksOption = getTaskParameterValue(t, "Export Links");
            if (exportLinksOption != null)
            {
                options.ExportLinks = (exportLinksOption.ToUpper() == "YES");
            }

            string exportPartsOption = getTaskParameterValue(t, "Export Parts");
            if (exportPartsOption != null)
            {
                options.ExportParts = (exportPartsOption.ToUpper() == "YES");
            }

            string exportRoomAsAttrOption = getTaskParameterValue(t, "Export Room As Attribute");
            if (exportRoomAsAttrOption != null)
            {
                options.ExportRoomAsAttribute = (exportRoomAsAttrOption.ToUpper() == "YES");
            }

            string exportRoomGeoOption = getTaskParameterValue(t, "Export Room Geometry");
            if (exportRoomGeoOption != null)
            {
                options.ExportRoomGeometry = (exportRoomGeoOption.ToUpper() == "YES");
            }

            string exportUrlsOption = getTaskParameterValue(t, "Export URLs");
            if (exportUrlsOption != null)
            {
                options.ExportUrls = (exportUrlsOption.ToUpper() == "YES");
            }

            string findMissingMatOption = getTaskParameterValue(t, "Find Missing Materials");
            if (findMissingMatOption != null)
            {
                options.FindMissingMaterials = (findMissingMatOption.ToUpper() == "YES");
            }

            return options;
        }

        private String getTaskParameterValue(Task t, String paramName)
        {
            // Returns the first parameter whose name matches exactly, case-sensitive. Null means
            // the parameter is absent, which callers treat as "use the default".
            TaskParameter param = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            if (param == null)
            {
                return null;
            }
            return param.Value;
        }

        /// <summary>
        /// Ensures the Glue DLLs are loaded by the framework...
        /// </summary>
        System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only requests whose names contain one of these two fragments are handled; every
            // other request falls through to null.
            if (args.Name.ToUpper().Contains("IMAGINIT.GLUE") || args.Name.ToUpper().Contains("RESTSHARP"))
            {
                string executingPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // A display name such as "RestSharp, Version=…, Culture=…" becomes "RestSharp.dll"
                // in this plugin's folder. A name with no comma makes IndexOf return -1, and
                // Substring throws.
                string assemblyName = args.Name.Substring(0, args.Name.IndexOf(','));
                assemblyName = System.IO.Path.Combine(executingPath, assemblyName + ".dll");
                if (System.IO.File.Exists(assemblyName))
                {
                    return Assembly.LoadFrom(assemblyName);
                }
            }

            // Returning null leaves the request to the framework's normal resolution.
            return null;
        }

    }
}
