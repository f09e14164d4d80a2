/*
 * Exports the open Revit model to DWF files and uploads them to a Glue project as a task-server
 * plugin. The host calls Initialize with the document, then Execute with a task. Execute reads the
 * export options and the project's Glue settings, picks views from the task's view/sheet
 * parameter, and exports merged or per-view files to a temporary folder. When any export
 * succeeded, it signs in and uploads each file found on disk. A transaction is held open during
 * export so a created 3D view can exist, and it is rolled back at the end; errors are recorded on
 * the task rather than rethrown, apart from the missing-document check.
 */
namespace Telsavia.RevitTaskPlugins;

using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit. UI;

using IMAGINiT.GlueAdapter;

using Telsavia.RevitTaskPlugins.Print_Helpers;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using TaskParameter = Telsavia.PluginAPI.TaskParameter;
using Telsavia.RevitPluginAPI;
using Clarity.DistributedTasks;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

public class PublishToGlue : ITaskProcessor, IRevitPlugin
{
    /// <summary>
    /// Plain-text description passed to PlugIn.Set as the header text next to the configuration
    /// XML.
    /// </summary>
    private readonly string _configXMLHeader = "Publish the current Revit model (as DWFx) to Glue. Must configure Glue Settings for the project.";
    #region Private Fields

    /// <summary>
    /// Set by Initialize; Execute refuses to run while it is null, and log writes to the Revit
    /// journal only when it is set.
    /// </summary>
    private Document _doc;
    /// <summary>
    /// Assigned at the start of Execute so that later log calls also append to the task's own log.
    /// </summary>
    private Task _task;
    /// <summary>
    /// File name with extension taken from the task's original path, fed to the file-name parsers
    /// in getFileName.
    /// </summary>
    private string _originalTitle;
    /// <summary>
    /// Local temp folder for exported files, unique per Initialize call and created by Execute when
    /// missing.
    /// </summary>
    private string _targetFolder;

    /// <summary>
    /// Glue connection settings, all filled by getGlueConfig from the project settings before any
    /// upload takes place.
    /// </summary>
    private string _glueUrl;
    private string _glueAPIkey;
    private string _glueSecretkey;
    private string _userId;
    private string _password;
    private string _companyId;
    private string _glueProject;
    /// <summary>
    /// Optional folder path inside the Glue project, read from the task's SubFolder parameter;
    /// empty means no folder lookup.
    /// </summary>
    private string _targetGlueFolder;
    #endregion Private Fields

    #region ITaskProcessor Functions

    /// <summary>
    /// Fills the host's plugin description from the capability list, the embedded configuration
    /// XML, the File scope and the help path, with post actions turned off.
    /// </summary>
    public void GetPlugInOptions(PlugIn plugIn)
    {
        var result = plugIn;
        var capabilities = GetCapabilities();
        var configuration = GetConfiguration();
        var scopes = GetSupportedScopes();
        var helpUrl = GetHelpURL();
        result.Set(capabilities, configuration, scopes,
                   _configXMLHeader, helpUrl, supportsPostAction: false,
                   hasUserSpecificResources: "", null, "REVIT", "Collaboration",
                   "Publish To Glue", false, "RVT");
    }

    public string GetHelpURL()
    {
        return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FPublish_To_Glue.htm";
    }

    public string[] GetCapabilities()
    {
        // The single capability name is the same type string that CanProcess accepts.
        string[] capabilities = new string[] { "PublishToGlue" };
        return capabilities;
    }

    public string GetSupportedScopes()
    {
        return "File";
    }

