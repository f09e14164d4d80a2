/*
 * Publishes Revit models to an Autodesk View/Data bucket and starts a translation job for each
 * upload so they can be shown in a web viewer. Execute is the single entry point: it reads the
 * project's viewer settings, signs in, makes sure the project's bucket exists, then branches on
 * task scope to executeFile or executeProject. When the "Link Models" parameter is set, models are
 * routed through zipAndSend, which bundles each host model with the linked files found by
 * getLinkedModelNames. Initialize must run first, because Execute, the logging helpers and several
 * upload steps depend on the document it stores. Shared fields carry configuration, bucket key and
 * project id from Execute into the helper methods.
 */
using Autodesk.ADN.Toolkit.ViewData;
using Autodesk.ADN.Toolkit.ViewData.DataContracts;
using Autodesk.Revit.DB;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.FileAccessor;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System.Reflection;
using System;
using System.Collections.Generic;
using DataContracts = Autodesk.ADN.Toolkit.ViewData.DataContracts;
using Task = Telsavia.PluginAPI.Task;
using FileUploadInfo = IMAGINiT.ViewAndData.FileUploadInfo;

namespace Telsavia.RevitTaskPlugins;

/// <summary>
/// Task plugin for the "PublishToAutodeskViewer" capability, usable at file or project scope; one
/// instance keeps per-task state in fields, so Execute calls must not overlap.
/// </summary>
public class PublishToViewer : ITaskProcessor, IRevitPlugin
{

  #region Member Variables

  /// <summary>
  /// Set by Initialize; used both as a readiness check in Execute and as the journal target for
  /// logging.
  /// </summary>
  Document _doc;
  /// <summary>
  /// Stored at the start of Execute so the log helpers can also write into the task's own log.
  /// </summary>
  PluginAPI.Task _task;
  /// <summary>
  /// Endpoint, key and secret are filled by getViewerConfig, which has already checked that none is
  /// empty and that the URL parses.
  /// </summary>
  string _viewerUrl;
  string _viewerAPIkey;
  string _viewerSecretkey;
  /// <summary>
  /// Storage lifetime requested if the bucket has to be created; unknown or missing settings map to
  /// temporary.
  /// </summary>
  DataContracts.StorageLifetime _bucketPolicy;
  /// <summary>
  /// Built per task as "Clarity-" + server + "-" + project external id, so every model of a project
  /// lands in one bucket.
  /// </summary>
  string _bucketKey;
  string _projectId;
  /// <summary>
  /// May stay null when Initialize gets no extra data; it is passed on as is to the file accessor
  /// utilities in executeProject.
  /// </summary>
  IDictionary<string, IProjectFileAccessor>? _projectFileAccessor;
  #endregion

