/*
 * Hooks this Revit add-in into the session and runs it. OnStartup reads the configuration, builds
 * the ExternalAppInternal helper that handles assembly resolution, dialogs and failures, and
 * registers those handlers. Creating the Controller waits for the ApplicationInitialized event,
 * which also registers the controller, refreshes processor info and opens start.rvt, or a blank
 * metric project if that fails. The pause flag gates Pulse and failure handling and is passed to
 * the dialog handler. OnShutdown hides the log, releases the task-server mutex, unhooks assembly
 * resolution and uploads the session journal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

using Clarity.DistributedTasks;
using Clarity.RevitTaskUtils;
using log4net;
using log4net.Config;


#pragma warning disable CA1416 // Validate platform compatibility for Revit up-level version

namespace DalviVia
{
  [Transaction(TransactionMode.Manual),
   Regeneration(RegenerationOption.Manual)]
  public class ExternalApp : IExternalApplication
  {
    /// <summary>
    /// Passed to ExternalAppInternal.ProcessDialogBox on every dialog event and changed only
    /// through SetSupressDialogs.
    /// </summary>
    private bool _supressDialogs = true; // For Debugging: From R18.2 onwards, Revit does not allow some dialogs to pop up while a purge is happening!!!!!
    private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Assigned in OnStartup once ExternalAppInternal is built, so GetSingleton returns null if
    /// that construction throws.
    /// </summary>
    private static ExternalApp                            _Singleton;
    /// <summary>
    /// Stays null until ApplicationInitialized runs initialize, so every use is null-checked.
    /// </summary>
    private        Controller                             _controller;
    /// <summary>
    /// Set only through SetPaused; while true, Pulse does nothing, failure processing is skipped
    /// and GetStatus reports "Paused" for a stopped controller.
    /// </summary>
    private        bool                                   _isPaused;
    private        UIControlledApplication                _app;
    private        ExternalAppInternal                    _extAppInt;
    /// <summary>
    /// Static and shared with ExternalAppInternal.ProcessFailures; ResetIssueList swaps in a new
    /// list, so a list taken earlier from GetIssues keeps its old entries.
    /// </summary>
    private static List<RevitFailureIssue>                _LoadIssues = new List<RevitFailureIssue>();
    
    /// <summary>
    /// Returns Succeeded whatever happens, because UploadJournal catches its own exceptions.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
      if (_controller != null)
      {
        _controller.HideLog();
      }
      Controller.DisposeTaskServerMutex(); // maybe the process didn't exit fast enough to release it?
      // Undoes the subscription made in initializeEvents.
      AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;

      UploadJournal(application);

      return Result.Succeeded;
    }

    /// <summary>
    /// Sends this session's journal file to the central server the controller points at, but only
    /// when SendJournalFiles is on and a controller exists. Any exception, including an unreadable
    /// journal, is logged and swallowed so shutdown goes on.
    /// </summary>
    private void UploadJournal(UIControlledApplication application)
    {
      string journalFile = application.ControlledApplication.RecordingJournalFilename;
      try
      {
        TaskConfiguration config = TaskConfiguration.Read();

        if (!config.SendJournalFiles)
        {
          _Log.Info("Send Journal file option is disabled. Skipping journal upload.");
          return;
        }
        
        // The controller is missing when ApplicationInitialized never ran or failed before
        // initialize.
        if (_controller == null)
        {
          _Log.Info("Send Journal file option is not available. Skipping journal upload.");
          return;
        }

        // Exact, case-sensitive match of the configured host name against the controller's
        // CentralServer.
        HostConfig host = config.HostConfigs.FirstOrDefault(h => h.HostName == _controller.CentralServer);

        if (host == null) 
        {
          _Log.Warn("Unable to upload journal host " + _controller.CentralServer + " not found in config.");
          return;
        }

        var uploadService = new JournalUploadService($"http{(host.Secure ? "s" : "")}://{host.HostName}/CentralServerWebServices/REST/");
        // Only the file name goes with the content; the whole journal is read into memory first.
        uploadService.UploadJournal(Path.GetFileName(journalFile), File.ReadAllBytes(journalFile));
      }
      catch (Exception e)
      {
        _Log.Error("Error during Journal " + journalFile + " Upload.", e);
      }
    }

    /// <summary>
    /// Forwards a pulse to the controller only when one exists and the app is not paused.
    /// </summary>
    internal void Pulse()
    {
      if (_controller != null && !_isPaused)
      {
        _controller.Pulse();
      }
    }

    public UIControlledApplication GetApplication()
    {
      return _app;
    }

    /// <summary>
    /// Returns Succeeded even after an exception, so Revit keeps the add-in loaded; errors go to
    /// log4net and the journal instead.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
      try
      {
        Clarity.DistributedTasks.TaskConfigHelpers.AppSettings.ReadAsConfigured();
        application.ControlledApplication.WriteJournalComment($"Initializing Clarity v{Assembly.GetExecutingAssembly().GetName().Version?.ToString()}", false);
        // Built before the handlers are hooked, so the resolve, dialog and failure handlers find
        // it set.
        _extAppInt = new ExternalAppInternal(application, TaskConfiguration.Read());

        _Singleton = this;
        _app = application;

        Telsavia.DllConfig.SetFile("ClarityRevitTaskServer.dll.config");

        initializeEvents(application);
        // The Controller is created later in that event's handler, not here.
        application.ControlledApplication.ApplicationInitialized += ControlledApplication_ApplicationInitialized;

        // The same setting later triggers documentAssemblyConflicts in the ApplicationInitialized
        // handler.
        if (Telsavia.DllConfig.GetValueBool("DocumentAssemblyConflicts", false))
        {
          AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
        }
      }
      catch (Exception x)
      {
        _Log.Error("Error during application initialization!", x);
        application.ControlledApplication.WriteJournalComment("Error during Clarity intitlization: " + x.GetType().Name + ": " + x.Message + Environment.NewLine + x.StackTrace, true);


        if (_controller != null)
        {
          _controller.AddToLog("ERROR DURING INITIALIZATION! " + x.GetType().Name + ": " + x.Message + " ---> See the logs for further details.");
        }
      }

      return Result.Succeeded;
    }
    
    private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
      log("=> NOTED: this Assembly was loaded: " + args.LoadedAssembly.FullName + " from " + args.LoadedAssembly.Location);
    }

    public static ExternalApp GetSingleton()
    {
      return _Singleton;
    }


    public void SetPaused(bool isPaused)
    {
      _isPaused = isPaused;
    }

    /// <summary>
    /// Maps state to text: no controller gives "Unknown", a stopped controller gives "Paused" or
    /// "Stopped" by the pause flag, and anything else gives "Running".
    /// </summary>
    public String GetStatus()
    {
      if (_controller == null)
      {
        return "Unknown";
      }
      else if (_controller.IsStopped)
      {
        return _isPaused ? "Paused" : "Stopped";
      }
      
      return "Running";
    }

    public void SetSupressDialogs(bool suppress)
    {
      _supressDialogs = suppress;
    }

    public static void ResetIssueList()
    {
      _LoadIssues = new List<RevitFailureIssue>();
    }

    public static IList<RevitFailureIssue> GetIssues()
    {
      return _LoadIssues;
    }

    /// <summary>
    /// Adds a ribbon panel with two buttons that name their command classes by full type name in
    /// this assembly; failure is logged as a warning and written to the journal, not rethrown.
    /// </summary>
    private void initializeUI(UIControlledApplication app)
    {
      try
      {
        RibbonPanel panel = app.CreateRibbonPanel("VelbeDor Clarity");
        PushButtonData startCommandData = new PushButtonData("ClarityStart", "Start Clarity",
                                                             Assembly.GetExecutingAssembly().Location, "DalviVia.StartServerCommand")
        {
          ToolTip = "Start the Clarity Task Server"
        };

        panel.AddItem(startCommandData);

        PushButtonData aboutData = new PushButtonData("ClarityAbout", "About Clarity", 
                                                      Assembly.GetExecutingAssembly().Location, "DalviVia.AboutCommand") {
          ToolTip = "About the Clarity Task Server",
          LongDescription = "NOTE: The dialog may be suppressed if the task server is currently running."
        };

        panel.AddItem(aboutData);

      }
      catch (Exception ex)
      {
        String msg = ex.GetType().Name + ": " + ex.Message;

        _Log.Warn("Error setting up Task Server addin buttons" + msg);
        app.ControlledApplication.WriteJournalComment("Error setting up Task server addin buttons: " + msg, true);
      }
    }

    /// <summary>
    /// Runs during OnStartup after _app is set, so log here also reaches the journal.
    /// </summary>
    private void initializeEvents(UIControlledApplication app)
    {
      log("Initializing Clarity Task Server Setup: " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());

      AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

      app.DialogBoxShowing += app_DialogBoxShowing;
      app.ControlledApplication.FailuresProcessing += ControlledApplication_FailuresProcessing;
      
    }
    
    /// <summary>
    /// Creates the controller, starts idling unless the controller reports its UI is loading, then
    /// builds the ribbon.
    /// </summary>
    private void initialize()
    {
      _controller = new Controller(_app);

      if (!_controller.UILoading)
      {
        log("Start Idling...");
        _controller.StartIdling(false);
      }

      initializeUI(_app);
      log("Done with Initialization...");
    }

    /// <summary>
    /// While paused, Revit's failure processing proceeds without the add-in; otherwise failures are
    /// handed over together with the shared issue list.
    /// </summary>
    private void ControlledApplication_FailuresProcessing(object sender, FailuresProcessingEventArgs e)
    {
      if (_isPaused)
      {
        log("Clarity: Ignoring Failures, because we're paused.");
        return;
      }

      if (_extAppInt != null)
      {
        _extAppInt.ProcessFailures(e, _LoadIssues);
      }
    }

    private void app_DialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
    {
      if (_extAppInt != null)
      {
        _extAppInt.ProcessDialogBox(sender, e, _isPaused, _supressDialogs);
      }
    }
    
    /// <summary>
    /// Writes to log4net and, once OnStartup has stored _app, to the Revit journal with a "Clarity:
    /// " prefix.
    /// </summary>
    private void log(string msg)
    {
      if (_Log != null)
      {
        _Log.Info(msg);
      }

      if (_app != null)
      {
        _app.ControlledApplication.WriteJournalComment("Clarity: " + msg, false);
      }
    }

    /// <summary>
    /// Reports the exception type and message plus one level of inner exception; deeper inner
    /// exceptions and stack traces are not logged.
    /// </summary>
    private void log(string msg, Exception ex)
    {
      log($"{msg}: {ex.GetType().Name}: {ex.Message}");
      if (ex.InnerException != null)
      { 
        log("  => Inner Exception: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
      }
    }
    
    /// <summary>
    /// Returning null when the helper is missing lets the runtime go on with its normal resolution
    /// failure.
    /// </summary>
    private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      if (_extAppInt != null)
      {
        return _extAppInt.ResolveAssembly(sender, args);
      }
      return null;
    }

    /// <summary>
    /// Second stage of startup, run once Revit is ready. Every exception is caught and logged at
    /// the end, so a missing start.rvt or a failed step stops the remaining steps without failing
    /// Revit.
    /// </summary>
    private void ControlledApplication_ApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
    {
      try
      {
        log("Clarity: Secondary Initialization");
        
        var app = sender as Autodesk.Revit.ApplicationServices.Application;

        initialize();

        if (app != null)
        {
          if (Telsavia.DllConfig.GetValueBool("DocumentModifications", false))
          {
            log("NOTE: DocumentModifications will be logged!");
            app.DocumentChanged += Application_DocumentChanged;
          }

          // If the controller already holds an Application, the throw in the else branch skips the
          // remaining steps, including opening the start document.
          if (app != null && _controller.Application == null) 
          {
            _controller.Application = app;
            _controller.RegisterWithUserName();
          }
          else
          {
            throw new NullReferenceException("Application object is null!");
          }

          // A processor-info failure is logged and does not stop the start document from opening.
          try
          {
            log("Updating Processor Info...");
            _controller.updateProcessorInfo(false);
          }
          catch (Exception ex)
          {
            log("Error updating processor info/connection", ex);
          }

          if (Telsavia.DllConfig.GetValueBool("DocumentAssemblyConflicts", false))
          {
            documentAssemblyConflicts(app);
          }

          //NOTE: this outputs the revit username, autodesk user and who we are in windows.
          app.WriteJournalComment($"Revit User: {app.Username} / Autodesk User: {app.LoginUserId} / Windows User: {Environment.UserDomainName}\\{Environment.UserName}", false);

          // start.rvt must sit in the same folder as this add-in's assembly.
          string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          if (string.IsNullOrEmpty(dir))
          {
            throw new NullReferenceException("Executing assembly directory is null!");
          }

          string startDoc = Path.Combine(dir, "start.rvt");
          if (!File.Exists(startDoc))
          {
            throw new FileNotFoundException("Unable to find start document to launch : " + startDoc);
          }

          var revitApp = new UIApplication(app);

          // If opening start.rvt throws, a new metric project is created instead so a document is
          // still open.
          try
          {
            revitApp.OpenAndActivateDocument(startDoc);
          }
          catch (Exception ex)
          {
            log("Exception when opening start.rvt file: " + ex.GetType().Name + ": " + ex.Message);
            log("Stack: " + ex.StackTrace);
            log("Opening new blank project.");
            revitApp.Application.NewProjectDocument(UnitSystem.Metric);
          }
        }
        else
        {
          throw new ArgumentNullException("No Revit application found!!");
        }
      }
      catch (Exception ex)
      {
        log("Exception in Clarity secondary initialization: " + ex.GetType().Name + ": " + ex.Message);
        log("Stack: " + ex.StackTrace);
      }
    }

    private void documentAssemblyConflicts(Autodesk.Revit.ApplicationServices.Application app)
    {
      if (app == null)
      {
        return;
      }

      UIApplication uiApp = new UIApplication(app);

      // The point of this is to document assembly conflicts between addins
      // This mostly is useful when dealing with Nuget or other packaged dlls for documentation purposes.

      log("Documenting any addin assembly conflicts...");
      Dictionary<String, AddinRefAsm> asms = new Dictionary<String, AddinRefAsm>();
      // An exception midway leaves a partial map, which is still reported below.
      try
      {
        //  Loop over each addin:
        foreach (IExternalApplication obj in uiApp.LoadedApplications)
        {
          Assembly addinAsm = obj.GetType().Assembly;

          //  Document each referenced assembly in addin
          foreach (AssemblyName addinDep in addinAsm.GetReferencedAssemblies())
          {
            AddinRefAsm details = null;

            //   Document if new assembly add it
            if (!asms.ContainsKey(addinDep.Name))
            {
              details = new AddinRefAsm() { Name = addinDep.Name };
              asms[addinDep.Name] = details;
            }
            else
            {
              details = asms[addinDep.Name];
            }

            //    document version of assembly for addin use.
            details.Versions.Add(addinDep.Version.ToString());
            // Versions is a set, so add-ins sharing one version count once, while this list keeps
            // every add-in:version pair.
            details.VersionUsedByAddin.Add($"{addinAsm.GetName().Name}:{addinDep.Version}");
          }
        }
      }
      catch (Exception ex)
      {
        this.log("Encountered exception trying to document assembly version conflicts in advance...", ex);
      }

      // Counts reported conflicts only so the heading is logged once, before the first one.
      int i = 0;

      foreach (var kvp in asms)
      {
        if (kvp.Value.Versions.Count > 1)
        {
          if (i == 0)
          {
            log("Documentation of top-level version conflicts in addins:");
          }
          i++;

          log($"=> {kvp.Value.Name}, Versions: {kvp.Value.Versions.Count}, {String.Join(",", kvp.Value.VersionUsedByAddin)}");
        }

      }
    }

    /// <summary>
    /// Logs a summary per change event, then one line per added and modified element; deleted
    /// elements can no longer be fetched, so only their ids are listed. Any exception is logged and
    /// swallowed.
    /// </summary>
    private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
    {
      try
      {
        
        Document document = e.GetDocument();

        IList<string> transactions = e.GetTransactionNames();

        if (document != null)
        {
          string sTransactionNames = string.Join(",", transactions);
          

          ICollection<ElementId> addedIds = e.GetAddedElementIds();
          ICollection<ElementId> modifiedIds = e.GetModifiedElementIds();
          ICollection<ElementId> deletedIds = e.GetDeletedElementIds();

          log($"DocumentChanges to : {document.Title}: Transaction(s): {sTransactionNames} Adds: {addedIds.Count} Mods: {modifiedIds.Count} Dels: {deletedIds.Count}");
          
          foreach (ElementId id in addedIds)
          {
            Element e2 = document.GetElement(id);
            log($"  => Added: {e2.Id}: Category: {e2.Category?.Name} Type: {e2.GetType().Name} Name: {e2.Name}");
          }

          foreach (ElementId id in modifiedIds)
          {
            Element e2 = document.GetElement(id);
            log($"  => Modified: {e2.Id}: Category: {e2.Category?.Name} Type: {e2.GetType().Name} Name: {e2.Name}");
          }

          if (deletedIds.Count > 0)
          {
            // Ids are written as their long values, joined by commas.
            string sIds = string.Join(",", deletedIds.Select(d => d.AsLong()));
            log("  => Deleted Ids: " + sIds);
          }
        }
      }
      catch (Exception ex)
      {
        log("Encountered exception attempting to log document change: " + ex.GetType().Name + ": " + ex.Message);
      }
    }
  }
  /// <summary>
  /// Collects one referenced assembly name's distinct versions and each add-in:version pair that
  /// referenced it.
  /// </summary>
  class AddinRefAsm
  {
    public string Name { get; set; }

    public HashSet<string> Versions { get; internal set; }
    public List<string> VersionUsedByAddin { get; internal set; }

    public AddinRefAsm()
    {
      Versions = new HashSet<string>();
      VersionUsedByAddin = new List<string>();
    }
  }
}