    /// <summary>
    /// If the resource is missing the stream is null and the StreamReader constructor throws, which
    /// the catch turns into a null return, as it does for any other read failure.
    /// </summary>
    public string GetConfiguration()
    {
        try
        {
            //Grab the XML From our embedded resource
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            var stream = assembly.GetManifestResourceStream("Telsavia.RevitTaskPlugins.PublishToGlue-Config.xml");

            string res = null;
            using (StreamReader sr = new StreamReader(stream))
            {
                res = sr.ReadToEnd();
            }
            return res;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpper, so PublishToGlue and publishtoglue both
    /// qualify.
    /// </summary>
    public bool CanProcess(string taskType)
    {
        if (taskType.ToUpper() == "PUBLISHTOGLUE")
        {
            return true;
        }

        return false;
    }

    public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
    {

        // When the process variable REVITDEMOMODE equals exactly "1" the task is declined before
        // the type check; any other value, or none, falls through.
        string mode = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
        if (!string.IsNullOrEmpty(mode) && mode == "1")
        {
            log("Unable to claim process the DWF export task! We are running in demo mode!");
            return false;
        }

        return CanProcess(t.TypeName);
    }

    public bool Execute(Task t)
    {
        _task = t;

        // Initialize must run before Execute; this is the one failure that escapes as an exception
        // instead of being recorded on the task.
        if (_doc == null)
        {
            throw new Exception("The plugin has not been initialized with a document!");
        }

        // A failed link check ends the run before the transaction, the assembly resolver or any
        // export is set up.
        if (MissingLinks.AreLinksOk(t, _doc) == false)
        {
            return false;
        }

        Transaction tr = null;
        bool returnValue = false;
        try
        {
            // Hooked only for the duration of Execute so the Glue adapter and RestSharp assemblies
            // can be loaded from this plugin's folder; the finally block unhooks it.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            // The transaction lets getDefault3DView create an isometric view; finally rolls it
            // back whenever it has started, so the model is left unchanged after export.
            tr = new Transaction(_doc, "Glue Task");
            tr.Start();

            _originalTitle = System.IO.Path.GetFileName(t.OriginalPath);

            DWFExportOptions CurrentOptions = getOptionsFromParameters(t);

            // getGlueConfig throws System.ApplicationException for any missing or malformed
            // setting; that type is not the Revit ApplicationException caught below, so it reaches
            // the general handler and is reported as a general error.
            getGlueConfig(t);

            log("Retrieving views to export");
            ViewSet viewsToPrint = getViewsToPrint(t);
            // getAllSheets and getAllPrintableViews return null when nothing is printable; the
            // task is then marked skipped rather than failed, and the finally block still runs.
            if (viewsToPrint == null)
            {
                //Not having doc's to export isn't really an error, its just that there wasn't any visibile
                t.ErrorMessage = "NOTE: No views/sheets existed that matched your request.";
                log(t.ErrorMessage);
                t.ErrorType = Task.TargetErrorType.skipped;
                return false;
            }
            log("Preparing to make DWFs for " + viewsToPrint.Size.ToString() + " view(s)...");

            //Make sure our folder exists
            if (!Directory.Exists(_targetFolder))
            {
                // Initialize only builds the path, so the folder is created here on first use.
                log("Creating target folder: " + _targetFolder);
                Directory.CreateDirectory(_targetFolder);
            }

            List<FileViewModel> filesList = new List<FileViewModel>();

            // One merged file is written only when merging is on and there are at least two views;
            // a single view always takes the per-view branch and gets a view-specific name.
            if (CurrentOptions.MergedViews && viewsToPrint.Size > 1)
            {
                // Passing a null view asks getFileName for the document-level name without the
                // per-view parsing step.
                string fileName = getFileName(t, null);
                log("Exporting Single File to Folder: " + _targetFolder + " Name: " + fileName);
                returnValue = _doc.Export(_targetFolder, fileName, viewsToPrint, CurrentOptions);
                log("Export Result: " + returnValue.ToString());

                //Find the file
                string filePath = Path.Combine(_targetFolder, fileName);
                // Only files actually found on disk are queued for upload, so an export whose file
                // is not at the expected path is logged and left out.
                if (File.Exists(filePath))
                {
                    filesList.Add(new FileViewModel(file: filePath, view: "[Multiple]"));
                }
                else
                {
                    log("Expected to find " + filePath + " but did not?");
                }
            }
            else
            {
                log("Exporting " + viewsToPrint.Size.ToString() + " single view(s) individually...");
                int cnt = 0;
                foreach (View v in viewsToPrint)
                {
                    string name = getFileName(t, v);
                    // Each view goes through its own one-element set so every view produces a
                    // separate file.
                    ViewSet set = new ViewSet();
                    set.Insert(v);
                    bool exported = _doc.Export(_targetFolder, name, set, CurrentOptions);
                    // Accumulated with OR, so the run counts as successful when any view exported;
                    // for example results false, true, false give true.
                    returnValue = returnValue || exported;
                    cnt++;
                    log("  Exported view (" + cnt.ToString() + "/" + viewsToPrint.Size.ToString() + "): " + v.ViewName(_doc) + " Result: " + exported.ToString());

                    //Find the file
                    string filePath = Path.Combine(_targetFolder, name);
                    if (File.Exists(filePath))
                    {
                        filesList.Add(new FileViewModel(file: filePath, view: v.ViewName(_doc)));
                    }
                    else
                    {
                        log("Expected to find file: " + filePath + " but did not?");
                    }
                }
            }

            // Upload happens only when at least one export reported success; filesList may still
            // be empty if no file was found, in which case uploadModels signs in and uploads
            // nothing.
            if (returnValue == true)
            {
                //Upload the models to Glue
                //Upload to Glue
                log("Now we will upload the models to Glue");
                uploadModels(filesList);
            }
        }
        catch (ClarityException clarEx)
        {
            // Clarity errors carry their own code and error type, which are copied onto the task
            // along with status Error.
            t.ErrorMessage = clarEx.Message;
            t.Status = Task.TaskStatusEnum.Error;
            t.ErrorNumber = (int)clarEx.ClarityErrorCode;
            t.ErrorType = clarEx.ErrorType;
            returnValue = false;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException revEx)
        {
            // Revit API failures mark the task skipped rather than failed, and execution continues
            // to the activity fields below.
            t.ErrorType = Task.TargetErrorType.skipped;
            t.ErrorMessage = revEx.Message;
            returnValue = false;
        }
        catch (Exception ex)
        {
            // Anything else is logged with its stack trace to the journal and returns at once, so
            // the activity fields below are not set in this case.
            log(ex, "General Glue/DWF processing");
            t.ErrorMessage = ex.Message;
            t.ErrorType = Task.TargetErrorType.general;
            return false;
        }
        finally
        {
            // Unhooking here keeps the resolver from outliving the run, even when an exception was
            // thrown.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            if (tr != null)
            {
                if (tr.HasStarted())
                {
                    // Rolling back discards any 3D view created for the export; the exported files
                    // on disk are unaffected.
                    tr.RollBack();
                }
            }
        }

        //Create the activity XML because our server is remote to Glue and our settings might be different than the current server
        t.CreateActivity = returnValue;
        // The message and URL are written even when returnValue is false, with CreateActivity
        // carrying the success flag; the URL keeps {Base} and {Project} as literal text.
        t.ActivityMessage = "Uploaded File to Glue: " + Path.GetFileName(t.OriginalPath);
        t.ActivityURL = "{Base}/Glue/Index/{Project}";

        return returnValue;
    }
    #endregion ITask Functions

    #region Glue Integration
    /// <summary>
    /// Resolves only requests whose name contains the Glue adapter or RestSharp, ignoring case. For
    /// a name like "RestSharp, Version=..., Culture=neutral" the text before the first comma gives
    /// RestSharp.dll beside this plugin's assembly; returning null when that file is absent leaves
    /// the load to fail in the usual way.
    /// </summary>
    private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        if (args.Name.ToUpper().Contains("IMAGINIT.GLUE") || args.Name.ToUpper().Contains("RESTSHARP"))
        {
            //Where is the IMAGINiT.Glue2014.dll?
            string librariesPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string dll = args.Name.Substring(0, args.Name.IndexOf(','));
            dll = System.IO.Path.Combine(librariesPath, dll + ".dll");

            // a search on file system is necessary, you need to tell there you dll are
            if (System.IO.File.Exists(dll))
            {
                return Assembly.LoadFrom(dll);
            }
        }
        return null;
    }

    /// <summary>
    /// Fetches the project's Glue settings through the task server's settings manager, keyed by the
    /// task's project external id. The array is read by position, so values[i] matches
    /// whatConfigsToFetch[i]: index 0 is UseGlue, 1 Server becomes the URL, 2 ViewerURL is skipped,
    /// and 3 to 8 give the keys, credentials, company and project.
    /// </summary>
    private void getGlueConfig(Task t)
    {
        //Lookup the project settings and validate that we have what we need
        var taskManager = DistributedTasksFactory.GetTaskManager(t.Server, "ClarityRevitTaskServer", null, null);
        string[] whatConfigsToFetch = new string[] { "UseGlue", "Server", "ViewerURL", "APIKey*", "SecretKey*", "UserID", "Password*", "CompanyID", "ProjectID" };
        string[] values = taskManager.GetSettingsMgr().LookupProjectSettings(t.GetParameterValue("Clarity.ProjectExternalId"), "Glue", whatConfigsToFetch);

        string useGlue = values[0];
        // A missing UseGlue value or any casing of false stops the task; any other value, such as
        // True or yes, lets it proceed.
        if (string.IsNullOrEmpty(useGlue) || useGlue.ToUpper() == "FALSE")
        {
            throw new System.ApplicationException("The project is not configured to use Glue!");
        }

        //ViewerURL isn't needed for API calls, we just return this to the caller to provide a link
        _glueUrl = values[1];
        _glueAPIkey = values[3];
        _glueSecretkey = values[4];
        _userId = values[5];
        _password = values[6];
        _companyId = values[7];
        _glueProject = values[8];

        // Each required setting is checked in turn and the first empty one throws, so only one
        // missing value is reported per run.
        if (string.IsNullOrEmpty(_glueUrl))
        {
            throw new System.ApplicationException("The Glue URL must be configured!");
        }

        if (string.IsNullOrEmpty(_companyId))
        {
            throw new System.ApplicationException("The Glue Company Id must be configured");
        }

        if (string.IsNullOrEmpty(_glueAPIkey))
        {
            throw new System.ApplicationException("The Glue API Key must be configured");
        }

        if (string.IsNullOrEmpty(_glueSecretkey))
        {
            throw new System.ApplicationException("The Glue Secret Key must be configured");
        }

        if (string.IsNullOrEmpty(_userId))
        {
            throw new System.ApplicationException("The Glue UserId must be configured!");
        }

        if (string.IsNullOrEmpty(_password))
        {
            throw new System.ApplicationException("The Glue Password must be configured!");
        }

        if (string.IsNullOrEmpty(_glueProject))
        {
            throw new System.ApplicationException("The Glue Project must be configured!");
        }

        //Test that the URL is valid
        try
        {
            // Constructing a Uri serves only as a format check; the object is discarded.
            var gluetest = new Uri(_glueUrl);
        }
        catch
        {
            throw new System.ApplicationException("The Glue URL: " + _glueUrl + " was not in a valid format?");
        }

        // SubFolder is optional; the empty default makes lookupTargetGlueFolder return null.
        _targetGlueFolder = t.GetParameterValue("SubFolder", string.Empty);
    }

    #endregion

    public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
    {
        _doc = doc;
        // DateTime ticks give each initialization its own folder name under the user temp path;
        // nothing here creates or deletes it.
        _targetFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GlueUpload" + DateTime.Now.Ticks.ToString());
    }

    public OpeningOptions GetOpenOptions(Task t)
    {
        return OpeningOptions.DefaultOpeningOptions();
    }

    /// <summary>
    /// Signs in with the configured keys and credentials, finds the configured project, resolves
    /// the optional target folder, then uploads each file in list order. Upload results are only
    /// logged; a missing project throws, which Execute's general handler reports.
    /// </summary>
    private void uploadModels(List<FileViewModel> models)
    {
        log("Signing in to Glue: " + _glueUrl + " userId: " + _userId);
        var client = new GlueClient(glueUrl: _glueUrl, glueAPIVersion: null,
                                    appId: _glueAPIkey, appSecretKey: _glueSecretkey,
                                    companyId: _companyId);

        client.Login(userName: _userId, password: _password);

        log("Signed in. Retrieving projects...");

        // Project ids are compared case-insensitively through ToUpper on both sides.
        var thisProject = client.GetProjects().FirstOrDefault(p => p.project_id.ToUpper() == _glueProject.ToUpper());
        if (thisProject == null)
        {
            throw new System.ApplicationException("The Glue Project: " + _glueProject + " was not found!");
        }

        //Determine our folder (if we're given one)
        var targetNode = lookupTargetGlueFolder(client, thisProject);

        log("Uploading " + models.Count.ToString() + " model(s)");
        foreach (var model in models)
        {
            log("Uploading model: " + model.Filename);
            string result = client.UploadModel(theProject: thisProject, targetFolder: targetNode, path: model.Filename);
            log("Uploading model: " + model.Filename + " Result: " + result);
        }
        log("Completed!");
    }

    #region Helper Functions

    /// <summary>
    /// Walks the folder tree one path segment at a time, matching only FOLDER nodes by
    /// case-insensitive name and descending into each match's contents. For SubFolder 'Arch/Level
    /// 1' it finds Arch, then Level 1 inside it. If the first segment is absent at the root it is
    /// also sought inside a root folder named exactly Models, so 'Arch' can mean Models/Arch.
    /// Separators may be '/' or '\', and empty segments are dropped, so a value of only separators
    /// yields null.
    /// </summary>
    private GlueNode lookupTargetGlueFolder(GlueClient client, GlueProject thisProject)
    {
        //Nothing to lookup
        if (string.IsNullOrEmpty(_targetGlueFolder))
        {
            return null;
        }

        //We want to refresh this
        var project = client.GetProjectInfo(thisProject.project_id);

        //We allow multiple subfolders to be seperated with a '/'
        string[] subFolders = _targetGlueFolder.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

        //Start witht the root entries
        var nodesToCheck = project.folder_tree;

        //The users may actually just be targetting an existing folder, like 'Models', so offer them that as an alterntave
        var list = project.folder_tree.Where(f => f.type == "FOLDER").ToList();
        // The Models match is case-sensitive, unlike the segment matches in the loop.
        var modelFolder = project.folder_tree.FirstOrDefault(f => f.type == "FOLDER" && f.name == "Models");
        GlueNode currentFolder = null; //If we are looking for a subfolder, track the last one

        for (int i = 0; i < subFolders.Length; i++)
        {
            var folderName = subFolders[i];
            currentFolder = nodesToCheck.FirstOrDefault(f => f.type == "FOLDER" && f.name.ToUpper() == folderName.ToUpper());
            if (currentFolder == null)
            {
                //It may be a child of the models folder?
                if (i == 0 && modelFolder != null)
                {
                    currentFolder = modelFolder.folder_contents.FirstOrDefault(f => f.type == "FOLDER" && f.name.ToUpper() == folderName.ToUpper());
                }

                if (currentFolder == null)
                {
                    // The message lists only root-level folder names, since that is all list
                    // holds.
                    throw new System.ApplicationException("Looking for Glue Folder '" + _targetGlueFolder + "' but could not find it! Existing Folders: " + string.Join(",", list.Select(f => f.name)));
                }
            }
            log("  Found SubFolder: " + folderName);
            // Descending into the matched folder means the next segment is only searched among its
            // direct children.
            nodesToCheck = currentFolder.folder_contents;
        }
        return currentFolder;
    }

    /// <summary>
    /// Messages go to the Revit journal when a document is set, and to the task log once Execute
    /// has stored the task; before either, they are dropped.
    /// </summary>
    private void log(string msg)
    {
        if (_doc != null)
        {
            _doc.Application.WriteJournalComment("CLARITY:DWF:" + msg, false);
        }
        if (_task != null)
        {
            _task.AddToLog(msg, true);
        }
    }

    /// <summary>
    /// The first journal line passes true and the detail lines pass false to WriteJournalComment;
    /// the task log gets only the message, not the stack trace.
    /// </summary>
    private void log(Exception ex, string msg)
    {
        if (_doc != null)
        {
            _doc.Application.WriteJournalComment("CLARITY:GLUE:Unexpected Exception: " + msg, true);
            _doc.Application.WriteJournalComment("CLARITY:GLUE:Exception Info: " + ex.GetType().Name + ": " + ex.Message, false);
            _doc.Application.WriteJournalComment(ex.StackTrace, false);
        }
        if (_task != null)
        {
            _task.AddToLog("Unexpected Exception: " + msg + ": " + ex.Message, true);
        }
    }

    /// <summary>
    /// Runs the task's Filename pattern through RevitUtils.ParseFileName, and for a single view
    /// through ParseViewFileName as well. Any result not ending in .dwf or .dwfx, ignoring case,
    /// gets .dwf appended, so Tower-Plans becomes Tower-Plans.dwf while Tower.DWFX is kept.
    /// </summary>
    private string getFileName(Task t, View view)
    {
        string filename = getTaskParameterValue(t, "Filename");
        filename = RevitUtils.ParseFileName(filename, _doc, _originalTitle, view == null, t);

        if (view != null)
        {
            filename = RevitUtils.ParseViewFileName(filename, view, _doc, _originalTitle, t);
        }

        //If the file isn't a .dwf or .dwfx then we should tack on a .dwf!!!
        if (!filename.ToUpper().EndsWith(".DWFX") && !filename.ToUpper().EndsWith(".DWF"))
        {
            filename += ".dwf";
        }

        return filename;
    }

    /// <summary>
    /// Starts from lossless, high-quality, merged export with areas and object data on. Only Export
    /// Areas and Single DWF change anything: areas stay on when that parameter is absent and
    /// otherwise are on only for yes in any casing, while merging follows Single DWF with true as
    /// the fallback.
    /// </summary>
    private DWFExportOptions getOptionsFromParameters(Task t)
    {
        DWFExportOptions value = new DWFExportOptions { ExportingAreas = true, ExportObjectData = true, ImageFormat = DWFImageFormat.Lossless, ImageQuality = DWFImageQuality.High, MergedViews = true };

        string exportAreas = getTaskParameterValue(t, "Export Areas");
        if (exportAreas != null)
        {
            value.ExportingAreas = exportAreas.ToUpper() == "YES";
        }

        value.ExportObjectData = true;
        value.ImageFormat = DWFImageFormat.Lossless;
        value.MergedViews = t.GetParameterBool("Single DWF", true);
        value.ImageQuality = DWFImageQuality.High;

        return value;
    }

    /// <summary>
    /// Exact, case-sensitive name match on the task's parameters; null when absent, so callers can
    /// tell a missing parameter from an empty one.
    /// </summary>
    private string getTaskParameterValue(Task t, string paramName)
    {
        TaskParameter targetParam = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
        if (targetParam == null)
        {
            return null;
        }
        return targetParam.Value;
    }

    /// <summary>
    /// Chooses views from the View/Sheet Set To Print parameter, compared case-insensitively: empty
    /// or [ALL SHEETS] gives every printable sheet, [3D] the default 3D view, and [DOCUMENT] swaps
    /// in the original file name without extension, so a task for Tower.rvt looks up a view or set
    /// named Tower. Any other text goes to getSpecificViewSheetSet as typed.
    /// </summary>
    private ViewSet getViewsToPrint(Task t)
    {
        string filter = getTaskParameterValue(t, "View/Sheet Set To Print");

        if (string.IsNullOrEmpty(filter) || filter.ToUpper() == "[ALL SHEETS]")
        {
            return getAllSheets();
        }
        else if (filter.ToUpper() == "[3D]")
        {
            return getDefault3DView();
        }
        else if (filter.ToUpper() == "[DOCUMENT]")
        {
            //We pass in the file name we are working with
            filter = System.IO.Path.GetFileNameWithoutExtension(t.OriginalPath);
        }
        return getSpecificViewSheetSet(filter);
    }

    /// <summary>
    /// Returns the first View3D named {3D} in any casing; otherwise creates an isometric view from
    /// the 3D view family type and regenerates so it is ready to export. Creation needs the
    /// transaction Execute opened, and its rollback removes the new view afterwards.
    /// </summary>
    private ViewSet getDefault3DView()
    {
        ViewSet result = new ViewSet();

        //Look for a default {3D} view first
        FilteredElementCollector col1 = new FilteredElementCollector(_doc);
        col1.OfClass(typeof(View3D));
        List<View3D> col = col1.ToElements().Cast<View3D>().ToList();
        foreach (View3D v in col)
        {
            if (v.Name.ToUpper() == "{3D}")
            {
                result.Insert(v);
                return result;
            }
        }

        //Since we didn't find one, we should create it
        var util = new RevitUtils(_doc);
        ElementId id3DViewTemplate = util.LookupViewFamilyTemplate(ViewFamily.ThreeDimensional);
        if (id3DViewTemplate == null || id3DViewTemplate == ElementId.InvalidElementId)
        {
            throw new System.ApplicationException("Unable to find the ViewFamilyTemplate for 3D!");
        }
        var isoView = View3D.CreateIsometric(_doc, id3DViewTemplate);
        _doc.Regenerate();
        result.Insert(isoView);
        return result;
    }

    /// <summary>
    /// Looks for an exact, case-insensitive name match among non-template views, preferring a 3D
    /// view over any other printable view, and returns it as a one-view set. Without a match the
    /// text goes to ViewSetFinder, whose messages are routed into log.
    /// </summary>
    private ViewSet getSpecificViewSheetSet(string name)
    {
        //String can be either list of _VIEW SETS_ or specific sheets, eg: "Client FTP|ABC-123|GHI-I-352"

        FilteredElementCollector theViews = new FilteredElementCollector(_doc);
        theViews.OfClass(typeof(Autodesk.Revit.DB.View));

        //Filter it down to views and remove templates
        var viewSheets = theViews.ToElements().Cast<View>().Where(v => !v.IsTemplate).ToList();

        //First check for an exact match of both viewSheets and Views (where the user may have placed a comma in the name)
        var matchView = viewSheets.FirstOrDefault(v => v.ViewType == ViewType.ThreeD && v.ViewName(_doc).ToUpper() == name.ToUpper());
        if (matchView != null)
        {
            ViewSet set = new ViewSet();
            set.Insert(matchView);
            return set;
        }
        else
        {
            var printableView = viewSheets.FirstOrDefault(v => v.CanBePrinted && v.ViewName(_doc).ToUpper() == name.ToUpper());
            if (printableView != null)
            {
                ViewSet set = new ViewSet();
                set.Insert(printableView);
                return set;
            }
        }

        //There wasn't any view (sheet or view) found with that exact name, time to break down the string and look
        //for viewSet(s)! (Or individual sheets that were seperated with a '|'
        var vsf = new ViewSetFinder(_doc, _doc.Title, delegate (string msg)
        {
            log(msg);
        });

        return vsf.GetSpecifiedViews(name, true);
    }

    /// <summary>
    /// Collects sheets that can be printed and are not placeholders. When the document has no
    /// sheets at all it returns null straight away; when sheets exist but none qualify it falls
    /// back to all printable views.
    /// </summary>
    private ViewSet getAllSheets()
    {
        var col = new FilteredElementCollector(_doc);
        col.OfCategory(BuiltInCategory.OST_Sheets);

        var allSheets = col.ToElements();
        if (allSheets == null || allSheets.Count == 0)
        {
            return null;
        }

        var sheets = allSheets.Cast<ViewSheet>().ToList();
        ViewSet result = new ViewSet();
        foreach (ViewSheet sheet in sheets)
        {
            if (sheet.CanBePrinted == false)
            {
                continue;
            }

            if (sheet.IsPlaceholder == true)
            {
                continue;
            }

            result.Insert(sheet);
        }

        if (result.IsEmpty)
        {
            //Let's see what's visible, we might not have any sheets?, sigh
            return getAllPrintableViews();
        }

        return result;
    }

    /// <summary>
    /// Returns every view with CanBePrinted set, templates included, or null when there are none,
    /// which Execute reports as a skipped task.
    /// </summary>
    private ViewSet getAllPrintableViews()
    {
        var col = new FilteredElementCollector(_doc);
        col.OfClass(typeof(Autodesk.Revit.DB.View));

        var allElements = col.ToElements();
        if (allElements == null || allElements.Count == 0)
        {
            return null;
        }

        var views = allElements.Cast<View>().ToList();
        ViewSet result = new ViewSet();
        foreach (View view in views)
        {
            if (view.CanBePrinted)
            {
                result.Insert(view);
            }
        }

        //Still not results?
        if (result.IsEmpty)
        {
            return null;
        }

        return result;
    }

    private void processOutputFiles(Task t)
    {
        //If the server isn't the same then we are using a network printer
        if (t.Server.ToUpper() != System.Environment.MachineName.ToUpper())
        {
            //If we are printing to a remote server then we have to handle it ourselves.
            //Take everything in the file output and add it to the Task.OutputFiles (which was added in 2014.12)

            //So in 2014.12 all files happen to print locally
            string[] files = Directory.GetFiles(_targetFolder, "*.*", SearchOption.AllDirectories);
            if (files == null || files.Length == 0)
            {
                return;
            }

            t.OutputFiles = new List<string>(files);
        }
    }
    #endregion
}

/// <summary>
/// Pairs an exported file path with the view name it came from, or [Multiple] for a merged export;
/// uploadModels reads only the path.
/// </summary>
internal class FileViewModel
{
    public string Filename { get; set; }
    public string ViewName { get; set; }

    internal FileViewModel(string file, string view)
    {
        this.Filename = file;
        this.ViewName = view;
    }
}
