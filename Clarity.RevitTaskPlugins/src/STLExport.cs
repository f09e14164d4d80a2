/*
 * Exports a Revit document's 3D views to STL files as a task-processing plugin. The host must call
 * Initialize first to supply the document and artifact folder, because Execute throws while the
 * document is still null. Execute turns task parameters into export options through
 * getConfigFromTask and picks the views: a newly created isometric view for "[3D]", otherwise a
 * named lookup. It then exports each 3D view to the "stl" subfolder and writes counts, output
 * files and activity data back onto the task. The document and current task are kept in fields so
 * that log can write to the journal and the task log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
namespace Telsavia.RevitTaskPlugins {

  public class STLExport : ITaskProcessor, IRevitPlugin {

    /// <summary>
    /// Null until Initialize runs. Execute checks it before doing anything, and log skips the
    /// journal write while it is null.
    /// </summary>
    Document _doc = null;

    /// <summary>
    /// File-name part of the task's original path, passed to the per-view file name expansion.
    /// </summary>
    string _originalTitle;
    /// <summary>
    /// Set by Initialize to the artifact folder plus "stl". Execute creates the folder before the
    /// first export.
    /// </summary>
    string _targetFolder =  null;

    /// <summary>
    /// Set at the start of Execute so that log can append to that task's log.
    /// </summary>
    PluginAPI.Task _currentTask = null;
    public void GetPlugInOptions(PlugIn plugIn) {
      // The meaning of each positional argument is fixed by PlugIn.Set. The XML fragment declares
      // one optional Worksets textbox whose default is ALL.
      plugIn.Set(
        GetCapabilities(),
        GetConfiguration(),
        GetSupportedScopes(),
        "Create an STL File from the Revit model",
        this.GetHelpURL(),
        true,
        "",
        "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
      "CLOUD, REVIT, HYBRID",
      "Print/Export",
      "",
      false,
      "RVT"
      );
    }

    public string GetHelpURL() {
      return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FSTL.htm";
    }

    public string[] GetCapabilities() {
      return new string[] { "STL" };
    }

    public string GetSupportedScopes() {
      return "File";
    }

    public string GetConfiguration() {
      try {
        // Any failure, including a missing resource whose null stream makes the StreamReader
        // constructor throw, ends in the catch and yields null instead of an exception.
        System.IO.Stream embeddedConfigStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.STLExport-Config.xml");
        string xmlConfiguration = null;
        using(System.IO.StreamReader reader = new System.IO.StreamReader(embeddedConfigStream)) {
          xmlConfiguration = reader.ReadToEnd();
        }
        return xmlConfiguration;
      }
      catch {
        return null;
      }

    }

    public bool CanProcess(string taskType) {
      // Comparison goes through ToUpper, so "stl" and "Stl" are accepted as well.
      if (taskType.ToUpper() == "STL") return true;

      return false;
    }
    public bool CanProcessTask(PluginAPI.Task t, PluginExtraData pluginExtraData) {
      // The task is refused only when the process variable is exactly "1". Any other value falls
      // through to the type check.
      string isItDemo = System.Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
      if(!string.IsNullOrEmpty(isItDemo) && isItDemo == "1") {
        log("Unable to claim process the " + t.TypeName + " export task! We are running in demo mode!");
        return false;
      }
      return this.CanProcess(t.TypeName);
    }

    public bool Execute(PluginAPI.Task t) {
      if(_doc is null)
        throw new Exception("The plugin has not been initialized with a document!");

      Transaction tx = null;
      bool done = false;
      _currentTask = t;

      try {
        // Options are built first, so invalid custom tessellation values throw before any view is
        // created or any folder is made.
        STLExportOptions o = getConfigFromTask(t);
        // "[Document].stl" is a pattern that RevitUtils.ParseViewFileName expands separately for
        // each view.
        string fileName = t.GetParameterValue("STL Filename", "[Document].stl");
        _originalTitle = System.IO.Path.GetFileName(t.OriginalPath);

        ViewSetFinder fnd = new ViewSetFinder(_doc, t.OriginalPath, m => { log(m); });
        ViewSet viewSet = null;
        string sViews = t.GetParameterValue("3D View(s) To Export", "[3D]");
        // Matched case-insensitively, so "[3d]" also creates a fresh isometric view rather than
        // looking views up by name.
        if(sViews.ToUpper() == "[3D]") viewSet = makeDefault3D();
        else viewSet = fnd.GetSpecifiedViews(sViews, true);

        System.IO.Directory.CreateDirectory(_targetFolder);

        List<View3D> views = new List<View3D>();
        // Only ThreeD views are kept, and other view types in the set are dropped without a
        // message. An empty result throws, and the general handler records that as an Error.
        foreach(View v in viewSet) {
          if(v.ViewType == ViewType.ThreeD)
            views.Add((View3D)v);
        }
        if(views.Count < 1)
          throw new System.ApplicationException("There were no 3D Views that met the definition: " + sViews);

        // Captured before any export, so RetrieveFilesSince returns only files written during this
        // run.
        DateTime processStarted = DateTime.Now;
        int cnt = 0;
        int cntSuccess = 0;
        int cntFail = 0;
        foreach(View3D view in views) {
          cnt++;
          string fName = RevitUtils.ParseViewFileName(fileName, view, _doc, _originalTitle, t);
          log($"Exporting view {cnt}/{views.Count}: {view.Name}: {fName}");
          // One options object serves every view; only the target view id changes on each pass.
          o.ViewId = view.Id;
          // done keeps only the most recent view's result, and the counters carry the totals.
          done = _doc.Export(_targetFolder, fName, o);
          if(!done) {
            log("=> Failed Export!");
            cntFail++;
          }
          else cntSuccess++;
        }
        // One success is enough to report the task as done. For example, 3 views with 1 failure
        // set "1 of 3 views failed", Warning 201, and still return true with the output files.
        if(cntSuccess > 0) {
          if(cntFail > 0) {
            t.ErrorMessage = $"{cntFail} of {views.Count} views failed to export to STL. Check Logs/Journal.";
            t.ErrorType = PluginAPI.Task.TargetErrorType.Warning;
            t.ErrorNumber = 201;
          }
          t.OutputFolderRoot = _targetFolder;
          t.OutputFiles = Clarity.TaskPlugInUtility.TaskUtilities.RetrieveFilesSince(_targetFolder, processStarted);
          t.CreateActivity = true;
          t.ActivityMessage = "Created an STL for File: " + System.IO.Path.GetFileName(t.OriginalPath);
          t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";
          return true;
        }
        else {
          // When every view fails, the task returns false here, before the trailing block, so no
          // activity fields are set.
          t.ErrorMessage = $"{cntFail} of {views.Count} views failed to export to STL. Check Logs/Journal.";
          t.ErrorType = PluginAPI.Task.TargetErrorType.Warning;
          t.ErrorNumber = 201;
          return false;
        }

      }
      catch(Autodesk.Revit.Exceptions.ApplicationException ax1) {
        // Revit API exceptions are recorded as Warning and all others as Error. Both paths fall
        // through to the lines below the try block.
        t.ErrorType = PluginAPI.Task.TargetErrorType.Warning;
        t.ErrorMessage = ax1.Message;
      }
      catch(Exception ex1) {
        t.ErrorType = PluginAPI.Task.TargetErrorType.Error;
        t.ErrorMessage = ex1.Message;
      }
      finally {
        if(!(tx is null)) {
          if(tx.HasStarted()) tx.RollBack();
        }
      }
      // Reached only after an exception. done holds the last export's result before the failure,
      // or false if no export ran.
      t.CreateActivity = done;
      t.ActivityMessage = "Created an STL for File: " + System.IO.Path.GetFileName(t.OriginalPath);
      t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";
      return done;
    }

    public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData) {
      _doc = doc;
      _targetFolder = System.IO.Path.Combine(artifactFolder, "stl");
    }

    public OpeningOptions GetOpenOptions(PluginAPI.Task t) {
      return OpeningOptions.DefaultOpeningOptions();
    }

    private ViewSet makeDefault3D() {
      log("Creating default 3D View...");

      Transaction tx = null;
      // A transaction is opened only when the document is not already modifiable, and it is
      // committed only if this method started it, so the method works inside or outside a caller's
      // transaction.
      if(!_doc.IsModifiable) {
        tx = new Transaction(_doc, "Make default 3d view");
        tx.Start();
      }
      FilteredElementCollector col = new FilteredElementCollector(_doc);

      // The first 3D ViewFamilyType is used, and First throws when the document has none.
      List<ViewFamilyType> types = col.OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList().Where(v => v.ViewFamily == ViewFamily.ThreeDimensional).ToList();
      View3D newView = View3D.CreateIsometric(_doc, types.First().Id);


      if(!(tx is null)) tx.Commit();


      ViewSet viewSet = new ViewSet();
      viewSet.Insert(newView);
      return viewSet;
    }

    private void log(string msg, bool toTaskLog = false) {
      // Every message goes to the journal with the "CLARITY:STL:" prefix. The task log is written
      // only when toTaskLog is true, which none of the calls here pass.
      if(!(_doc is null))
        _doc.Application.WriteJournalComment("CLARITY:STL:" + msg, false);

      if(!(_currentTask is null) && toTaskLog)
        this._currentTask.AddToLog(msg, true);
    }

    private STLExportOptions getConfigFromTask(PluginAPI.Task t) {
      STLExportOptions o = null;

      // The resolution defaults to Coarse. A preset resolution uses the preset constructor and
      // returns right after unit and binary are set.
      var res = t.GetParameterEnum<ExportResolution>("Export Resolution", ExportResolution.Coarse);
      if(res != ExportResolution.Custom) {
        o = new STLExportOptions(res);
      }
      else {
        o = new STLExportOptions();
      }
      o.TargetUnit = t.GetParameterEnum<ExportUnit>("Target Unit", ExportUnit.Default);
      o.ExportBinary = t.GetParameterBool("Export Binary", true);

      if(res != ExportResolution.Custom) return o; //we are using a embedded setting.

      // Custom values default to 1, 5, 15 and 1. Each one is checked against STLExportOptions'
      // allowed range, and the first value out of range throws before any option is assigned.
      double maxLength = 0, aspectRatio = 0, normalTolerance = 0, surfaceTolerance = 0;
      maxLength = t.GetParameterDouble("Max Edge Length", 1);
      aspectRatio = t.GetParameterDouble("Grid Aspect Ratio", 5);
      normalTolerance = t.GetParameterDouble("Normal Tolerance", 15);
      surfaceTolerance = t.GetParameterDouble("Surface Tolerance", 1);

      if(!STLExportOptions.IsValidForMaxEdgeLength(maxLength))
        throw new System.ApplicationException("The configuration for max edge length is not within the allowed range! See help.");
      if(!STLExportOptions.IsValidForGridAspectRatio(aspectRatio))
        throw new System.ApplicationException("The configuration for Grid Aspect Ratio is not within the allowed range! see help.");
      if(!STLExportOptions.IsValidForNormalTolerance(normalTolerance))
        throw new System.ApplicationException("The configuration for normal tolerance is not within the allowed range! see help.");
      if(!STLExportOptions.IsValidForSurfaceTolerance(surfaceTolerance))
        throw new System.ApplicationException("The configuration for surface tolerance is not within the allowed range! see help.");

      o.MaxEdgeLength = maxLength;
      o.GridAspectRatio = aspectRatio;
      o.NormalTolerance = normalTolerance;
      o.SurfaceTolerance = surfaceTolerance;

      return o;
    }
  }
}
