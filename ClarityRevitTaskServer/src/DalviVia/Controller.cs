/*
 * Hosts the task server inside a Revit session. It reads the task service and DLL configuration,
 * loads task plugins, checks the licence, works out the central server and the temp and artifact
 * folders, and takes named mutexes that keep other task servers off the machine. A background loop
 * raises a Revit external event every ten seconds; Pulse runs one Process cycle under a lock,
 * which fetches suitable tasks, filters them and claims a group that can share one opened model.
 * runTasks then fetches and opens that model, runs each claimed task through runOneTask, and
 * saves, syncs or relinquishes as the options require. It then makes the original document active
 * and closes the task model. retrieveTaskTarget and makeLocalCopyOfFile record the path actually
 * opened in _currentTargetFile, which getArtifactPath and runOneTask read later, so the target
 * must be retrieved before the artifact path is computed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;
using System.Net.NetworkInformation;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using File_Accessors;
using System.Threading;
using System.Collections;
using System.Media;
using Clarity.DesktopConnectorService.DesktopConnector;
using Telsavia;
using Telsavia.PluginAPI;
using Telsavia.Tasks;
using Clarity.RevitTaskUtils;
using Telsavia.RevitTaskPlugins;
using Clarity.TaskServerCommon;
using Clarity.SkyScraperApiProxy;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;
using Clarity.FileAccessor;
using Telsavia.RevitPluginAPI;
using DalviVia.Utilities;
using DalviVia.TaskHandlers;
using Clarity.BIM360Utils;
using Clarity.PluginAPI;
using Clarity.ProcessUtils.Utilities;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects;
using Clarity.BIM360Utils.LoginState;
using static Clarity.SysUtils.ProgramDataUtils;
using Clarity.TaskServerCommon.OutputCollection;
using System.Text;
using System.Drawing;
using Clarity.ProcessUtils;
using Clarity.DistributedTasks.Interfaces;
using System.Threading.Tasks;
using SecurityManifest = Telsavia.PluginAPI.SecurityManifest;
using TaskErrorCodes = Clarity.PluginAPI.TaskErrorCodes;
using SecurityUtils = Clarity.TaskServerCommon.SecurityUtils;

namespace DalviVia
{
    public class Controller : IDisposable
    {
        /// <summary>
        /// Static, so every Controller shares one source. shutdown and Dispose cancel it, which
        /// ends the pulse loop at its next check, and then dispose it.
        /// </summary>
        private static readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Static logger set by initializeLogging. Until it is set, log's call to it throws inside
        /// a try, so a message reaches only the journal, and only if _app exists.
        /// </summary>
        private static log4net.ILog _log = null;

        private readonly ITaskManager _taskManager;
        private readonly ISecurityManager _securityMgr;
        private string _centralServer;
        private readonly List<ITaskProcessor> _plugins = new List<ITaskProcessor>();
        /// <summary>
        /// Seconds Process sleeps at the end of every cycle that gets that far, whether or not
        /// tasks ran. SecondsBetweenCheckForTasks replaces the default of 10.
        /// </summary>
        private int _sleepTimeBetweenPulses = 10;
        /// <summary>
        /// Seconds handed to CheckLockedFilesSettings when post task actions wait for locked output
        /// files. WaitTimeInSecondBeforePostAction replaces the default.
        /// </summary>
        private int _waitTimeInSecondsForPTA = 30;
        /// <summary>
        /// More than this many consecutive failed cycles makes Pulse or Process call StopIdling. A
        /// cycle that reaches its end resets the count.
        /// </summary>
        private readonly int _maxExceptions = 10;
        private readonly TaskProcessorProxy _processorProxy = new TaskProcessorProxy() { Name = "ClarityRevitTaskServer" };
        /// <summary>
        /// Minimum minutes between registrations with the host. Because _lastProcessorUpdate starts
        /// at DateTime.MinValue, the first updateProcessorInfo call always registers.
        /// </summary>
        private double _minutesBetweenProcessorUpdate = 60;
        private DateTime _lastProcessorUpdate = DateTime.MinValue;
        /// <summary>
        /// Moved forward after tasks run and by StartIdling; timeoutCheck measures idle time from
        /// here.
        /// </summary>
        private DateTime _lastActivity = DateTime.Now;
        /// <summary>
        /// Idle minutes before automatic shutdown. The constructors set it from HostAppShutdown, or
        /// to 0 without a task configuration, and _autoShutdown is true only when it is above 0.
        /// </summary>
        private readonly double _timeoutMinutes = 30.0;
        private bool _autoShutdown = true;
        /// <summary>
        /// Milliseconds the pulse loop waits between raises of the external event.
        /// </summary>
        private static readonly int _taskDelay = 10000;
        /// <summary>
        /// Open times longer than this many minutes are logged but not reported to the host or to
        /// the model metrics.
        /// </summary>
        private int _maxModelOpenTime = 45; // minutes
        private string _pdfDriver;
        /// <summary>
        /// Path of the model as actually opened: a local copy, a download, a live cloud path or the
        /// original file. It is set while retrieving the target, and read when the artifact path is
        /// computed and as each task's OriginalPath.
        /// </summary>
        private string _currentTargetFile = string.Empty;
        /// <summary>
        /// Passed to IsNonPreferredProject. It is reset from NonPreferredWaitTime, default 30, when
        /// preferred projects are configured.
        /// </summary>
        private int _nonPreferredWaitTime = 10;
        private bool _realTimeTaskLogs = true;
        private bool _supressErrors = true;
        private readonly TaskConfiguration _taskConfig;
        /// <summary>
        /// Whether output uploads are chunked; both constructors copy it from UploadFilesInChunks
        /// when a task configuration exists.
        /// </summary>
        private readonly bool _processOutputFilesWithChunking = true;
        /// <summary>
        /// True when the host's "Claim All Tasks For Each Model" setting equals TRUE, ignoring
        /// case, or when reading the setting fails.
        /// </summary>
        private readonly bool _claimIfSameModel = true; // default
        /// <summary>
        /// Starts as true, but with a task configuration the constructors read
        /// AlwaysCopyOpenNonWorkshared with a default of false. It is passed on to
        /// FileBasedModelOptions.UpdateForFileBased.
        /// </summary>
        private readonly bool _alwaysCopyOpenNonWorkshared = true;
        private EventListenerFromLaunch _eventListener;
        private TaskProcessEnvironment _taskProcessEnvironment;
        private readonly DesktopConnectorManager _desktopConnectorManager;
        private ExternalEvent _processTaskEvent;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Counts pulse loop iterations; used only in the debug log.
        /// </summary>
        private int _nProcessEvents;


        /// <summary>
        /// The important instance variables we use to keep track of where we are performing actions.
        /// </summary>
        private readonly UIControlledApplication _controlledUiApp;
        private UIApplication _uiApp;
        private RevitApplication _app;
        private LogWindow _logWindow;
        private ILogView _logView;
        private int _exceptionCount = 0;
        /// <summary>
        /// Backup of the original UIApp we were loaded with.
        /// </summary>
        private Document _originalDoc = null;
        private string _originalPath;
        private Application _originalApp;
        /// <summary>
        /// Replaced in loadModel by a controller bound to the opened document when the current one
        /// has no document.
        /// </summary>
        private RelinquishController _relinquishController = new RelinquishController();
        /// <summary>
        /// True only for the UIApplication constructor. It makes StartIdling and StopIdling leave
        /// the pause flag alone, and makes makeOriginalActive reopen a start model.
        /// </summary>
        private readonly bool _interactive = false;
        private bool _isStopped = false;
        /// <summary>
        /// Set when the licence check fails; Process and StartIdling then return at once.
        /// </summary>
        private readonly bool _licenseFailure;
        private bool _openDetached;
        private bool _uiLoading = false;
        private bool _activateDocumentsOnOpen = false; // Default, we do not want the UI active for tasks.
        private readonly bool _allowMultipleHostAppSessions;
        /// <summary>
        /// Per task id, how often opening its model has failed retryably in this process.
        /// IsRetryable adds one per failure, and Process skips a task once its count passes 2, that
        /// is from the third failure on.
        /// </summary>
        private IDictionary<int, int> _inProcRetryCounter = new Dictionary<int, int>();
        /// <summary>
        /// Mutex guarding a user-specific resource such as the PDF driver, with its name held in
        /// _resourceSharingMutexName. It is kept across tasks that need the same name, and closed
        /// after the cycle's tasks run or on shutdown.
        /// </summary>
        private Mutex _resourceSharingMutex = null;
        private readonly bool _allowMultipleRevitInstances;
        private readonly bool _checkTaskPathsReachable;
        private readonly bool _validateBIM360Login;
        private bool _hasPreferredProjects = false;
        private List<string> _preferredProjects;

        /// <summary>
        /// Host-application mutexes taken by checkForOtherRevits and held while the process lives.
        /// The field is static so DisposeTaskServerMutex can release them.
        /// </summary>
        private static List<Mutex> _taskServerMutex;
        /// <summary>
        /// Set by ctorInit, so GetLatestController returns the most recently built Controller.
        /// </summary>
        private static Controller _lastController;
        private bool _enableUpgradeTasks;
        /// <summary>
        /// While true, the pulse loop stops raising the event and Pulse returns without processing.
        /// </summary>
        private bool _pauseRequested;
        /// <summary>
        /// From ShutdownAfterModelCount; 0 turns the limit off. _modelCount counts cycles that ran
        /// at least one task.
        /// </summary>
        private int _killAfterModelCount;
        private int _modelCount;
        /// <summary>
        /// These three defaults are replaced by initializeFileLocations during construction.
        /// </summary>
        private string _RevitServerProjectLocation = @"C:\ProgramData\Autodesk\Revit Server\Projects";
        private string _tempRevitLocation = @"C:\Temp\Revit Server\Projects";
        private string _artifactLocation = @"C:\Clarity\RevitArtifacts\Projects";
        /// <summary>
        /// True when artifacts should go to the host's Project Artifact Path. It is cleared again
        /// when that path is not UNC.
        /// </summary>
        private bool _overrideArchiveWithHostUNC = false;
        private readonly bool _openDirectlyFromRevitServer;
        private readonly bool _forDetachedOpenFromCentral;
        private readonly bool _skipNetworkDriveQuery;
        /// <summary>
        /// Set by initHostName when DistributedTasksFactory reports a cloud central server. It
        /// turns off resetting tasks on a failed open, routes output through _cloudOutputManager
        /// instead of host uploads, and lets cloud-only plugins register.
        /// </summary>
        private bool _isFromClarityCloud;
        private bool _resetToNewOnFailureToOpenEnabled = false;
        private bool _delegateDesktopConnectorSelectProjectsUI = false;
        /// <summary>
        /// Non-null only for cloud central servers. Every runOneTask outcome and every model load
        /// failure collects output into it and sends it.
        /// </summary>
        private TaskResultsCollection _cloudOutputManager;
        private string _resourceSharingMutexName = string.Empty;
        private AutodeskSelectProjectManager _selectProjectManager;
        private ProjectFileAccessManager _projectFileAccessManager;
        private AssemblyResolverRevit _assemblyResolver;
        private ModelOpenMetrics _modelOpenMetrics;
        /// <summary>
        /// Folder name inserted under the temp Revit location for local copies of file targets.
        /// </summary>
        private const string CLARITYPREFIX = "Projects";

        public const uint WM_COMMAND = 0x0111;

        #region IOpenFromCloudCallback for Clarity Cloud BIM360/ACC file from cloud


        /// <summary>
        /// IOpenFromCloudCallback implement for Clarity Cloud BIM360/ACC file from cloud
        /// </summary>
        private IOpenFromCloudCallback _openFromCloudCallback;


        #endregion IOpenFromCloudCallback

        #region Application
        /// <summary>
        /// The getter gives null until a RevitApplication wrapper exists. In the setter, the
        /// wrapper is created on the first set only; later sets keep it and only refresh its loaded
        /// applications. The active document, if any, becomes the original document.
        /// </summary>
        public Application Application
        {
            get
            {
                if (_app == null)
                {
                    return null;
                }
                return _app.GetApp();
            }
            set
            {
                if (_app == null)
                {
                    _app = new RevitApplication(value);
                }

                var uiApp = new UIApplication(value);

                if (uiApp.ActiveUIDocument != null)
                {
                    _originalDoc = uiApp.ActiveUIDocument.Document;
                    if (_originalDoc != null)
                    {
                        _originalPath = _originalDoc.PathName;
                        _originalApp = _originalDoc.Application;
                    }
                }
                _uiApp = uiApp;
                _app.AppArray = _uiApp.LoadedApplications;

                // ctorInit builds the resolver while _app is still null, so the resolver is handed
                // the wrapper here.
                if (_assemblyResolver != null)
                {
                    _assemblyResolver.UpdateApp(_app);
                }
            }
        }
        public bool IsStopped { get { return _isStopped; } }
        public bool AutoShutdown { get { return this._autoShutdown; } set { this._autoShutdown = value; } }
        #endregion
        public bool UILoading { get { return this._uiLoading; } }
        public string CentralServer { get { return this._centralServer; } }
        #region Constructor/Destructor

        /// <summary>
        /// The order matters. The resolver is built first, then logging, before anything logs. The
        /// tray IPC data is read before initHostName, because the host name, and later the PDF
        /// driver, temp instance and security context, are taken from it first. Any failure is
        /// logged and rethrown, so construction fails.
        /// </summary>
        private void ctorInit()
        {
            try
            {
                _assemblyResolver = new AssemblyResolverRevit(_app);

                _lastController = this;
                _taskServerMutex = new List<Mutex>();

                initializeLogging();
                initEventDataFromTaskTray();
                DllConfig.SetFile("ClarityRevitTaskServer.dll.config");
                initHostName();
            }
            catch (Exception ex)
            {
                log("Issue initializing Revit Task Server: " + ex.GetType().Name + ": " + ex.Message, false);
                throw;
            }
        }

        /// <summary>
        /// Reads the process environment the task tray wrote for this Revit process. It runs once
        /// per Controller, only when a ClarityTaskTray process exists, and only when the owner of
        /// this process differs from the active Windows session user. A failed owner lookup is only
        /// logged, and the IPC read still runs.
        /// </summary>
        private void initEventDataFromTaskTray()
        {
            if (_eventListener != null)
            {
                return;
            }

            var trayProcess = System.Diagnostics.Process.GetProcesses().FirstOrDefault(pp => pp.ProcessName.StartsWith("ClarityTaskTray"));
            if (trayProcess == null)
            {
                return; // we are not started from the user
            }

            try
            {
                var currentUser = ProcessUtils.GetProcessOwner(System.Diagnostics.Process.GetCurrentProcess().Id);
                var trayOwner = ProcessUtils.GetProcessOwner(trayProcess.Id);
                var activeWindowsUser = UserUtils.GetWindowsSessionUserName(System.Diagnostics.Process.GetCurrentProcess().SessionId, true);
                log(string.Format("Current user {0}, Active Windows User: {1}", currentUser, activeWindowsUser), false);
                if (UserUtils.IsSame(currentUser, activeWindowsUser) == true)
                {
                    return; //we are running as the user directly.
                }
            }
            catch
            {
                log(string.Format("Unable to acquire user and task tray owner."), true);
            }

            try
            {
                // The IPC folder lives in the configuration directory, and the listener is keyed
                // by this process's id. A missing folder or empty data throws, and ctorInit
                // rethrows it.
                var path = Path.Combine(RevitTaskServerConsts.getConfigurationDirectory(), "IPC");
                if (Directory.Exists(path) == false)
                {
                    throw new ApplicationException("No IPC folder for user launched Revit!");
                }

                log("Looking for IPC file " + path, true);
                _eventListener = new EventListenerFromLaunch(ProcessUtils.GetCurrentProcessId().ToString(), path);
                var data = _eventListener.GetData();
                var count = 0;

                // One read plus up to four retries 400 ms apart, about 1.6 seconds in all, before
                // giving up.
                while (string.IsNullOrEmpty(data) == true && count < 4)
                {
                    Thread.Sleep(400);
                    data = _eventListener.GetData();
                    count++;
                }

                if (string.IsNullOrEmpty(data) == true)
                {
                    throw new ApplicationException("No IPC data for user launched Revit!");
                }

                var teP = TaskSerializer.DeSerializeProcessEnvironment(data);
                if (teP.Id != ProcessUtils.GetCurrentProcessId())
                {
                    _taskProcessEnvironment = null;
                }
                _taskProcessEnvironment = teP;
                // The SID carried in the environment is logged with its resolved account. Process
                // later uses the same SID to refuse tasks that need no security context when the
                // account running Revit differs.
                var userSid = SidUtils.getUserSid( _taskProcessEnvironment.ProcessEnvironment.ClarityWindowsUserSid);
                log($"Launched with active windows Task Tray {userSid} ({_taskProcessEnvironment.ProcessEnvironment.ClarityWindowsUserSid})", false);

                
            }
            catch (Exception ex)
            {
                log("Unable to read IPC data for user launched Revit. Details: " + ex.Message, true);
                throw;
            }
        }

        /// <summary>
        /// Creates the external event once and starts a long-running background task around it.
        /// Revit API work has to happen in Revit's API context, so the loop only raises the event
        /// every _taskDelay milliseconds and never processes tasks itself. While _pauseRequested is
        /// set, the loop only logs. Cancelling the shared token source ends it at its next check.
        /// </summary>
        private void initializePulseExternalEvent()
        {
            if (_processTaskEvent != null)
            {
                return;
            }

            _processTaskEvent = ExternalEvent.Create(new ProcessTaskExternalEvent());
            log("Created pulse external event.", false);
            _cancellationToken = _cancellationTokenSource.Token;

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    _nProcessEvents++;
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        _log.Info("Process task pulse cancellation has been requested");
                        break;
                    }

                    if (_pauseRequested == false)
                    {
                        _processTaskEvent.Raise();
                    }
                    else
                    {
                        _log.Debug($"In iteration {_nProcessEvents},  Paused.");
                    }

                    System.Threading.Thread.Sleep(_taskDelay);

                }
            }, _cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        /// <summary>
        /// Constructor for externally supplied UiApplication.  This creates a log display, for more interactive/diagnostic work.
        /// </summary>
        /// <param name="app"></param>
        public Controller(UIApplication app)
        {
            // Builds an interactive controller around a running UI session. Logging,
            // configuration, plugins and the licence come first, then the settings from the task
            // configuration, then folders and host-application mutexes. It requires a saved active
            // model, whose document becomes the original, and finally starts the pulse loop.
            log("Activating controller with UIApplication", true);   // we want the activating of this controller to be sent to screen
            _interactive = true;
            ctorInit();
            _taskConfig = readTaskServiceConfig();
            if (_taskConfig == null)
            {
                log("Odd: Task Config is missing?", true);
            }

            initPDFDriver();
            loadPlugins();
            log("Journal File: " + app.Application.RecordingJournalFilename, true);

            // The task manager is given a callback that shuts Revit down when the host reports the
            // task with that id cancelled.
            _taskManager = DistributedTasksFactory.GetTaskManager(_taskConfig, _centralServer, "ClarityRevitTaskServer", new Action<int>((t) => shutdownOverTask(t)));
            _securityMgr = DistributedTasksFactory.GetSecurityManager(_taskConfig, _centralServer, DistributedTasksFactory.ConvertProcessorName("ClarityRevitTaskServer"));

            _uiApp = app;

            if (_logWindow != null)
            {
                showLogWindow();
            }

            log("Starting Clarity Task Server for Revit v" + Assembly.GetExecutingAssembly().GetName().Version?.ToString(), true);
            log("Checking licensing ...", true);
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            LicenseHelper.Initialize(_logView, assemblyVersion.Major.ToString());
            if (LicenseHelper.CheckLicense() == false)
            {
                // On licence failure the constructor stops early: idling is paused, and
                // _licenseFailure keeps Process from doing anything.
                _licenseFailure = true;
                if (_logWindow != null)
                {
                    _logWindow.Disable();
                    showLogWindow();
                }
                StopIdling();
                SystemSounds.Asterisk.Play();
                return;
            }

            initDllConfigSettings();


            // Defaults used when no task configuration exists; the block below replaces them from
            // the configuration.
            _allowMultipleHostAppSessions = false;
            _allowMultipleRevitInstances = false;
            _timeoutMinutes = 0.0;
            _checkTaskPathsReachable = false;
            var preferred = "";
            if (_taskConfig != null)
            {
                // These DLL config keys are read only when a task configuration exists. Otherwise
                // their readonly fields keep their declared defaults.
                _openDirectlyFromRevitServer = DllConfig.GetValueBool("OpenDirectlyFromRevitServer");
                _alwaysCopyOpenNonWorkshared = DllConfig.GetValueBool("AlwaysCopyOpenNonWorkshared", false);
                _forDetachedOpenFromCentral = DllConfig.GetValueBool("ForDetachedOpenFromCentral", false);
                _skipNetworkDriveQuery = DllConfig.GetValueBool("SkipNetworkDriveQuery", false);
                _delegateDesktopConnectorSelectProjectsUI = _taskConfig.AdjustDesktopConnectorProjects;
                _allowMultipleHostAppSessions = _taskConfig.AllowMultipleHostAppSessions;
                _allowMultipleRevitInstances = _taskConfig.AllowMultipleRevitInstances;
                _timeoutMinutes = _taskConfig.HostAppShutdown;
                _checkTaskPathsReachable = _taskConfig.ValidatePathsAccessible;
                _validateBIM360Login = _taskConfig.ValidateBIM360Login;
                _processOutputFilesWithChunking = _taskConfig.UploadFilesInChunks;
                // This relies on initHostName having already run in ctorInit, because cloud
                // servers switch reset-to-new off there.
                InitResetTasks();
                _log.Info("Upload Files In Chunks: " + _taskConfig.UploadFilesInChunks);
                _waitTimeInSecondsForPTA = DllConfig.GetValueInt("WaitTimeInSecondBeforePostAction", 30);
                
                var desktopConnectorTimeout = DllConfig.GetValueInt("DocumentOpenWaitTimeout", DesktopConnectorConsts.MUTEX_WAIT_TIMEOUT_IN_MINUTES);
                // The Desktop Connector manager waits DocumentOpenWaitTimeout minutes. When the
                // tray launched this process, the manager is also told the launching user, as
                // "User:DOMAIN\name", or "User:name" when there is no domain.
                _desktopConnectorManager = DesktopConnectorManager.Factory.getTaskServerDesktopConnectorMgr(desktopConnectorTimeout, DllConfig.GetValueBool("DesktopConnectorChecks", true), log);
                if (_taskProcessEnvironment != null)
                {
                    if (string.IsNullOrEmpty(Environment.UserDomainName))
                    {
                        _desktopConnectorManager.InitUserLaunchedChecker("User:" + Environment.UserName);
                    }
                    else
                    {
                        _desktopConnectorManager.InitUserLaunchedChecker("User:" + Environment.UserDomainName + @"\" + Environment.UserName);
                    }
                }

                _log.Info($"Poaching Post Task Actions = {_taskConfig.PoachPostTaskActions}");
            }

            // A HostAppShutdown of 0 turns automatic shutdown off.
            _autoShutdown = this._timeoutMinutes > 0;
            preferred = DllConfig.GetValue("PreferredProjects", "");
            setupPreferred(preferred);
            initializeFileLocations();
            try
            {
                // A failure here is logged and does not stop startup.
                checkForOtherRevits();
            }
            catch (Exception ex)
            {
                log("Issue checking for multiple Revits: " + ex.GetType().Name + ": " + ex.Message, false);
            }
            logEnvironment();
            _originalDoc = app.ActiveUIDocument.Document;
            _originalPath = _originalDoc.PathName;
            _originalApp = _originalDoc.Application;
            // An unsaved active model has no path, so construction fails.
            if (string.IsNullOrEmpty(_originalPath))
            {
                throw new ApplicationException("We must run with a saved model active");
            }
            try
            {
                var claim = _taskManager.GetSettingsMgr().LookupServerSetting("Claim All Tasks For Each Model");
                // Any value other than TRUE, ignoring case, turns claiming all tasks for the same
                // model off; a failed lookup defaults to true.
                _claimIfSameModel = string.Compare(claim, "TRUE", true) == 0;
                log("Claim if same model : " + claim, false);
            }
            catch (Exception ex)
            {
                _log.Error("Error updating processor info/connection", ex);
                _logView?.WriteLine("Error getting server setting for 'Claim All Tasks for Each Model'.  Will default to true.");
                _claimIfSameModel = true; // default
            }

            initializePulseExternalEvent();
        }

        /// <summary>
        /// Constructor for the externally supplied UiControlledApplication, which is how we'll normally load in idle/addin mode.
        /// </summary>
        /// <param name="app"></param>
        public Controller(UIControlledApplication app)
        {
            // The startup path for a normal add-in load. It matches the interactive constructor,
            // except that no document is captured here, and the task manager is created after the
            // configuration is read and before initializeFileLocations, which may read host
            // settings through it. _app stays null until the Application property is set, and
            // Process returns early until then.
            log("Activating controller with UIControlledApplication", true);   // we want the activating of this controller to be sent to screen
            _interactive = false;
            ctorInit();
            _taskConfig = readTaskServiceConfig();
            if (_taskConfig == null)
            {
                log("Odd: Task Config is missing?", true);
            }

            initPDFDriver();
            loadPlugins();
            log("Journal File: " + app.ControlledApplication.RecordingJournalFilename, true);

            _controlledUiApp = app;

            if (_logWindow != null)
            {
                showLogWindow();
            }

            log("Starting Clarity Task Server for Revit v" + Assembly.GetExecutingAssembly().GetName().Version?.ToString(), true);
            log("Checking licensing...", true);
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            LicenseHelper.Initialize(_logView, assemblyVersion.Major.ToString());
            if (LicenseHelper.CheckLicense() == false)
            {
                // Licence failure returns before the task manager exists, so Process also stops at
                // its null check.
                _licenseFailure = true;
                if (_logWindow != null)
                {
                    _logWindow.Disable();
                }
                StopIdling();
                SystemSounds.Asterisk.Play();
                return;
            }

            initDllConfigSettings();

            _allowMultipleHostAppSessions = false;
            _allowMultipleRevitInstances = false;
            _timeoutMinutes = 0.0;
            _checkTaskPathsReachable = false;
            var preferred = "";
            if (_taskConfig != null)
            {
                _openDirectlyFromRevitServer = DllConfig.GetValueBool("OpenDirectlyFromRevitServer");
                _alwaysCopyOpenNonWorkshared = DllConfig.GetValueBool("AlwaysCopyOpenNonWorkshared", false);
                _forDetachedOpenFromCentral = DllConfig.GetValueBool("ForDetachedOpenFromCentral", false);
                _skipNetworkDriveQuery = DllConfig.GetValueBool("SkipNetworkDriveQuery", false);
                _delegateDesktopConnectorSelectProjectsUI = _taskConfig.AdjustDesktopConnectorProjects;
                _allowMultipleHostAppSessions = _taskConfig.AllowMultipleHostAppSessions;
                _allowMultipleRevitInstances = _taskConfig.AllowMultipleRevitInstances;
                _timeoutMinutes = _taskConfig.HostAppShutdown;
                _checkTaskPathsReachable = _taskConfig.ValidatePathsAccessible;
                _validateBIM360Login = _taskConfig.ValidateBIM360Login;
                _processOutputFilesWithChunking = _taskConfig.UploadFilesInChunks;
                _log.Info("Upload Files In Chunks: " + _taskConfig.UploadFilesInChunks);
                _waitTimeInSecondsForPTA = DllConfig.GetValueInt("WaitTimeInSecondBeforePostAction", 30);
                InitResetTasks();
                var desktopConnectorTimeout = DllConfig.GetValueInt("DocumentOpenWaitTimeout", DesktopConnectorConsts.MUTEX_WAIT_TIMEOUT_IN_MINUTES);
                _desktopConnectorManager = DesktopConnectorManager.Factory.getTaskServerDesktopConnectorMgr(desktopConnectorTimeout, DllConfig.GetValueBool("DesktopConnectorChecks", true), log);
                if (_taskProcessEnvironment != null)
                {
                    if (string.IsNullOrEmpty(Environment.UserDomainName))
                    {
                        _desktopConnectorManager.InitUserLaunchedChecker("User:" + Environment.UserName);
                    }
                    else
                    {
                        _desktopConnectorManager.InitUserLaunchedChecker("User:" + Environment.UserDomainName + @"\" + Environment.UserName);
                    }
                }

            }

            _autoShutdown = this._timeoutMinutes > 0;
            preferred = DllConfig.GetValue("PreferredProjects", "");
            setupPreferred(preferred);

            // Created here, ahead of initializeFileLocations, which may ask the settings manager
            // for the host's Project Artifact Path.
            _taskManager = DistributedTasksFactory.GetTaskManager(_taskConfig, _centralServer, "ClarityRevitTaskServer", new Action<int>((t) => shutdownOverTask(t)));
            _securityMgr = DistributedTasksFactory.GetSecurityManager(_taskConfig, _centralServer, DistributedTasksFactory.ConvertProcessorName("ClarityRevitTaskServer"));
            initializeFileLocations();
            try
            {
                checkForOtherRevits();
            }
            catch (Exception ex)
            {
                log("Issue checking for multiple Revits: " + ex.GetType().Name + ": " + ex.Message, false);
            }
            logEnvironment();

            try
            {
                var claim = _taskManager.GetSettingsMgr().LookupServerSetting("Claim All Tasks For Each Model");
                _claimIfSameModel = string.Compare(claim, "TRUE", true) == 0;
                log("Claim if same model : " + claim, false);
            }
            catch (Exception ex)
            {
                _log.Error("Error updating processor info/connection", ex);
                _logView?.WriteLine("Error getting server setting for 'Claim All Tasks for Each Model'.  Will default to true.");
                _claimIfSameModel = true; // default
            }

            initializePulseExternalEvent();

        }

        /// <summary>
        /// Gets the latest controller.  This is helpful for our IdlingCallback implementation.
        /// </summary>
        /// <returns>The controller we should use.</returns>
        public static Controller GetLatestController()
        {
            return _lastController;
        }

        #endregion


        /// <summary>
        /// Runs one Process cycle under a lock on this instance, so two callers never run a cycle
        /// at the same time; a paused controller returns first. Only exceptions that escape
        /// Process's own handler are counted here. More than 10 consecutive ones pause idling, and
        /// more than 100 shut Revit down.
        /// </summary>
        public void Pulse()
        {
            lock (this)
            {
                try
                {
                    if (_pauseRequested == true)
                    {
                        return;
                    }
                    Process();
                }
                catch (Exception ex)
                {
                    logException("Exception while processing", ex);
                    this._exceptionCount++;
                    if (this._exceptionCount > 100)
                    {
                        _log.Fatal($"Maximum error count significantly exceeded. Shutting down.");
                        shutdown();
                    }
                    if (this._exceptionCount > _maxExceptions)
                    {
                        var msg = $"Reached maximum number of consecutive exceptions. Pausing callbacks.";
                        _log.Fatal(msg);
                        _logView?.WriteLine(msg);
                        StopIdling();
                    }
                }
            }
        }
        #region Processing Tasks

        public void Process()
        {

            // Nothing happens with a failed licence, with no task manager, or before a Revit
            // application has been set.
            if (_licenseFailure == true)
            {
                return;
            }
            if (_taskManager == null)
            {
                return;
            }
            if (_app == null)
            {
                return;
            }
            _logView?.Pulse();
            if (_originalDoc == null)
            {
                // When the Application setter found no active document, the original document is
                // taken from the open documents now.
                captureOriginalDoc();
            }
            var toRun = new Dictionary<Clarity.DistributedTasks.Task, ITaskProcessor>();
            _logView?.WriteLine("Checking..." + DateTime.Now.ToLongTimeString());

            try
            {
                var unclaimed = new List<Clarity.DistributedTasks.Task>();
                OverridingOptions overridingOptions = new OverridingOptions();
                // Collects the open options of every task accepted in this cycle. Later groups are
                // checked against it, so all claimed tasks can share one opened model.
                var modelOpened = new AllOpenModelOptions();
                OpenModelOption option = null;




                unclaimed = (List<Clarity.DistributedTasks.Task>)retrieveTasks();

                // More than five recent errors from the task manager make the cycle sleep that
                // many minutes and return; see incrementalSleep.
                if (_taskManager.RecentExceptions > 5)
                {
                    incrementalSleep("Encountering errors polling for tasks.", _taskManager.RecentExceptions);
                    return;
                }



                // Groups the fetched tasks into wrappers, each a top-level task together with the
                // tasks to run for it. The evaluation below works on wrappers.
                var superTasksWithChildren = TaskSequenceUtility.getTasksWithChildren(unclaimed, new TaskSequenceUtility.TaskLogging() { LogAction = logToJournal, TaskManager = _taskManager });
                if (superTasksWithChildren != null && superTasksWithChildren.Count > 0)
                {
                    _log.Debug("Created " + superTasksWithChildren.Count + " wrapper tasks from " + unclaimed.Count + " task.");
                }
                if (unclaimed != null)
                {
                    // Each of these three checks empties both lists, so nothing is claimed this
                    // cycle. The end-of-cycle sleep, registration and timeout check still happen.
                    if (_taskConfig != null && !_taskConfig.WouldNowBeOk())
                    {
                        log($"There are {unclaimed.Count} tasks, but we are not in the timeframe where tasks are run on this machine.", true);
                        unclaimed.Clear();
                        superTasksWithChildren.Clear();
                    }

                    if (_taskConfig != null && _taskConfig.AreWeInMaintenanceWindow())
                    {
                        log($"There are {unclaimed.Count} tasks, but we are in a defined maintenance window.", true);
                        unclaimed.Clear();
                        superTasksWithChildren.Clear();
                    }

                    if (_taskConfig != null && _taskConfig.AreWeAboveTheMemoryLimit())
                    {
                        log($"There are {unclaimed.Count} tasks, but we are currently over the memory consumption limit of {_taskConfig.MaxRevitMemoryConsumptionPercentage}%", true);
                        unclaimed.Clear();
                        superTasksWithChildren.Clear();
                    }

                    log("Evaluating " + unclaimed.Count + " tasks...", true);
                    var toClaim = new List<Clarity.DistributedTasks.Task>();
                    if (_taskConfig != null && _taskConfig.PingTestFileTasks == true)
                    {
                        // The ping test removes tasks from unclaimed. Any wrapper whose own task,
                        // or one of whose tasks to run, was removed is dropped as well.
                        var beforePing = new List<Clarity.DistributedTasks.Task>(unclaimed);
                        pingFileOrRSBasedTasks(unclaimed);
                        var removedByPing = beforePing.Except(unclaimed).ToList();
                        superTasksWithChildren.RemoveAll(w => removedByPing.Contains(w.GetTask()) || w.GetTasksToRun().Any(r => removedByPing.Contains(r)));
                    }
                    foreach (var taskWrapper in superTasksWithChildren)
                    {
                        log(" Evaluating Task: " + taskWrapper.GetTask(), true);
                        // A task whose project system differs from this Revit version is an
                        // upgrade task; it is only logged here.
                        if (taskWrapper.GetTask().ProjectSystem != _app.VersionNumber)
                        {
                            _logView.WriteLine($" NOTE: This is an upgrade task. Task Project: {taskWrapper.GetTask().ProjectSystem}, current version: {_app.VersionNumber}");
                        }

                        var evaluator = new TaskEvaluator((msg, b) => log(msg, b), taskWrapper.GetTask());

                        // Skips a wrapper that the accepted set reports as needing a different
                        // model. The decision takes the claim-all-for-each-model setting into
                        // account.
                        if (modelOpened.CanNotClaimBecauseDifferentModel(_claimIfSameModel, taskWrapper.GetTask()))
                        {
                            continue;
                        }

                        // Once an accepted task needs a model change, no further wrappers are
                        // added in this cycle.
                        if (modelOpened.NeedToChangeModel())
                        {
                            log($"Already have a task which requires a model change, so we must defer for now.", true);
                            continue;
                        }

                        if (taskWrapper.InstructionOverrides.DoNotUseThisTaskServer == true)
                        {
                            continue;
                        }

                        // Once a wrapper that must run alone has been accepted, every later
                        // wrapper is skipped. A must-run-alone wrapper is itself skipped when
                        // anything is already accepted.
                        if (overridingOptions.DoNotCombimeWIthOthers)
                        {
                            continue;
                        }
                        
                        

                        if (taskWrapper.InstructionOverrides.DoNotCombineWithOtherTasks && modelOpened.HasModels())
                        {
                            continue;
                        }

                        // A host entry with preferred projects limits this server to those
                        // projects. The server-wide preferred list from the DLL config is applied
                        // next, with the non-preferred wait time.
                        HostConfig hostConfig = HostConfig.GetHostConfig( taskWrapper.GetTask().Server, m => log(m, true));
                        if (hostConfig != null && hostConfig.PreferredProjects.Count > 0)
                        {
                            if (!evaluator.IsTaskProjectAllowed(hostConfig.PreferredProjects))
                            {
                                continue;
                            }
                        }
                        if (_hasPreferredProjects && evaluator.IsNonPreferredProject(this._preferredProjects, this._nonPreferredWaitTime))
                        {
                            continue;
                        }

                        if (false == BIM360Login.CheckC4RLoggedIn(_app, taskWrapper.GetTask(), _validateBIM360Login, m => log(m, true)))
                        {
                            continue;
                        }

                        _log.Debug($"Checking security manifest for task {taskWrapper.GetTask().TypeName} on project: {taskWrapper.GetClarityProjectId()}");
                        var manifest = _securityMgr?.GetSecurityManifest("Task", taskWrapper.GetClarityProjectId());
                        // The run-as user is the task's own username when it carries specific
                        // credentials. Otherwise it is the security manifest's username, when the
                        // manifest requires a security context.
                        var requestUser = taskWrapper.GetTask().SpecificUserCredentials ? taskWrapper.GetTask().Username : "";
                       
                        if (string.IsNullOrEmpty(requestUser) && manifest != null && manifest.RequiresSecurityContext && string.IsNullOrEmpty(manifest.Username) == false)
                        {
                            requestUser = manifest.Username;
                        }

                        // When there is no run-as user, a task with
                        // CLARITY.REQUIRESUSERSECURITYCONTEXT is skipped if the host setting makes
                        // custom tasks require a user security context.
                        if (string.IsNullOrEmpty(requestUser) == false)
                        {
                            log($"Task {taskWrapper.GetTask()} is using user {requestUser} impersonation.", true);
                        }
                        else if ((_taskManager?.GetSettingsMgr().LookupServerSettingBool("Custom Tasks Require User Security Context", false) ?? false) &&
                            taskWrapper.GetTask().GetTaskParamBool("CLARITY.REQUIRESUSERSECURITYCONTEXT", false))
                        {
                            log($"No valid security manifest user is found for task: {taskWrapper.GetTask()}!", true);
                            continue;
                        }


                        // With no run-as user, a session the tray started under another account's
                        // SID refuses the task. With a run-as user, the accepted set must agree to
                        // that user.
                        if (string.IsNullOrEmpty(requestUser))
                        {
                            var userSid = _taskProcessEnvironment != null ? _taskProcessEnvironment.ProcessEnvironment.ClarityWindowsUserSid : "";
                            if (string.IsNullOrEmpty(userSid) == false
                                && UserUtils.IsSame(userSid, SidUtils.getUserSid(Environment.UserDomainName, Environment.UserName)) == false)
                            {
                                log($"Revit was launched with user impersonation and is unable to claim task {taskWrapper.GetTask()} which does not require security context.", true);
                                continue;
                            }
                        }
                        else if (modelOpened.HasValidSecurity(requestUser) == false)
                        {
                            log($"Revit was launched with user {Environment.UserName} and is unable to claim task {taskWrapper.GetTask()} which requires task security context user {requestUser}", true);
                            continue;
                        }


                        if (taskWrapper.GetTask().RetryCount > 0)
                        {
                            log($" Retry number {taskWrapper.GetTask().RetryCount} for Task {taskWrapper.GetTask()}", true);
                        }
                        // Each task of the wrapper is checked on its own, but the wrapper is
                        // claimed only if all of them pass.
                        var tasksToRun = taskWrapper.GetTasksToRun();
                        int childCount = 0;
                        int oneIndex = 0;
                        var toClaims = new List<TaskAndOpenOptions>();
                        foreach (var oneTask in tasksToRun)
                        {

                            if (tasksToRun.Count > 1)
                            {
                                log($"Checking if we can process child {++oneIndex}/{tasksToRun.Count} - {oneTask}", false);
                            }
                            else
                            {
                                log($"Checking if we can process {oneTask}", false);
                            }



                            // A task whose ParentId names a different parent is rejected.
                            if (oneTask.ParentId != null && oneTask.ParentId != taskWrapper.GetTask().Id)
                            {
                                log($"Child {oneTask} doesn't have correct parent {oneTask.ParentId}", false);
                                continue;
                            }

                            // Stops a task that has already failed to open more than twice in this
                            // process.
                            if (_inProcRetryCounter.TryGetValue(oneTask.Id, out int retryCount) && retryCount > 2)
                            {
                                log($"Task {taskWrapper.GetTask()} has been retried too many times in this instance ({ProcessUtils.GetCurrentProcessId()}).  Skipping.", true);
                                continue;
                            }

                            // A manifest with a name becomes this task's security context for the
                            // plugin checks below.
                            SecurityManifest taskSecurity = null;
                            if (manifest != null && string.IsNullOrEmpty(manifest.Name) == false)
                            {
                                _log.Info("Security Rules: " + manifest.Name + " applies on this task/project");
                                taskSecurity = new SecurityManifest(manifest);
                            }

                            // A fresh processor instance is created for every task that is
                            // checked.
                            ITaskProcessor processor = lookupProcessor(oneTask, true);
                            if (processor != null)
                            {
                                var task = new Telsavia.PluginAPI.Task(oneTask, new TaskLogger(_app, _taskManager, _log, _realTimeTaskLogs));
                                var viewable = processor as IRevitPlugin;
                                var config = new PlugIn(task.GetType().Assembly.GetName().Version.ToString(), _centralServer);
                                try
                                {
                                    if (viewable != null)
                                    {
                                        // A child takes the workset options of its parent wrapper
                                        // task.
                                        var worksets = oneTask.ParentId != null ? taskWrapper.GetTask().TaskWorksetOptions : oneTask.TaskWorksetOptions;
                                        var worksetsName = worksets?.Selection?.Name?.ToLower();
                                        var specifiedWorksets = "";
                                        // Example: the selection "custom" with worksets A and B
                                        // gives "A|B", while "all" and "none" pass through as
                                        // written. Any other selection uses the WORKSETS
                                        // parameter. For a child, the parent's WORKSETS parameter
                                        // replaces the child's, and the value becomes empty when
                                        // the parent has none.
                                        if (worksetsName == "all" || worksetsName == "none")
                                        {
                                            specifiedWorksets = worksetsName;
                                        }
                                        else if (worksetsName == "custom")
                                        {
                                            specifiedWorksets = (oneTask.ParentId == null ?
                                                                    string.Join("|", worksets.CustomWorksets.Select(w => w.Name)) :
                                                                    string.Join("|", worksets.CustomWorksets.Select(w => w.Name)));
                                        }
                                        else
                                        {
                                            specifiedWorksets = oneTask.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "WORKSETS") != null ?
                                                                    oneTask.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "WORKSETS").Value :
                                                                    "";
                                            if (oneTask.ParentId != null)
                                            {
                                                specifiedWorksets = taskWrapper.GetTask().Parameters.FirstOrDefault(p => p.Name.ToUpper() == "WORKSETS") != null ?
                                                                        taskWrapper.GetTask().Parameters.FirstOrDefault(p => p.Name.ToUpper() == "WORKSETS").Value :
                                                                        ""; // parent for subtask sequence
                                            }
                                        }

                                        // Revit plugins supply their own open options. The result
                                        // must be compatible with the options already accepted, or
                                        // the task is skipped.
                                        option = new OpenModelOption(viewable.GetOpenOptions(task), oneTask.ParentId, specifiedWorksets);
                                        if (option.ChangesTheModel)
                                        {
                                            if (oneTask.ParentId != null)
                                            {
                                                log("The " + oneTask.TypeName + " subtask will change the model.  Other tasks in the sequence might be affected.", true);
                                            }
                                            else
                                            {
                                                log("This task will change the open state of the model from the default open options.", true);
                                            }
                                        }

                                        if (modelOpened.IsCompatibleModelOption(option, (m) => log(m, true)) == false)
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // Plugins that are not Revit plugins get default options
                                        // that ask for no particular model.
                                        option = new OpenModelOption(); // a default option not specifying the active model
                                    }

                                    // Plugin config and project settings are filled in before the
                                    // checks below read the config and before CanProcessTask sees
                                    // the task.
                                    PluginUtilities.PopulatePluginForTask(processor, config, task);
                                    ClarityProjectSettings.InjectClarityProjectParameters(oneTask, _taskManager.GetSettingsMgr());
                                    // A plugin declaring user-specific resources needs the PDF
                                    // driver. An unusable driver skips the task. A driver that
                                    // needs a shared-resource mutex needs the named mutex, whose
                                    // name is built from a fixed prefix, the resource and the
                                    // driver name.
                                    if (string.IsNullOrEmpty(config.HasUserSpecificResources) == false)
                                    {
                                        log("Checking if shared resource " + config.HasUserSpecificResources + " can be aquired!", true);
                                        if ( PDFDriverExists.CanGetDriver(_pdfDriver, true, logToJournal) == false)
                                        {
                                            if ((taskSecurity != null && taskSecurity.RequiresSecurityContext) || taskWrapper.GetTask().SpecificUserCredentials)
                                            {
                                                log($"Unable to use PDF Driver {_pdfDriver} on this task server.  Check registry settings and user settings for {Environment.UserName}.", true);
                                            }
                                            else
                                            {
                                                log($"Unable to use PDF Driver {_pdfDriver} on this task server.  Check registry settings.", true);
                                            }

                                            continue;
                                        }
                                        else if (PDFDriverExists.NeedsSharedResourceMutex(_pdfDriver))
                                        {
                                            log("Plugin Options: " + config.HasUserSpecificResources, true);
                                            if (_resourceSharingMutex == null)
                                            {
                                                _resourceSharingMutex = new Mutex();

                                            }
                                            var newMutex = PDFDriverExists.TASKSERVERMUTEX_USERSPECIFICRESOURCES + config.HasUserSpecificResources + _pdfDriver;
                                            // The same mutex name as the previous task reuses the
                                            // handle already held. A new name must be acquired
                                            // through the evaluator, or the task is skipped.
                                            if(_resourceSharingMutexName != newMutex)
                                            {
                                                log($"Aquiring mutex {newMutex}", true);
                                                if(evaluator.CanAcquireResources(newMutex, config.HasUserSpecificResources, ref _resourceSharingMutex) == false)
                                                {
                                                    continue;
                                                }
                                                // After a successful acquire, ownership is given
                                                // back at once. The handle stays in
                                                // _resourceSharingMutex until
                                                // DisposeUserSpecificResourceMutex closes it.
                                                _resourceSharingMutex.ReleaseMutex(); // owned by this thread, held open till the task is done
                                            }
                                            else
                                            {
                                                log($"Same mutex is needed, just reuse ({newMutex})", true);
                                            }
                                            _resourceSharingMutexName = newMutex;
                                        }
                                        task.PDFDriverName = _pdfDriver;
                                    }

                                    // A plugin that lists platforms without Revit among them is
                                    // skipped.
                                    if (string.IsNullOrEmpty(config.Platforms) == false && config.Platforms.ToLower().Contains("revit") == false)
                                    {
                                        log("This task is not supported in Revit Task Server.", true);
                                        continue;
                                    }
                                }
                                catch
                                {
                                    // A failure during these checks is logged with the task id and
                                    // rethrown to the cycle's handler.
                                    log($"Exception while checking behavior on task: {task.Id}", true);
                                    throw;
                                }
                                // Project file accessors are initialised once, on the first task
                                // that reaches this point.
                                initializeProjectFileAccessors();
                                log("Double checking that the task processor can do task: " + oneTask + " with available file processors: " + _projectFileAccessManager.GetProjectAccessorsAsString(), false);
                                if (processor.CanProcessTask(task,
                                    new PluginExtraData(_projectFileAccessManager.GetProjectAccessorsAsDictionary(),
                                    taskSecurity)))
                                {
                                    // After the processor agrees, PROJECTWISE access is checked.
                                    // With ValidatePathsAccessible, the absolute target must also
                                    // be reachable; for PROJECTWISE targets the accessor is
                                    // fetched first.
                                    if (evaluator.CanDoProjectWiseTask(oneTask, _projectFileAccessManager) == false)
                                    {
                                        continue;
                                    }
                                    if (_checkTaskPathsReachable == true)
                                    {
                                        if (oneTask.TargetType == "PROJECTWISE")
                                        {
                                            // check version and authentication via ProjectWise
                                            var fileUtils = new FileAccessorUtils(_centralServer, _tempRevitLocation, _projectFileAccessManager);
                                            fileUtils.GetProjectAccessor(oneTask, logToJournal);
                                        }

                                        if (!evaluator.IsAbsoluteTargetReachable(oneTask, _projectFileAccessManager))
                                        {
                                            continue;
                                        }

                                    }
                                    // The process id is recorded on the task before it is claimed.
                                    oneTask.TaskProcessId = ProcessUtils.GetCurrentProcessId();
                                    toClaims.Add(new TaskAndOpenOptions(oneTask, option));
                                    childCount++;
                                }
                                else
                                {
                                    log("Processor replied that it cannot actually do it... skipping!", false);
                                }
                            }
                        }

                        // All or nothing: with three tasks and two accepted, childCount is 2 and
                        // none is claimed. The skipped tasks are listed in the log.
                        if (childCount != tasksToRun.Count)
                        {
                            _log.Debug($"Can claim {childCount}/{tasksToRun.Count} tasks");
                            var skipped = new StringBuilder();

                            int skippedCounter = 0;
                            foreach (var t in tasksToRun)
                            {
                                if (toClaims.Any(x => x.GetTask().Id == t.Id) == false)
                                {
                                    skipped.Append($"{++skippedCounter}:  {t}, ");
                                }
                            }

                            log($"Processor replied that it cannot actually do all the tasks... skipping! Task that can not be claimed are: {skipped}", true);
                            toClaims.Clear();
                        }
                        else
                        {
                            // An accepted wrapper adds its open options to the set and its tasks
                            // to the claim list. When it has children, its parent task is added
                            // after them.
                            modelOpened.AddRange(toClaims);
                            foreach (var one in toClaims)
                            {
                                toClaim.Add(one.GetTask());
                            }

                            if (taskWrapper.HasChildren() && childCount > 0)
                            {
                                toClaim.Add(taskWrapper.GetTask());
                            }

                            // Override flags build up over the cycle: one wrapper asking to shut
                            // down at once or to run alone sets the flag for the whole cycle.
                            if (taskWrapper.InstructionOverrides.ShutDownImmediately == true)
                            {
                                overridingOptions.ShutDownImmediately = true;
                            }
                            if (taskWrapper.InstructionOverrides.DoNotCombineWithOtherTasks == true)
                            {
                                overridingOptions.DoNotCombimeWIthOthers = true;
                            }
                        }

                    }
                    if (toClaim.Count > 0)
                    {
                        log(" Attempting to claim " + toClaim.Count + " task(s) for this server", true);
                        // Claims everything in one call. Only the tasks the host returns are run,
                        // and the wrappers are updated to match.
                        var claimedTasks = _taskManager.ClaimTasks2(toClaim, ProcessUtils.GetCurrentProcessId(), _app.RecordingJournalFilename);
                        if (claimedTasks != null && claimedTasks.Count > 0)
                        {
                            TaskSequenceUtility.getUpdatedTasksWithChildrenBasedOnClaimed(claimedTasks, superTasksWithChildren, new TaskSequenceUtility.TaskLogging() { LogAction = logToJournal, TaskManager = _taskManager });
                            log(" Claimed " + claimedTasks.Count + " tasks.", true);
                            foreach (var task in claimedTasks)
                            {
                                if (_app != null)
                                {
                                    task.LogFileName = _app.RecordingJournalFilename;
                                }

                                // A parent task with children is not run itself; its children are.
                                if (task.ChildTasks?.Count > 0)
                                {
                                    continue;
                                }

                                log(" Creating a new Task Processor Instance.", false);
                                // A new processor instance is created for each claimed task. A
                                // claimed task with no processor is only logged.
                                var processor = lookupProcessor(task, true);
                                if (processor == null)
                                {
                                    _log.Error("We claimed a task: " + task.Id + "/" + task.TypeName +
                                        " - but now found out we couldn't do it???");
                                }
                                else
                                {
                                    toRun.Add(task, processor);
                                }
                            }
                        }
                    }
                }

                var ret = 0;
                if (toRun.Count > 0)
                {
                    System.Media.SystemSounds.Hand.Play();
                    log("Running " + toRun.Count + " tasks...", true);
                    // All claimed tasks run against the merged open instructions of the accepted
                    // set.
                    ret = runTasks(toRun, modelOpened.GetTaskOpenInstructions(), superTasksWithChildren);
                    _lastActivity = DateTime.Now;
                    // Any PDF resource mutex is released once the tasks finish.
                    DisposeUserSpecificResourceMutex();
                    log($"Completed Running {ret}/{toRun.Count} tasks...", true);
                    if (_taskConfig != null && _taskConfig.AggressiveCleanupCEFCache)
                    {
                        log($"Aggressive Cleanup of CEFCache...", true);
                        // The folder is the local application data folder, then
                        // Autodesk\Revit\Autodesk Revit followed by this Revit's version number,
                        // then CefCache.
                        Cleanup.CleanFolder(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                            , "Autodesk", "Revit", "Autodesk Revit " + _app.VersionNumber, "CefCache"),
                            "CEF Cache",
                            m => log(m, false));
                    }

                }

                // The sleep happens on every cycle that gets this far, including cycles that ran
                // nothing.
                System.Threading.Thread.Sleep(this._sleepTimeBetweenPulses * 1000);
                updateProcessorInfo();
                this._exceptionCount = 0;

                if (ret > 0)
                {
                    // Counts cycles that ran tasks, that is, models processed. With
                    // ShutdownAfterModelCount 5, the fifth such cycle shuts Revit down.
                    _modelCount++;
                    if (_killAfterModelCount > 0)
                    {
                        log($"Model Count: {_modelCount}", true);
                        if (_modelCount >= _killAfterModelCount)
                        {
                            log($"Maximum Model Count Exceeded. Shutting down.", true);
                            System.Threading.Thread.Sleep(1000);
                            shutdown();
                        }
                    }

                    if (overridingOptions.ShutDownImmediately == true)
                    {
                        log("Shut down immediately option specified for tasks. Shutting down now.");
                        System.Threading.Thread.Sleep(1000);
                        shutdown();
                    }
                    log($"Post Processing {ret} completed tasks...", true);
                    // A cycle that ran tasks skips the idle timeout check below.
                    return;
                }
            }
            catch (Exception ex)
            {
                log("An exception while idling was encountered: " + ex.GetType().Name + ": " + ex.Message + " Stack: " + ex.StackTrace, true);
                _log.Error("Exception in idling callback...", ex);

                // Counts failures the same way Pulse does: more than _maxExceptions consecutive
                // failures pause idling.
                this._exceptionCount++;
                if (this._exceptionCount > _maxExceptions)
                {
                    log("Too many consecutive exceptions... pausing callbacks...", true);
                    _log.Error("Too many consecutive exceptions... pausing callbacks...");
                    StopIdling();
                }

                if (_taskManager != null && _taskManager.RecentExceptions > 5)
                {
                    incrementalSleep("Encountering errors polling for tasks.", _taskManager.RecentExceptions);
                    return;
                }
            }

            // Shuts down only when idle longer than the timeout and auto shutdown is on.
            if (timeoutCheck() && this._autoShutdown)
            {
                shutdown();
            }

        }

        /// <summary>
        /// When the tray supplied a security context, only tasks for that context are fetched.
        /// Otherwise all suitable tasks for this Revit version are fetched, including upgrade tasks
        /// when they are enabled. Both lists are ordered by Priority, lowest first, and a null
        /// reply stays null.
        /// </summary>
        private IList<Clarity.DistributedTasks.Task> retrieveTasks()
        {
            var secContext = "";
            var tasksRetrieved = new List<Clarity.DistributedTasks.Task>();
            if (_taskProcessEnvironment != null && string.IsNullOrEmpty(_taskProcessEnvironment.ProcessEnvironment.ClaritySecurityContext) == false)
            {
                secContext = _taskProcessEnvironment.ProcessEnvironment.ClaritySecurityContext;
                _log.Debug("Retrieving tasks with security context " + secContext);
                tasksRetrieved = _taskManager.RetrieveSuitableTaskWithSecurityContext(_app.VersionNumber, _enableUpgradeTasks, secContext)?.OrderBy(x => x.Priority)?.ToList();
            }
            else
            {
                tasksRetrieved = _taskManager.RetrieveSuitableTasks(_app.VersionNumber, _enableUpgradeTasks)?.OrderBy(x => x.Priority)?.ToList();
            }

            return tasksRetrieved;
        }

        #region Suspension/Activation

        /// <summary>
        /// Clears the stopped state even in interactive mode, where it then returns. Only a start
        /// from the UI clears a pause request; any other start just makes sure the pulse loop
        /// exists.
        /// </summary>
        public void StartIdling(bool fromUI = false)
        {
            if (_licenseFailure == true)
            {
                return;
            }

            _isStopped = false;
            if (this._interactive == true)
            {
                return;
            }
            if (fromUI == true)
            {
                this._pauseRequested = false;
            }
            else
            {
                initializePulseExternalEvent();
            }
            ExternalApp.GetSingleton().SetPaused(false);

            if (_logWindow != null)
            {
                showLogWindow();
            }
            _lastActivity = DateTime.Now;
        }
        /// <summary>
        /// Interactive controllers are only marked stopped. Otherwise the pause flag stops the
        /// pulse loop raising events and stops Pulse from processing.
        /// </summary>
        public void StopIdling()
        {
            _isStopped = true;
            if (this._interactive == true)
            {
                return;
            }
            _pauseRequested = true;
            ExternalApp.GetSingleton().SetPaused(true);
        }
        #endregion

        public void HideLog()
        {
            if (_logWindow == null)
            {
                return;
            }

            // Dropping the reference means ShowLog does nothing afterwards.
            _logWindow.Hide();
            _logWindow = null;

        }

        public void ShowLog()
        {
            if (_logWindow == null)
            {
                return;
            }
            showLogWindow();
        }

        public void AddToLog(string msg) { _logWindow?.WriteLine(msg); }
        /// <summary>
        /// The driver name comes from the tray environment, then the CLARITYPDFDRIVER variable,
        /// then the configuration's PDFDefault, else CLARITYPDF. It is upper-cased in every case.
        /// </summary>
        private void initPDFDriver()
        {
            if (_taskProcessEnvironment != null && string.IsNullOrEmpty(_taskProcessEnvironment.ProcessEnvironment.ClarityPDFDriver) == false)
            {
                _pdfDriver = _taskProcessEnvironment.ProcessEnvironment.ClarityPDFDriver;
            }

            if (string.IsNullOrEmpty(_pdfDriver))
            {
                _pdfDriver = Environment.GetEnvironmentVariable("CLARITYPDFDRIVER");
            }

            var pdfDefaultDriver = _taskConfig != null ? _taskConfig.PDFDefault.ToUpper() : "CLARITYPDF";
            if (string.IsNullOrEmpty(_pdfDriver))
            {
                _pdfDriver = pdfDefaultDriver;
            }
            _pdfDriver = _pdfDriver.ToUpper();
            log(string.Format("This task requires PDF Driver {0}", _pdfDriver), true);
        }

        /// <summary>
        /// The central server comes from the tray environment, then the CLARITYHOSTSERVER variable,
        /// then CentralServer in the DLL config. If it is empty everywhere, this throws and
        /// construction stops. A cloud host also gets the output collector.
        /// </summary>
        private void initHostName()
        {
            if (_taskProcessEnvironment != null && string.IsNullOrEmpty(_taskProcessEnvironment.ProcessEnvironment.ClarityHostServer) == false)
            {
                this._centralServer = _taskProcessEnvironment.ProcessEnvironment.ClarityHostServer;
            }
            if (string.IsNullOrEmpty(this._centralServer))
            {
                this._centralServer = Environment.GetEnvironmentVariable("CLARITYHOSTSERVER");
            }

            if (string.IsNullOrEmpty(this._centralServer))
            {
                log("No Host specified in the environment variable. Reading config setting as fallback.", false);
                DllConfig.SetFile("ClarityRevitTaskServer.dll.config");
                this._centralServer = DllConfig.GetValue("CentralServer");
                if (string.IsNullOrEmpty(this._centralServer))
                {
                    throw new ApplicationException("The CentralServer configuration is empty/missing! The application cannot continue.");
                }
            }
            else
            {
                log("Found host in environment variable: " + this._centralServer, false);
            }

            if (DistributedTasksFactory.IsClarityCloud(_centralServer) == true)
            {
                _isFromClarityCloud = true;
                _cloudOutputManager = new TaskResultsCollection(DllConfig.GetValueBool("CleanHybridTaskOutputZip", true), log);
            }
        }

        /// <summary>
        /// Removes from tasks every FILE or RSN: task whose host does not answer a ping well. Tasks
        /// are grouped by host, with one cached ping per host. Example: \\srv\share\m.rvt has host
        /// SRV; a failed ping, an exception, or a round trip above MaxPingTime drops every task for
        /// SRV. Targets with no host, such as local drive paths, are kept untested.
        /// </summary>
        private void pingFileOrRSBasedTasks(ICollection<Clarity.DistributedTasks.Task> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            var pingTest = tasks.Where(t => t.TargetType == "FILE" || t.AbsoluteTarget.ToUpper().StartsWith("RSN:")).ToList();
            if (pingTest.Count == 0)
            {
                return;
            }

            var serverToTasks = new Dictionary<string, List<Clarity.DistributedTasks.Task>>();
            foreach (var t in pingTest)
            {
                var uri = new Uri(t.AbsoluteTarget);
                if (string.IsNullOrEmpty(uri.DnsSafeHost) == false)
                {
                    var dns = uri.DnsSafeHost.ToUpper();
                    if (serverToTasks.ContainsKey(dns) == false)
                    {
                        serverToTasks.Add(dns, new List<Clarity.DistributedTasks.Task>());
                    }
                    serverToTasks[dns].Add(t);
                }
            }

            foreach (var pair in serverToTasks)
            {
                var hadIssue = false;
                CachedPing ping = null;
                try
                {
                    _log.Info("Testing ping time to " + pair.Key);
                    ping = CachedPing.Get(pair.Key);
                    if (_log.IsDebugEnabled == true)
                    {
                        if (ping.IsError == false)
                        {
                            _log.Debug("Ping Reply for " + pair.Key + ": " + ping.Reply.Status + ": " + ping.Reply.RoundtripTime + $"(cached: {ping.ReplyDate})");
                        }
                        if (ping.IsError == true)
                        {
                            _log.Debug("Ping Reply for " + pair.Key + " is an error: " + ping.ErrorMessage + $" (cached: {ping.ReplyDate})");
                        }
                    }

                    if (ping.IsError)
                    {
                        hadIssue = true;
                    }
                    else
                    {
                        if (ping.Reply.Status != IPStatus.Success)
                        {
                            hadIssue = true;
                            var msg = "Ping reply for " + pair.Key + " is " + ping.Reply.Status;
                            _log.Info(msg);
                        }

                        // Process calls this method only when a task configuration exists, so
                        // MaxPingTime is available here.
                        if (ping.Reply.RoundtripTime > _taskConfig.MaxPingTime)
                        {
                            hadIssue = true;
                            var msg = "Ping Time for " + pair.Key + " is " + ping.Reply.RoundtripTime + "ms - more than configured max: " + _taskConfig.MaxPingTime;
                            _log.Info(msg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    var msg = "Exception while trying to ping " + pair.Key + ": " + ex.GetType().Name + ": " + ex.Message;
                    _log.Info(msg);
                    hadIssue = true;
                }

                if (hadIssue == true)
                {
                    var msg = "Because of ping time issues, " + pair.Value.Count + " task(s) will not be claimed here.";
                    _log.Info(msg);
                    foreach (var t in pair.Value)
                    {
                        _ = tasks.Remove(t);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Example: "Alpha,Beta" becomes ALPHA and BETA. Entries are split on commas only, so
        /// spaces around them are kept. An empty setting turns preferred projects off.
        /// </summary>
        private void setupPreferred(string preferred)
        {
            _hasPreferredProjects = string.IsNullOrEmpty(preferred) ? false : true;
            if (_hasPreferredProjects == true)
            {
                _preferredProjects = new List<string>(preferred.Split(','));
                log("This server has preferred Projects: " + preferred, true);
                for (var i = 0; i < _preferredProjects.Count; i++)
                {
                    _preferredProjects[i] = _preferredProjects[i].ToUpper();
                }
                _nonPreferredWaitTime = DllConfig.GetValueInt("NonPreferredWaitTime", 30);
            }
        }

        /// <summary>
        /// Reads the DLL config values both constructors share, with the defaults shown. Dialog
        /// suppression is handed to the external application singleton.
        /// </summary>
        private void initDllConfigSettings()
        {
            ExternalApp.GetSingleton().SetSupressDialogs(DllConfig.GetValueBool("SuppressDialogs"));
            _openDetached = DllConfig.GetValueBool("OpenDetached", false);
            _uiLoading = DllConfig.GetValueBool("UILoading", false);
            _realTimeTaskLogs = DllConfig.GetValueBool("RealTimeTaskLogs", true);
            _supressErrors = DllConfig.GetValueBool("SuppressErrorsOnLoad", true);
            _killAfterModelCount = DllConfig.GetValueInt("ShutdownAfterModelCount", 0);
            _sleepTimeBetweenPulses = DllConfig.GetValueInt("SecondsBetweenCheckForTasks", 10);
            _minutesBetweenProcessorUpdate = DllConfig.GetValueInt("MinutesBetweenProcessorUpdate", 60);
            _activateDocumentsOnOpen = DllConfig.GetValueBool("ActivateDocumentsOnOpen", false);
            _maxModelOpenTime = DllConfig.GetValueInt("MaxModelOpenTimeReport", 45);
        }

        /// <summary>
        /// Cloud servers never reset tasks to new after a failed open, whatever the configuration
        /// says.
        /// </summary>
        private void InitResetTasks()
        {
            if (_taskConfig != null)
            {
                _resetToNewOnFailureToOpenEnabled = _taskConfig.ResetTaskWhenOpenFails;
                if (_isFromClarityCloud)
                {
                    _resetToNewOnFailureToOpenEnabled = false;
                }
            }
        }


        /// <summary>
        /// Two named mutexes guard the machine: a current-user one and a Global all-users one. With
        /// both settings on, nothing is checked or taken. With multiple sessions only, an existing
        /// current-user mutex shuts down; otherwise it is taken. With multiple instances only, an
        /// existing global mutex with no Revit in this session shuts down; otherwise the global
        /// mutex is taken. With neither, either mutex existing shuts down; otherwise both are
        /// taken.
        /// </summary>
        public void checkForOtherRevits()
        {
            var shouldShutdown = false;
            if (_allowMultipleHostAppSessions)
            {
                if (_allowMultipleRevitInstances)
                {
                    return;
                }
                if (MutexUtilities.DoesMutexExist("{b3dd3f41-4fe8-4e7c-bdee-9930fbb89db0}"))
                {
                    log("Revit running on the current user.", true);
                    shouldShutdown = true;
                }
            }
            else
            {
                if (_allowMultipleRevitInstances)
                {
                    if (MutexUtilities.DoesMutexExist(@"Global\{FE910E82-AFA7-4B14-AF24-C780FC6E970C}") == true &&
                    ProcessFinder.IsProcessRunningInMySession("Revit") == false)
                    {
                        log("Revit running on another user.", true);
                        shouldShutdown = true;
                    }
                }
                else
                {
                    if (MutexUtilities.DoesMutexExist("{b3dd3f41-4fe8-4e7c-bdee-9930fbb89db0}") == true ||
                        MutexUtilities.DoesMutexExist(@"Global\{FE910E82-AFA7-4B14-AF24-C780FC6E970C}") == true)
                    {
                        log("Revit running on another user or a current user.", true);
                        shouldShutdown = true;
                    }
                }
            }


            if (shouldShutdown)
            {
                log("Configuration set so that multiple Revit Task Servers are not allowed.", true);
                log("Shutting down.", true);
                System.Threading.Thread.Sleep(4000);
                shutdown();
                return;
            }

            if (_allowMultipleRevitInstances == false)
            {
                if (_allowMultipleHostAppSessions == true)
                {
                    logToJournal("Taking current user mutex!");

                    var cuMutex = checkMutex("{b3dd3f41-4fe8-4e7c-bdee-9930fbb89db0}");
                    if (cuMutex != null)
                    {
                        logToJournal("Current user mutex taken.");
                        _taskServerMutex.Add(cuMutex);
                    }
                    else
                    {
                        logToJournal("Current user mutex unavailable.");
                    }
                }
                else
                {
                    var auMutex = checkMutex(@"Global\{FE910E82-AFA7-4B14-AF24-C780FC6E970C}");
                    if (auMutex != null)
                    {
                        logToJournal("All users mutex taken.");
                        _taskServerMutex.Add(auMutex);
                    }
                    else
                    {
                        logToJournal("All users user mutex unavailable.");
                    }

                    var cuMutex = checkMutex("{b3dd3f41-4fe8-4e7c-bdee-9930fbb89db0}");
                    if (cuMutex != null)
                    {
                        logToJournal("Current user mutex taken.");
                        _taskServerMutex.Add(cuMutex);
                    }
                    else
                    {
                        logToJournal("Current user mutex unavailable.");
                    }
                }
            }
            else
            {
                var auMutex = checkMutex(@"Global\{FE910E82-AFA7-4B14-AF24-C780FC6E970C}");
                if (auMutex != null)
                {
                    logToJournal("All user mutex taken.");
                    _taskServerMutex.Add(auMutex);
                }
                else
                {
                    logToJournal("All user mutex unavailable.");
                }
            }

        }

        /// <summary>
        /// Waits up to one second for ownership. On timeout the handle is disposed and null is
        /// returned, so only owned mutexes end up in _taskServerMutex.
        /// </summary>
        private Mutex checkMutex(string name)
        {
            var mutex = name.GetMutexByName((m) => { _log.Info(m); });
            if (mutex.WaitOne(TimeSpan.FromSeconds(1), exitContext: true) == false)
            {
                mutex.Dispose();
                return null;
            }
            return mutex;
        }

        /// <summary>
        /// Sleeps one minute per error: 6 recent errors give 360 seconds.
        /// </summary>
        private void incrementalSleep(string desc, int numErrors)
        {
            var minutesToSleep = numErrors * 60;
            var msg = desc + " Sleeping for a bit: " + numErrors + " minutes...";
            log(msg, true);
            System.Threading.Thread.Sleep(minutesToSleep * 1000);
        }

        /// <summary>
        /// Example: with a 30 minute timeout, 31 idle minutes return true and log the elapsed time
        /// as days.hh:mm:ss.
        /// </summary>
        private bool timeoutCheck()
        {
            TimeSpan span = DateTime.Now - this._lastActivity;
            bool hasElapsed = span.TotalMinutes > this._timeoutMinutes;
            if (hasElapsed == true)
            {
                log("It has been " + span.ToString(@"d\.hh\:mm\:ss") + " since the last activity.", true);
            }

            return hasElapsed;
        }

        /// <summary>
        /// The task manager calls this with the id of a cancelled task.
        /// </summary>
        private void shutdownOverTask(int id)
        {
            log("Received a message about shutting down because task " + id + " is cancelled.", true);
            shutdown();
        }
        /// <summary>
        /// Shuts down the Revit session.  First, it attempts to post an ExitRevit command.  If not possible, it falls back to a Kill method.
        /// </summary>
        private void shutdown()
        {
            // Logs are flushed, and the host mutexes and the resource mutex released, before Revit
            // is asked to exit. Then the pulse loop is cancelled, the main window closed and, six
            // seconds later, the process killed, with errors at those last steps ignored.
            if (_logView != null)
            {
                _logView.SetTitle("Shutting down...");
            }

            log("Shutting down...", true);
            flushlog();
            DisposeTaskServerMutex();
            DisposeUserSpecificResourceMutex();


            // ExitRevit is posted only when the UI application allows it, followed by a
            // five-second wait; the hard shutdown below runs either way.
            RevitCommandId commandId = RevitCommandId.LookupPostableCommandId(PostableCommand.ExitRevit);
            if (_uiApp != null && _uiApp.CanPostCommand(commandId))
            {
                log("Attempting to shut down by posting an ExitRevit command...", true);
                _uiApp.PostCommand(commandId);
                System.Threading.Thread.Sleep(5000);
            }

            log("Falling back to shutting down the hard way.", true);
            var currProcess = System.Diagnostics.Process.GetCurrentProcess();
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }
            log("Shutting down process: " + currProcess.Id + ": " + currProcess.ProcessName, true);
            try
            {
                currProcess.CloseMainWindow();
            }
            catch
            {
            }
            try
            {
                System.Threading.Thread.Sleep(6000);
                currProcess.Kill();

            }
            catch
            {
            }

        }

        /// <summary>
        /// Clears the name as well, so the next task that needs a resource acquires it afresh.
        /// </summary>
        private void DisposeUserSpecificResourceMutex()
        {
            if (_resourceSharingMutex != null)
            {
                log($"Freeing resource mutex {_resourceSharingMutexName}", true);
                _resourceSharingMutexName = string.Empty;
                _resourceSharingMutex.Close();
                _resourceSharingMutex = null;
            }
        }

        /// <summary>
        /// Walks backwards so removing items keeps the remaining indexes valid, closing each
        /// handle.
        /// </summary>
        public static void DisposeTaskServerMutex()
        {
            if (_taskServerMutex != null)
            {
                for (int i = _taskServerMutex.Count - 1; i >= 0; i--)
                {
                    var item = _taskServerMutex[i];
                    item?.Close();
                    _ = _taskServerMutex.Remove(item);
                }
            }
        }

        /// <summary>
        /// Looks up a valid plugin implementation which can process the supplied task.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        private ITaskProcessor lookupProcessor(Clarity.DistributedTasks.Task t, bool returnANewCopy)
        {
            // The first loaded plugin that reports it can process the type name wins. With
            // returnANewCopy, a new instance of its type is created through the parameterless
            // constructor, which loadPluginsFromDll requires of every plugin type.
            _log.Debug("looking for a task plugin that can do: " + t.TypeName);
            foreach (var tp in _plugins)
            {
                if (tp.CanProcess(t.TypeName) == true)
                {
                    if (returnANewCopy == true)
                    {
                        return Activator.CreateInstance(tp.GetType()) as ITaskProcessor;
                    }
                    return tp;
                }
            }

            log("No processor was found that could process type: " + t.TypeName, false);
            return null;
        }

        private void logToJournal(string msg)
        {
            _app?.WriteJournalComment("Clarity: " + msg, true);
        }
        /// <summary>
        /// Every message goes to the Revit journal. With toScreen it also goes to the log view, and
        /// it goes to log4net unless a debugger is attached. Failures writing to the view or to
        /// log4net are noted in the journal instead.
        /// </summary>
        private void log(string msg, bool toScreen = true)
        {
            logToJournal(msg);

            try
            {
                if (toScreen == true && _logView != null)
                {
                    _logView.WriteLine(msg);
                }
            }
            catch (Exception ex)
            {
                logToJournal("Exception when logging to screen: " + ex.GetType()?.ToString() + " : " + ex.Message);
            }

            try
            {
                if (Debugger.IsAttached == false)
                {
                    _log.Info(msg);
                }
            }
            catch (Exception ex)
            {
                logToJournal("Exception when logging to Task logs: " + ex.GetType()?.ToString() + " : " + ex.Message);
            }

        }

        /// <summary>
        /// Buffering appenders hold lines in memory, so they are flushed before the process may be
        /// killed.
        /// </summary>
        private void flushlog()
        {
            try
            {
                log4net.Repository.ILoggerRepository repo = log4net.LogManager.GetRepository();
                foreach (log4net.Appender.IAppender appender in repo.GetAppenders())
                {
                    var buf = appender as log4net.Appender.BufferingAppenderSkeleton;
                    buf?.Flush();
                }
            }
            catch (Exception ex)
            {
                _log.Info("Unable to flush the log...", ex);
            }
        }


        /// <summary>
        /// A -RUNHIDDEN argument, in any case, gives a view with no window; otherwise a log window
        /// is used. log4net reads log4net.config from beside this assembly and reloads it when the
        /// file changes.
        /// </summary>
        private void initializeLogging()
        {
            if (isBatchMode())
            {
                _logView = new NoUILogView(_app);

            }
            else
            {
                _logWindow = new LogWindow(this);
                _logView = _logWindow;
            }


            string log4netPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "log4net.config");
            _logView?.WriteLine("Log4NetConfig: " + log4netPath);
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(log4netPath));
            _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }


        private bool isBatchMode()
        {
            String[] args = Environment.GetCommandLineArgs();
            if (args == null)
            {
                return false;
            }

            IList<string> all = new List<string>();
            foreach (string arg in args)
            {
                all.Add(arg.ToUpper());
            }

            return all.Contains("-RUNHIDDEN");
        }

        #region Updating Processor Information

        public void updateProcessorInfo(bool overrideTime = false)
        {
            if ((DateTime.Now - _lastProcessorUpdate).TotalMinutes > _minutesBetweenProcessorUpdate | overrideTime)
            {
                _log.Debug("Updating Processor Info.");
                _lastProcessorUpdate = DateTime.Now;


                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var serverVersion = version.Major + "." + version.Minor + "." + version.Build;
                var fileVersion = ServerDetails.GetUpdateVersion();
                log("Sending update version: " + fileVersion, false);
                var authToken = LoginStateFromFile.getAutodeskLoggedInToken((m) => log(m, true));

                _taskManager.Register(new TaskServerRegistrationSpecifications()
                {
                    ClarityVersion = serverVersion,
                    UpdateVersion = fileVersion,
                    CurrentUser = _app?.LoginUserName ?? authToken.LoggedInUser,
                    TokenExpiration = authToken.LastViableExpireDate
                }, _taskConfig, _processorProxy.Plugins);

            }
        }
        #endregion

        #region Automation Logic
        /// <summary>
        /// With several open documents, the last one enumerated becomes the original.
        /// </summary>
        private void captureOriginalDoc()
        {
            log("Capturing Original Document...", true);
            if (_app == null)
            {
                return;
            }
            if (_app.Documents == null)
            {
                return;
            }
            foreach (Document doc in _app.Documents)
            {
                _originalDoc = doc;
                log("Original Document: " + doc.Title, true);
            }
            if (_originalDoc != null)
            {

                _originalApp = _originalDoc.Application;
                _originalPath = _originalDoc.PathName;
            }
        }

        /// <summary>
        /// Runs each of the tasks we've been allocated.  Presently this will run sequentially.
        /// </summary>
        /// <param name="tasks"></param>
        private int runTasks(Dictionary<Clarity.DistributedTasks.Task, ITaskProcessor> taskToProcessor,
            OpenModelOption openModelOptions, List<TaskWrapper> superTasksWithChildren)
        {
            // Runs the claimed tasks one after another against one model and returns how many were
            // started. For file-scope tasks, the first task's target is retrieved and opened for
            // all of them; each task then runs through runOneTask. Afterwards, a model that was
            // not opened detached is relinquished or saved according to the results, the original
            // document is made active, and the task model is closed. Failures around the run mark
            // every task in error, except a reset request, which sends them back to new.
            var taskRan = 0;
            try
            {
                var artifactPath = string.Empty;
                Document doc = null;

                ExternalApp.ResetIssueList();
                // Security rules come from the first task's project and apply to every task run
                // here.
                var security = _securityMgr?.GetSecurityManifest("Task", taskToProcessor.First().Key.ClarityProjectId);

                SecurityManifest taskSecurity = null;
                if (security != null && string.IsNullOrEmpty(security.Name) == false)
                {
                    taskSecurity = new SecurityManifest(security);
                }

                if (taskToProcessor.First().Key.Scope == TaskManagerConsts.TaskScopeEnum.File)
                {
                    _modelOpenMetrics = new ModelOpenMetrics();
                    log("Investigating Task(s) Target: " + taskToProcessor.First().Key, true);
                    var firstTask = taskToProcessor.First().Key;
                    if (_logView != null && firstTask != null)
                    {
                        _logView.SetTitle($"Loading for Task {firstTask.Id}: {firstTask.TypeName}");
                    }

                    // The target must be retrieved before the artifact path is computed, because
                    // retrieval sets _currentTargetFile, which the artifact path reads.
                    var modelPath = retrieveTaskTarget(taskToProcessor.First().Key, openModelOptions);
                    artifactPath = getArtifactPath(taskToProcessor.First().Key, modelPath);
                    doc = loadModel(taskToProcessor, artifactPath, modelPath, openModelOptions);
                }
                else
                {
                    artifactPath = getArtifactPath(taskToProcessor.First().Key, string.Empty);
                }
                // The project artifact path is computed without a model path. Both paths are
                // trimmed of trailing whitespace.
                var projectArtifactPath = getArtifactPath(taskToProcessor.First().Key, string.Empty).TrimEnd();
                artifactPath = artifactPath.TrimEnd();
                if (doc != null)
                {
                    log("Document Workshared Status: " + doc.IsWorkshared, false);
                }
                // Only issues of severity ERROR count here. With SuppressErrorsOnLoad off, any of
                // them stops the run with a loading error; otherwise the text travels with each
                // task.
                var loadingErrors = buildLoadingErrorText(ExternalApp.GetIssues(), true);
                if (_supressErrors == false && string.IsNullOrEmpty(loadingErrors) == false)
                {

                    throw new ModelLoadException("Unable to open the Revit Model because of errors. Check the journal file: " + _app.RecordingJournalFilename, TaskErrorCodes.ClarityErrorCode.LOADING_MODEL_ERROR);
                }
                // Set when a child fails and its sequence skips on failure. The remaining children
                // of that parent are then marked skipped instead of run.
                int? parentTaskId = null;

                int taskCounter = 0;
                log($"Running {taskToProcessor.Count} Task(s)", true);
                foreach (var oneTaskToProcessor in taskToProcessor)
                {
                    TaskWrapper superTask = null;
                    if (oneTaskToProcessor.Key.ParentId != null)
                    {
                        superTask = superTasksWithChildren.FirstOrDefault(x => x.GetTask().Id == oneTaskToProcessor.Key.ParentId.Value);
                        if (superTask == null)
                        {
                            _log.Fatal("Unable to find task with children matching id: " + oneTaskToProcessor.Key.ParentId.Value);
                            return 0;
                        }

                        if (parentTaskId != null && parentTaskId == oneTaskToProcessor.Key.ParentId.Value)
                        {
                            _taskManager.SetTaskSkipped(oneTaskToProcessor.Key);
                            log("Skipping child task + " + oneTaskToProcessor.Key.ParentId, true);
                            superTask.OneTaskFinished(oneTaskToProcessor.Key);
                            superTask.CheckCompleted(_taskManager);
                            continue;

                        }
                        log("Running child task + " + oneTaskToProcessor.Key, true);
                    }

                    log($"[{taskCounter + 1}] - {oneTaskToProcessor.Key}", true);
                    taskCounter++;
                    // Both counters go up before the run, so the return value counts tasks
                    // started, not tasks that succeeded.
                    taskRan++;
                    // doc is passed by reference because a non-file task with no document switches
                    // it to the original document.
                    var didRun = runOneTask(artifactPath, projectArtifactPath, ref doc, openModelOptions,
                        loadingErrors, oneTaskToProcessor, superTask, taskSecurity);
                    if (didRun == false)
                    {
                        if (superTask != null && superTask.SkipWhenChildFails())
                        {
                            log("Child Task failed: " + oneTaskToProcessor.Key + ". All child tasks will not continue + " + oneTaskToProcessor.Key.ParentId, true);
                            parentTaskId = oneTaskToProcessor.Key.ParentId;
                            superTask.CheckCompleted(_taskManager);
                        }
                    }
                }

                try
                {
                    if (_logView != null)
                    {
                        _logView.SetTitle("Completing/Cleaning Up...");
                    }
                    if (doc != null && doc.IsValidObject)
                    {
                        if (doc.IsModifiable == true)
                        {
                            _log.Warn("The document is still modifiable after processing!");
                        }
                        // Only a model opened attached is saved or relinquished. If workshared:
                        // with at least one completed task and no sync requested, everything is
                        // relinquished twice; with none completed, once. If not workshared: a
                        // completed task plus a save or sync request saves, through SaveCloudModel
                        // for cloud models, and only when modified for local ones.
                        if (openModelOptions.DetachModel == false)
                        {
                            var tasks = taskToProcessor.Select((t) => { return t.Key; }).ToList();
                            var anyPassed = taskToProcessor.Any(t => t.Key.Status == TaskManagerConsts.TaskStatusEnum.Completed);

                            if (doc.IsWorkshared == true)
                            {
                                if (anyPassed == true)
                                {
                                    if (openModelOptions.NeedsSynchToCentral == false)
                                    {
                                        log("Relinquishing all for a non-synched task.", true);
                                        _relinquishController.RelinquishAll(doc, tasks);
                                        log("Second relinquish for good measure...", false);
                                        _relinquishController.RelinquishAll(doc, tasks);
                                    }

                                }
                                else
                                {
                                    log("No tasks successfully completed on local model. Relinquishing all", true);
                                    _relinquishController.RelinquishAll(doc, tasks);
                                }
                            }
                            else
                            {
                                if (anyPassed && (openModelOptions.NeedsSynchToCentral || openModelOptions.NeedsSave))
                                {
                                    log("We need to save the model...", true);

                                    try
                                    {
                                        if (doc.IsModelInCloud == true)
                                        {
                                            log("We need to save the cloud model (not workshared): " + doc.PathName, true);
                                            doc.SaveCloudModel();
                                        }
                                        else
                                        {
                                            if (doc.IsModified == true)
                                            {
                                                log("We need to save the model (not workshared): " + doc.PathName, true);
                                                doc.Save();
                                                log("SAVED: " + doc.PathName, true);
                                            }
                                            else
                                            {
                                                log("=> The document has not been modified. No save will be performed.", true);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log("Exception during save process for: " + doc.PathName + " Error: " + ex.GetType().Name + ": " + ex.Message, true);
                                    }
                                }
                                else
                                {
                                    log($"We don't need to save the model because: Any Passed? {anyPassed} NeedsSTC/Save: {openModelOptions.NeedsSynchToCentral}", true);
                                }
                            }
                        }

                        // The original document is made active first, since Revit cannot close the
                        // active document. The task model is then closed without saving, unless it
                        // is the original itself.
                        makeOriginalActive(doc);
                        if (doc != _originalDoc)
                        {
                            var currentUI = _uiApp?.ActiveUIDocument;
                            log("Closing the document. ", true);
                            if (currentUI != null)
                            {
                                log("Current Active Document: " + currentUI.Document.Title + " : " + currentUI.Document.PathName, true);
                            }

                            var closeSucceeded = true;
                            try
                            {
                                if (doc != null)
                                {
                                    // Close(false) discards unsaved changes; any saving has
                                    // already happened above or in runOneTask.
                                    closeSucceeded = doc.Close(false);
                                }
                                
                            }
                            catch (NullReferenceException)
                            {
                            }

                            if (closeSucceeded)
                            {
                                log("Document Closed", true);
                            }
                        }
                    }
                }
                catch (ApplicationException ex)
                {
                    _log.Error("Exception while trying to close the document! " + ex.Message);
                    doc.Application.WriteJournalComment("Exception while trying to close the document: " + ex, true);
                }
                catch (Exception ex)
                {
                    _log.Error("Exception while trying to close the document!", ex);
                    doc.Application.WriteJournalComment("Exception while trying to close the document: " + ex, true);
                }
            }
            catch (FileRetrievalException ex)
            {
                // File retrieval failures mark every task with ACCESS_TO_DATA_DENIED, adding the
                // security context and Windows user when the tray supplied a context.
                var msg = "File Retrieval Issue: " + ex.Message;
                if (_taskProcessEnvironment != null && string.IsNullOrEmpty(_taskProcessEnvironment.ProcessEnvironment.ClaritySecurityContext) == false)
                {
                    msg = $"{msg}. Launched with security context {_taskProcessEnvironment.ProcessEnvironment.ClaritySecurityContext} user {WindowsIdentity.GetCurrent().Name}";
                }
                logException(msg, ex);
                new HandleExceptionOnTasks(_taskManager) { ErrorMessage = msg, ErrorNumber = (int)TaskErrorCodes.ClarityErrorCode.ACCESS_TO_DATA_DENIED }
                .MarkAllInError(taskToProcessor, superTasksWithChildren);
            }
            catch (AccessTokenException ex)
            {
                var msg = "Access Token Issue: The BIM360 OAuth Token on the Server/Settings/OAuth page may need to be reset.";
                log("Unable process the model: " + taskToProcessor.First().Key.Target + ". A exception: " +
                    ex.GetType().Name + ": " + ex.Message + " " + ex.StackTrace, true);
                logException(msg, ex);
                new HandleExceptionOnTasks(_taskManager) { ErrorMessage = msg, ErrorNumber = (int)TaskErrorCodes.ClarityErrorCode.TASK_SERVER_BAD_BIM360_CREDENTIALS }
                .MarkAllInError(taskToProcessor, superTasksWithChildren);
            }
            catch (ResetTaskException ex)
            {
                // A reset request counts as one task run, so Process does its post-run work, and
                // the tasks go back to new instead of being marked in error.
                taskRan++;
                ResetTasks(ex.Message, taskToProcessor, superTasksWithChildren);
            }
            catch (ModelLoadException ex)
            {
                var msg = ex.Message;

                // The loading issues of every severity are appended to the message. For cloud
                // servers, each task's logs and output are collected and sent before all tasks are
                // marked in error with the exception's error code.
                var issues = buildLoadingErrorText(ExternalApp.GetIssues());
                if (issues != string.Empty)
                {
                    msg = msg + Environment.NewLine + " Loading Errors: " + Environment.NewLine + issues;
                }
                if (_cloudOutputManager != null)
                {
                    foreach (var task in taskToProcessor.Keys)
                    {
                        _cloudOutputManager?.CollectTaskOutput(getOutputCollectors(null, task, null), task.ExternalId, _artifactLocation);
                        _cloudOutputManager?.SendOutputToCloud(_taskManager, _processOutputFilesWithChunking);
                    }
                }
                logException(msg, ex);
                new HandleExceptionOnTasks(_taskManager)
                {
                    ErrorMessage = msg,
                    ErrorNumber = (int)ex.ClarityErrorCode,
                    ErrorType = Clarity.DistributedTasks.TaskService.TaskErrorType.Revit
                }.MarkAllInError(taskToProcessor, superTasksWithChildren);
            }
            catch (AggregateException ex)
            {

                string msg = "An aggregate exception was encountered while attempting to process the model: " +
                                taskToProcessor.First().Key.Target;

                log("Unexpected Aggregate exception: " + ex.Message, true);
                logException(msg, ex);
                // Every inner exception is logged. The tasks get the message with the outer
                // exception's details and error number 1.
                foreach (var x in ex.Flatten().InnerExceptions)
                {
                    log("Inner Exception: " + x.GetType().Name + ": " + x.Message, true);
                    logException(msg, x);
                }
                var tMarker = new HandleExceptionOnTasks(_taskManager);
                tMarker.ErrorMessageAppend = true;
                tMarker.ErrorMessage = msg + ". Exception: " + ex.GetType().Name + ": " + ex.Message + " " + ex.StackTrace
                    + " ---see logs for more detail.";
                tMarker.ErrorNumber = 1; // general
                tMarker.MarkAllInError(taskToProcessor, superTasksWithChildren);
            }
            catch (Exception ex)
            {
                string msg = "An exception was encountered while attempting to process the model: " +
                                taskToProcessor.First().Key.Target;

                log("Unexpected exception: " + ex.Message, true);
                logException(msg, ex);
                var tMarker = new HandleExceptionOnTasks(_taskManager);
                tMarker.ErrorMessageAppend = true;
                tMarker.ErrorMessage = msg + ". Exception: " + ex.GetType().Name + ": " + ex.Message + " " + ex.StackTrace;
                tMarker.ErrorNumber = 1; // general
                tMarker.MarkAllInError(taskToProcessor, superTasksWithChildren);
            }

            if (_logView != null)
            {
                _logView.SetTitle("");
            }

            return taskRan;
        }

        /// <summary>
        /// Returns false and does nothing when there are no tasks or resetting is off. Otherwise
        /// each task, and the parent of each child found among the wrappers, gets the message as a
        /// task log entry and is reset to new.
        /// </summary>
        private bool ResetTasks(string message,
            Dictionary<Clarity.DistributedTasks.Task, ITaskProcessor> taskToProcessor,
            List<TaskWrapper> superTasksWithChildren)
        {
            if (taskToProcessor.Count == 0)
            {
                return false;
            }

            if (_resetToNewOnFailureToOpenEnabled == false)
            {
                return false;
            }


            var sb = new StringBuilder();
            sb.AppendLine("TASKS TO RESET:");
            var index = 0;
            foreach (var pair in taskToProcessor)
            {
                sb.AppendLine($" [{index + 1}]: " + pair.Key);
                index++;
            }
            log(sb.ToString(), true);

            foreach (var pair in taskToProcessor)

            {
                log($"Resetting task {pair.Key} to NEW.", true);
                // The log entry is sent before the reset, so the reason is recorded with the task.
                _taskManager?.SendTaskLog(pair.Key.Id, new TaskEventLogEntry() { Message = message, TimeStamp = DateTime.Now }, true);
                _taskManager?.ResetTaskToNew(pair.Key);

                if (pair.Key.ParentId != null)
                {
                    var superTask = superTasksWithChildren.FirstOrDefault(x => x.GetTask().Id == pair.Key.ParentId.Value);
                    if (superTask != null)
                    {
                        log($"Resetting parent task {superTask.GetTask()} to NEW.", true);
                        _taskManager?.SendTaskLog(superTask.GetTask().Id, new TaskEventLogEntry() { Message = message, TimeStamp = DateTime.Now }, true);
                        _taskManager?.ResetTaskToNew(superTask.GetTask());
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs one claimed task on the open model and returns whether the plugin reported success.
        /// It initialises the processor with the document or an execution context, marks the task
        /// in progress and executes it. It then handles cloud output, local post task actions,
        /// uploads to the host, syncing or saving, and sequence completion, before marking the task
        /// completed or errored. Exceptions mark only this task in error and return false.
        /// </summary>
        private bool runOneTask(string artifactPath, string projectArtifactPath, ref Document doc, OpenModelOption openModelOptions, string loadErrors, KeyValuePair<Clarity.DistributedTasks.Task, ITaskProcessor> oneTaskToProcessor, TaskWrapper parentTask = null, SecurityManifest security = null)
        {
            var t = oneTaskToProcessor.Key;
            var processor = oneTaskToProcessor.Value;

            try
            {
                // When the artifact path fell back to the system temp folder, output is written
                // there; otherwise it goes to the artifact root.
                var procOutputOptions = new ProcOutputFilesSpecs(artifactPath.StartsWith(Path.GetTempPath()) ? artifactPath : _artifactLocation, _processOutputFilesWithChunking, _overrideArchiveWithHostUNC);
                if (typeof(IRevitPlugin).IsAssignableFrom(processor.GetType()))
                {
                    if (doc != null)
                    {
                        log("Initializing with Revit Document... (" + doc.PathName + ")", true);
                    }
                    else
                    {
                        log("Note: Document is NULL?", false);
                        // A task that is not file-scoped and has no document is given the original
                        // document, and the caller sees the change through ref.
                        if (t.Scope != TaskManagerConsts.TaskScopeEnum.File)
                        {
                            log("NOTE: Since it is not a file task, using the OriginalDocument as the document.", false);
                            doc = _originalDoc;
                        }
                    }
                    (processor as IRevitPlugin)?.Initialize(doc, artifactPath,
                                           new PluginExtraData(_projectFileAccessManager.GetProjectAccessorsAsDictionary(), security));
                }
                else if (typeof(IWindowsPlugIn).IsAssignableFrom(processor.GetType()))
                {
                    (processor as IWindowsPlugIn).Initialize(new ExecuteContext(artifactPath, ""),
                                           new PluginExtraData(_projectFileAccessManager.GetProjectAccessorsAsDictionary(), security));
                }
                else
                {
                    log($"Task {t} Type {processor.GetType()} is not a valid Revit or Windows Task Server Type!", true);
                    throw new ApplicationException("Task " + t + " is not a valid Revit or Windows Task Server Type!");
                }
                SyncToCentralController syncCntrl = null;
                SaveModelController saveCntrl = null;
                // Sync and save helpers exist only when requested and when the model is not
                // detached.
                if (openModelOptions.NeedsSynchToCentral && openModelOptions.DetachModel == false)
                {
                    syncCntrl = new SyncToCentralController(doc, _taskManager, log);
                }
                if (openModelOptions.NeedsSave && openModelOptions.DetachModel == false)
                {
                    saveCntrl = new SaveModelController(doc, _taskManager, log);
                }
                if (t.ParentId != null)
                {
                    log("Executing child task: " + t, true);
                }
                else
                {
                    log("Executing Task: " + t, true);
                }
                if (_logView != null)
                {
                    _logView.SetTitle($"Executing Task {t.Id}:{t.TypeName}");
                }

                t.DateStarted = DateTime.Now;
                t.FileLoadTime = openModelOptions.LoadModelTime;
                t.TaskProcessId = ProcessUtils.GetCurrentProcessId();
                // The journal file comes from the document's application, else the controlled
                // application, else the wrapper.
                t.LogFileName = (doc != null) ? doc.Application.RecordingJournalFilename : (_controlledUiApp?.ControlledApplication.RecordingJournalFilename ?? _app.RecordingJournalFilename);
                if (DllConfig.GetValueBool("EnableVerboseLoggingOfRequestApis", false) == true)
                {
                    log("EnableVerboseLoggingOfRequestApis: TRUE", true);
                    t.AddTempParam("EnableVerboseLoggingOfRequestApis", "true");
                }
                log($"Setting task {t} parameters: {Environment.NewLine} => LoadTime ({t.FileLoadTime}), {Environment.NewLine} => Revit Process ID ({t.TaskProcessId}), {Environment.NewLine} => Journal File: ({t.LogFileName})", false);
                // The parent of a child is marked in progress too, with the same load time.
                _taskManager.SetTaskInProgress(t);
                parentTask?.SetInProgress(_taskManager, t, openModelOptions.LoadModelTime);
                var task = new Telsavia.PluginAPI.Task(t, new TaskLogger(_app, _taskManager, _log, _realTimeTaskLogs));
                task.SetProjectArtifactPath(projectArtifactPath);
                if (string.IsNullOrEmpty(loadErrors) == false)
                {
                    task.AddToLog("NOTE: Errors during model load (suppressed): " + loadErrors, true);
                }
                if (t.ParentId != null)
                {
                    task.AddToLog($"Executing Child Task: {task}", true);
                }
                task.OriginalPath = _currentTargetFile;
                task.PDFDriverName = _pdfDriver;
                if (_taskProcessEnvironment != null && string.IsNullOrEmpty(_taskProcessEnvironment.ProcessEnvironment.ClarityWindowsUserSid) == false)
                {
                    task.ClarityWindowsUserSid = _taskProcessEnvironment.ProcessEnvironment.ClarityWindowsUserSid;
                }

                if (security != null && string.IsNullOrEmpty(security.UserName) == false)
                {
                    task.AddToLog($"Running as Security Context User: {security.UserName} in context {security.Name} ", true);
                }


                if (string.IsNullOrEmpty(t.Username) == false)
                {
                    task.AddToLog("Running as Task Specified Security User: " + t.Username + " ", true);
                }

                log($"Setting task PDFDriver: {_pdfDriver}", false);

                // The plugin's own return value decides success; exceptions thrown here go to the
                // handlers at the end.
                bool success = processor.Execute(task);
                task.ValidateErrors();
                log("Task: " + t + " Completed. Success: " + success, true);
                try
                {
                    if (doc != null && doc.IsValidObject && doc.IsModifiable == true)
                    {
                        log("WARNING: After running " + t.TypeName + " task: " + t.Id + " on model " + _originalDoc + ", there are still open transactions!", false);
                    }
                }
                catch (Exception ex)
                {
                    log("Checking is modified after running " + t.TypeName + " task: " + t.Id + " on model " + _originalDoc + " caught exception: " + ex.Message, false);
                }

                // Completed is set before post-processing; a failed run overwrites it with Error
                // below.
                t.Status = TaskManagerConsts.TaskStatusEnum.Completed;
                if (string.IsNullOrEmpty(loadErrors) == false)
                {
                    t.ErrorMessage = loadErrors;
                }


                // For cloud servers, output is collected and sent whether or not the task
                // succeeded.
                if (_cloudOutputManager != null)
                {
                    task.AddToLog("Collecting task output to send to Clarity Cloud", true);
                    _cloudOutputManager?.CollectTaskOutput(getOutputCollectors(doc, t, task), t.ExternalId, _artifactLocation);

                    task.AddToLog("Sending output to Clarity Cloud", true);
                    _cloudOutputManager?.SendOutputToCloud(_taskManager, _processOutputFilesWithChunking);
                    task.AddToLog("Sending output to Clarity Cloud Completed", true);
                }

                var poachResult = PoachTaskActionResults.Default();
                PostTaskActionHandler pth = null;
                
                if (success)
                {

                    log("Processing Post Task Actions: " + ((_taskConfig?.PoachPostTaskActions ?? false) ? "LOCAL TASK SERVER Processing" : "HOST Processing"), true);

                    var isTaskSequence = TaskWrapper.IsTaskSequence(parentTask);
                    if (isTaskSequence)
                    {
                        // A child's output files are added to the parent's list, each only once.
                        foreach (var fPath in t.OutputFiles)
                        {
                            if (parentTask.GetTask().OutputFiles.Contains(fPath) == false)
                            {
                                parentTask.GetTask().OutputFiles.Add(fPath);
                            }
                        }
                    }

                    if (t.HasActions == true)
                    {
                        log("Checking to see if we should poach the Post Task Action for task " + t.Id, true);
                    }
                    // Post task actions run here only when the configuration tells this server to
                    // take them over. One handler is created and reused for the parent below. In a
                    // sequence, children run their own actions only when the sequence's
                    // IndividualPostTaskActions parameter is true.
                    if (t.HasActions == true && _taskConfig != null && _taskConfig.PoachPostTaskActions == true)
                    {
                        if (pth == null)
                        {
                            pth = new PostTaskActionHandler(_taskManager, new PostTaskActionPlugins((m) => log(m, false), _assemblyResolver),
                                                                          SecurityUtils.GetSecuritySettings(security?.GetManifest(), _taskManager.FIPSEnabled),
                                                                          task.OutputFolderRoot, (m) => log(m, true),
                                _taskConfig.CheckForLockedFilesBeforePostTaskActions ? new CheckLockedFilesSettings() { WaitTimeInSeconds = _waitTimeInSecondsForPTA } : null );
                            pth.IMSLoginConfigured = _taskConfig.UseProjectWiseIMSLogin;
                        }
                        if (isTaskSequence)
                        {
                            if (parentTask.GetTask().GetTaskParamBool("IndividualPostTaskActions", false) == false)
                            {
                                log("Not considering individual post task actions for this task sequence: " + parentTask.GetTask().Id + " - task sequence definition says no.", true);
                            }
                            else
                            {
                                poachResult = poachTaskAction(pth, t);
                                TaskWrapper.SetChildPostTaskActionResults(parentTask, pth.ProcessedMove, pth.SendFilesToHost);
                            }
                        }
                        else
                        {
                            poachResult = poachTaskAction(pth, t);
                        }
                    }

                    // Files go to the host only for a standalone task that uploads files, on a
                    // non-cloud server, and not after a MOVE post task action.
                    if (task.OutputFiles != null && !isTaskSequence && task.ShouldUploadFiles && !_isFromClarityCloud)
                    {
                        if (poachResult != null && poachResult.ProcessedMove == true)
                        {
                            log("Task contained a MOVE Post Task Action.  Skipping uploads to Host...", true);
                        }
                        else
                        {
                            log("Task: " + t + " Contains " + task.OutputFiles.Count + " output file(s).", true);
                            var pf = new ProcessOutputFiles(new ProcOutputFilesTaskSpecs(task), _taskManager, procOutputOptions, log);
                            pf.processOutputFiles();
                        }
                    }

                    t.ErrorType = null;
                    // Standalone tasks sync or save at once; children wait until the whole
                    // sequence has finished.
                    if (syncCntrl != null && parentTask == null)
                    {
                        syncCntrl.Sync(new List<Clarity.DistributedTasks.Task> { t });
                    }
                    if (saveCntrl != null && parentTask == null)
                    {
                        saveCntrl.Save(new List<Clarity.DistributedTasks.Task> { t });
                    }
                    _taskManager.SetTaskCompleted(t);
                }
                else
                {
                    t.Status = TaskManagerConsts.TaskStatusEnum.Error;
                    // The log line shows the error type from before this branch sets it to Revit.
                    log("Task " + t.ErrorType + " Error: " + t + ": " + task.ErrorMessage, true);
                    t.ErrorType = Clarity.DistributedTasks.TaskService.TaskErrorType.Revit;
                    if (string.IsNullOrEmpty(t.ErrorMessage))
                    {
                        t.ErrorMessage = $"Task failed without error message.";
                    }
                    _taskManager.SetTaskInErrored(t);
                }

                // When the last child of a sequence finishes, the parent's post task actions and
                // output uploads run, unless a child did a MOVE. Then come the sync and the
                // sequence completion check.
                if (TaskWrapper.IsTaskSequence(parentTask))
                {
                    parentTask.OneTaskFinished(t);
                    var pt = parentTask.GetTask();
                    if (parentTask.AreAllChildrenFinished() == true)
                    {
                        if (parentTask.ChildPostTaskActionWasAMoveCommand == true)
                        {
                            log("One or more of the Task sequence children did a MOVE Post Task Action. No Post Task Actions for the parent can reliably be processed. Skipping PARENT post task action...", true);
                            task.AddToLog("One or more of the Task sequence children did a MOVE Post Task Action. No Post Task Actions for the parent can reliably be processed. Skipping PARENT post task action...", true);
                        }
                        else
                        {
                            if (pt.HasActions == true && _taskConfig != null && _taskConfig.PoachPostTaskActions == true)
                            {
                                if (pth == null)
                                {
                                    pth = new PostTaskActionHandler(_taskManager, new PostTaskActionPlugins((m) => log(m, false), _assemblyResolver),
                                                                          SecurityUtils.GetSecuritySettings(security?.GetManifest(), _taskManager.FIPSEnabled),
                                                                          task.OutputFolderRoot, (m) => log(m, true),
                                            _taskConfig.CheckForLockedFilesBeforePostTaskActions ? new CheckLockedFilesSettings() { WaitTimeInSeconds = _waitTimeInSecondsForPTA } : null);
                                    pth.IMSLoginConfigured = _taskConfig.UseProjectWiseIMSLogin;
                                }
                                if (pt.HasActions == true)
                                {
                                    log("Checking to see if we should poach the Post Task Action for parent task " + pt, false);
                                }
                                poachResult = poachTaskAction(pth, pt);
                            }
                            if (pt.OutputFiles != null)
                            {
                                // On cloud servers the MOVE check does not apply, and parent
                                // outputs are always processed.
                                if (poachResult != null && poachResult.ProcessedMove == true && !_isFromClarityCloud)
                                {
                                    log("Parent Task Sequence task contained a MOVE Post Task Action.  Skipping PARENT uploads to Host...", true);
                                    task.AddToLog("Parent Task Sequence task contained a MOVE Post Task Action.  Skipping PARENT uploads to Host...", true);
                                }
                                else
                                {
                                    log("Parent Task: " + pt + " Contains " + pt.OutputFiles.Count + " output file(s).", true);
                                    var pf = new ProcessOutputFiles(new ProcOutputFilesTaskSpecs(pt), _taskManager, procOutputOptions, log);
                                    pf.processOutputFiles();
                                }
                            }
                        }

                        // The sequence's sync runs once, after the last child, with that child's
                        // task.
                        if (syncCntrl != null)
                        {
                            syncCntrl.Sync(new List<Clarity.DistributedTasks.Task> { t });
                        }
                        if (saveCntrl != null && parentTask == null)
                        {
                            saveCntrl.Save(new List<Clarity.DistributedTasks.Task> { t });
                        }

                        log("Check task sequence completed", true);
                        parentTask.CheckCompleted(_taskManager);
                    }
                }

                // With real-time logs off, the task's collected log entries are sent in one batch
                // at the end.
                if (_realTimeTaskLogs == false)
                {
                    sendTaskLogs(task);
                }

                return success;
            }
            catch (FileUploadException ex)
            {
                // Upload failures use a fixed error code and the Revit error type. Application
                // exceptions use the Revit type and their message. Any other exception uses the
                // System type, puts its stack trace in the message, and is logged at error level.
                if (_cloudOutputManager != null)
                {
                    log("In File Upload Exception: Collecting task output to send to Cloud", true);
                    _cloudOutputManager?.CollectTaskOutput(getOutputCollectors(doc, t, null), t.ExternalId, _artifactLocation);

                    _cloudOutputManager?.SendOutputToCloud(_taskManager, _processOutputFilesWithChunking);
                }

                t.Status = TaskManagerConsts.TaskStatusEnum.Error;
                t.ErrorMessage = ex.Message;
                t.ErrorNumber = (int)TaskErrorCodes.ClarityErrorCode.RESERVED_FOR_FUTURE_USE_007;
                log("EXCEPTION in Task: " + t, true);
                logException("EXCEPTION in Task: " + t, ex);
                t.ErrorType = Clarity.DistributedTasks.TaskService.TaskErrorType.Revit;
                _taskManager.SetTaskInErrored(t);
                parentTask?.OneTaskFinished(t);
                return false;
            }
            catch (ApplicationException ex)
            {
                if (_cloudOutputManager != null)
                {
                    log("In Application Exception: Collecting task output to send to Cloud", true);
                    _cloudOutputManager?.CollectTaskOutput(getOutputCollectors(doc, t, null), t.ExternalId, _artifactLocation);

                    _cloudOutputManager?.SendOutputToCloud(_taskManager, _processOutputFilesWithChunking);
                }

                t.Status = TaskManagerConsts.TaskStatusEnum.Error;
                t.ErrorMessage = ex.Message;

                log("EXCEPTION in Task: " + t, true);
                logException("EXCEPTION in Task: " + t, ex);
                t.ErrorType = Clarity.DistributedTasks.TaskService.TaskErrorType.Revit;
                _taskManager.SetTaskInErrored(t);
                parentTask?.OneTaskFinished(t);
                return false;
            }
            catch (Exception ex)
            {
                if (_cloudOutputManager != null)
                {
                    log("In Exception: Collecting task output to send to Cloud", true);
                    _cloudOutputManager?.CollectTaskOutput(getOutputCollectors(doc, t, null), t.ExternalId, _artifactLocation);

                    _cloudOutputManager?.SendOutputToCloud(_taskManager, _processOutputFilesWithChunking);
                }

                t.Status = TaskManagerConsts.TaskStatusEnum.Error;
                t.ErrorMessage = ex.Message + " Developer Info: " + ex.StackTrace;
                log("EXCEPTION in Task: " + t, true);
                logException("EXCEPTION in Task: " + t, ex, false);
                t.ErrorType = Clarity.DistributedTasks.TaskService.TaskErrorType.System;
                _taskManager.SetTaskInErrored(t);
                parentTask?.OneTaskFinished(t);
                return false;
            }
        }

        /// <summary>
        /// Builds the collectors for cloud output, in this order: journal, Revit, task tray and
        /// select-projects logs; the model configuration when a plugin task exists; model open
        /// metrics; deliverables when files may be uploaded; and the task output. With no plugin
        /// task, as after a load failure, uploads are allowed.
        /// </summary>
        private IList<Clarity.TaskServerCommon.Interfaces.IOutputCollector> getOutputCollectors(Document doc, Clarity.DistributedTasks.Task currentTask, Telsavia.PluginAPI.Task apiTask)
        {
            IList<Clarity.TaskServerCommon.Interfaces.IOutputCollector> outputCollectors = new List<Clarity.TaskServerCommon.Interfaces.IOutputCollector>();

            outputCollectors.Add(new GenericLogsCollector(currentTask, new CollectJournal(currentTask.LogFileName, false), log));

            outputCollectors.Add(new GenericLogsCollector(currentTask, new CollectRevit(1), log));

            outputCollectors.Add(new GenericLogsCollector(currentTask, new CollectTaskTray(1), log));

            outputCollectors.Add(new GenericLogsCollector(currentTask, new CollectSelectProjects(1), log));

            if (apiTask != null)
            {
                outputCollectors.Add(new ModelConfigDataCollector(_app.GetApp(), doc, apiTask));
            }

            outputCollectors.Add(new MetricsOutputCollector(_modelOpenMetrics, currentTask, _artifactLocation, log));

            var allowedToUploadFiles = apiTask == null || apiTask.ShouldUploadFiles == true;

            if (allowedToUploadFiles)
            {
                outputCollectors.Add(new DeliverablesCollector(currentTask, log));
            }

            outputCollectors.Add(new TaskOutputCollector(currentTask, allowedToUploadFiles));
            return outputCollectors;
        }
        /// <summary>
        /// Checks to see if there's a post task action with the task which we might wish to execute.  If we can handle the post task action, do it here. That way, the print/export/publish job would not bounce between servers.
        /// </summary>
        /// <param name="t"></param>
        private PoachTaskActionResults poachTaskAction(PostTaskActionHandler postTaskHandler, Clarity.DistributedTasks.Task currentTask)
        {
            // Runs the host's post task actions for the task here when the handler can handle
            // them. The result carries the handler's MOVE and send-to-host flags, which decide
            // whether outputs are still uploaded.
            var success = false;
            var actions = _taskManager.GetTaskPostAction(currentTask.Id);

            if (postTaskHandler.CanHandle(actions) == true)
            {
                success = postTaskHandler.Execute(currentTask, actions);

                if (success == false)
                {
                    if (postTaskHandler.SendFilesToHost)
                    {
                        log($"Task: {currentTask} failed local post task action.  Sending files to host.", true);
                    }
                    else
                    {
                        currentTask.ErrorMessage += $" Post Task Action/Delivery Failure";
                        // A failure without send-to-host appends a delivery failure note and
                        // NO_POST_TASK_ACTION to the task.
                        currentTask.ErrorNumber = (int)TaskErrorCodes.ClarityErrorCode.NO_POST_TASK_ACTION;
                        log($"Task: {currentTask} failed local post task action.  Sending files to host.", true);
                    }
                }
            }
            return new PoachTaskActionResults() { Success = success, ProcessedMove = postTaskHandler.ProcessedMove, SendFilesToHost = postTaskHandler.SendFilesToHost };
        }

        /// <summary>
        /// Failures are only logged, so a task's outcome does not depend on its logs being sent.
        /// </summary>
        private void sendTaskLogs(Telsavia.PluginAPI.Task t)
        {
            try
            {
                if (t.Logs != null && t.Logs.Count > 0)
                {
                    _log.Debug("Sending Task Log Data back for Task: " + t.Id);
                    var entries = new List<TaskEventLogEntry>();
                    foreach (var e in t.Logs)
                    {
                        entries.Add(new TaskEventLogEntry() { TimeStamp = e.TimeStamp, Message = e.Message });
                    }
                    _taskManager.SendTaskLogs(t.Id, entries);
                }
            }
            catch (Exception ex)
            {
                _log.Info("Exception attempting to send back task logs for task: " + t.Id, ex);
            }
        }


        /// <summary>
        /// A new generator is built for each call from the task and _currentTargetFile.
        /// ShortenArtifactPaths is false without a task configuration.
        /// </summary>
        private string getArtifactPath(Clarity.DistributedTasks.Task t, string modelPath)
        {
            var artifactGenerator = new ArtifactDirGenerator(_artifactLocation, _tempRevitLocation, _taskConfig?.ShortenArtifactPaths ?? false, t, log);
            return artifactGenerator.Get(_currentTargetFile, modelPath);

        }

        /// <summary>
        /// Created once per Controller. An invalid manager stops initialisation. Each accessor gets
        /// the SYSTEM server settings, then its own settings when it has server settings, with the
        /// first value winning for a repeated name, plus the verbose flag. An accessor that throws
        /// is logged and left out of the count.
        /// </summary>
        private void initializeProjectFileAccessors()
        {
            if (_projectFileAccessManager != null)
            {
                return;
            }

            _projectFileAccessManager = new ProjectFileAccessManager((m, toScreen) =>
            {
                if (toScreen)
                {
                    log(m, true);
                    return;
                }
                logToJournal(m);
            });

            if (_projectFileAccessManager.IsValid == false)
            {
                log("Project File Access or not valid!", true);
                return;
            }

            var verboseRequestApis = DllConfig.GetValueBool("EnableVerboseLoggingOfRequestApis");
            IList<SystemSetting> systemSettings = new List<SystemSetting>();
            if (_taskManager != null && _taskManager.GetSettingsMgr() != null)
            {
                systemSettings = _taskManager.GetSettingsMgr().GetServerSettings("SYSTEM", true);
            }

            var initializedCount = 0;
            var productNames = new List<string>();
            log("Initializing " + string.Join(",", _projectFileAccessManager.ProjectFileAccessors.Select(x => x.Name)) + " file accessors...", true);
            foreach (var accessor in _projectFileAccessManager.ProjectFileAccessors)
            {
                try
                {
                    IDictionary<string, string> settings = new Dictionary<string, string>();
                    foreach (var setting in systemSettings)
                    {
                        if (settings.ContainsKey(setting.Name) == false)
                        {
                            settings.Add(setting.Name, setting.Value);
                        }
                        else
                        {
                            log("Unable to add system settings key value because it is a duplicate: " + setting.Name + ", " + setting.Value, false);
                        }
                    }

                    if (accessor.HasServerSettings)
                    {
                        if (_taskManager == null)
                        {
                            log("Task Manager instance is not available for project accessor " + accessor.Name + " initialization!", true);
                            continue;
                        }

                        try
                        {
                            var accessorSettings = _taskManager.GetSettingsMgr().GetServerSettings(accessor.Name, false);
                            if (accessorSettings != null)
                            {
                                foreach (var setting in accessorSettings)
                                {
                                    if (settings.ContainsKey(setting.Name) == false)
                                    {
                                        settings.Add(setting.Name, setting.Value);
                                    }
                                    else
                                    {
                                        log("Unable to add system settings key value because it is a duplicate: " + setting.Name + ", " + setting.Value, false);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log("Non fatal exception thrown when accessing server settings for file accessors: " + ex.Message, true);
                        }

                        // The PROJECTWISE accessor alone gets check-out and IMS login settings.
                        if (accessor.Name.ToUpper() == "PROJECTWISE")
                        {
                            if (DllConfig.GetValueBool("CheckOutForExistingFiles", false))
                            {
                                settings.Add("CheckOutForExistingFiles", "true");
                            }
                            // IMS login is passed on only for interactive user sessions; otherwise
                            // it is false.
                            settings.Add("UseIMSLogin", Environment.UserInteractive ? (_taskConfig?.UseProjectWiseIMSLogin ?? false).ToString() : "false");
                        }
                    }

                    settings.Add("EnableVerboseLoggingOfRequestApis", verboseRequestApis.ToString());
                    log("Setting " + settings.Count + " file accessor settings for " + accessor.Name, false);
                    _projectFileAccessManager.initProjectFileAccessorPlugin(accessor.Name, settings, log);

                    // Accessors that need the Revit application are left out of the count when it
                    // cannot be given to them.
                    if (accessor is IProjectFileAccessorApplication appAccessor && appAccessor.InitializeApplication(_app.GetApp()) == false)
                    {
                        log("Unable to initialize Revit Application for file accessor: " + accessor.Name, false);
                        continue;
                    }

                    productNames.Add(accessor.ProductName);
                    initializedCount++;
                }
                catch (Exception ex)
                {
                    log("Unable to find settings in database for file accessor initialization: " + accessor.Name + ".  Check that the host is set up in the task tray.", false);
                    log("Stacktrace: " + ex.StackTrace, false);
                }
            }

            log("Found " + initializedCount + " file accessors : " + string.Join(", ", productNames), true);
        }

        /// <summary>
        /// Opens the model for the first claimed task and returns the document. It checks the
        /// model's build, resolves a ModelPath and picks workset options. It opens the model while
        /// timing it and measuring memory, relinquishes when the model was opened live or directly,
        /// and reports load times. Failures other than a reset request are wrapped in
        /// ModelLoadException, with an error code chosen from the message. The Desktop Connector
        /// mutex is released on every path.
        /// </summary>
        private Document loadModel(Dictionary<Clarity.DistributedTasks.Task, ITaskProcessor> taskToProcessor, string artifactPath, string modelPath, OpenModelOption modelOpened)
        {
            Document doc = null;

            var t = taskToProcessor.First().Key;
            var localCopy = false;
            try
            {
                log("Loading Document: " + modelPath, true);

                log("Artifact Path: " + artifactPath, true);

                doubleCheckBuildInfo(t, modelPath);

                // localCopy comes back true for a BIM360 live model, which then opens with
                // live-model options and with worksets from the central server's cache.
                var mp = ModelPathExtension.GetModelPath(t, modelPath, _app.VersionNumber, ref localCopy);

                if (mp == null)
                {
                    throw new ApplicationException("Unable to get model path for document!  Unknown error.");
                }

                WorkSharingUtilsExt workSharingUtils = null;
                log("ModelPath for Document: " + ModelPathUtils.ConvertModelPathToUserVisiblePath(mp), true);
                if (localCopy == true)
                {
                    log("Overriding model open options for BIM360 live document...", false);
                    TaskLogger.LogToHostAsTask(t.Id, _taskManager, "Opening as Live model");
                    // The visible form of the resolved cloud path replaces modelPath for the rest
                    // of the load.
                    modelOpened = BIM360ModelOptions.ConvertToBIM360LiveModelOpenOptions(t, modelOpened);
                    modelPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);

                    var workingWorksets = DistributedTasksFactory.GetWorksetManager(_centralServer, TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer);

                    if (workingWorksets == null)
                    {
                        throw new System.SystemException("Unable to get the WorksetManager for " + _centralServer);
                    }

                    var extId = "";
                    var taskParam = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.PROJECTEXTERNALID");
                    if (taskParam != null)
                    {
                        extId = taskParam.Value;
                    }
                    // Worksets are looked up by the project's external id and the model's file
                    // name.
                    var cachedWorksets = workingWorksets.GetWorksets(extId, Path.GetFileName(modelPath));
                    workSharingUtils = new WorkSharingUtilsExt(cachedWorksets, modelOpened.Worksets, (m) => log(m, false));

                    // Asking for specified worksets when none are cached only produces a warning,
                    // and only on non-cloud servers.
                    if ((cachedWorksets == null || cachedWorksets.Count == 0) && WorkSharingUtilsExt.HasSpecifiedWorksets(workSharingUtils.SelectedWorksets) && !_isFromClarityCloud)
                    {
                        log($"Unable to find worksets saved for task {t}. If you need use specified worksets, please run a database export to populate the data. {workSharingUtils.SelectedWorksets}");
                        _taskManager.SendTaskLog(t.Id, new TaskEventLogEntry() { Message = $"Unable to find worksets saved for the task. If you need use specified worksets, please run a database export to populate the data. {workSharingUtils.SelectedWorksets}", TimeStamp = DateTime.Now });
                    }
                }
                else
                {
                    workSharingUtils = new WorkSharingUtilsExt(mp, modelOpened.Worksets, (m) => log(m, false));
                    TaskLogger.LogToHostAsTask(t.Id, _taskManager, "Opening as a Published model");
                }

                // Audit and detach choices come from the merged open options; worksets come from
                // the utilities built above.
                var options = RevitOpenUtils.GetRevitOpenOptions(workSharingUtils, modelOpened.Audit, modelOpened.DetachModel, modelOpened.DetachDiscardWorksets);

                foreach (var s in workSharingUtils.MajorLogs)
                {
                    TaskLogger.LogToHostAsTask(t.Id, _taskManager, s);
                }

                if (_originalDoc == null)
                {
                    log("OriginalDoc is null!", false);
                }

                if (modelOpened == null)
                {
                    log("ModelOpened is null!", false);
                }

                var start = DateTime.Now;
                // Private memory is read before opening; the difference afterwards is logged in
                // bytes.
                var currentMem = -1L;
                var process = System.Diagnostics.Process.GetCurrentProcess();
                if (process != null)
                {
                    currentMem = process.PrivateMemorySize64;
                }

                try
                {
                    doc = openDocument(modelOpened, mp, options);
                }
                catch(Exception ex)
                {
                    log($"OPEN DOCUMENT: Exception of type {ex.GetType()} caught: {ex.Message}", true);

                    // IsRetryable also counts the failure against each task. With reset enabled
                    // and a message that ResetTaskException accepts as retryable, a reset request
                    // is thrown. Everything else is rethrown and wrapped below.
                    if (IsRetryable(ex, taskToProcessor))
                    {
                        if (_resetToNewOnFailureToOpenEnabled)
                        {
                            log($"OPEN DOCUMENT: Reset tasks is enabled for Open exceptions. Exception found:  {ex.GetType()} - {ex.Message}", true);
                            if (ResetTaskException.IsRetryableOpenMessage(ex.Message))
                            {
                                throw new ResetTaskException($"Exception of type {ex.GetType()} caught when opening the model: {ex.Message} on {System.Environment.MachineName} in instance ({ProcessUtils.GetCurrentProcessId()}).");
                            }
                        }
                    }

                    throw;
                }

                if (doc == null)
                {
                    throw new ApplicationException("Unable to open the Revit Model.  Unknown error.");
                }

                if (_relinquishController.HasDoc() == false)
                {
                    _relinquishController = new RelinquishController(doc, _taskManager, log);
                }

                // A model opened directly from Revit Server is not synced afterwards.
                if (modelOpened.OpenDirectly(_openDirectlyFromRevitServer, modelPath))
                {
                    modelOpened.NeedsSynchToCentral = false;
                }

                // Live and direct opens relinquish everything straight away, twice.
                if (localCopy || modelOpened.OpenDirectly(_openDirectlyFromRevitServer, modelPath))
                {
                    _relinquishController.RelinquishAll();
                    log("Second relinquish for good measure...", false);
                    _relinquishController.RelinquishAll();
                }


                process = System.Diagnostics.Process.GetCurrentProcess();
                if (process != null)
                {
                    currentMem = process.PrivateMemorySize64 - currentMem;
                    log("FYI: Change in memory usage during load: " + currentMem.ToString("N"), true);
                }

                // Logs how the worksets were requested and which user worksets ended up open.
                RevitOpenWorksets.PrintWorksets(doc, workSharingUtils.WorksetOpenType, (m) => log(m));

                // Load times are reported only when all worksets were opened. A live model opened
                // with specified worksets is checked for differences instead.
                if (workSharingUtils.WorksetOpenType == RevitOpenWorksets.WorksetTypeToOpen.OPEN_ALL)
                {
                    modelOpened.LoadModelTime = sendLoadModelTimesToServer(t, modelPath, start, currentMem);
                }
                else if (localCopy && workSharingUtils.WorksetOpenType == RevitOpenWorksets.WorksetTypeToOpen.OPEN_SPECIFIED_WORKSETS)
                {
                    RevitOpenUtils.CheckIfActualWorksetsDifferent(doc, workSharingUtils, m => log(m, false));
                }
                if (doc.IsLinked == true)
                {
                    log("WARNING: the document is a linked model!");
                }
                RevitLinks.OutputLinkDetails(doc, log);
                return doc;
            }
            catch (ResetTaskException)
            {
                // Passed on unwrapped, so runTasks resets the tasks instead of marking them in
                // error.
                throw;
            }
            catch (Exception ex)
            {
                var msg = "";
                // The default code is NOT_A_VALID_FILE. A message about a cloud model saved in
                // another release gives INCORRECT_REVIT_VERSION, with a hint naming the project's
                // Revit version. A cloud path failure gives NO_BIM360_USER_LOGIN when Revit has no
                // login, else BAD_TARGET_IN_TASK.
                var code = TaskErrorCodes.ClarityErrorCode.NOT_A_VALID_FILE;
                if (ex.Message.Contains("cloud model is not saved in current release of Revit"))
                {
                    code = TaskErrorCodes.ClarityErrorCode.INCORRECT_REVIT_VERSION;
                    msg = "\n  ↳ This Clarity project is setup to use Revit version '" + t.ProjectSystem + "'. \n  ↳ If this is not correct, it can be changed on the Project Home - Edit Project - Project Type page.";
                }
                else if (ex.Message.Contains("Exception getting cloud path from BIM360"))
                {
                    if (string.IsNullOrEmpty(this._app.LoginUserId))
                    {
                        code = TaskErrorCodes.ClarityErrorCode.NO_BIM360_USER_LOGIN;
                        msg = "\n  ↳ An exception occurred while loading the cloud model: " + modelPath + ". \n  ↳ No BIM360 user is logged into Revit.";
                    }
                    else
                    {
                        code = TaskErrorCodes.ClarityErrorCode.BAD_TARGET_IN_TASK;
                        msg = ex.Message.Contains("central model is missing") ?
                            "\n  ↳ An exception occurred while loading the cloud model: " + modelPath + ".\n  ↳ Please verify that the correct target is specified in the task and that a user " + this._app.LoginUserName + "/" + _app.LoginUserId + " has access to the live model." :
                            "\n  ↳ An exception occurred while loading the cloud model: " + modelPath + ".\n  ↳ Please verify that a user " + this._app.LoginUserName + "/" + _app.LoginUserId + " has access to the live model.";
                    }
                }

                log("An exception occurred while loading the model: " + modelPath, true);
                log("Exception: " + ex.GetType().Name + ": " + ex.Message, false);

                if (doc != null)
                {
                    if (localCopy || modelOpened.OpenDirectly(_openDirectlyFromRevitServer, modelPath))
                    {
                        _relinquishController.RelinquishAll();
                    }
                }

                throw new ModelLoadException("Unable to open the Revit Model. " + ex.Message + " " + msg, code, default, ex);
            }
            finally
            {
                // Released whether or not the open worked.
                _desktopConnectorManager?.releaseMutex();
            }
        }


        /// <summary>
        /// Activated opening is used when ActivateDocumentsOnOpen or the task option asks for it,
        /// through a UIApplication built from the original document's application or the current
        /// one. Otherwise the document opens in the background. Within each, the detached and
        /// normal branches differ only in the line they log, since detaching comes from the open
        /// options.
        /// </summary>
        private Document openDocument(OpenModelOption modelOpened, ModelPath mp, OpenOptions options)
        {
            Document doc = null;
            if (_activateDocumentsOnOpen || modelOpened.ActivateView)
            {
                log("Opening UI", false);
                UIApplication uiApp = null;
                if (_originalDoc != null)
                {
                    uiApp = new UIApplication(_originalDoc.Application);
                }
                else
                {
                    if (Application == null)
                    {
                        throw new ApplicationException("We do not have the proper Revit Application Initialized?");
                    }
                    uiApp = new UIApplication(Application);
                }

                if (_openDetached && modelOpened.DetachModel)
                {
                    log("Opening Detached (" + options.DetachFromCentralOption + ") with activate document...", false);

                    doc = openAndActivateDocument(uiApp, mp, options, (msg) => log(msg, true));
                }
                else
                {
                    log("Opening normal (" + options.DetachFromCentralOption + ") with activate document...", false);
                    doc = openAndActivateDocument(uiApp, mp, options, (msg) => log(msg, true));

                }
            }
            else
            {
                if (_openDetached && modelOpened.DetachModel)
                {
                    log("Opening Detached: " + options.DetachFromCentralOption, false);
                    doc = _app.OpenDocumentFile(mp, options);
                }
                else
                {
                    log("Opening Normal", false);
                    doc = _app.OpenDocumentFile(mp, options);
                }
            }
            return doc;
        }

        /// <summary>
        /// One cloud-open callback is created on first use and reused for every later open.
        /// </summary>
        internal Document openAndActivateDocument(UIApplication uiApp, ModelPath mp, OpenOptions options, Action<string> logFunction)
        {
            if (uiApp == null)
            {
                throw new ApplicationException("Unable to open document.  No UiApp!");
            }
            if (mp == null)
            {
                throw new ApplicationException("Unable to open document.  No Model Path!");
            }

            if (_openFromCloudCallback == null)
            {
                _openFromCloudCallback = new OpenFromCloudCallback(logFunction);
            }
            // The document is taken from the UIDocument that opening and activating returns.
            return uiApp.OpenAndActivateDocument(mp, options, false, _openFromCloudCallback).Document;
        }
        private int sendLoadModelTimesToServer(Clarity.DistributedTasks.Task t, string modelPath, DateTime start, long memoryUsed)
        {
            int longSeconds;
            string originalPath = t.AbsoluteTarget;
            if (t.TargetType == "REVITSERVER")
            {
                var externalId = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                if (externalId != null)
                {
                    originalPath = externalId.Value;
                }
            }

            if (t.TargetType.StartsWith("BIM360"))
            {
                var absolutePath = t.Target;
                if (Path.IsPathRooted(absolutePath))
                {
                    originalPath = absolutePath;
                }
                else
                {
                    var name = t.GetTaskParam("CLARITY.SKYSCRAPERPROJECTNAME", "");
                    if (string.IsNullOrEmpty(name))
                    {
                        log("SkyscraperProjectName parameter is empty, sending clarity project", false);
                        name = t.Project;
                    }
                    originalPath = "BIM 360://" +
                            name + "/" + Path.GetFileName(absolutePath);
                    // With SendBIM360ModelIdentMethod set to CLD, the identifier the task derives
                    // from that path is sent instead.
                    if (_taskConfig?.SendBIM360ModelIdentMethod == "CLD")
                    {
                        var ident = new Telsavia.PluginAPI.Task(t).GetModelIdentFromTask(originalPath);
                        log("Swap Model Identifier to: " + ident, false);
                        originalPath = ident;
                    }
                }
            }
            var time = DateTime.Now - start;
            longSeconds = (int)time.TotalSeconds;
            // Times are reported only when the configuration asks for open times or model metrics
            // are being gathered, and not when the open took longer than MaxModelOpenTimeReport
            // minutes.
            if (_taskConfig?.SendFileOpenTimesToHost == true || _modelOpenMetrics != null)
            {
                log("Document Open Time: " + time.ToString(), true);
                if (time.TotalMinutes > _maxModelOpenTime)
                {
                    log("NOTE: time is greater than configured maximum, so we are suspicious it was due to a dialog box. Do not report.", true);
                }
                else
                {
                    var length = -1L;
                    try
                    {
                        var path = ModelPathExtension.GetResolvedLocalModelPath(t, modelPath, _app.VersionBuild);

                        log("BIM 360 Model Path Resolved " + path, false);

                        if (File.Exists(path))
                        {
                            var fi = new FileInfo(path);
                            length = fi.Length;
                            log($"BIM 360 Model Path Resolved File Size {length}", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        log("File Size Metric failure - Unable to get file size from BIM360 cached model: " + modelPath + ". Exception: " + ex.Message);
                    }

                    // File-scope metrics take the open time, the resolved file size (-1 when it
                    // cannot be found) and any modelexternalid parameter.
                    if (_modelOpenMetrics != null && t.Scope == TaskManagerConsts.TaskScopeEnum.File)
                    {
                        _modelOpenMetrics.OpenTime = (int)time.TotalSeconds;
                        _modelOpenMetrics.Size = length;
                        if (t.Parameters.FirstOrDefault(x => x.Name.ToLower() == "modelexternalid") != null)
                        {
                            _modelOpenMetrics.ExternalId = t.Parameters.FirstOrDefault(x => x.Name.ToLower() == "modelexternalid").Value;
                        }
                    }

                    if (t.TargetType == "PROJECTWISE")
                    {
                        var extId = "";
                        var taskParam = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.PROJECTEXTERNALID");
                        if (taskParam != null)
                        {
                            extId = taskParam.Value;
                        }

                        var projectWise = ProjectWiseServerUtils.getDataForProjectwiseConnection(t.Project, extId, t.Server, t.ProjectExternalDatasource,
                                        (msg) => log(msg, false));
                        var server = "PROJECTWISE_SERVER";
                        var project = t.Project;
                        if (string.IsNullOrEmpty(projectWise.PlatFormProjectId) == false)
                        {
                            server = projectWise.PlatFormProjectId.Split(':')[0];
                        }

                        var pwOriginalPath = $"PROJECTWISE://{server}:{project}{t.AbsoluteTarget}";

                        sendTimeToHost(pwOriginalPath, modelPath, start, time, length, memoryUsed, t.ClarityProjectId);
                    }
                    else
                    {
                        sendTimeToHost(originalPath, modelPath, start, time, length, memoryUsed, t.ClarityProjectId);

                    }
                }


            }
            return longSeconds;
        }

        /// <summary>
        /// Messages about a cloud model from another release, a missing central model or a later
        /// version are never retried. Without tasks, the answer is yes. Otherwise, any task the
        /// host has retried four or more times ends the check with no. Each task checked before
        /// that has its in-process count raised by one, which Process uses to skip tasks after
        /// repeated failures.
        /// </summary>
        private bool IsRetryable(Exception iEx, Dictionary<Clarity.DistributedTasks.Task, ITaskProcessor> taskToProcessor = null)
        {
            const int openFailureMaxRetryAttempts = 4;

            // If the error is due to being in the cloud model without a proper BIM360 link... retrying would be useless
            if (iEx.Message.Contains("cloud model is not saved in current release of Revit"))
            {
                return false;
            }

            if (iEx.Message.ToLower().Contains("the central model is missing"))
            {
                return false;
            }

            if (iEx.Message.ToLower().Contains("was saved by a later version"))
            {
                return false;
            }

            if(taskToProcessor == null)
            {
                return true;
            }

            foreach(var pair in taskToProcessor)
            {
                // if we've been retried on too many other occasions...
                if (pair.Key.RetryCount >= openFailureMaxRetryAttempts)
                {
                    log($"Task {pair.Key} has exceeded the maximumum number of retries: {openFailureMaxRetryAttempts}", true);
                    _taskManager.SendTaskLog(pair.Key.Id, new TaskEventLogEntry() { Message = $"Task {pair.Key} has exceeded the maximumum number of retries: {openFailureMaxRetryAttempts}. Error type: {iEx.Message}", TimeStamp = DateTime.Now }, true);
                    return false;
                }

                if (_inProcRetryCounter.Any(x => x.Key == pair.Key.Id))
                {
                    _inProcRetryCounter[pair.Key.Id]++;
                }
                else
                {
                    _inProcRetryCounter.Add(pair.Key.Id, 1);
                }
            }
            return true;
        }

        private void doubleCheckBuildInfo(Clarity.DistributedTasks.Task t, string modelPath)
        {
            try
            {
                if (modelPath.ToUpper().Contains("BIM360://"))
                {
                    return;
                }
                var basics = BasicFileInfo.Extract(modelPath);

                var buildComparison = RevitFile.CompareBuilds(_app.VersionBuild, basics.SavedInVersion());

                log("Build Comparison: " + buildComparison + ": App: " + _app.VersionBuild + " File: " + basics.SavedInVersion(), true);
                if (buildComparison == RevitFile.BuildComparisonEnum.Older)
                {
                    var msg = "NOTE: The model is from a later build of Revit than the task server. Task Server: " + _app.VersionBuild + " Model: " + basics.GetDocumentVersion().ToString();
                    log(msg, true);
                    _taskManager.SendTaskLog(t.Id, new TaskEventLogEntry() { Message = msg, TimeStamp = DateTime.Now }, true);
                }
            }
            catch (Exception ex)
            {
                _app.WriteJournalComment("Exception while attempting to double check Revit Build Info: " + ex.GetType().Name + ":" + ex.Message, false);
            }

        }
        /// <summary>
        /// Needs a task manager that accepts local model information; otherwise only a note is
        /// logged. Memory is reported as a second measurement only when it grew during the load.
        /// </summary>
        private void sendTimeToHost(string modelId, string path, DateTime start, TimeSpan span, long length, long memoryUsed, string clarityProjectId)
        {
            log("Sending performance info on model: " + modelId, false);
            if ((_taskManager is ILocalModelInfoTaskManager) == false)
            {
                log("NOTE: Unable to send metrics for open info with this ILocalModelInfoTaskManager", false);
            }
            (_taskManager as ILocalModelInfoTaskManager)?.SendModelPerformance(modelId,
                "TaskServer", _app.VersionNumber + "." + _app.VersionBuild, "Open",
                _app.CurrentRevitServerAccelerator, span, start, length, clarityProjectId);

            if (memoryUsed > 0)
            {
                // Bytes to megabytes: 524,288,000 bytes give 500.
                var mbMemory = memoryUsed / (float)(1024 * 1024);
                (_taskManager as ILocalModelInfoTaskManager)?.SendModelPerformance(modelId,
                                "TaskServer", _app.VersionNumber + "." + _app.VersionBuild, "Memory Consumed",
                                _app.CurrentRevitServerAccelerator, mbMemory, start, length, clarityProjectId);
            }
        }

        /// <summary>
        /// Counts issues by document, severity and description. When there are more than five
        /// issues in total, the details are only logged and a summary is returned: seven issues of
        /// two kinds give "There were 2 kinds ...". A call with just the list binds to this
        /// overload rather than to the one with an optional flag.
        /// </summary>
        private string buildLoadingErrorText(IList<RevitFailureIssue> issues)
        {
            if (issues == null || issues.Count == 0)
            {
                return string.Empty;
            }
            var builder = new StringBuilder();

            var counter = new Dictionary<string, int>();
            foreach (var i in issues)
            {
                var key = i.DocumentName + ": " + i.Severity + ": " + i.Description;
                if (counter.ContainsKey(key))
                {
                    counter[key]++;
                }
                else
                {
                    counter.Add(key, 1);
                }
            }

            foreach (var kv in counter)
            {
                builder.AppendLine(kv.Key + " (Count: " + kv.Value + ")");
            }
            if (issues.Count > 5)
            {
                log(builder.ToString(), false);
                return $"There were {counter.Count} kinds of Revit Errors encountered during model open - check log";
            }

            return builder.ToString();
        }

        /// <summary>
        /// This overload keeps only ERROR issues when asked, and never summarises.
        /// </summary>
        private string buildLoadingErrorText(IList<RevitFailureIssue> issues, bool errorsOnly = false)
        {
            if (issues == null || issues.Count == 0)
            {
                return string.Empty;
            }
            var builder = new StringBuilder();

            var counter = new Dictionary<string, int>();
            foreach (var i in issues)
            {
                if (errorsOnly == true && i.Severity.ToUpper() != "ERROR")
                {
                    continue;
                }

                var key = i.DocumentName + ": " + i.Severity + ": " + i.Description;
                if (counter.ContainsKey(key))
                {
                    counter[key]++;
                }
                else
                {
                    counter.Add(key, 1);
                }
            }

            foreach (var kv in counter)
            {
                builder.AppendLine(kv.Key + " (Count: " + kv.Value + ")");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads LinkRemapInstructions.txt from beside this assembly and returns null when the file
        /// is missing or nothing matches. An instruction matches when its project is "*", the
        /// task's project, or the machine name of a UNC target, all ignoring case.
        /// </summary>
        private List<LinkRemapInstruction> lookupRemapInstructions(Clarity.DistributedTasks.Task t)
        {
            var settingFile = "LinkRemapInstructions.txt";
            var filePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), settingFile);

            if (File.Exists(filePath) == false)
            {
                return null;
            }
            var instructions = LinkRemapInstructionUtils.ReadFromFile(filePath, log);
            var replacements = new List<LinkRemapInstruction>();
            string absUncMachineName = "394839439835958498594584958498684858";


            if (instructions != null && instructions.Count > 0)
            {
                if (string.IsNullOrEmpty(t.AbsoluteTarget) == false && t.AbsoluteTarget.StartsWith(@"\\") == true)
                {
                    // Example: \\srv\share\m.rvt gives srv, the text between the leading
                    // backslashes and the next backslash.
                    var ind = t.AbsoluteTarget.IndexOf(@"\", 3);
                    absUncMachineName = t.AbsoluteTarget.Substring(2, ind - 2);
                }

                // When the target is not UNC, the machine name keeps its initial value, so only
                // "*" and project entries can match.
                replacements = instructions.Where(i => i.ProjectName == "*" || i.ProjectName.ToUpper() == t.Project.ToUpper() || i.ProjectName.ToUpper() == absUncMachineName.ToUpper()).ToList();

                if (replacements.Count > 0)
                {
                    log("There are " + replacements.Count + " link remap instructions to consider.", false);
                    return replacements;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the task's model under the temp Revit location, as Projects, then the project
        /// name, then the target, and records the copy in _currentTargetFile. Example: temp C:\T,
        /// project P and target A\m.rvt give C:\T\Projects\P\A\m.rvt. A rooted target becomes
        /// _External\ plus its file name.
        /// </summary>
        private string makeLocalCopyOfFile(Clarity.DistributedTasks.Task t)
        {
            var parentFile = t.Target;
            var targetRootPath = _tempRevitLocation;

            if (Path.IsPathRooted(parentFile))
            {
                parentFile = "_External".CombinePathWithCatch(Path.GetFileName(parentFile));
            }

            var localCopyFile = targetRootPath.CombinePathWithCatch(CLARITYPREFIX, t.Project, parentFile);
            var targetDir = Path.GetDirectoryName(localCopyFile);
            _currentTargetFile = localCopyFile;

            if (Directory.Exists(targetDir) == false)
            {
                _ = Directory.CreateDirectory(targetDir);
            }

            // A copy path equal to the source stops the method before anything is deleted.
            if (localCopyFile.ToUpper() == t.AbsoluteTarget.ToUpper())
            {
                throw new InvalidDataException("The target file has somehow the same path as the absolute target. Cannot continue! " + t.AbsoluteTarget);
            }

            try
            {
                if (File.Exists(localCopyFile))
                {
                    _ = localCopyFile.RemoveReadOnly();
                    File.Delete(localCopyFile);
                }
            }
            catch (Exception ex)
            {
                // When the old copy cannot be deleted, the new one gets the tick count in its
                // name, as m_<ticks>.rvt.
                log("Unable to delete pre-existing file: " + localCopyFile + " Exception: " + ex.GetType().Name + ":" + ex.Message, true);
                var fileName = Path.GetFileNameWithoutExtension(Path.GetFileName(localCopyFile));
                fileName = fileName + "_" + DateTime.Now.Ticks.ToString();
                localCopyFile = Path.Combine(targetDir, fileName + ".rvt");
                _currentTargetFile = localCopyFile;
            }

            log("Copying file from: " + t.AbsoluteTarget, true);
            var copyStart = DateTime.Now;
            try
            {
                ModelPath mPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(t.AbsoluteTarget);
                // Revit's CopyModel is tried first; on failure, a plain file copy is tried up to
                // three times, two seconds apart.
                _app.CopyModel(mPath, localCopyFile, true);
            }
            catch (Exception ex)
            {
                log("Error during copy of model with Application.CopyModel!" + ex.GetType().Name + ": " + ex.Message, false);
                t.AbsoluteTarget.CopyFileWithRetry(localCopyFile, 3, 2000, (msg) => { log(msg, false); });
            }

            if (File.Exists(localCopyFile) == false)
            {
                throw new ApplicationException("Unable to copy the Revit File to the local folder: " + localCopyFile + " please check logs.");
            }
            var copyTime = DateTime.Now - copyStart;
            log("Completed in: " + copyTime, true);
            var originalInfo = new FileInfo(t.AbsoluteTarget);
            var localInfo = new FileInfo(localCopyFile);
            try
            {
                // Timestamps follow the original where possible; failures to set them are ignored.
                localInfo.CreationTime = originalInfo.CreationTime;
                localInfo.LastWriteTime = originalInfo.LastWriteTime;
            }
            catch
            {
            }

            if (File.Exists(localCopyFile) == true)
            {
                _ = localCopyFile.RemoveReadOnly();
            }

            return localCopyFile;
        }

        /// <summary>
        /// Copies each relatively linked file to the same relative place beside the local copy.
        /// Example: original \\srv\p\A\m.rvt with link ..\L\l.rvt copies \\srv\p\L\l.rvt to L\l.rvt
        /// beside the local copy's folder. Links containing "://" are skipped. Copied RVT files get
        /// the remap instructions applied.
        /// </summary>
        private void makeLocalCopyOfLinks(Clarity.DistributedTasks.Task t, string mainFile, string[] links, List<LinkRemapInstruction> remapInstructions)
        {
            if (links == null || links.Length == 0)
            {
                return;
            }

            var originalDir = Path.GetDirectoryName(t.AbsoluteTarget);
            var targetDir = Path.GetDirectoryName(mainFile);

            foreach (var link in links)
            {
                var relativePath = link;
                log("Evaluating link: " + relativePath, false);
                if (link.Contains("://"))
                {
                    log("This path is likely a Revit Server or C4R reference. It is absolute, so we'll skip.", true);
                    continue;
                }

                // A rooted link is used only if the file exists and a path relative to the target
                // can be computed; otherwise it is skipped.
                if (Path.IsPathRooted(relativePath))
                {
                    try
                    {
                        log("Warning: the linked relative path specified appears to be rooted: " + relativePath, true);
                        if (File.Exists(link) == false)
                        {
                            log("  => The absolute file also appears not to exist? Skipping: " + relativePath, true);
                            continue;
                        }

                        var realRelative = Clarity.SysUtils.Utilities.GetRelativePath(t.AbsoluteTarget, link);

                        if (string.IsNullOrEmpty(realRelative) == true)
                        {
                            log(" => Unable to determine the real relative link, so we'll need to skip this...", true);
                            continue;
                        }
                        else
                        {
                            log("  => Attempting to compute and use the real relative link instead: " + realRelative, true);
                            relativePath = realRelative;
                        }
                    }
                    catch (Exception ex)
                    {
                        log(" ==> Error attempting to determine equivalent relative path of absolute path. Skipping.", true);
                        log(" Exception: " + ex.GetType().Name + ": " + ex.StackTrace, false);
                        continue;
                    }
                }

                // Both ends are resolved against their own folders, so ".." segments land in the
                // same relative place.
                var fromLink = Path.GetFullPath(originalDir.CombinePathWithCatch(relativePath));

                if (File.Exists(fromLink) == false)
                {
                    log("The linked relative file which should be: " + fromLink +
                        " does not exist. We cannot copy it.", true);
                    continue;
                }

                var toLink = Path.GetFullPath(targetDir.CombinePathWithCatch(relativePath));
                var toDir = Path.GetDirectoryName(toLink);

                if (File.Exists(toLink))
                {
                    // Guards before deleting an old copy: the destination may not equal the link
                    // text or the original target.
                    if (toLink.ToUpper() == relativePath.ToUpper())
                    {
                        throw new InvalidDataException("The new location is the same as the link file info. Not Deleting: " + toLink);
                    }

                    if (toLink.ToUpper() == t.AbsoluteTarget.ToUpper())
                    {
                        throw new InvalidDataException("The new location is the same as the original absolute target info. Not Deleting: " + toLink);
                    }

                    try
                    {
                        _ = toLink.RemoveReadOnly();
                        File.Delete(toLink);
                    }
                    catch (Exception ex)
                    {
                        log("Unable to delete the existing linked file local copy: " + toLink + " : " + ex.GetType().Name + ": " + ex.Message, true);
                        continue;
                    }
                }


                log("  Copying linked file from: " + fromLink, true);
                log("  Copying linked file to: " + toLink, true);

                if (Directory.Exists(toDir) == false)
                {
                    log(" Creating folder: " + toDir, true);
                    _ = Directory.CreateDirectory(toDir);
                }

                var copyStart = DateTime.Now;
                File.Copy(fromLink, toLink);
                var copyTime = DateTime.Now - copyStart;
                log("  Completed in: " + copyTime, true);
                _ = toLink.RemoveReadOnly();
                // Only RVT links get their own links remapped, and only when instructions exist.
                if (toLink.ToUpper().EndsWith(".RVT"))
                {
                    if (remapInstructions != null && remapInstructions.Count > 0)
                    {
                        log("Checking for links to remap...", false);
                        var deps = new RevitFileDependencies();
                        var remaps = deps.RemapLinks(toLink, remapInstructions);
                        if (remaps > 0)
                        {
                            log("Remapped " + remaps + " links", true);
                        }
                    }
                }
            }
        }

        private void determineRevitServerFileLocation()
        {
            log("Determine Revit Server File Location", true);
            _RevitServerProjectLocation = RevitServerUtils.DetermineRevitServerProjectLocation();
        }
        /// <summary>
        /// A /VIEWER command line sets REVITDEMOMODE to 1 for this process. Drives are logged with
        /// their free space. Network drives are skipped when SkipNetworkDriveQuery is set, and a
        /// network drive that is not ready is shown on screen.
        /// </summary>
        private void logEnvironment()
        {
            log("Revit Command: " + Environment.CommandLine, false);
            if (Environment.CommandLine.ToUpper().Contains("/VIEWER"))
            {
                log("REVIT IS RUNNING IN VIEWER MODE. EXPORT TASK TYPES NOT AVAILABLE.", true);
                Environment.SetEnvironmentVariable("REVITDEMOMODE", "1");
            }
            else if (Environment.GetEnvironmentVariable("REVITDEMOMODE") == "1")
            {
                log("REVIT IS RUNNING IN DEMO/VIEWER MODE. EXPORT TASK TYPES NOT AVAILABLE.", true);
            }

            try
            {
                var isElevated = UserUtils.IsCurrentUserElevated();
                log("Current User: " + WindowsIdentity.GetCurrent().Name, true);
                if (isElevated == true)
                {
                    log("Current User is Elevated.", true);
                }
            }
            catch (Exception ex)
            {
                log("Error detecting if the user is elevated: " + ex.GetType().Name + ": " + ex.Message, true);
            }

            try
            {
                log("Retrieving logical drives available:", false);
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Network)
                    {
                        if (_skipNetworkDriveQuery == false)
                        {
                            var freeSpace = "";
                            try
                            {
                                freeSpace = drive.AvailableFreeSpace.ToString("N0");

                            }
                            catch
                            {
                            }

                            if (drive.IsReady == false)
                            {
                                log(" =>" + drive.Name + " ==> NOT READY!", true);
                            }
                            else
                            {
                                log(" =>" + drive.Name + " " + drive.DriveType + (string.IsNullOrEmpty(freeSpace) ? "" : ": Free Space: " + freeSpace), false);
                            }
                        }
                    }
                    else
                    {
                        var freeSpace = "";
                        try
                        {
                            freeSpace = drive.AvailableFreeSpace.ToString("N0");
                        }
                        catch
                        {
                        }

                        log(" =>" + drive.Name + " " + drive.DriveType + (string.IsNullOrEmpty(freeSpace) ? "" : ": Free Space: " + freeSpace), true);
                    }

                }
            }
            catch (Exception ex)
            {
                log("Exception retrieving logical drives available: " + ex.GetType().Name + ": " + ex.Message, false);
            }
        }
        /// <summary>
        /// The temp folder starts as TempRevitFiles from the DLL config, is replaced by the task
        /// configuration's TempFileLocation, then gets a User folder on multi-session servers and
        /// an Instance folder when an instance number parses. Example: user DOMAIN\name gives
        /// UserDOMAIN\name, a nested folder, and instance 2 adds Instance2. Failures are logged and
        /// rethrown.
        /// </summary>
        private void initializeFileLocations()
        {
            try
            {
                determineRevitServerFileLocation();
                _tempRevitLocation = DllConfig.GetValue("TempRevitFiles", Path.GetTempPath().CombinePathWithCatch(@"Revit Server\Projects"));
                if (_taskConfig != null)
                {
                    _tempRevitLocation = _taskConfig.TempFileLocation;
                }
                if (_allowMultipleHostAppSessions == true)
                {
                    // WindowsIdentity's name includes the domain and a backslash, so this adds two
                    // folder levels.
                    _tempRevitLocation = _tempRevitLocation.CombinePathWithCatch("User" + WindowsIdentity.GetCurrent().Name);
                    log("Because multiple user sessons can run tasks we are changing the temp Revit path to: " + _tempRevitLocation, false);
                }
                var instanceNum = Environment.GetEnvironmentVariable("CLARITYTASKINSTANCE");
                if (_taskProcessEnvironment != null && string.IsNullOrEmpty(_taskProcessEnvironment.ProcessEnvironment.ClarityTaskInstance) == false)
                {
                    instanceNum = _taskProcessEnvironment.ProcessEnvironment.ClarityTaskInstance;
                }
                if (string.IsNullOrEmpty(instanceNum) == false && int.TryParse(instanceNum, out int i))
                {
                    _tempRevitLocation = _tempRevitLocation.CombinePathWithCatch("Instance" + i);
                    log("Because this is Revit instance #" + instanceNum + " we are changing the temp Revit path to: " + _tempRevitLocation, false);
                }

                if (_taskConfig != null)
                {
                    _overrideArchiveWithHostUNC = _taskConfig.OverrideArchiveWithHost;
                }
                log("Get artifact location for " + _centralServer, true);
                // On the central server itself, the artifact root is the host's Project Artifact
                // Path. Elsewhere it comes from configuration, optionally replaced by the host's
                // path when that path is UNC, and only without that override does it get user and
                // instance folders.
                if (HostUtility.IshostNameCurrentMachine(_centralServer))
                {
                    log("Retrieving Artifact Path from the current machine (Server)...", false);
                    _artifactLocation = _taskManager.GetSettingsMgr().LookupServerSetting("Project Artifact Path");
                }
                else
                {
                    log("Not running on the central server, so we will use the configuration path", true);
                    _artifactLocation = DllConfig.GetValue("ArtifactLocation", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).CombinePathWithCatch(@"VelbeDor Technologies\Clarity Central Administrator\RevitArtifacts\Projects"));
                    if (_taskConfig != null)
                    {
                        _artifactLocation = _taskConfig.ArtifactFileLocation;
                    }

                    if (_overrideArchiveWithHostUNC == true)
                    {
                        log("Retrieving Artifact Path from the current machine (Server)...", false);
                        var hostArchiveLocation = _artifactLocation;
                        // The configured location is kept aside so a non-UNC host path can be
                        // dropped in favour of it.
                        _artifactLocation = _taskManager.GetSettingsMgr().LookupServerSetting("Project Artifact Path");

                        if (_overrideArchiveWithHostUNC == true && _artifactLocation.IsUnc() == false)
                        {
                            log($"Artifact location {_artifactLocation} set on the Host can not be used to override because it is not a UNC path.");
                            _overrideArchiveWithHostUNC = false;
                            _artifactLocation = hostArchiveLocation;
                        }

                    }
                    else
                    {
                        if (_allowMultipleHostAppSessions == true)
                        {
                            _artifactLocation = _artifactLocation.CombinePathWithCatch("User" + WindowsIdentity.GetCurrent().Name);
                            log("Because multiple user sessons can run tasks we are changing the artifact path to: " + _tempRevitLocation, false);
                        }
                        if (string.IsNullOrEmpty(instanceNum) == false && int.TryParse(instanceNum, out int ii))
                        {
                            _artifactLocation = _artifactLocation.CombinePathWithCatch("Instance" + ii);
                            log("Because this is Revit instance #" + instanceNum + " we are changing the artifact path to: " + _artifactLocation, false);
                        }
                    }

                }
                log("create temp revit folders", true);
                // Folders that cannot be created fall back to ClarityRevit and ClarityArtifacts
                // under the system temp path.
                if (_tempRevitLocation.ExistsOrCreateFolder() == false)
                {
                    _tempRevitLocation = Path.GetTempPath().CombinePathWithCatch("ClarityRevit");
                    _ = _tempRevitLocation.ExistsOrCreateFolder();
                }
                if (_artifactLocation.ExistsOrCreateFolder() == false)
                {
                    _artifactLocation = Path.GetTempPath().CombinePathWithCatch("ClarityArtifacts");
                    _ = _artifactLocation.ExistsOrCreateFolder();
                }
                log("Temporary Revit File Location: " + _tempRevitLocation, false);
                log("Artifact File Location: " + _artifactLocation, true);

                _desktopConnectorManager?.TestConnection(true);
            }
            catch (Exception ex)
            {
                log("ERROR while initializing application: " + ex.GetType().Name + ": " + ex.Message, true);
                throw;
            }
        }


        /// <summary>
        /// Joins a folder with the file name of the given model path.
        /// </summary>
        private string getLinkedFilePath(string originalPath, ModelPath path)
        {
            var fileName = Path.GetFileName(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
            return originalPath.CombinePathWithCatch(fileName);
        }
        /// <summary>
        /// If the document is not valid, the backup that we've saved will be evaluated to see if it can be opened.
        /// </summary>
        private void makeOriginalActive(Document currentDoc)
        {
            // Interactive controllers swap between start files: a name ending in t opens
            // C:\Temp\start1.rvt, a name ending in 1 opens C:\Temp\start.rvt, and the old original
            // is closed.
            if (_interactive == true)
            {
                var p = _originalPath;
                if (Path.GetFileNameWithoutExtension(p).EndsWith("t"))
                {
                    _originalPath = @"C:\Temp\start1.rvt";
                }
                if (Path.GetFileNameWithoutExtension(p).EndsWith("1"))
                {
                    _originalPath = @"C:\Temp\start.rvt";
                }
                var uiDoc = _uiApp.OpenAndActivateDocument(_originalPath);
                _originalDoc.Close(false);
                _originalDoc = uiDoc.Document;
                return;
            }
            if (_originalDoc == null)
            {
                _log.Error("Cannot make original document active again - it's null!");
                return;
            }
            // Nothing is done when the original is still valid and has the current document's
            // title. Otherwise the original is looked up again by path among its application's
            // documents and reopened with OpenAndActivateDocument. With no path, the elements of a
            // plan view are shown instead.
            if (_originalDoc.IsValidObject == true && _originalDoc.Title == currentDoc.Title)
            {
                return;
            }

            if (_originalApp != null)
            {
                log("looking at resetting original Document.", false);
                foreach (Document d in _originalApp.Documents)
                {
                    if (d.PathName == _originalPath)
                    {
                        _originalDoc = d;
                        break;
                    }
                }

            }
            log("Trying to make the original document active", true);
            if (string.IsNullOrEmpty(_originalPath) == false)
            {
                try
                {
                    UIApplication currentApp = new UIApplication(_originalDoc.Application);
                    if (currentApp != null)
                    {
                        currentApp.OpenAndActivateDocument(_originalPath);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    log("Unable to set original document active: " + ex.Message, true);
                }
            }
            else
            {
                try
                {
                    var originalView = getArbitraryView(_originalDoc);
                    var originalUiDoc = new UIDocument(originalView.Document);
                    // Only non-type elements visible in that view are shown.
                    var elementIds = (new FilteredElementCollector(originalUiDoc.Document, originalView.Id)).WhereElementIsNotElementType().ToElementIds();
                    originalUiDoc.ShowElements(elementIds); //must be visible to be restored the first time.
                    originalUiDoc.RefreshActiveView();
                    return;
                }
                catch (Exception exe)
                {
                    log("Unable to set original document view active: " + exe.Message, true);
                }
            }

            // If the steps above fail, a DWFX and an image of a plan view are exported to the temp
            // folder inside a transaction, which is rolled back on failure.
            using (Transaction trans = new Transaction(_originalDoc, "Export"))
            {
                _ = trans.Start();
                try
                {
                    var v = getArbitraryView(_originalDoc);
                    if (v == null)
                    {
                        throw new ApplicationException("Unable to get arbitrary view!");
                    }
                    var viewIds = new ViewSet();
                    viewIds.Insert(v);
                    var dwfxOptions = new DWFXExportOptions
                    {
                        ExportingAreas = true,
                        ExportObjectData = true,
                        ImageFormat = DWFImageFormat.Lossy,
                        ImageQuality = DWFImageQuality.Default,
                        MergedViews = true,
                        PaperFormat = ExportPaperFormat.Default,
                        PortraitLayout = false
                    };
                    _originalDoc.Export(Path.GetTempPath(), "junk.dwfx", viewIds, dwfxOptions);
                    var imageExport = new ImageExportOptions()
                    {
                        ExportRange = ExportRange.SetOfViews,
                        FilePath = Path.GetTempFileName(),
                        FitDirection = FitDirectionType.Horizontal,
                        ImageResolution = ImageResolution.DPI_300,
                        HLRandWFViewsFileType = ImageFileType.JPEGLossless,
                        ZoomType = ZoomFitType.FitToPage,
                        PixelSize = 400,
                        ShadowViewsFileType = ImageFileType.JPEGLossless,
                    };
                    imageExport.SetViewsAndSheets(new List<ElementId> { v.Id });

                    _originalDoc.ExportImage(imageExport);

                    _ = trans.Commit();
                    log("Completed making original active", true);
                }
                catch (Exception ex)
                {
                    _log.Error("Exception while trying to reset to original active model?", ex);
                    if (trans.HasStarted())
                    {
                        trans.RollBack();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first printable plan view, or null after logging.
        /// </summary>
        private View getArbitraryView(Document doc)
        {
            var viewCollector = new FilteredElementCollector(doc);
            _ = viewCollector.OfClass(typeof(View));
            var all = viewCollector.ToElements().Cast<View>().ToList();
            foreach (View a in all)
            {
                // Only plan views that can be printed qualify.
                if (a is ViewPlan && a.CanBePrinted) // no schedules, no imported cad sheets subcategories...
                {
                    return a;
                }
            }

            log("Looked for arbitrary view in " + doc.Title + " but did not find it!", true);
            return null;
        }
        #region File Retrieval

        /// <summary>
        /// Only logs; retrieval then continues with the target unchanged.
        /// </summary>
        private void fixWildcardPath(Clarity.DistributedTasks.Task t)
        {
            _log.Error("PROBLEM. Task arrived at controller with a wildcard path(" + t.Target + ").");
        }

        /// <summary>
        /// Fetches the task's model according to its target type and returns the path to open,
        /// which is also stored in _currentTargetFile. Remap instructions and the project accessor
        /// are looked up first for every type. An unknown type throws.
        /// </summary>
        private string retrieveTaskTarget(Clarity.DistributedTasks.Task t, OpenModelOption option)
        {
            if (t.Target.Contains("*"))
            {
                fixWildcardPath(t);
            }
            var remappingInstructions = lookupRemapInstructions(t);
            string file = null;
            var fileUtils = new FileAccessorUtils(_centralServer, _tempRevitLocation, _projectFileAccessManager);
            var pAccessor = fileUtils.GetProjectAccessor(t, (msg) => log(msg, false));

            if (pAccessor != null)
            {
                if (t.TargetType == "REVITSERVER" && option.DetachModel == true && _openDirectlyFromRevitServer == true)
                {
                    log($"Opening directly from {pAccessor.ProductName} : {t.Target}", true);
                }
                else
                {
                    log($"Downloading from {pAccessor.ProductName} : {t.Target}", true);
                }
            }

            switch (t.TargetType)
            {
                case "FILE":
                    {
                        // A missing file whose path starts with two separators, or whose path is
                        // not UNC, throws a retrieval error. Other missing paths are opened as
                        // they are.
                        if (File.Exists(t.AbsoluteTarget) == false)
                        {
                            if (t.AbsoluteTarget.StartsWith(Path.DirectorySeparatorChar.ToString() + Path.DirectorySeparatorChar))
                            {
                                throw new FileRetrievalException("The file did not appear to exist. Are the path and permissions correct for server: " + Environment.MachineName + " - File: " + t.AbsoluteTarget);
                            }
                            if (t.AbsoluteTarget.IsUnc() == false)
                            {
                                throw new FileRetrievalException("Did not find target file: " + t.AbsoluteTarget + " should it be a UNC path to access from " + Environment.MachineName + "?");
                            }
                            else
                            {
                                log("Target file is most likely a mapped drive : " + t.AbsoluteTarget + ". Opening directly", true);
                            }
                        }

                        BasicFileInfo fileInfo = null;
                        try
                        {
                            fileInfo = BasicFileInfo.Extract(t.AbsoluteTarget);
                        }
                        catch (Exception ex)
                        {
                            log($"NOTE: Error checking Revit Basic File Info: {ex}", true);
                        }

                        // Decides whether the model is copied locally. Copies made for a detached
                        // open bring their relative links along, and remap instructions are
                        // applied to the copy.
                        option = FileBasedModelOptions.UpdateForFileBased(t, option, fileInfo, _alwaysCopyOpenNonWorkshared, !_forDetachedOpenFromCentral);
                        if (option.NeedLocalCopy == true)
                        {
                            if (fileInfo != null && fileInfo.IsWorkshared == false)
                            {
                                log("Note: file is not workshared, so");
                            }
                            log($"We will open the model as a copy from the original location: " + t.AbsoluteTarget, false);
                            file = makeLocalCopyOfFile(t);

                            if (option.DetachModel == true)
                            {
                                var dep = new RevitFileDependencies();
                                var links = dep.GetRelativeRvtCADLinks(file, Path.GetDirectoryName(t.AbsoluteTarget));
                                if (links != null && links.Length > 0)
                                {
                                    log("Copying relative linked RVTs/DWGs:", true);
                                    try
                                    {
                                        makeLocalCopyOfLinks(t, file, links, remappingInstructions);
                                    }
                                    catch (Exception)
                                    {
                                        log("Error making local copy of relative links.", true);
                                    }
                                }
                            }

                            if (remappingInstructions != null && remappingInstructions.Count > 0)
                            {
                                log("Investigating if there are links to re-map", true);
                                var deps = new RevitFileDependencies();
                                var remaps = deps.RemapLinks(file, remappingInstructions);
                                log("There were " + remaps + " re-mapped links...", true);
                            }

                        }
                        else
                        {
                            _currentTargetFile = t.AbsoluteTarget.Replace("/", "\\");
                            log($"We will open the model {(option.DetachModel ? "detached" : "")} from the original location: " + _currentTargetFile, false);
                        }

                        if (option.DetachModel == false && fileInfo != null && fileInfo.IsWorkshared)
                        {
                            log("Will attempt to STC to this location after tasks: " + fileInfo.CentralPath, false);
                            if (string.IsNullOrEmpty(fileInfo.CentralPath) == false && File.Exists(fileInfo.CentralPath) == false)
                            {
                                log("WARNING: The central file path does not exist: " + fileInfo.CentralPath, true);
                            }
                        }
                        // FILE returns here, so the MarkForTransmit step at the end applies only
                        // to the other target types.
                        return _currentTargetFile;
                    }
                case "REVITSERVER":
                    {
                        // A Revit Server on another machine needs RetrieveFilesUsingRevitServer.
                        if (DllConfig.GetValueBool("RetrieveFilesUsingRevitServer") == false && t.Server.ToUpper() != Environment.MachineName.ToUpper())
                        {
                            throw new NotImplementedException("To retrieve Revit files from a DIFFERENT server, you must use the RetrieveFilesUsingRevitServer setting! (Task Server:" + t.Server + " / Current Machine: " + Environment.MachineName + ")");
                        }

                        var downloadData = fileUtils.GetDownloadData(t, remappingInstructions, log);
                        // The model is opened directly when the options allow it; otherwise it is
                        // downloaded, with an empty path when nothing came back.
                        if (option.OpenDirectly(_openDirectlyFromRevitServer, downloadData.FileFrom))
                        {
                            file = downloadData.FileFrom;
                        }
                        else
                        {
                            var files = pAccessor?.Download(downloadData);
                            file = (files != null && files.Count > 0) ? files.First : "";
                        }
                        _currentTargetFile = file;
                        break;
                    }
                case "SKYSCRAPER":
                case "BIM360DOCS":
                case "BIM360":
                    {
                        // A Revit session without a BIM360 login tries to log in; a failure is
                        // only logged.
                        if (t.TargetType == "SKYSCRAPER" || BIM360Utils.SupportsBIM360Open(t, _app.VersionNumber))
                        {
                            if (string.IsNullOrEmpty(this._app.LoginUserId) && BIM360Login.Login(m => log(m, false)) == false)
                            {
                                log("Cannot reach models: The Revit session is not logged in to BIM360 on task server " + Environment.MachineName);
                            }
                        }

                        // With a Desktop Connector manager, the connector is prepared. When
                        // delegated project selection is configured and possible, the task's hub
                        // and project are selected if needed.
                        if (_desktopConnectorManager != null)
                        {
                            if(_desktopConnectorManager.PrepareToOpenDocument() == false)
                            {
                                log("Unable to launch a valid desktop connector instance for " + WindowsIdentity.GetCurrent().Name + ". BIM360 links might not resolve correctly.", true);
                            }
                            if (_selectProjectManager == null)
                            {
                                 _selectProjectManager = AutodeskSelectProjectManager.Factory.getTaskExecuteSelectProjectMgr(true, log);
                            }
                            
                            if (_delegateDesktopConnectorSelectProjectsUI && AutodeskSelectProjectManager.CanSelectProjects((m)=>log(m, true)))
                            {
                                if (_selectProjectManager.NeedsUISelectionChanges(t.GetBIM360HubName(), t.GetBIM360ProjectName()))
                                {
                                    _log.Info("Delegate selecting project in Desktop Connector : " + t.GetBIM360HubName() + ", " + t.GetBIM360ProjectName());
                                    if (_selectProjectManager == null)
                                    {
                                        _selectProjectManager = AutodeskSelectProjectManager.Factory.getTaskExecuteSelectProjectMgr(true, (m, b) => log(m, b));
                                    }
                                    log($"Select ACC Project In Revit:  HUB={t.GetBIM360HubName()}  PROJECT={t.GetBIM360ProjectName()}.", false);
                                    
                                    if (_selectProjectManager.SelectProject(t.GetBIM360HubName(), t.GetBIM360ProjectName(), false) == false)
                                    {
                                        log($"Unable to select BIM360/ACC project {t.GetBIM360ProjectName()} needed for task to run! BIM360 files might not resolve correctly. Check that the version is supported by Clarity: {DesktopConnectorVersion.GetDesktopConnectorVersion()}!", true);
                                    }
                                }
                                else
                                {
                                    log("No need to select project in Desktop Connector for " + t.GetBIM360HubName() + ", " + t.GetBIM360ProjectName(), false);
                                }
                            }
                        }

                        var local = true;
                        // Shared or consumed files throw when the task hides them.
                        if ( t.TargetType.StartsWith("BIM360") && BIM360Utils.SupportsBIM360Open(t, _app.VersionNumber))
                        {
                            if (Clarity.BIM360Utils.Validator.ValidatePaths.IsSharedConsumed(t.AbsoluteTarget) && BIM360ModelPathUtils.HideConsumedShared(t))
                            {
                                throw new ApplicationException("Shared/Consumed files are hidden and not available for BIM360 NextGEN tasks.");
                            }

                            // A live model opens through its cloud path with forward slashes.
                            // Anything else is downloaded, and a failed download throws a
                            // retrieval error.
                            if (BIM360Utils.IsLiveModel(t, _app.VersionNumber))
                            {
                                file = t.AbsoluteTarget.Replace("\\", "/");
                                local = false;
                                logToJournal("Target live model of BIM 360/ACC file: " + file);
                            }
                        }

                        if (local == true)
                        {
                            logToJournal("Target downloaded published BIM 360/ACC file: " + t.AbsoluteTarget);
                            var files = pAccessor?.Download(fileUtils.GetDownloadData(t, remappingInstructions, log));
                            file = (files != null && files.AllFailed == false && files.Count > 0) ? files.First : "";
                            if (string.IsNullOrEmpty(file))
                            {
                                throw new FileRetrievalException("Unable to download the file from BIM360: " + t.AbsoluteTarget + "- check the BIM360 OAuth Credentials and the journal: " + _app.RecordingJournalFilename);
                            }
                        }

                        _currentTargetFile = file;

                        break;
                    }
                case "PROJECTWISE":
                    {
                        logToJournal("Target download ProjectWise Docs file: " + t.AbsoluteTarget);
                        // A PROJECTWISE download that returns nothing, fails for every file, or
                        // returns no files throws with the accessor's last error.
                        var files = pAccessor?.Download(fileUtils.GetDownloadData(t, remappingInstructions, log));
                        if (files == null)
                        {
                            log($"Returned invalid downloaded files object from ProjectWise");
                        }

                        if (files != null && files.AllFailed == true)
                        {
                            log($"All files failed to download from ProjectWise. Details: {pAccessor?.LastErrorMsg}");
                        }

                        if (files != null && files.Count == 0)
                        {
                            log($"No files downloaded from ProjectWise. Details: {pAccessor?.LastErrorMsg}");
                        }
                       
                        file = (files != null && files.AllFailed == false && files.Count > 0) ? files.First : "";
                        if (string.IsNullOrEmpty(file))
                        {
                            throw new FileRetrievalException($"Unable to download the file from ProjectWise: {t.AbsoluteTarget}. Details: {pAccessor?.LastErrorMsg} - check the journal: {_app.RecordingJournalFilename}");
                        }
                        _currentTargetFile = file;
                        break;
                    }
                default:
                    {
                        throw new ArgumentException("Unexpected that Task Target Type was: '" + t.TargetType + "'");
                    }
            }


            // MarkForTransmit in the DLL config marks the retrieved file for transmission.
            if (DllConfig.GetValueBool("MarkForTransmit", false) == true)
            {
                log("Marking for Transmit: " + file, true);
                RevitServerUtils.MarkForTransmission(file);
            }
            log("TargetFile: " + file, true);
            return file;
        }
        #endregion

        #region Assemblies

        /// <summary>
        /// Registers code-page encodings, reads the disabled tasks from the host entry matching the
        /// central server, and loads plugins from the DLLs in the plugins folder beside this
        /// assembly, which must exist. Each loaded processor's capabilities are then registered
        /// through SetupPlugins, and failures there are logged per processor.
        /// </summary>
        private void loadPlugins()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            IList<string> disabledPlugins = new List<string>();
            var taskConfig = readTaskServiceConfig();
            if (taskConfig != null)
            {
                // Without a matching host entry, nothing is disabled.
                var hostConfig = taskConfig.HostConfigs.FirstOrDefault(h => h.IsSameMachine(_centralServer, true));
                if (hostConfig == null)
                {
                    log("Odd issue: the Task Config does not appear to have an entry for this machine?", true);
                    log("No disabled plugins, etc", true);
                }
                else
                {
                    disabledPlugins = hostConfig.DisabledTasks;
                }
                _enableUpgradeTasks = taskConfig.EnableTasksWithUpgrades;
            }

            var phelper = new PluginHelper(m => _log.Info(m), _assemblyResolver);
            var pluginFolder = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "plugins");
            if (Directory.Exists(pluginFolder) == false)
            {
                throw new DirectoryNotFoundException("The plugins folder: " + pluginFolder + " was not found.");
            }

            var files = Directory.GetFiles(pluginFolder, "*.dll", SearchOption.TopDirectoryOnly);
            files = files.Where(f => !f.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (files != null && files.Length > 0)
            {
                foreach (var file in files)
                {
                    var tProcessor = loadPluginsFromDll(file);
                    if (tProcessor != null)
                    {
                        _plugins.AddRange(tProcessor);
                    }
                }
            }
            log("Total Plugins Loaded: " + _plugins.Count, true);

            log($"Operations that this server can process: ", true);
            foreach (var tp in _plugins)
            {
                // Capability lists are derived per processor with the disabled list applied.
                var plugins = PluginUtilities.GetPluginsFromTaskProc(tp, disabledPlugins, _centralServer, msg => log(msg, true));
                try
                {
                    foreach (var plugin in plugins)
                    {
                        SetupPlugins(plugin, disabledPlugins);
                    }
                }
                catch (Exception ex)
                {
                    log("Exception retrieving plugin options: " + ex.GetType().Name + ": " + ex.Message + ": " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Only a valid plugin registers, with one entry per capability. Disabled capabilities are
        /// logged and marked but not added. Capabilities for other platforms, and cloud-only ones
        /// on a non-cloud server, are not added either. The rest go into the list
        /// updateProcessorInfo sends to the host.
        /// </summary>
        internal void SetupPlugins(PlugIn plugIn, IList<string> disabledPlugins)
        {
            if (plugIn.IsValid() == true)
            {
                foreach (var capability in plugIn.Capabilities)
                {
                    var d = new Plugin(capability, plugIn.Version, plugIn.Config, plugIn.Scopes, plugIn.ConfigHeader, plugIn.HelpURL,
                                            plugIn.SupportsPostAction, plugIn.HasUserSpecificResources, plugIn.PlatformParameters,
                                            plugIn.Platforms, plugIn.Category, plugIn.DisplayName, plugIn.Extensions, plugIn.IsSecurityAware);

                    if (disabledPlugins != null && disabledPlugins.Contains(capability))
                    {
                        log("  - " + d.Type + " (DISABLED)", true);
                        d.Disabled = true;
                    }
                    else
                    {
                        log("  - " + d.Type, true);
                        if (plugIn.SupportsPlatform("revit") == false)
                        {
                            log("  - " + d.Type + " (NOT REVIT)", false);
                        }
                        else if (plugIn.IsCloudOnly && _isFromClarityCloud == false)
                        {
                            log("  - " + d.Type + " (CLOUD ONLY)", false);
                        }
                        else
                        {
                            _processorProxy.Plugins.Add(d);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Returns null when ClarityTaskService.config is missing from the configuration directory
        /// or cannot be read.
        /// </summary>
        private TaskConfiguration readTaskServiceConfig()
        {
            var configPath = Path.Combine(RevitTaskServerConsts.getConfigurationDirectory(), "ClarityTaskService.config");
            if (File.Exists(configPath) == false)
            {
                return null;
            }

            try
            {
                return TaskConfiguration.Deserialize(configPath);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// With a resolver, only DLL names it classes as plugins are loaded. A DLL with no matching
        /// types returns null.
        /// </summary>
        private ITaskProcessor[] loadPluginsFromDll(string file)
        {
            if (_assemblyResolver != null && _assemblyResolver.IsClarityPlugIn( Path.GetFileNameWithoutExtension(file).ToLower()) == false)
            {
                log("Skipping load plugins from collaborate dll: " + Path.GetFileName(file), false);
                return null;
            }

            log("Loading plugins from: " + Path.GetFileName(file), true);
            var list = new List<ITaskProcessor>();

            log("Loading DLL: " + typeof(IRevitPlugin).Assembly.GetName());

            try
            {
                var types = Assembly.LoadFile(file).GetTypes();
                if (types != null && types.Length > 0)
                {
                    foreach (var t in types)
                    {
                        // Every concrete type implementing ITaskProcessor with a public
                        // parameterless constructor gives one instance; lookupProcessor depends on
                        // that constructor.
                        if (typeof(ITaskProcessor).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                        {
                            log("Found Plugin: " + t.FullName);
                            ITaskProcessor tp = (ITaskProcessor)Activator.CreateInstance(t);
                            list.Add(tp);
                           
                        }
                    }
                }

                return list.Count == 0 ? null : list.ToArray();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Type-load failures in Azure, Microsoft or SNI DLLs are skipped quietly; others
                // are logged along with each loader exception.
                if (Path.GetFileName(file).ToLower().StartsWith("azure.") || Path.GetFileName(file).ToLower().StartsWith("microsoft.") || Path.GetFileName(file).ToLower().Contains("sqlclient.sni."))
                {
                    log("Skipping load plugins from Azure/Microsoft DLL: " + Path.GetFileName(file), false);
                    return null;
                }

                logException("ReflectionTypeLoad Exception loading plugin assembly: " + file, ex);
                if (ex.LoaderExceptions != null)
                {
                    foreach (var sub in ex.LoaderExceptions)
                    {
                        logException("Loader Exception: ", sub);
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                logException("Exception loading plugin assembly: " + file, ex);
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Does nothing without a window or when it is already visible. Otherwise the window is
        /// parented to Revit's main window when its handle is found.
        /// </summary>
        private void showLogWindow()
        {
            if (_logWindow == null)
            {
                return;
            }
            if (_logWindow.Visible == true)
            {
                return;
            }

            var handle = WindowUtils.GetMainWindowHandle();
            if (handle != IntPtr.Zero)
            {
                var owner = new WindowHandle(handle);
                _logWindow.Show(owner);
            }
            else
            {
                _logWindow.Show();
            }

        }



        /// <summary>
        /// Writes to the journal whenever the application exists. Quiet messages go to log4net at
        /// info level, others at error level. The two-argument overload is quiet.
        /// </summary>
        private void logException(string msg, Exception ex, bool quiet)
        {
            if (_app != null)
            {
                _app.WriteJournalComment("Exception: " + ex.GetType().Name + ": " + ex.Message + " --- see log for further details.", true);
                _app.WriteJournalComment("Stack Trace: " + ex.StackTrace, true);
            }

            if (quiet == true)
            {
                _log.Info(msg, ex);
            }

            if (quiet == false)
            {
                _log.Error(msg, ex);
            }
        }

        private void logException(string msg, Exception ex)
        {
            logException(msg, ex, true);
        }
        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Closes the log window and stops the pulse loop, ignoring any errors.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _logWindow?.Dispose();
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                }
            }
            catch
            {
            }
        }

        #endregion

        /// <summary>
        /// Only cloud servers re-register at once, bypassing the update interval.
        /// </summary>
        internal void RegisterWithUserName()
        {
            if (_isFromClarityCloud == false)
            {
                return;
            }
            updateProcessorInfo(true);
        }

        /// <summary>
        /// Flags that one Process cycle gathers from accepted wrappers; a new set is created each
        /// cycle.
        /// </summary>
        internal class OverridingOptions
        {
            public bool ShutDownImmediately { get; set; }
            public bool DoNotCombimeWIthOthers { get; set; }
        }
    }
}