  #region Overrides
  public void GetPlugInOptions(PlugIn plugIn)
  {
    // The first four arguments come from this class's own methods and the config header field; the
    // literal arguments tag the plugin for Revit RVT files.
    plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), _configXMLHeader, GetHelpURL(), false, "", null, "REVIT", "Collaboration", "Publish To Autodesk Viewer", false, "RVT");
  }

  public string GetHelpURL()
  {
    return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FPublish_To_Autodesk_Viewer.htm";
  }

  public string[] GetCapabilities()
  {
    return new string[] { "PublishToAutodeskViewer" };
  }

  public string GetSupportedScopes()
  {
    return "File,Project";
  }

  public string GetConfiguration()
  {
    // Any failure, including a missing resource (a null stream makes the StreamReader constructor
    // throw), yields null instead of an exception.
    try
    {
      // it will automatically close it?
      var stream = System.Reflection.Assembly.GetExecutingAssembly().
                    GetManifestResourceStream("Telsavia.RevitTaskPlugins.PublishToViewer-Config.xml");

      string contents = null;
      // Disposing the StreamReader also closes the resource stream it wraps, so no separate
      // dispose is needed.
      using (var reader = new System.IO.StreamReader(stream))
      {
        contents = reader.ReadToEnd();
      }
      return contents;
    }
    catch (Exception)
    {
      return null;
    }
  }

  public bool CanProcess(string taskType)
  {
    // Compared in upper case, so "publishToAutodeskViewer" and "PUBLISHTOAUTODESKVIEWER" are both
    // accepted.
    if (taskType.ToUpper() == "PUBLISHTOAUTODESKVIEWER")
    {
      return true;
    }
    return false;
  }

  public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
  {
    return CanProcess(t.TypeName);
  }

  /// <summary>
  /// Called for each task to be processed, this is the only work function for the plugin
  /// </summary>
  /// <param name="t">Contains information about the task that has been created, the result value will be sent back up to the server</param>
  /// <returns>Returns true if successful, false if unsuccessful</returns>
  public bool Execute(Task t)
  {
    // Lets RestSharp, Newtonsoft and the IMAGINiT view assemblies load from this plugin's folder
    // while the task runs; the finally block removes the handler again.
    AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

    _task = t;
    // since initialize was never called
    if (_doc == null)
    {
      // This throw happens before the try, so the finally block will not run; the handler has to
      // be detached here by hand.
      AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
      throw new Exception("The plugin has not been initialized with a document!");
    }

    bool success = false;
    string tempDir = "";
    try
    {
      // Must come before the client is built, because it fills the URL, key, secret and bucket
      // policy fields used next.
      getViewerConfig(t);

      log("Signing in to View/Data API");
      ViewDataClient data = new ViewDataClient(_viewerUrl, _viewerAPIkey, _viewerSecretkey, true);
      data.Authenticate();

      _projectId = TaskParameterUtilities.GetTaskParameterValue(t, "Clarity.ProjectExternalId");
      // Example: server "srv1" and project id "P7" give the bucket key "Clarity-srv1-P7".
      _bucketKey = "Clarity-" + t.Server + "-" + _projectId;

      BucketDetails bucketDet = data.GetBucketDetails(_bucketKey);
      // A missing or not-OK details response is treated as "bucket does not exist" and a create
      // request follows.
      if ((bucketDet == null) || (!bucketDet.IsOk()))
      {
        log("Creating the Bucket...");
        data.CreateBucket(new CreateBucketRequest(_bucketKey, _bucketPolicy, AccessMode.full, _viewerAPIkey));
      }

      // Stays true if the scope is neither File nor Project, so such a task reports success
      // without uploading anything.
      bool result = true;
      if (t.Scope == Task.TaskScopeEnum.File)
      {
        result = executeFile(t, data);
      }

      if (t.Scope == Task.TaskScopeEnum.Project)
      {
        result = executeProject(t, data);
      }
      if (!result)
      {
        return false;
      }
      return true;
    }
    catch (Autodesk.Revit.Exceptions.ApplicationException e)
    {
      // This handler does not return, so control falls to the final return of success, which is
      // still false.
      t.ErrorType = Task.TargetErrorType.Generic;
      t.ErrorMessage = e.Message;
    }
    catch (System.Exception e)
    {
      // Any other error, including the setting and upload checks that throw in the helpers, is
      // logged with its stack trace and turned into a failed task.
      t.ErrorType = Task.TargetErrorType.General;
      log(e, "General View/Data API processing");
      t.ErrorMessage = "General View/Data API processing error: " + e.Message;
      return false;
    }
    finally
    {
      AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
      if (!string.IsNullOrEmpty(tempDir) && System.IO.File.Exists(tempDir))
      {
        // cleanup temporary file.
        try
        {
          System.IO.File.Delete(tempDir);
        }
        catch (Exception e)
        {
          log("Unable to delete temp file: " + e.GetType().Name + ": " + e.Message);
        }
      }
    }
    return success;
  }

  #endregion


  #region CurrentDomain_AssemblyResolve
  private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
  {
    // Matching is done on the upper-cased full assembly name, so any version or culture of these
    // three libraries is handled.
    if (args.Name.ToUpper().Contains("IMAGINIT.VIEW") ||
        args.Name.ToUpper().Contains("RESTSHARP") ||
        args.Name.ToUpper().Contains("NEWTON"))
    {
      string assemblyFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      // Keeps the simple name before the first comma, e.g. "RestSharp, Version=...,
      // Culture=neutral" becomes "RestSharp" and then "<plugin folder>\RestSharp.dll".
      string name = args.Name.Substring(0, args.Name.IndexOf(','));
      name = System.IO.Path.Combine(assemblyFolder, name + ".dll");
      if (System.IO.File.Exists(name))
      {
        return Assembly.LoadFrom(name);
      }
    }
    // Returning null leaves the lookup to the runtime and to other resolve handlers.
    return null;
  }
  #endregion

  private void getViewerConfig(Task t)
  {
    var taskMgr = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.Local.ToString(), n => log(n));
    // The order of these names sets the indices read from the settings array below, index 0
    // through 4.
    string[] lookUpList = new string[5] {
            "UseAutodeskViewer",
            "ViewerAPILocation",
            "APIKey*",
            "SecretKey*",
            "BucketPolicy"
    };
    string[] settings = taskMgr.GetSettingsMgr().LookupProjectSettings(
      TaskParameterUtilities.GetTaskParameterValue(t, "Clarity.ProjectExternalId"),
      "AutodeskViewer",
      lookUpList);

    string useViewer = settings[0];
    // Only an empty value or "false" in any letter case disables publishing; any other text counts
    // as enabled.
    if (string.IsNullOrEmpty(useViewer) || useViewer.ToUpper() == "FALSE")
    {
      throw new ApplicationException("The project is not configured to use the Viewer!");
    }
    _viewerUrl = settings[1];
    _viewerAPIkey = settings[2];
    _viewerSecretkey = settings[3];
    string bucketPolicy = settings[4];

    if (string.IsNullOrEmpty(_viewerUrl))
    {
      throw new ApplicationException("The Viewer URL must be configured!");
    }
    if (string.IsNullOrEmpty(_viewerAPIkey))
    {
      throw new ApplicationException("The Viewer API Key must be configured");
    }
    if (string.IsNullOrEmpty(_viewerSecretkey))
    {
      throw new ApplicationException("The Viewer Secret Key must be configured");
    }
    // A null policy becomes "" and falls to the default branch, which logs it and picks temporary
    // storage.
    switch ((bucketPolicy ?? "").ToUpper())
    {
      case "PERMANENT":
        _bucketPolicy = DataContracts.StorageLifetime.kPersistent;
        break;
      case "TEMPORARY":
        _bucketPolicy = DataContracts.StorageLifetime.kTemporary;
        break;
      case "TRANSIENT":
        _bucketPolicy = DataContracts.StorageLifetime.kTransient;
        break;
      default:
        log("Unrecognized bucket policy '" + bucketPolicy + "': falling back to temporary.");
        _bucketPolicy = DataContracts.StorageLifetime.kTemporary;
        break;
    }
    // validate the url:
    try
    {
      // A relative or malformed string such as "viewer/api" makes the Uri constructor throw, which
      // is rethrown below as a configuration error.
      Uri test = new Uri(_viewerUrl);
    }
    catch
    {
      throw new ApplicationException("The Viewer URL: " + _viewerUrl + " was not in a valid format?");
    }
  }

  public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
  {
    _doc = doc;
    // With null extra data the accessor dictionary is null rather than an exception being thrown.
    _projectFileAccessor = extraData?.ProjectFileAccessor;
  }

  public OpeningOptions GetOpenOptions(Task t)
  {
    return OpeningOptions.DefaultOpeningOptions();
  }

  #region Internal Implementation

  #region Logging
  /// <summary>
  /// Writes to the Revit journal with a fixed prefix and, once a task is known, to the task log;
  /// either target is skipped while it is null.
  /// </summary>
  private void log(string msg)
  {
    if (_doc != null)
    {
      _doc.Application.WriteJournalComment("CLARITY:VIEWER:" + msg, false);
    }
    if (_task != null)
    {
      _task.AddToLog(msg, true);
    }
  }
  /// <summary>
  /// Same journal output as log, but the task log only receives the message when toScreen is true.
  /// </summary>
  private void logToScreen(string msg, bool toScreen = false)
  {
    if (_doc != null)
    {
      _doc.Application.WriteJournalComment("CLARITY:VIEWER:" + msg, false);
    }
    if (_task != null && toScreen)
    {
      _task.AddToLog(msg, true);
    }
  }
  /// <summary>
  /// Writes the context message, exception type and message, and stack trace to both targets; only
  /// the first journal line passes true to WriteJournalComment.
  /// </summary>
  private void log(Exception ex, string msg)
  {
    if (_doc != null)
    {
      _doc.Application.WriteJournalComment("CLARITY:VIEWER:Unexpected Exception: " + msg, true);
      _doc.Application.WriteJournalComment("CLARITY:VIEWER:Exception Info: " + ex.GetType().Name + ": " + ex.Message, false);
      _doc.Application.WriteJournalComment(ex.StackTrace, false);
    }
    if (_task != null)
    {
      _task.AddToLog("Unexpected Exception: " + msg + ": " + ex.GetType().Name + ": " + ex.Message, true);
      _task.AddToLog("Exception Trace: " + ex.StackTrace, true);
    }
  }
  #endregion

  private bool executeFile(Task t, ViewDataClient client)
  {
    // With linked models the original file is sent through zipAndSend, using its own folder as the
    // base for paths inside any zip.
    if (TaskParameterUtilities.GetTaskParameterBool(t, "Link Models", false))
    {
      List<string> files = new() { t.OriginalPath };
      zipAndSend(t, client, System.IO.Path.GetDirectoryName(t.OriginalPath), files);
      return true;
    }


    // load the model

    System.IO.FileInfo modelFile = new System.IO.FileInfo(t.OriginalPath);
    log("Uploading the model...Size: " + modelFile.Length);
    DataContracts.ObjectDetails uploadResult =
        client.UploadFile(_bucketKey, FileUploadInfo.CreateFromFile(System.IO.Path.GetFileName(t.OriginalPath), t.OriginalPath));

    // A failed upload sets an error message and returns false instead of throwing, so Execute
    // reports failure without its general error text.
    if ((uploadResult == null) || (!uploadResult.IsOk()))
    {
      t.ErrorMessage = "The upload was unsuccessful.";
      return false;
    }
    log("Upload Success: " + uploadResult.IsOk());

    if (string.IsNullOrEmpty(uploadResult.objectId))
    {
      throw new ApplicationException("Upload Error: No resulting objects were found?");
    }
    log("Validating upload...");
    // Re-reads the stored object by key to confirm the bucket really holds the upload before any
    // database update or job starts.
    DataContracts.ObjectDetails objDetails = client.GetObjectDetails(_bucketKey, uploadResult.objectKey);
    if ((objDetails == null) || (!objDetails.IsOk()))
    {
      throw new SystemException("Unable to validate that the upload happened?");
    }

    string URN = uploadResult.objectId;
    string FileId = uploadResult.objectId;
    log("Temporary Debug: URN: " + URN);
    log("Temporary Debug: FileId: " + FileId);

    // Update the model viewer URN.
    var taskMgr = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.Local.ToString(), n => log(n));
    log("Updating Model Viewer URN...");
    // Returns false without setting an error message when the task manager cannot store viewer
    // URNs.
    if (!(taskMgr is ILocalModelInfoTaskManager))
    {
      log("Unable to cast task manager to ILocalMetricsTaskManager type!");
      return false;
    }
    (taskMgr as ILocalModelInfoTaskManager)?.UpdateModelViewerURN(_projectId, t.Target, FileId);

    // The job is started only after the URN is recorded, using the upload's object id and the
    // model's file name.
    DataContracts.JobResponse jobResult = client.CreateJob(uploadResult.objectId, modelFile.Name);
    if ((jobResult == null) || (!jobResult.IsOk()))
    {
      throw new ApplicationException("Unable to register the upload?");
    }
    t.CreateActivity = true;
    t.ActivityMessage = "Uploaded File to Autodesk Viewer: " + System.IO.Path.GetFileName(t.OriginalPath);
    // The braces are literal placeholder tokens that stay in the stored URL.
    t.ActivityURL = "{Base}/AutodeskViewer/Index/{Project}";

    return true;
  }

  private bool executeProject(Task t, ViewDataClient client)
  {

    List<ProjectTaskModelTargetEx> files = ProjectTaskModels.getProjectFiles(t);
    log("There are " + files.Count + " file(s) to Publish to the viewer from the project.");

    const string DIR_PREFIX = "ClarityViewerProject";
    // The tick count suffix gives each run its own temporary folder for the copied models.
    string tempDir = Clarity.SysUtils.SysIOExtension.CombineAndCreate(
          System.IO.Path.GetTempPath(),
          DIR_PREFIX + DateTime.Now.Ticks);

    var taskMgr = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.Local.ToString(), n => log(n));
    Dictionary<string, string> fileIdMap = new Dictionary<string, string>();
    bool bLinkModels = TaskParameterUtilities.GetTaskParameterBool(t, "Link Models", false);
    List<string> generatedFiles = new List<string>();

    // One download state object is passed by ref to every CopyFile call so the copies share it
    // across the loop.
    var copyState = new FilesDownloaded();

    foreach (var filename in files)
    {
      log("Processing file: " + filename.Name);
      string result = FileAccessorTaskUtils.GetFileAccessorUtils(t, _projectFileAccessor, _doc.Application.VersionNumber).CopyFile(filename, ref copyState, tempDir, false, false);
      // The lower-cased file name of the local copy serves as the object name on upload and,
      // upper-cased, as the key in fileIdMap.
      string checkResult = System.IO.Path.GetFileName(result).ToLower();

      System.IO.FileInfo modelFile = new System.IO.FileInfo(result);
      generatedFiles.Add(result);

      // Without linked models every copy is uploaded, recorded and translated on its own and then
      // deleted right away; with them, copies are only gathered for zipAndSend.
      if (!bLinkModels)
      {

        log("Uploading the model...Size: " + modelFile.Length);
        DataContracts.ObjectDetails uploadResult =
            client.UploadFile(_bucketKey, FileUploadInfo.CreateFromFile(checkResult, result));
        if ((uploadResult == null) || (!uploadResult.IsOk()))
        {
          t.ErrorMessage = "The upload for: " + filename.Name + " was unsuccessful.";
          return false;
        }
        log("Upload Success: " + uploadResult.IsOk());

        if (string.IsNullOrEmpty(uploadResult.objectId))
        {
          throw new ApplicationException("Upload Error: No resulting objects were found? file: " + filename.Name);
        }

        log("Validating upload...");
        DataContracts.ObjectDetails objDetails = client.GetObjectDetails(_bucketKey, uploadResult.objectKey);
        if ((objDetails == null) || (!objDetails.IsOk()))
        {
          throw new SystemException("Unable to validate that the upload happened? file: " + filename.Name);
        }

        string FileId = uploadResult.objectId;
        log("Temporary Debug: FileId: " + FileId);

        // Keyed by upper-cased file name, e.g. "tower.rvt" is stored under "TOWER.RVT", so later
        // lookups ignore case.
        fileIdMap[checkResult.ToUpper()] = FileId;

        log("Updating Model Viewer URN...");
        if (!(taskMgr is ILocalModelInfoTaskManager))
        {
          // Unlike executeFile, this case throws, so the whole project task fails.
          throw new ClarityException("Unable to cast task manager to ILocalMetricsTaskManager type!", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.GeneralError);
        }
        (taskMgr as ILocalModelInfoTaskManager).UpdateModelViewerURN(_projectId, filename.Name, FileId);

        log("Starting the model derivative job.");
        DataContracts.JobResponse jobResult = client.CreateJob(FileId, checkResult);
        if ((jobResult == null) || (!jobResult.IsOk()))
        {
          throw new ApplicationException("Unable to properly start Model Derivative job.");
        }
        // in this mode we don't need anymore
        try
        {
          // The copy is no longer needed once its job has started; a failed delete is only logged.
          System.IO.File.Delete(result);
        }
        catch (Exception e)
        {
          log("Unable to delete temp file: " + e.GetType().Name + ": " + e.Message);
        }
      }
    }
    if (bLinkModels)
    {
      zipAndSend(t, client, tempDir, generatedFiles);
    }

    t.CreateActivity = true;
    // The message counts every project file returned, whether each was sent on its own or inside a
    // zip.
    t.ActivityMessage = "Uploaded " + files.Count + " file(s) from Project " + t.Target + " to Autodesk Viewer";
    t.ActivityURL = "{Base}/AutodeskViewer/Index/{Project}";

    if (bLinkModels)
    {
      // set dependencies:
      log("Setting dependencies...");
      foreach (var filename in files)
      {
        // check the links:
        string checkResult = System.IO.Path.GetFileName(filename.Name).ToLower();
        var links = getLinkedModelNames(filename.Name);
        if (links.Count > 0)
        {
          // Hosts with links but no recorded file id are logged and skipped instead of failing the
          // task.
          if (!fileIdMap.ContainsKey(checkResult.ToUpper()))
          {
            log("  WARNING: File " + checkResult + " does not have a fileId?");
            continue;
          }
          ReferenceData rr = new ReferenceData(fileIdMap[checkResult.ToUpper()], checkResult);
          foreach (var link in links)
          {
            string linkCheckResult = System.IO.Path.GetFileName(link);
            if (fileIdMap.ContainsKey(linkCheckResult.ToUpper()))
            {
              string refFileId = fileIdMap[link.ToUpper()];
              rr.AddDependent(refFileId, link.ToLower());
              log("   " + checkResult + " ==> " + link);
            }
            else
            {
              log("Note: did not see file key for " + linkCheckResult + " / " + link);
            }
          }
          if (rr.dependencies.Count > 0)
          {
            log("Setting references for: " + checkResult);
          }
        }
      }
    }
    return true;
  }

  /// <summary>
  /// Creates a zip file from the main folder (or the list of file names and bundles everything into Autodesk Forge.
  /// </summary>
  /// <param name="t"></param>
  /// <param name="mainFolder">the folder contains all the files.</param>
  /// <param name="filenames"></param>
  void zipAndSend(Task t, ViewDataClient client, string mainFolder, IList<string> filenames)
  {
    // Seeded with every file about to be sent, keyed by upper-case file name, so a link that is
    // itself in the batch is not added again to another model's zip.
    Dictionary<string, string> fileMap = new Dictionary<string, string>();
    foreach (var str in filenames)
    {
      fileMap[System.IO.Path.GetFileName(str).ToUpper()] = str;
    }

    const string DIR_PREFIX = "AutodeskViewerZips";
    // A separate tick-stamped temp folder holds the zip files so they do not mix with the model
    // copies.
    string tempDir = Clarity.SysUtils.SysIOExtension.CombineAndCreate(
              System.IO.Path.GetTempPath(),
              DIR_PREFIX + DateTime.Now.Ticks);

    // Generate a zip file for each of the files.
    foreach (var filename in filenames)
    {
      log("Processing: " + System.IO.Path.GetFileName(filename));
      List<string> list = new() { filename };
      var links = getLinkedModelNames(filename);
      log("# of Links: " + links.Count);
      foreach (string link in links)
      {
        string test = System.IO.Path.GetFileName(link).ToUpper();
        // A link outside the batch that exists on disk is added to this model's list and recorded
        // in fileMap, so it is put into only the first zip that needs it.
        if (!fileMap.ContainsKey(test))
        {
          if (System.IO.File.Exists(link))
          {
            log("Pulling in outside link: " + link);
            list.Add(link);
            fileMap[test] = link;
          }
          else
          {
            log("  => Link not found: " + link);
          }
        }

      }

      string outputFilename = filename;

      // Only a model with at least one added link is zipped; a model standing alone is uploaded as
      // is.
      if (list.Count > 1)
      {
        log("Must send " + list.Count + " files.");
        // The zip takes the model's lower-cased name with ".rvt" swapped, e.g. "Tower.RVT" becomes
        // "tower.zip" in the zip folder.
        string zipfile = System.IO.Path.Combine(tempDir, System.IO.Path.GetFileName(filename).ToLower().Replace(".rvt", ".zip"));
        Clarity.TaskPlugInUtility.ZipTask zipTask = new Clarity.TaskPlugInUtility.ZipTask(t.AddToLog);
        zipTask.CreateZip(list, mainFolder, zipfile);
        log("Uploading zip file...");
        outputFilename = zipfile;
      } else
      {
        log("Uploading single file...");
      }
      DataContracts.ObjectDetails uploadResult = client.UploadFile(_bucketKey, FileUploadInfo.CreateFromFile(System.IO.Path.GetFileName(outputFilename), outputFilename));
      if ((uploadResult == null) || (!uploadResult.IsOk()))
      {
        string err = "Error while uploading file to Autodesk Forge. ";
        // Appends the HTTP status code when the response carries an error, otherwise a pointer to
        // the logs.
        err += (uploadResult?.Error != null ? uploadResult.Error.StatusCode.ToString() : " Check Logs.");
        throw new ApplicationException(err);
      }
      _doc.Application.WriteJournalComment("FileId: " + uploadResult.objectId, false);

      var taskMgr = DistributedTasksFactory.GetTaskManager(t.Server, TaskManagerConsts.TaskServerProcessingTypes.Local.ToString(), n => log(n));
      // Unlike the other paths, an unsuitable task manager is only logged here; the
      // null-conditional call below then skips the URN update.
      if (!(taskMgr is ILocalModelInfoTaskManager))
      {
        log("Unable to cast task manager to ILocalMetricsTaskManager type!");
      }
      (taskMgr as ILocalModelInfoTaskManager)?.UpdateModelViewerURN(_projectId, System.IO.Path.GetFileName(filename), uploadResult.objectId);

      log("Starting Model Derivative Job for: " + System.IO.Path.GetFileName(filename));
      // The job uses the host model's file name even when a zip was uploaded; its result is logged
      // but not checked.
      DataContracts.JobResponse result = client.CreateJob(uploadResult.objectId, System.IO.Path.GetFileName(filename));
      log("Job Result: " + result?.result);

      // clean up the zip files:
      if (!string.Equals(outputFilename, t.OriginalPath, StringComparison.OrdinalIgnoreCase))
        TaskUtilities.CleanupFile(outputFilename, "Forge Viewer Upload Zip");

      // remove .rvt file from tempFolder.
      if (System.IO.File.Exists(filename) && !string.Equals(filename, t.OriginalPath, StringComparison.OrdinalIgnoreCase))
      {
        TaskUtilities.CleanupFile(filename, "Forge Viewer upload file");
      }
    }
  }

  private IList<string> getLinkedModelNames(string file)
  {
    List<string> results = new();
    try
    {
      // Reads the link table stored in the file on disk, without opening the model in Revit.
      var td = TransmissionData.ReadTransmissionData(new FilePath(file));
      var list = td.GetAllExternalFileReferenceIds();
      foreach (var l in list)
      {
        var extRef = td.GetLastSavedReferenceData(l);
        // Cloud links, links last seen as missing, and references that are not Revit links are
        // skipped.
        if (extRef.PathType == PathType.Cloud || extRef.GetLinkedFileStatus() == LinkedFileStatus.NotFound)
          continue;
        if (extRef.ExternalFileReferenceType != ExternalFileReferenceType.RevitLink)
          continue;
        string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath());
        log("Examining link: " + path);
        // Relative paths are resolved against the host's folder, e.g. host "C:\proj\A.rvt" with
        // link "..\links\B.rvt" gives "C:\links\B.rvt".
        if (System.IO.Path.IsPathRooted(path))
        {
          results.Add(path);
        } else
        {
          try
          {
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), path));
            results.Add(fullPath);
          }
          catch (Exception e)
          {
            log("Exception while figuring out link path: " + path + " - " + e);
            // If the path cannot be resolved, only the bare file name is kept, which can still
            // match entries keyed by file name.
            string fileName = System.IO.Path.GetFileName(path);
            results.Add(fileName);
          }
        }
      }
    }
    catch (Exception ex)
    {
      // Any read failure is logged and the links gathered so far, possibly none, are returned, so
      // a model without readable links is sent alone.
      log(" NOTE: Exception retrieving links from " + System.IO.Path.GetFileName(file) + ": " + ex.GetType().Name + ": " + ex.Message);
    }
    return results;
  }

  #endregion


  #region Private Member Variables

  /// <summary>
  /// Description text passed to plugIn.Set in GetPlugInOptions.
  /// </summary>
  private string _configXMLHeader = @"Publish the Revit model(s) to Autodesk Forge for rendering in the Autodesk 360 Viewer.";

  #endregion

}
