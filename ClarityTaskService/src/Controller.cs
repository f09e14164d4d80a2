/*
 * Drives the task tray: it loads the configuration for the current major version, builds a
 * HostController for each configured host, and opens a hub connection for hosts that support one.
 * The check-in timer calls pulse for each host, which tests the connection, makes sure Revit
 * plugins are registered, polls for tasks, filters them by configured Revit version, retry count,
 * preferred projects and ping time, and hands the rest to the RevitInstanceManager. Other timers
 * kill Revit dialogs and crash dumps, clean temp and cache folders, send or clear token and
 * low-RAM/disk alerts, clear the tray's missing-server alert, check hub connections, and run a
 * host-requested upgrade once no task is running. The constructor installs an assembly resolver
 * that prefers a Libs folder and creates the pipe server util, whose IsProcessing flag holds back
 * dialog killing. Timers run only after Start is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.ProcessUtils.Utilities;
using log4net;
using System.Security;
using System.Security.Permissions;
using Telsavia.RevitTaskPlugins;
using RestSharp.Authenticators;
using System.Linq;

using System.Xml;
using System.Threading.Tasks;
using Clarity.BIM360Utils.LoginState;
using System.Diagnostics;
using System.Timers;
using Clarity.SysUtils;
using System.ServiceModel;
using RestSharp;

namespace ClarityTaskService
{
    /// <summary>
    /// System.Timers handlers run on thread-pool threads, so _config, _configuredHosts and
    /// _hubControllers are read from several threads. Only file cleanup and the login-state re-read
    /// take locks.
    /// </summary>
    class Controller
    {
        private readonly IView _view;
        private TaskConfiguration _config;
        /// <summary>
        /// Every 15 minutes, runs Check on each hub connection; it is stopped and restarted around
        /// each run.
        /// </summary>
        private readonly System.Timers.Timer _hubConnectionTimer;
        /// <summary>
        /// Interval is PollingInterval minutes. Each tick pulses every host, and pulse itself stops
        /// this timer on entry and restarts it in finally.
        /// </summary>
        private readonly System.Timers.Timer _checkinTimer;
        /// <summary>
        /// Fires at 90% of the polling interval to kill dialogs and crash dumps and clean files. It
        /// stops itself during that work.
        /// </summary>
        private readonly System.Timers.Timer _cleanupDialogTimer;
        /// <summary>
        /// Every 10 minutes, sends or clears the BIM360 token alert on every host.
        /// </summary>
        private readonly System.Timers.Timer _bim360TokenAlertTimer;
        /// <summary>
        /// Every six minutes, clears this machine's missing-task-server alert on every host.
        /// </summary>
        private readonly System.Timers.Timer _clearAlertsTimer;
        /// <summary>
        /// Started only by a host's upgrade request. It ticks every two minutes until no task runs
        /// or the wait limit passes, then disables itself.
        /// </summary>
        private readonly System.Timers.Timer _runUpgradeTimer;
        /// <summary>
        /// Every 10 minutes, compares RAM use and temp-drive free space against fixed limits.
        /// </summary>
        private readonly System.Timers.Timer _machinePerformanceAlertTimer;
        /// <summary>
        /// Records that a low-RAM alert went out, so the clear is sent once when memory use drops
        /// back.
        /// </summary>
        private bool _hasFiredRAMAlert;
        /// <summary>
        /// Records that a low-disk alert went out, so the clear is sent once when space recovers.
        /// </summary>
        private bool _hasFiredDiskAlert;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Watches the Identity Services log file. watchLoginState replaces it each time Start
        /// runs.
        /// </summary>
        private FileSystemWatcher _bim360Watcher;
        /// <summary>
        /// Shared with ViewLogger; its IsProcessing flag gates dialog killing.
        /// </summary>
        private ClarityPipeServerUtil _pipeServerUtil;
        /// <summary>
        /// Controllers keyed by host name. initializeHosts makes it, and adds or updates an entry
        /// for each configured host.
        /// </summary>
        private Hosts _configuredHosts;
        /// <summary>
        /// Counts attempts in testInitialized to launch Revit for plugin registration. Start resets
        /// it to zero; once it passes three, the controller pauses.
        /// </summary>
        private int _launchRegisterCount;
        /// <summary>
        /// Made once, by the first initializeHosts call that has hosts.
        /// </summary>
        private RevitInstanceManager _revitInstanceManager;
        /// <summary>
        /// Rebuilt on every initializeHosts call; stays null until the first one.
        /// </summary>
        private CollectDiagnostics _collDiagnostics;
        static readonly log4net.ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        static readonly object _lockCleanup = new object();
        /// <summary>
        /// Assigned near the end of the constructor, so code that runs earlier in the constructor
        /// cannot use it.
        /// </summary>
        private readonly ViewLogger _viewLogger;
        private bool _forcedLogin = false;
        /// <summary>
        /// Shell folder identifiers read at startup when EnableExplorerLaunchBIM360Login is on.
        /// forceExplorerLoginUI does nothing unless both are non-empty.
        /// </summary>
        private string _guidThisPC = null;
        private string _guidBim360 = null;
        /// <summary>
        /// Set when the login-state read finds no session data, and cleared by pulse after each
        /// batch of polled tasks.
        /// </summary>
        private bool _needsLogin;
        /// <summary>
        /// First ProjectWise credentials any host returns. They are passed to each dialog killer
        /// through SetProjectWiseLogin.
        /// </summary>
        private ProjectwiseCreds _pwiseCreds = null;
        /// <summary>
        /// Starts at construction time, so the first cleanup that is not immediate runs no sooner
        /// than 24 hours after start.
        /// </summary>
        private DateTime _lastCleanup = DateTime.Now;
        /// <summary>
        /// Process id of the Revit launched for plugin registration, or -1 when none. pulse waits
        /// while that process is still alive.
        /// </summary>
        private int _initializingRevitId = -1;
        /// <summary>
        /// Measures how long a queued upgrade has waited for tasks. It starts after the first
        /// upgrade check and is reset when the upgrade launches or is cancelled.
        /// </summary>
        private System.Diagnostics.Stopwatch _stopwatch = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Started in the constructor with InitAndStart.
        /// </summary>
        private PerformanceCounterMgr _performanceCounterMgr = new PerformanceCounterMgr();
        private MonitorSystem _monitorSystem = new MonitorSystem();
        /// <summary>
        /// Simple assembly names, lower-case, that the resolver loads from the Libs folder. IsLib
        /// compares exact lower-case strings, so entries must stay lower-case.
        /// </summary>
        public static readonly string[] FindInLibsDirectoryFirst = new string[] 
            { "taskactionapi", 
              "eo.base",
              "eo.webengine",
              "eo.webbrowser",
              "eo.pdf",
              "spreadsheetgear",
              "interop.pxccomlib7",
              "litedb" };
        /// <summary>
        /// Set true when a hub's configuration update reloads the configuration.
        /// </summary>
        public bool NeedsUIRefresh { get; set; }
        /// <summary>
        /// Null when no pipe util exists; otherwise whether a Desktop Connector sync is in
        /// progress.
        /// </summary>
        public bool? IsInPipeProcessingForSelectUI
        {
            get
            {
                return _pipeServerUtil?.IsProcessing;
            }
        }

        public delegate void NewMessageDelegate( string NewMessage );

        /// <summary>
        /// The nearest Libs folder found by walking up from the executable's folder. It stays null
        /// if no ancestor folder has one.
        /// </summary>
        private string _libsDir;

        /// <summary>
        /// Expects a simple name that is already lower-case, e.g. "litedb", not "LiteDB".
        /// </summary>
        public static bool IsLib(string assemblyNameLC)
        {
            return FindInLibsDirectoryFirst.Contains( assemblyNameLC );
        }
        /// <summary>
        /// Walks up from the executing assembly's folder, checking each level for a "Libs"
        /// subfolder. For example, from C:\\App\\bin it tries C:\\App\\bin\\Libs, then
        /// C:\\App\\Libs, then C:\\Libs. It stops at the first hit or at the root.
        /// </summary>
        private void initializeLibsDirectory()
        {
            DirectoryInfo mydir = new DirectoryInfo( Path.GetDirectoryName( System.Reflection.Assembly.GetExecutingAssembly().Location ) );
            bool isFound = false;
            do
            {
                string fullPath = Path.Combine( mydir.FullName, "Libs" );
                _log.Info( "Looking for Libs Dir: " + fullPath );
                if ( Directory.Exists( fullPath ) ) 
                {
                    _libsDir = fullPath;
                    _log.Info( "Libs Dir: " + _libsDir );
                    isFound = true;
                }
                // The folder moves up even after a hit, but _libsDir is already fixed and the loop
                // condition then ends the walk.
                if ( mydir.Parent != null )
                {
                    mydir = mydir.Parent;
                }
                else
                {
                    break;
                }
            } while ( isFound == false );
        }

        /// <summary>
        /// Order matters here. The Libs folder and the resolver come first, so later assembly loads
        /// can resolve; initialize then loads the configuration and hosts; the timers are built
        /// from PollingInterval; and the pipe util and view logger are made before the optional
        /// service launch. Timers are created here but not started.
        /// </summary>
        public Controller( IView view )
        {
            _log.Info("**********************************************");
            _log.Info("Starting Up..." + Assembly.GetExecutingAssembly().ToString());
            _view = view;
            initializeLibsDirectory();
            // Hooked before any configuration or host code runs, so those code paths can already
            // load assemblies from Libs.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            NeedsUIRefresh = false;
            initialize();

            TaskConfiguration config = _config;
            // initialize may already have set up the hosts. This second call updates the existing
            // controllers in place instead of adding duplicates, because initializeHosts looks
            // controllers up by host name.
            initializeHosts(config);
            if (UserUtils.IsCurrentUserElevated())
                addToLog("NOTE: The current application is running as an elevated user.");
            if(_config.UpdateAsAService)
                addToLog("NOTE: Upgrading as a service.");
            string why = "";
            // The reason is only logged here. Each upgrade request checks CanUpgrade again when it
            // arrives.
            if (!LaunchUpgrade.CanUpgrade(_config.UpdateAsAService, out why))
                addToLog("NOTE: The current application can not run upgrades.  Reason: " + why);

            CleanupConfig(config);
            double interval = _config.PollingInterval;
            // PollingInterval is in minutes. For example, 5 gives 5*60*1000 = 300000 ms for
            // check-in and 5*0.9*60*1000 = 270000 ms for dialog cleanup.
            double checkInterval = interval * 60 * 1000;
            _checkinTimer = new System.Timers.Timer(checkInterval);
            _checkinTimer.Elapsed += _checkinTimer_Elapsed;
            _cleanupDialogTimer = new System.Timers.Timer(interval * .9  * 60 * 1000);
            _cleanupDialogTimer.Elapsed += _cleanupDialogTimer_Elapsed;
            // 30*12*1000 = 360000 ms, so alert clearing runs every six minutes.
            _clearAlertsTimer = new System.Timers.Timer(30 * 12 * 1000);
            _clearAlertsTimer.Elapsed += _clearAlertsTimer_Elapsed;
            // 15-minute hub checks, 2-minute upgrade waits, and 10-minute token and
            // machine-performance checks.
            _hubConnectionTimer = new System.Timers.Timer(15 * 60 * 1000);
            _hubConnectionTimer.Elapsed += _hubConnectionTimer_Elapsed;
            _runUpgradeTimer = new System.Timers.Timer(2 * 60 * 1000);
            _runUpgradeTimer.Elapsed += _runUpgradeTimer_Elapsed;
            _bim360TokenAlertTimer = new System.Timers.Timer( 10 * 60 * 1000 );
            _bim360TokenAlertTimer.Elapsed += _bim360TokenAlertTimer_Elapsed;
            _machinePerformanceAlertTimer = new System.Timers.Timer( 10 * 60 * 1000 );
            _machinePerformanceAlertTimer.Elapsed += _machinePerformanceAlertTimer_Elapsed;

            if ( ConfigUtility.GetBool( "EnableExplorerLaunchBIM360Login", true ) )
            {
                // Fills the two shell identifiers by reference. On by default.
                AutodeskProcessHelper.getWindowsExplorerGuids( ref _guidThisPC, ref _guidBim360 );
            }
            // Undone in Closing when the same setting is on.
            if ( _config.PreventDisplaySleep )
            {
                ExecutionStateMgr.PreventMonitorPowerdown( ( m ) => _log.Info( m ) );
            }
            _log.Info( "Close AutoCAD Popup Windows: " + ConfigUtility.GetBool("KillAcadWindows", false).ToString() );
            _performanceCounterMgr.InitAndStart();
            // The close callback only hides the view, so a TASK_TRAY_CLOSE pipe message hides the
            // tray window.
            _pipeServerUtil = new ClarityPipeServerUtil( _config, () => { if ( _view != null ) _view.HideWindow(); } );
            _viewLogger = new ViewLogger( _view, _pipeServerUtil, _config.AdjustDesktopConnectorProjects );
            // Service launch is on by default. When on, the constructor sleeps 400 ms and then
            // calls launchWindowsService.
            if ( ConfigUtility.GetBool( "StartupWindowsTaskService", true ) )
            {
                Thread.Sleep( 400 );
                launchWindowsService();
            }
        }

        /// <summary>
        /// Resolution order: the two XmlSerializers names return null at once; names in
        /// FindInLibsDirectoryFirst map to Libs\\name.dll; Desktop Connector API names map into its
        /// install folder; anything else, or a candidate that does not exist, falls back to
        /// name.dll beside this executable. When no candidate file exists the result is null, and
        /// the load fails as it would without this handler.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve( object sender, ResolveEventArgs args )
        {
            // Keeps only the simple name. For example, "LiteDB, Culture=neutral,
            // PublicKeyToken=null" gives "LiteDB".
            string assemblyNameOnly = args.Name.Split( ',' )[ 0 ].Trim();
            string requestingAssemblyName = string.Empty;
            if ( args.RequestingAssembly != null )
            {
                requestingAssemblyName = args.RequestingAssembly.GetName().ToString().ToLower();
            }

            if ( assemblyNameOnly.ToLower() == "clarity.distributedtasks.xmlserializers" )
            {
                return null;
            }
            if ( assemblyNameOnly.ToLower() == "taskactionapi.xmlserializers" )
            {
                return null;
            }

            Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            _log.Info( "CurrentDomain/Assembly Clarity Resolve loading: " + args.Name + " to asm: " + requestingAssemblyName );
            string fullLibName = "";
            // The lower-cased simple name is the key, so "LiteDB" and "litedb" both hit the Libs
            // list.
            if ( IsLib( assemblyNameOnly.ToLower() ) )
            {
                fullLibName = Path.Combine( _libsDir, assemblyNameOnly + ".dll" );
            }
            else if ( assemblyNameOnly.ToLower().StartsWith( "autodesk.desktopconnector.api" ) )
            {
                // The install lookup returns a path string. When it is empty, fullLibName stays ""
                // and the fallback below takes over.
                string dcPath = DesktopConnectionRestorationManager.isDesktopConnectorInstalled();
                if ( !string.IsNullOrEmpty( dcPath ) )
                {
                    if ( dcPath.ToLower().EndsWith( "tray.exe" ) )
                    {
                        dcPath = Path.GetDirectoryName( dcPath ); // We were given a full executable name, use its folder
                    }
                    fullLibName = Path.Combine( dcPath, assemblyNameOnly + ".dll" );
                }
            }

            _log.Info( "Handling Lib Loading   => " + fullLibName );
            // Covers both a Libs or Desktop Connector path that does not exist and the empty path
            // left for every other assembly.
            if ( !File.Exists( fullLibName ) )
            {
                fullLibName = Path.Combine( Path.GetDirectoryName( thisAssembly.Location ), assemblyNameOnly + ".dll" );
                _log.Info( "Handling Lib Loading Fallback 2   => " + fullLibName );
            }

            if ( File.Exists( fullLibName ) )
            {
                _log.Info( "Assembly Resolve Lib: " + assemblyNameOnly + " from " + fullLibName );
                return Assembly.LoadFrom( fullLibName );
            }
            return null;
        }

        /// <summary>
        /// Starts the Windows service only when no process with the service executable's name is
        /// running, the service's start type is Automatic, and it is currently Stopped. The
        /// configuration file is written just before the start, and a failed start is only logged.
        /// </summary>
        private void launchWindowsService()
        {
            WindowsServiceManager mgr = new WindowsServiceManager("Clarity Windows Task Server");

            var matches = System.Diagnostics.Process.GetProcessesByName("Clarity.TaskServerWinService");
            if (matches.Length != 0)
            {
                return;
            }

            if ((ServiceStartMode)mgr.GetStartType() == ServiceStartMode.Automatic && (ServiceControllerStatus)mgr.GetStatus() == ServiceControllerStatus.Stopped)
            {
                _log.Info( "Starting Windows Task Server Service." );
                Write(_config);
                try
                {
                    mgr.Start();
                }
                catch (System.Exception e)
                {
                    _log.Warn("Unable to start service: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Looks up by host name. Callers here check the result for null, which is how an unknown
        /// name is treated.
        /// </summary>
        public HostController GetHostController(HostConfig hc)
        {
            return _configuredHosts.GetHostController( hc.HostName );
        }
        public HostController GetHostController(string hcName)
        {
            return _configuredHosts.GetHostController(hcName);
        }

        /// <summary>
        /// Errors are logged, not thrown. Existing controllers are updated in place, and only hosts
        /// new to the list get hub connections.
        /// </summary>
        internal void ReinitializeHosts()
        {
            try
            {
                _log.Info("Reinitializing Hosts");
                initializeHosts(_config);
            }
            catch( Exception e )
            {
                _log.Error( "Error reinitializing hosts...", e );
            }
        }

        /// <summary>
        /// Resets the registration attempt count and starts every timer except the upgrade timer.
        /// It then pulses each host once right away on the calling thread, resumes the hub
        /// connections, and rebuilds the login-state watcher.
        /// </summary>
        internal void Start()
        {
            _launchRegisterCount = 0;
            _checkinTimer.Start();
            _hubConnectionTimer.Start();
            _cleanupDialogTimer.Start();
            _bim360TokenAlertTimer.Start();
            _machinePerformanceAlertTimer.Start();
            _clearAlertsTimer.Start();
            addToLog("Starting Timers...");
            foreach (HostConfig c in _config.HostConfigs)
            {
                pulse(c);
            }
            if ( _hubControllers != null )
            {
                foreach ( KeyValuePair<string, HubController> kvp in _hubControllers )
                {
                    kvp.Value.Resume();
                }
            }
            watchLoginState();
        }

        /// <summary>
        /// Stops only the check-in, hub-check and dialog-cleanup timers. The alert timers keep
        /// running, so alerts still go out while paused.
        /// </summary>
        internal void Pause()
        {
            if (_checkinTimer != null)
                _checkinTimer.Stop();
            if (_hubConnectionTimer != null)
                _hubConnectionTimer.Stop();
            if (_cleanupDialogTimer != null)
                _cleanupDialogTimer.Stop();

            addToLog("Pausing Timer");
            if ( _hubControllers != null )
            {
                foreach ( var kvp in _hubControllers )
                {
                    kvp.Value.Pause();
                }
            }
            _viewLogger.ShowStatus( "Pausing Task Server" );
        }

        /// <summary>
        /// Returns the cached configuration unless force is set or a host config is given.
        /// Otherwise it re-reads the file and appends every host from the current in-memory list,
        /// using hc where the list holds that same object; with no file, it makes a new
        /// configuration holding only hc. The result replaces both _config and
        /// TaskConfiguration.Held.
        /// </summary>
        internal TaskConfiguration GetConfiguration(bool force = false, HostConfig hc = null)
        {
            if (_config != null && hc == null && !force)
                return _config;

            string file = getFilename();
            TaskConfiguration config = null;
            if (File.Exists(file))
            {
                // Deserialize the master server settings, and then add any servers that are actually different:
                config = TaskConfiguration.Deserialize(file, hc);
                foreach (HostConfig c in _config.HostConfigs)
                {
                    if (hc == c)
                    {
                        config.HostConfigs.Add( hc ); // If the host config was different, use the current host config...as set in the UI.
                    }
                    else
                    {
                        config.HostConfigs.Add( c );
                    }
                }
                // Installed-Revit checks run only on the file branch; a new configuration has no
                // Revit entries to check.
                cleanupOldRevits(config);
            }
            else
            {
                config = new TaskConfiguration();
                config.HostConfigs.Add(hc);
            }
            _config = config;
            TaskConfiguration.Held = config;
            return config;
        }

        /// <summary>
        /// Gathers non-empty office names from each host in turn. A host that throws is logged and
        /// skipped, and duplicates across hosts are kept.
        /// </summary>
        internal string[] GetAllOffices()
        {
            List<string> offices = new List<string>();
            if (_config.HostConfigs != null)
            {
                foreach (HostConfig c in _config.HostConfigs)
                {
                    try
                    {
                        foreach (string o in GetHostController(c.HostName).GetOffices())
                        {
                            if (!string.IsNullOrEmpty(o))
                                offices.Add(o);
                        }
                    }
                    catch (Exception ex)
                    {
                        addToLog("Error attempting to get project offices from " + c.HostName, ex);
                    }
                }
            }
            return offices.ToArray();
        }

        /// <summary>
        /// A permission failure is rethrown as an ApplicationException that names the file; other
        /// errors propagate unchanged.
        /// </summary>
        internal void Write(TaskConfiguration config)
        {
            string file = getFilename();

            try
            {
                config.Serialize(file);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ApplicationException("The application was unable to update the configuration file: " + Environment.NewLine + file + Environment.NewLine + " due to a permissions issue. Please review the permissions on the file.", ex);
            }
            catch { throw; }
            // Runs only after a successful write, since every failure above throws.
            PathPermissionsForTasks.GiveEveryoneLocalFileAccess(file);
        }

        /// <summary>
        /// Signs in to a known host; the tenant name is thrown away.
        /// </summary>
        internal bool Connect(HostConfig hc)
        {
            string tenant = "";
            return ConnectNew(hc, false, ref tenant);
        }

        /// <summary>
        /// A new host gets its security manager from GetSecurityManagerNewHost, a known one from
        /// GetSecurityManager. Success means SignIn returned a non-empty response. When this exact
        /// config object is the one the host's controller holds, the controller's ValidConnection
        /// is updated and its admin connection is tested.
        /// </summary>
        internal bool ConnectNew(HostConfig hc, bool isNew, ref string tenantName)
        {
            ISecurityManager securityMgr = isNew ? 
                DistributedTasksFactory.GetSecurityManagerNewHost(hc.HostName, hc.Secure) : 
                DistributedTasksFactory.GetSecurityManager(hc.HostName, hc.Secure);

            // FIPS mode is read from the server manifest before sign-in and passed on to SignIn.
            bool isFIPS = securityMgr.SetupFIPSFromServerManifest(hc.HostName, hc.UserName, hc.Secure);

            string response = securityMgr.SignIn(hc, isFIPS);
            tenantName = securityMgr.TenantName;

            bool b = false;
            if (string.IsNullOrEmpty(response))
                b = false;
            else
                b = true;

            HostController master = GetHostController(hc.HostName);
            // Reference comparison: a copy of the config edited in the UI does not update the
            // stored controller.
            if ( master != null && master.Config == hc )
            {
                master.ValidConnection = b;
                master.TestAdminConnectionToHost();
            }
            return b;
        }

        private string GetTenantFromJWTIO( string jwtEncodedString )
        {
            return "";
        }
        /// <summary>
        /// Both outputs are null until initializeHosts has made the collector.
        /// </summary>
        internal void CollectDiagnosticInfo(out Dictionary<string, string> config, out string details)
        {
            if (_collDiagnostics != null)
            {
                _collDiagnostics.CollectDiagnosticInfo(out config, out details);
            }
            else
            {
                config = null;
                details = null;
            }
        }

        /// <summary>
        /// Updates the view's server status and _lastConnectionError, which becomes empty on any
        /// result that did not throw and "TypeName: message" otherwise. Each general failure is
        /// added to the exception history, and once more than two recent ones of that kind exist,
        /// later ones are logged in short form.
        /// </summary>
        internal bool TestConnection(TaskConfiguration config, HostConfig hc)
        {
            try
            {
                var success = Connect(hc);
                _view.UpdateServerStatus(hc, success, hc.HostName + ": " + (success ? "Good" : "Invalid"));
                _lastConnectionError = string.Empty;
                return success;
            }
            catch (UnauthorizedAccessException ex) {
                _lastConnectionError = ex.GetType().Name + ": " + ex.Message;
                _view.ShowStatus(ex.Message);
                addToLog(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _lastConnectionError = ex.GetType().Name + ": " + ex.Message;
                string msg = "Error testing connection to " + hc.HostName;
                // With more than two recent failures of the same kind, only a short line reaches
                // the view, which avoids repeated full stack logs.
                if ( ExceptionHistoryItem.RecentExceptionsExist( "Testing Connection", ex ) > 2 )
                {
                    _log.Info( "Another Test Connection Issue: " + ex.GetType().Name + ": " + ex.Message );
                    addToLog("Connection Still Unavailable: " + ex.GetType().Name );
                }
                else
                {
                    _log.Error(msg, ex);
                    addToLog(msg, ex);
                }
                ExceptionHistoryItem.Add( "Testing Connection", ex );
                return false;
            }
        }

        /// <summary>
        /// Drops configured Revit entries whose product is no longer installed.
        /// </summary>
        internal void CleanupConfig(TaskConfiguration config)
        {
            cleanupOldRevits(config);
        }

        // A timed callback that launches a queued upgrade once no tasks are running
        void _runUpgradeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // While any task is running, each tick sends "Pending" to the hosts. Once the wait
            // passes UpgradeToWaitForTasksToFinishMinutes (default 30), the upgrade is cancelled:
            // status "Error", timer disabled, stopwatch reset and normal operation resumed through
            // Start.
            if ( _revitInstanceManager.IsAnyTaskRunningOnAnyProcessor() )
            {
                var maxMinutesToWait = ConfigUtility.GetDouble("UpgradeToWaitForTasksToFinishMinutes", 30);
                _log.DebugFormat("Still waiting because task server running.{0}/{1} minutes since start.",
                                System.Math.Truncate(_stopwatch.Elapsed.TotalMinutes), maxMinutesToWait);

                // The stopwatch starts only after the first check in HubController_RunUpdate, so
                // on that first call Elapsed is zero.
                if (_stopwatch.Elapsed.TotalMinutes > maxMinutesToWait)
                {
                    _runUpgradeTimer.Enabled = false;
                    _log.Info("Task Server upgrade has been waiting over " + maxMinutesToWait.ToString() + " minutes for tasks to finish.  Cancelling!");

                    _configuredHosts.SendStatus("Error");

                    _stopwatch.Stop();
                    _stopwatch.Reset();

                    Start();
                    return;
                }

                _log.Info(
                    "Task Server upgrade is queued and waiting on tasks to finish. " +
                    string.Format("{0}", System.Math.Floor(_stopwatch.Elapsed.TotalMinutes)) +
                    " minutes elapsed.");

                _configuredHosts.SendStatus("Pending");
                return;
            }

            _stopwatch.Stop();
            _stopwatch.Reset();

            // With no task running, the upgrade either launches directly or goes to the updater
            // service, depending on UpdateAsAService. The hosts hear "Error" or "In Progress".
            LaunchUpgrade upgrade = new LaunchUpgrade(_config.UpdateAsAService);
            if (!upgrade.Service)
                _log.Info("Launching upgrade.");
            else
                _log.Info("Sending upgrade command to Updater Service.");

            if (!upgrade.Upgrade())
            {
                _log.Info("Launching upgrade failed.");
                _configuredHosts.SendStatus("Error");
            }
            else
            {
                _log.Info("Launching upgrade in progress.");
                _configuredHosts.SendStatus("In Progress");
            }

            // Start restarts the check-in and other timers stopped for the upgrade; disabling the
            // upgrade timer afterwards stops further ticks.
            Start();
            // Stop the timer...
            _runUpgradeTimer.Enabled = false;
        }

        /// <summary>
        /// Reloads only when some host uses centralized settings. The reload re-reads the file
        /// through initialize and flags the UI for refresh.
        /// </summary>
        private void HubController_ConfigurationUpdate()
        {
            if (_config == null)
                return;
            if (_config.HostConfigs == null)
                return;
            if(!_config.HostConfigs.Any(x => x.UseCentralizedSettings))
                return;
            NeedsUIRefresh = true;
            initialize();
        }

        /// <summary>
        /// Serializes the login-state re-reads made by watcher events.
        /// </summary>
        private readonly object _bim360lock = new object();

        /// <summary>
        /// Time of the last handled watcher event; events within 10 seconds of it are ignored.
        /// </summary>
        private DateTime _lastBIM360StateChange = DateTime.MinValue;

        // Keyed by Host FQDN Name with a value of a HubController 
        private readonly Dictionary<string, HubController> _hubControllers = new Dictionary<string, HubController>();

        // Handles an upgrade request sent from a host
        void HubController_RunUpdate()
        {
            // A running upgrade timer means a request is already queued, so a repeat request is
            // ignored.
            if ( _runUpgradeTimer.Enabled )
            {
                _log.Info( "Upgrade is already in process." );
                return;
            }

            string reasonForCancel = "";
            // The hosts are told nothing when the application cannot upgrade; the reason goes only
            // to the log and view.
            if ( !LaunchUpgrade.CanUpgrade( _config.UpdateAsAService, out reasonForCancel ) )
            {
                addToLog( "Upgrade message sent from host but he current application can not run upgrades.  Reason: " + reasonForCancel );
                return;
            }
            // Check-ins stop so no new tasks are claimed while the upgrade waits; the other timers
            // keep running.
            if ( _checkinTimer != null )
                _checkinTimer.Stop();

            addToLog( "Pausing Task Claims for upgrade" );
            if ( _view != null ) _view.ShowStatus( "Pausing Task Server for Upgrade" );

            _log.Info( "Initiating Task Server Upgrade Process." );

            // Starts the timer, then runs one check at once. If no task is running, the upgrade
            // launches and the timer is disabled inside that call. The stopwatch then starts
            // timing the wait.
            _runUpgradeTimer.Start();
            // Go ahead and launch the upgrade to see if we're all clear!
            _runUpgradeTimer_Elapsed( null, null );
            _stopwatch.Start();
        }

        /// <summary>
        /// Set by TestConnection and shown by pulse in the server status.
        /// </summary>
        private string _lastConnectionError = string.Empty;
        /// <summary>
        /// Non-empty after tasks were handed to Revit, so the "returning to watching" status is
        /// shown once, on the next empty poll.
        /// </summary>
        private string _lastAction = string.Empty;

        /// <summary>
        /// Keeps one HostController per host name: existing ones get the new config, and new ones
        /// are added and then get a hub connection. ProjectWise credentials come from the first
        /// host that returns them. The instance manager is made once, and the diagnostics collector
        /// is rebuilt on every call.
        /// </summary>
        private void initializeHosts(TaskConfiguration config)
        {
            if (config == null)
                return;
            if (config.HostConfigs == null)
                return;

            if (_configuredHosts == null)
                _configuredHosts = new Hosts();

            List<HostController> newhosts = new List<HostController>();
            foreach (HostConfig hc in config.HostConfigs)
            {
                HostController hcontroller = GetHostController(hc.HostName);
                if (hcontroller != null)
                {
                    hcontroller.UpdateConfig(hc);
                }
                else
                {
                    hcontroller = new HostController(hc);
                    _configuredHosts.Add(hc.HostName, hcontroller);
                    newhosts.Add(hcontroller);
                }

                if ( _pwiseCreds == null )
                {
                    // Each host is asked with an empty credentials object until one returns
                    // non-null; after that, later hosts are not asked.
                    _pwiseCreds = hcontroller.GetProjectWiseInfo( new ProjectwiseCreds() );
                }
            }
            // Made only once, from the configuration and hosts of the first call that reaches
            // here.
            if ( _revitInstanceManager == null )
                _revitInstanceManager = new RevitInstanceManager( config, _configuredHosts );

            // Built from _config, not from the config parameter.
            _collDiagnostics = new CollectDiagnostics( _config, _configuredHosts.GetHostProperties() );

            if ( _pwiseCreds == null )
            {
                _log.Info("No ProjectWise Credentials found on any hosts");
            }
            
            // Only controllers made in this call get hubs, so re-running with the same hosts adds
            // no connections.
            foreach(HostController hController in newhosts)
            {
                addHub(hController);
            }
        }

        /// <summary>
        /// Skips hosts without SignalR support and hosts that already have a hub under their name
        /// or its upper-case form. Otherwise it wires the upgrade and configuration-update events,
        /// makes the connection, calls Init and then Start, and stores it under the unchanged name.
        /// </summary>
        private void addHub(HostController hController)
        {
            if ( _hubControllers == null )
            {
                return;
            }
            if ( !hController.SupportsSignalRCommunication() )
            {
                return; // don't even start this. We don't even want logging.
            }

            if ( _hubControllers.ContainsKey( hController.Name ) )
            {
                return; // Already in the collection...
            }
            if ( _hubControllers.ContainsKey( hController.Name.ToUpper() ) )
            {
                return; // Already in the collection...
            }

            _log.Info( "Adding Hub   => " + hController.Name );

            // The event handler carries the instance manager and diagnostics collector that exist
            // at this moment.
            var hubEvt = new HubEventHandler( _revitInstanceManager, hController, _collDiagnostics );
            hubEvt.RunUpdateAction += HubController_RunUpdate;
            hubEvt.ConfigurationUpdateAction += HubController_ConfigurationUpdate;

            HubController hubConnnection = new HubController(
                hController.GetMachineName(),
                hController.Name,
                hController.GetServerURI(),
                "ClarityRevitTaskServer",
                hubEvt,
                ConfigUtility.GetBool( "TraceSignalR", false ) );
            hubConnnection.Init();
            hubConnnection.Start();

            _hubControllers.Add( hController.Name, hubConnnection );
        }

        /// <summary>
        /// Looks under both the exact and the upper-case name. If both keys exist, the upper-case
        /// entry is the one killed and removed.
        /// </summary>
        private void removeHub( HostController hController )
        {
            if ( _hubControllers == null )
            {
                return;
            }

            HubController hubController = null;
            string realkey = string.Empty;
            if ( _hubControllers.ContainsKey( hController.Name ) )
            {
                hubController = _hubControllers[hController.Name];
                realkey = hController.Name;
            }
            if ( _hubControllers.ContainsKey( hController.Name.ToUpper() ) )
            {
                hubController = _hubControllers[hController.Name.ToUpper()];
                realkey = hController.Name.ToUpper();
            }
            if ( hubController != null )
            {
                _log.Info( "Removing Hub   => " + hController.Name );
                hubController.Kill();
                _hubControllers.Remove( realkey );
            }
        }

        // Gets the current version and tries to use the latest...
        private void initialize()
        {
            _log.Info("Initializing Configuration");
            string currVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
            // The file path uses the executing assembly's major version; a major version of N
            // selects the "Clarity Task Server N" folder.
            string file = GetFilename(currVersion);
            
            if (File.Exists(file))
            {
                _config = TaskConfiguration.Deserialize(file, null);
            }
            // Check the older version... only need to copy these forward... not the whole history...
            else 
            {
                // Each step copies one year's file to the next year only when the next year has no
                // file and the earlier one does, so an old file moves forward one year per step.
                // For example, with only the 2022 file present, the 2022→2023, 2023→2024,
                // 2024→2025 and 2025→2026 steps each copy. After each copy the current-version
                // file is read again. If no step copies, _config keeps its previous value, which
                // is null on the first call.
                if (copyOldConfig("2013", "2014"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2014", "2015"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2015", "2016"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2016", "2017"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2017", "2018"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2018", "2019"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2019", "2020"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2020", "2021"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2021", "2022"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2022", "2023"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2023", "2024"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2024", "2025"))
                    _config = TaskConfiguration.Deserialize(file, null);
                if (copyOldConfig("2025", "2026"))
                    _config = TaskConfiguration.Deserialize(file, null);
            }

            // Null here only when neither a current nor an older file could be read; a default
            // configuration then takes over.
            if (_config == null)
            {
                _log.Info("No config file found... Creating new configuration.");
                _config = new TaskConfiguration();
            }
            // Published as the held configuration before hosts are set up, including when there
            // are no hosts.
            TaskConfiguration.Held = _config;

            _log.Info("New Configuration:");
            _log.Info("  Server(s):" + _config.HostConfigs.Count.ToString());
            foreach (HostConfig c in _config.HostConfigs)
            {
                _log.Info("    " + c.HostName);
            }

            // With no hosts configured, host setup is skipped entirely.
            if (_config.HostConfigs.Count == 0)
                return;

            initializeHosts(_config);
        }
        /// <summary>
        /// Watches the current-version config file and reloads through initialize on every Changed
        /// event.
        /// </summary>
        private void watchConfig()
        {
            string currVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
            string file = GetFilename( currVersion );
            string path = Path.GetDirectoryName(file);
            string fileFilter = Path.GetFileName(file);
            _watcher = new FileSystemWatcher(path, fileFilter);
            _watcher.Changed += _watcher_Changed;
            _watcher.EnableRaisingEvents = true;
        }

        void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            _log.Info("NOTE: Configuration file has changed! Reloading!");
            initialize();
        }

        void _refreshConfigTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _log.Info("NOTE: Configuration regular refresh. Reloading!");
            initialize();
        }
        /// <summary>
        /// Does nothing if the Identity Services log file is absent. Otherwise it disposes any
        /// earlier watcher, reads the login state once if it has never been read, and only then
        /// turns on change events.
        /// </summary>
        private void watchLoginState()
        {
            string fullpath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Identity Services", "Log", "IdServices.Log" );
            if ( !File.Exists( fullpath ) )
            {
                _log.Info( "Do not see the Autodesk Identity Services log. Ignoring. (" + fullpath + ")" );
                return;
            }
            _log.Info("Setting up watch over login state file: " + fullpath );
            _bim360Watcher?.Dispose();
            _bim360Watcher = new FileSystemWatcher( Path.GetDirectoryName( fullpath ),
                                                    Path.GetFileName( fullpath ) );

            _bim360Watcher.Changed += _bim360Watcher_Changed;

            if ( _lastViableExpirationDate == DateTime.MinValue )
            {
                getLastViableExpirationDate();
            }
            _bim360Watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Reads the login token and sets the shared AutodeskLoginToken state and _needsLogin. A
        /// good state clears _needsLogin; no session data sets it; no web-services data and parse
        /// errors mark the state bad without changing the flag; any other bad state clears it.
        /// </summary>
        private void getLastViableExpirationDate()
        {
            // Get BIM360 login state
            LoginStateFromFile.ExpirationTokenReturn dateresult = LoginStateFromFile.getAutodeskLoggedInToken((m) => _log.Info(m));
            // The expiry is stored before the good/bad check, so _needsBIM360Login can use it in
            // both cases.
            _lastViableExpirationDate = dateresult.LastViableExpireDate;
            if ( dateresult.IsGood )
            {
                AutodeskLoginToken.Instance.SetStateIsGood( _lastViableExpirationDate, dateresult.AppName );
                _needsLogin = false;
            }
            else
            {
                switch ( dateresult.BadState.BadStateType )
                {
                    case LoginStateFromFile.ExpirationTokenReturn.TokenBadState.TokenBadStateType.NoSessionData:
                        _log.Warn( "No Session data found" );
                        if ( _view != null ) _view.AddToLog( "No session data was found" );
                        AutodeskLoginToken.Instance.SetStateIsBad( dateresult.AppName );
                        _needsLogin = true;
                        break;
                    case LoginStateFromFile.ExpirationTokenReturn.TokenBadState.TokenBadStateType.NoWebServicesData:
                        _log.Info( "No WebServices info found in LoginState.xml" );
                        if ( _view != null ) _view.AddToLog( "No Webservices data found in LoginState.xml" );
                        AutodeskLoginToken.Instance.SetStateIsBad( "unknown" );
                        break;
                    case LoginStateFromFile.ExpirationTokenReturn.TokenBadState.TokenBadStateType.ErrorParsing:
                        _log.Error( "Error getting last viable expiration date in LoginState.xml", dateresult.BadState.ExceptionOnQuery );
                        if ( _view != null ) _view.AddToLog( "Error getting last viable expiration date in LoginState.xml " + dateresult.BadState.ExceptionOnQuery.GetType().Name + ": " + dateresult.BadState.ExceptionOnQuery.Message );
                        AutodeskLoginToken.Instance.SetStateIsBad( "Unknown/Error" );
                        break;
                    default:
                        AutodeskLoginToken.Instance.SetStateIsBad( dateresult.AppName );
                        _needsLogin = false;
                        break;
                }
            }
        }

        void _bim360Watcher_Changed( object sender, FileSystemEventArgs e )
        {
            try
            {
                // Watcher events often come in bursts. Any event within 10 seconds of the last
                // handled one is dropped.
                if ( DateTime.Now - _lastBIM360StateChange < new TimeSpan( 0, 0, 10 ) )
                    return;

                _log.Info( "Detected " + e.ChangeType.ToString() + " to " + e.FullPath );
                _lastBIM360StateChange = DateTime.Now;
                lock ( _bim360lock )
                {
                    Thread.Sleep( 1000 );
                    LoginStateFromFile.ExpirationTokenReturn dateresult = LoginStateFromFile.getAutodeskLoggedInToken( (m) => _log.Info( m ) );

                    _lastViableExpirationDate = dateresult.LastViableExpireDate;
                    // Good here means the expiry is still in the future on the UTC clock, unlike
                    // the startup read, which uses the reader's IsGood. An expired state clears
                    // _needsLogin instead of setting it.
                    if ( _lastViableExpirationDate > DateTime.UtcNow )
                    {
                        AutodeskLoginToken.Instance.SetStateIsGood( _lastViableExpirationDate,"");
                    }
                    else
                    {
                        AutodeskLoginToken.Instance.SetStateIsBad( "" );
                        _needsLogin = false;
                    }
                }
            }
            catch ( Exception ex )
            {
                // Any read failure also marks the token state bad, so alerts follow the error.
                _log.Error( "Error during FileSystemWatching of BIM360 login state", ex );
                if ( _view != null ) _view.AddToLog( "Error while watching BIM360 login state file: " + ex.GetType().Name + ": " + ex.Message );
                AutodeskLoginToken.Instance.SetStateIsBad( "Unknown/Error" );
            }
        }
        /// <summary>
        /// Makes at most numRetries load attempts in total. For example, numRetries 3 and
        /// waitTimeMS 500 give three attempts with two 500 ms waits, then null; a value of 1 or
        /// less gives a single attempt.
        /// </summary>
        private XmlDocument loadWithRetry( int numRetries, int waitTimeMS, string fullpath )
        {
            int count = 1;
            while ( true )
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load( fullpath );
                    return doc;
                }
                catch ( Exception exLoadingConfig )
                {
                    _log.Error( "An error occurred while trying to read the LoginState file: " + exLoadingConfig.GetType().Name + ": " + exLoadingConfig.Message );
                    
                    count++;
                    if ( count > numRetries )
                    {
                        _log.Error( "Too Many Errors: Giving Up!" );
                        return null;
                    }
                    _log.Info( "Will wait " + waitTimeMS.ToString() + " and retry..." );
                    System.Threading.Tasks.Task.Delay( waitTimeMS ).Wait();
                }
            }
        }

        /// <summary>
        /// MinValue means the login state was never read; _needsBIM360Login ignores the date until
        /// it is set.
        /// </summary>
        private DateTime _lastViableExpirationDate = DateTime.MinValue;

        /// <summary>
        /// Needs both shell identifiers. The _forcedLogin flag makes calls alternate: the call
        /// after a launch only clears the flag and returns. A launch opens Explorer at the BIM360
        /// namespace, closes sign-in dialogs, then kills that Explorer process. Check-in and
        /// dialog-cleanup timers are started again in finally.
        /// </summary>
        private void forceExplorerLoginUI()
        {
            if ( string.IsNullOrEmpty( _guidThisPC ) || string.IsNullOrEmpty( _guidBim360 ) )
            {
                return;
            }
            if ( _forcedLogin )
            {
                _forcedLogin = false; // Only once every time it is detected, AND REALLY only once per app load. This seems to be a buggy thing.
                return;
            }
            // Dialog cleanup is paused so it does not act on the sign-in dialog while this method
            // handles it.
            if ( _cleanupDialogTimer != null )
                _cleanupDialogTimer.Stop();

            _forcedLogin = true;
            _log.Info( "Launching Autodesk Desktop Connector for login" );
            if ( _view != null )
                _view.AddToLog( "Launching Autodesk Desktop Connector for login" );
            try
            {
                Process launchedExplProcess =
                    Process.Start(
                         "explorer.exe", string.Format( "/e,::{0}\\::{1}", _guidThisPC, _guidBim360 ) );
                Thread.Sleep( 900 );
                // Process.Start may return null; then no dialog handling or Explorer kill happens.
                if ( launchedExplProcess != null )
                {
                    KillRevitWindows krw = new KillRevitWindows( _config );
                    krw.AddLogFunction( this.addToLog );
                    krw.AddLogFunction( this.showStatus );
                    if ( _pwiseCreds != null )
                    {
                        krw.SetProjectWiseLogin( _pwiseCreds );
                    }
                    int tries = 0;
                    bool found = false;
                    do
                    {
                        _log.Info( (++tries).ToString() + " try to find sign in dialog for Desktop connector." );
                        krw.closeSignInWindows();
                        // A try counts as found only when at least one sign-in dialog was closed.
                        found = krw.DialogsKilled > 0;
                        if ( found )
                        {
                            _log.Info( tries.ToString() + " found " + krw.DialogsKilled.ToString() + " sign in dialogs.  Finished with explorer launch." );
                        }
                        else
                        {
                            Thread.Sleep( 4000 );
                        }
                    } while ( tries < 5 && !found );
                    _log.Info( "Trying to kill windows explorer created for Autodesk 360 login" );
                    KillExplorerWindows ker = new KillExplorerWindows();
                    // Kills by the id of the Explorer process started above.
                    ker.Kill( launchedExplProcess.Id );
                }
            }
            catch (Exception exc)
            {
                _log.Warn("Problem login to Bim360 via Windows Explorer : " + exc.Message);
            }
            // restart the clean up timer
            finally
            {
                if ( _checkinTimer != null )
                    _checkinTimer.Start();
                if ( _cleanupDialogTimer != null )
                    _cleanupDialogTimer.Start();
            }
        }
        /// <summary>
        /// Builds the per-version file path under the common application data folder. Unlike
        /// getFilename, it does not create the folder.
        /// </summary>
        internal static string GetFilename(string version)
        {
            string dataFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "VelbeDor Technologies",
                "Clarity Task Server "  + version );
            return Path.Combine(dataFolder, "ClarityTaskService.config");
        }

        /// <summary>
        /// Returns true only when a copy actually happened. An existing newer file, a missing older
        /// file, or any error returns false; errors are only logged.
        /// </summary>
        private bool copyOldConfig(string oldVersion, string newVersion)
        {
            try
            {
                string old = GetFilename(oldVersion);
                string currnew = GetFilename(newVersion);
                if (File.Exists(currnew))
                {
                    return false;
                }
                else if (File.Exists(old))
                {
                    _log.Info("Copying the old settings from " + old);
                    string directory = Path.GetDirectoryName( currnew );
                    // Creates the new version's folder first, because File.Copy needs the target
                    // folder to exist.
                    if ( !Directory.Exists( directory ) )
                    {
                        Directory.CreateDirectory( directory );
                    }
                    File.Copy(old, currnew);
                    _log.Info("Copied old settings file.");
                    return true;
                }
            }
            catch (Exception e)
            {
                _log.Info("Issue when attempting to copy old settings...", e);
            }
            return false;
        }
        /// <summary>
        /// Sends the message to both the view logger status and the log file.
        /// </summary>
        private void showStatus(string msg)
        {
            _viewLogger.ShowStatus(msg);
            _log.Info(msg);
        }
        /// <summary>
        /// The view is optional; the log file always gets the message.
        /// </summary>
        private void addToLog(string msg)
        {
            if (_view != null)
                _view.AddToLog(msg);
            _log.Info(msg);
        }
        /// <summary>
        /// Does nothing when ex is null. For a TargetInvocationException the inner exception is
        /// appended, e.g. "msg: TargetInvocationException: ...: IOException: ...". The log file
        /// gets only msg; the exception details go to the view.
        /// </summary>
        private void addToLog( string msg, Exception ex)
        {
            if (ex == null)
                return;
            string exmsg = ex.GetType().Name + ": " + ex.Message;
            if (ex is TargetInvocationException)
            {
                TargetInvocationException tie = ex as TargetInvocationException;
                if (tie.InnerException != null)
                {
                    exmsg += ": " + tie.InnerException.GetType().Name + ": "+ tie.InnerException.Message;
                }
            }
            if (_view != null)
                _view.AddToLog(msg + ": " + exmsg);
            _log.Info(msg);
        }

        /// <summary>
        /// Each tick sends every host a cleared TaskServerMissing alert whose context is this
        /// machine's name plus "\\ClarityRevitTaskServer". The timer is stopped during the calls,
        /// and errors are logged only at debug level.
        /// </summary>
        private void _clearAlertsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _clearAlertsTimer.Stop();
            try
            {
                foreach (HostConfig c in _config.HostConfigs)
                {
                    var manager = Clarity.DistributedTasks.SystemAlertManager.GetSystemAlertManager(c.HostName, c.Secure);
                    manager.ClearSystemAlert(new Clarity.DistributedTasks.SystemAlertCleared()
                    {
                        CategoryId = Clarity.DistributedTasks.SystemAlertConsts.AlertCategory.TaskServer,
                        ClearedBy = "Task Tray",
                        Context = Environment.MachineName + "\\" + Clarity.DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer.ToString(),
                        TypeId = Clarity.DistributedTasks.SystemAlertConsts.AlertType.TaskServerMissing
                    });
                }
            }
            catch ( Exception ex )
            {
                _log.Debug( "Exception thrown in clearing task tray alerts.  Details: " + ex.ToString() );
            }
            _clearAlertsTimer.Start();
        }

        /// <summary>
        /// Pulses hosts in configuration order. Each pulse stops and restarts this timer itself.
        /// </summary>
        private void _checkinTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            foreach (HostConfig c in _config.HostConfigs)
            {
                pulse(c);
            }
        }

        /// <summary>
        /// Runs the three jobs in turn, each in its own try so one failure does not skip the rest.
        /// The timer is stopped meanwhile, so the next interval counts from the end of this run.
        /// </summary>
        private void _cleanupDialogTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _cleanupDialogTimer.Stop();
            try
            {
                killModalDialog(); // Do this more ... so we can deal with any dialogs as they occur...
            }
            catch ( Exception ex ) 
            {
                _log.Warn( "Exception thrown in suppress modal dialogs.  Details: " + ex.ToString() );
            }
            try
            {
                killCrashDumps();
            }
            catch ( Exception ex )
            {
                _log.Warn( "Exception thrown in kill crash dumps.  Details: " + ex.ToString() );
            }
            try
            {
                cleanupFiles();
            }
            catch ( Exception ex )
            {
                _log.Warn( "Exception thrown in cleanup files.  Details: " + ex.ToString() );
            }
            _cleanupDialogTimer.Start();
        }

        /// <summary>
        /// Skipped while any Revit session or the Revit task server is running. Errors are only
        /// logged.
        /// </summary>
        private void KillPhantomTaskTrayIcons()
        {
            try
            {
                RevitTaskComputer rev = new RevitTaskComputer( _config );
                if ( rev.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) > 0
                    || _revitInstanceManager.IsRevitTaskServerRunning() )
                {
                    _log.Info( "Skipping phantom task tray because Revit is running." );
                    return;
                }

                _log.Info( "Remove Phantom Task Tray Icons" );
                KillPhantomTaskTrayIcons phantmTray = new KillPhantomTaskTrayIcons();

                phantmTray.Kill();
            }
            catch ( Exception exc )
            {
                _log.Info( "Error during remove phantom task tray icons. ", exc );
            }
        }

        /// <summary>
        /// Checks every hub connection. Stopping first and restarting in finally keeps checks from
        /// overlapping, even when one throws.
        /// </summary>
        private void _hubConnectionTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _hubConnectionTimer.Stop();

                if ( _hubControllers == null )
                {
                    return;
                }
                foreach ( var v in _hubControllers )
                {
                    v.Value.Check();
                }
            }
            finally
            {
                _hubConnectionTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing while the named global mutex exists, while dialog suppression is off or
        /// WouldNowBeOk is false, or while a pipe sync is in progress; a missing pipe util also
        /// skips, since null is not false. Otherwise it repeats dialog closing, 300 ms apart, while
        /// each pass finds dialogs, up to ten passes. It frees Revit instances whose ids were
        /// killed along with their dialogs.
        /// </summary>
        private void killModalDialog()
        {
            var mutexExisted = Clarity.SysUtils.MutexUtilities.DoesMutexExist( "Global\\{71af0f09-563f-4588-bbeb-9207582269f7}" );
            if ( mutexExisted )
            {
                return;
            }
            if ( _config != null && _config.SuppressRevitDlgs && _config.WouldNowBeOk() )
            {
                if (_pipeServerUtil?.IsProcessing == false)
                {
                    _log.Info("Looking for dialogs...");
                    try
                    {
                        bool found = true;
                        var totalIterations = 0;
                        do
                        {
                            totalIterations++;
                            // A new killer each pass, so DialogsKilled and RevitIdsAlsoKilled
                            // count only that pass.
                            KillRevitWindows kill = new KillRevitWindows( _config );
                            _log.Debug( string.Format( "{0}/{1} iteration looking for dialogs. ", totalIterations, KillRevitWindows.MAX_ITERATIONS ) );
                            kill.AddLogFunction( this.addToLog );
                            kill.AddLogFunction( this.showStatus );
                            if ( _pwiseCreds != null )
                            {
                                kill.SetProjectWiseLogin( _pwiseCreds );
                            }
                            // The first time don't be cautious about launching windows
                            kill.closeModalWindows( totalIterations == 1 );

                            found = ( kill.DialogsKilled > 0 );
                            // Frees the instance manager's hold on Revit processes that were
                            // killed together with their dialogs.
                            if ( kill.RevitIdsAlsoKilled.Count > 0 && _revitInstanceManager != null )
                            {
                                _revitInstanceManager.FreeRevitByIds( kill.RevitIdsAlsoKilled );
                            }
                            if ( found )
                            {
                                System.Threading.Thread.Sleep( 300 );
                                if ( totalIterations < KillRevitWindows.MAX_ITERATIONS )
                                {
                                    _log.Info( "Found " + kill.DialogsKilled.ToString() + " Revit dialogs to close, testing for more dialogs... " );
                                }
                            }
                        } while ( found && totalIterations < 10 );
                    }
                    catch ( AggregateException agggEx )
                    {
                        _log.Info( "Unexpected Aggregate exception: " + agggEx.Message );
                        int count = 0;
                        foreach ( Exception ex in agggEx.Flatten().InnerExceptions )
                        {
                            _log.Info( string.Format( "Inner Exception #{0}: {1} : {2}", ++count, ex.GetType().Name, ex.Message ) );
                        }
                    }
                    catch ( Exception exc )
                    {
                        _log.Info( string.Format( "Error during kill revit windows. {0} : {1}", exc.GetType(), exc.Message ) );
                    }
                }
            }
        }

        /// <summary>
        /// Returns early when all five cleanup flags are off or, unless immediate, when fewer than
        /// 24 hours have passed since _lastCleanup. A 5-second Monitor.TryEnter keeps runs from
        /// overlapping. Sections run in this order: phantom icons, Revit temp, artifacts, Windows
        /// temp, collaboration cache, CEF cache, IPC folder. A section that finds Revit running, or
        /// finds WhichRevit null, returns from the whole method, so later sections wait for another
        /// run; finally still releases the lock.
        /// </summary>
        private void cleanupFiles( bool immediate = false ) 
        {
            if ( !_config.PeriodicCleanupRevitTemp && !_config.PeriodicCleanupArtifacts && !_config.PeriodicCleanupTemp && !_config.PeriodicCleanupBIM360Cache && !_config.PeriodicCleanupCEFCache )
            {
                return;
            }
            RevitTaskComputer rev = new RevitTaskComputer( _config );
            if ( !immediate )
            {
                // For example, a cleanup 20.5 hours ago logs "Too soon ... 20.5 hours" and
                // returns.
                TimeSpan timeSinceLastCleanup = DateTime.Now - _lastCleanup;
                if ( timeSinceLastCleanup.TotalHours < 24 )
                {
                    _log.Info( string.Format( "Too soon to clean up files: {0} hours",
                                                Math.Round( timeSinceLastCleanup.TotalHours, 2 ) ) );
                    return;
                }
            }
            _log.Info("Cleaning up files...");
            bool lockAcquired = false;
            try
            { 
                // The lock object is static, so it is shared by every Controller in the process.
                Monitor.TryEnter( _lockCleanup, 5000, ref lockAcquired );
                if ( !lockAcquired )
                {
                    _log.Warn( "Unable to run cleanup because the critical section of the implementation is already locked." );
                    return;
                }

                KillPhantomTaskTrayIcons();

                if ( _config.PeriodicCleanupRevitTemp )
                {
                    try
                    {
                        if ( rev.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) > 0
                            || _revitInstanceManager.IsRevitTaskServerRunning() )
                        {
                            _log.Info( "Skipping cleaning because Revit is running." );
                            return;
                        }

                        // _lastCleanup moves only when a section actually starts, so a run that
                        // bails out earlier leaves the 24-hour window where it was.
                        _lastCleanup = DateTime.Now;
                        string msg = "Cleaning up Revit Temp Folder: " + _config.TempFileLocation;
                        addToLog( msg );
                        // A positive RevitTempDaysToKeep deletes files older than that many days,
                        // e.g. 7 keeps the last week. Zero or less deletes every top-level
                        // subfolder outright and leaves files at the top level.
                        if ( _config.RevitTempDaysToKeep > 0  )
                        {
                            DateTime old = DateTime.Now;
                            CleanUpFilesOlderThan( old.AddDays( -1 * _config.RevitTempDaysToKeep ),
                                                    "*.*", _config.TempFileLocation );
                        }
                        else
                        {
                            foreach ( var subdir in Directory.EnumerateDirectories( _config.TempFileLocation, "*.*", SearchOption.TopDirectoryOnly ) )
                            {
                                _log.Debug( "  => Deleting folder: " + subdir );
                                Directory.Delete( subdir, true );
                            }
                        }
                        addToLog("Done with revit temp cleanup...");
                    }
                    catch ( Exception e )
                    {
                        _log.Error("Error while attempting to clean up Revit Temp Files.", e );
                    }
                }

                // Artifact cleanup also needs OverrideArchiveWithHost to be off. Its days rule
                // matches the Revit temp one.
                if ( _config.PeriodicCleanupArtifacts && !_config.OverrideArchiveWithHost )
                {
                    try
                    {
                        if ( rev.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) > 0
                            || _revitInstanceManager.IsRevitTaskServerRunning() )
                        {
                            _log.Debug( "Skipping cleaning because Revit is running." );
                            return;
                        }

                        _lastCleanup = DateTime.Now;
                        string msg = "Cleaning up Revit Artifacts Folder: " + _config.ArtifactFileLocation;
                        addToLog( msg );
                        if ( _config.ArtifactsDaysToKeep > 0  )
                        {
                            DateTime old = DateTime.Now;
                            CleanUpFilesOlderThan( old.AddDays( -1 * _config.ArtifactsDaysToKeep ), "*.*", _config.ArtifactFileLocation );
                        }
                        else
                        {
                            foreach ( var subdir in Directory.EnumerateDirectories( _config.ArtifactFileLocation, "*.*", SearchOption.TopDirectoryOnly ) )
                            {
                                _log.Debug( "  => Deleting folder: " + subdir );
                                Directory.Delete( subdir, true );
                            }
                        }
                        addToLog( "Done with artifact cleanup..." );
                    }
                    catch ( Exception e )
                    {
                        _log.Error( "Error while attempting to clean up Revit Artifact Files.", e );
                    }
                }

                if ( _config.PeriodicCleanupTemp )
                {
                    try
                    {
                        if ( rev.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) > 0
                            || _revitInstanceManager.IsRevitTaskServerRunning() )
                        {
                            _log.Info( "Skipping cleaning because Revit is running." );
                            return;
                        }

                        _lastCleanup = DateTime.Now;
                        string msg = "Cleaning up Windows Temp Folder: " + Path.GetTempPath();
                        addToLog( msg );
                        // A file counts as old only when both its last access and last write are
                        // more than two days back. For example, a file written three days ago but
                        // read yesterday is kept.
                        var files = Directory.EnumerateFiles( Path.GetTempPath(), "*.*", SearchOption.AllDirectories );
                        DateTime old = DateTime.Now;
                        old = old.AddDays( -2 );
                        int count = 0;
                        int deleted = 0;
                        int notDeleted = 0;
                        foreach ( var fullen in files )
                        {
                            FileInfo info = new FileInfo( fullen );
                            if ( info.LastAccessTime < old )
                            {
                                if ( info.LastWriteTime < old )
                                {
                                    try
                                    {
                                        count++;
                                        File.Delete( fullen );
                                        deleted++;
                                    }
                                    catch
                                    {
                                        // Just don't count it...
                                        notDeleted++;
                                    }
                                }
                            }
                        }
                        // files is a lazy enumeration, so Count walks the temp tree again and may
                        // see a different set than the loop did.
                        if ( files.Count<string>() > 0 )
                        {
                            string logmsg = "Out of " + files.Count<string>().ToString() + " files in %TEMP%, " +
                                        count.ToString() + " were 'old', deleted " + deleted.ToString() +
                                        " could not delete " + notDeleted.ToString();
                            addToLog( logmsg );
                        }
                        addToLog( "Done with Windows Temp cleanup..." );
                    }
                    catch ( Exception e )
                    {
                        _log.Error( "Error while attempting to clean up Windows Temp Files.", e );
                    }
                }

                if ( _config.PeriodicCleanupBIM360Cache )
                {
                    try
                    {
                        if ( _config.WhichRevit == null )
                        {
                            return;
                        }
                        // The cache folders are per user, under
                        // LocalApplicationData\\Autodesk\\Revit.
                        string autodeskRevitCacheBase =
                            Path.Combine( Environment.GetFolderPath( System.Environment.SpecialFolder.LocalApplicationData ), "Autodesk", "Revit" );

                        if ( rev.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) > 0
                            || _revitInstanceManager.IsRevitTaskServerRunning() )
                        {
                            _log.Info( "Skipping cleaning because Revit is running." );
                            return;
                        }

                        _lastCleanup = DateTime.Now;

                        DateTime old = DateTime.Now;
                        // Cutoff is BIM360CacheDaysToKeep days back. A model is deleted only when
                        // both its access and write times are older than that, and the sibling
                        // "<name>_backup" folder goes with it.
                        DateTime reallyOld = old.AddDays( -1 * _config.BIM360CacheDaysToKeep );

                        foreach ( string revitVersion in _config.WhichRevit.Keys )
                        {
                            // Versions whose configured product value is empty are skipped.
                            if ( !_config.WhichRevit.ContainsKey( revitVersion ) ||
                                 string.IsNullOrEmpty( _config.WhichRevit[ revitVersion ] ) )
                            {
                                continue;
                            }
                            var bim360CollabCacheFolder =
                                Path.Combine( autodeskRevitCacheBase, "Autodesk Revit " + revitVersion, "CollaborationCache" );

                            if ( !Directory.Exists( bim360CollabCacheFolder ) )
                            {
                                _log.Info( "Skipping clean up of Revit " + revitVersion + " collaboration cache. Coudn't find path " + bim360CollabCacheFolder );
                                continue;
                            }

                            string msg = "Cleaning up Revit BIM360 Collaboration Cache Folder: " + bim360CollabCacheFolder;
                            addToLog( msg );
                            int totalCount = 0;
                            int fileDeleteCount = 0;
                            int failedFileDeleteCount = 0;
                            // Only .rvt files are considered; other cache files are left alone.
                            var files = Directory.EnumerateFiles( bim360CollabCacheFolder, "*.rvt", SearchOption.AllDirectories );
                            foreach ( string fullpath in files )
                            {
                                _log.Debug( "  => Checking file: " + fullpath );
                                FileInfo fileInfo = new FileInfo( fullpath );
                                if ( fileInfo.LastAccessTime < reallyOld )
                                {
                                    if ( fileInfo.LastWriteTime < reallyOld )
                                    {
                                        try
                                        {
                                            totalCount++;
                                            File.Delete( fullpath );

                                            // Also delete the same-named folder with _backup...(should be there too)

                                            string withBackup = Path.Combine( Path.GetDirectoryName( fullpath ),
                                                                              Path.GetFileNameWithoutExtension( fullpath ) + "_backup" );
                                            if ( Directory.Exists( withBackup ) )
                                            {
                                                // Sets the folder's own attributes to Normal before
                                                // the recursive delete; files inside keep their
                                                // attributes.
                                                new DirectoryInfo( withBackup ) { Attributes = FileAttributes.Normal }.Delete( true );
                                            }

                                            fileDeleteCount++;
                                        }
                                        catch
                                        {
                                            // Just don't count it...
                                            failedFileDeleteCount++;
                                        }
                                    }
                                }
                            }
                            string log =
                                    "Out of " + files.Count().ToString() + " files in Autodesk Revit " + revitVersion + "\\CollaborationCache " +
                                    totalCount.ToString() + " were 'old', deleted " + fileDeleteCount.ToString() +
                                    " could not delete " + failedFileDeleteCount.ToString();
                            _log.Info( log );
                        }
                        addToLog( "Done with BIM360 Collaboration Cache cleanup..." );
                    }
                    catch ( Exception e )
                    {
                        _log.Error( "Error while attempting to clean up BIM360 Collaboration Cache.", e );
                    }
                }
                // Deletes every file under each version's CefCache folder regardless of age. This
                // section does not check for a running Revit.
                if ( _config.PeriodicCleanupCEFCache )
                {
                    try
                    {
                        if ( _config.WhichRevit == null )
                        {
                            return;
                        }
                        string autodeskRevitCacheBase =
                            Path.Combine( Environment.GetFolderPath( System.Environment.SpecialFolder.LocalApplicationData ), "Autodesk", "Revit" );


                        addToLog( "Starting CEFCache Cleanup" );
                        _lastCleanup = DateTime.Now;

                        foreach ( string revitVersion in _config.WhichRevit.Keys )
                        {
                            if ( !_config.WhichRevit.ContainsKey( revitVersion ) ||
                                 string.IsNullOrEmpty( _config.WhichRevit[ revitVersion ] ) )
                            {
                                continue;
                            }
                            var cefcacheFolder =
                                Path.Combine( autodeskRevitCacheBase, "Autodesk Revit " + revitVersion, "CefCache" );

                            if ( !Directory.Exists( cefcacheFolder ) )
                            {
                                _log.Info( "Skipping clean up of Revit " + revitVersion + "  CEF cache. Coudn't find path " + cefcacheFolder );
                                continue;
                            }

                            string msg = "Cleaning up Revit CEF Cache Folder: " + cefcacheFolder;
                            addToLog( msg );
                            int exams = 0;
                            int examDelete = 0;
                            int examFailedDelete = 0;
                            var files = Directory.EnumerateFiles( cefcacheFolder, "*.*", SearchOption.AllDirectories );
                            foreach ( string fullpath in files )
                            {
                                _log.Debug( "  => Checking file: " + fullpath );
                                try
                                {
                                    exams++;
                                    File.Delete( fullpath );
                                    examDelete++;
                                }
                                catch
                                {
                                    // Just don't count it...
                                    examFailedDelete++;
                                }
                            }
                            string log =
                                    "Out of " + files.Count().ToString() + " files in Autodesk Revit " + revitVersion + "\\CEFCache " +
                                    exams.ToString() + " were examined, deleted " + examDelete.ToString() +
                                    " could not delete " + examFailedDelete.ToString();
                            _log.Info( log );
                        }
                        addToLog( "Done with Revit CEF Cache cleanup..." );
                    }
                    catch ( Exception e )
                    {
                        _log.Error( "Error while attempting to clean up RevitCEF Collaboration Cache.", e );
                    }
                }

                // The IPC folder pass has no configuration flag of its own. It runs whenever no
                // earlier section returned, and it uses the same two-day rule as Windows temp.
                try
                {
                    if ( rev.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) > 0
                        || _revitInstanceManager.IsRevitTaskServerRunning() )
                    {
                        _log.Info( "Skipping cleaning because Revit is running." );
                        return;
                    }

                    string msg = "Cleaning up IPC Folder: " + ProgramDataUtils.ClarityInterProcessFolder;
                    addToLog( msg );
                    var files = Directory.EnumerateFiles( ProgramDataUtils.ClarityInterProcessFolder, "*.*", SearchOption.AllDirectories );
                    DateTime old = DateTime.Now;
                    old = old.AddDays( -2 );
                    int count = 0;
                    int deleted = 0;
                    int notDeleted = 0;
                    foreach ( var fullen in files )
                    {
                        FileInfo info = new FileInfo( fullen );
                        if ( info.LastAccessTime < old )
                        {
                            if ( info.LastWriteTime < old )
                            {
                                try
                                {
                                    count++;
                                    File.Delete( fullen );
                                    deleted++;
                                }
                                catch
                                {
                                    // Just don't count it...
                                    notDeleted++;
                                }
                            }
                        }
                    }
                    // The summary and the "Done" line are logged only when the folder held at
                    // least one file.
                    if ( files.Count<string>() > 0 )
                    {
                        string logmsg = "Out of " + files.Count<string>().ToString() + " files in IPC folder, " +
                                    count.ToString() + " were 'old', deleted " + deleted.ToString() +
                                    " could not delete " + notDeleted.ToString();
                        addToLog( logmsg );
                        addToLog( "Done with IPC folder cleanup..." );
                    }
                }
                catch ( Exception e )
                {
                    _log.Error( "Error while attempting to clean up IPC Files.", e );
                }

            }
            finally
            {
                if ( lockAcquired )
                {
                    _log.Info( string.Format( "Exiting cleanup critical section MONITOR ({0}) ",  Thread.CurrentThread.ManagedThreadId ) );
                    System.Threading.Monitor.Exit( _lockCleanup );
                }
            }
        }
                
        /// <summary>
        /// False when the host has no controller, no hub under its exact name, or a null hub entry;
        /// otherwise the hub's last ping-back result.
        /// </summary>
        internal bool PingSuccess(HostConfig c)
        {
            HostController hc = GetHostController(c);
            if ( hc != null )
            {
                HubController hubController = null;
                if ( _hubControllers.TryGetValue( hc.Name, out hubController ) )
                {
                    if ( hubController == null )
                    {
                        return false;
                    }
                    return hubController.PingBackSuccess;
                }
            }
            return false;
        }

        /// <summary>
        /// Recursively deletes files matching the search pattern (e.g. "*.*") whose access and
        /// write times are both before old. count includes failed deletes, so count = deleted +
        /// notDeleted. Directories are left in place.
        /// </summary>
        private static void CleanUpFilesOlderThan(DateTime old, string fileExtension, string directory)
        {
            int count = 0;
            int deleted = 0;
            int notDeleted = 0;
            var files = Directory.EnumerateFiles(directory, fileExtension, SearchOption.AllDirectories);
            foreach (var fullen in files)
            {
                _log.Debug("  => Checking file: " + fullen);
                FileInfo info = new FileInfo(fullen);
                if (info.LastAccessTime < old)
                {
                    if (info.LastWriteTime < old)
                    {
                        try
                        {
                            count++;
                            File.Delete(fullen);
                            deleted++;
                        }
                        catch
                        {
                            // Just don't count it...
                            notDeleted++;
                        }
                    }
                }
            }
            string log =
                "Out of " + files.Count().ToString() + " files in " + directory + " " +
                count.ToString() + " were 'old', deleted " + deleted.ToString() +
                " could not delete " + notDeleted.ToString();
            _log.Info( log );
        }

        /// <summary>
        /// Kills every process named "senddmp". A failing kill ends the loop, and the result is
        /// appended to the message as SUCCESS or FAILED.
        /// </summary>
        private void killCrashDumps()
        {
            Process[] crashDumps = Process.GetProcessesByName( "senddmp" );
            if ( crashDumps.Length != 0 )
            {
                string msg = "Detected " + crashDumps.Length.ToString() + " Autodesk Crashdump(s) on " +
                             Environment.MachineName + ". Attempting to kill processes.";
                _viewLogger?.LogInfoAndViewStatus( msg );
                _log.Error( msg );
                try
                {
                    foreach ( Process p in crashDumps )
                    {
                        p.Kill();
                    }
                    msg += " SUCCESS";
                }
                catch ( Exception ex )
                {
                    msg += " FAILED: " + ex.GetType().Name + ": " + ex.Message;
                }
                if ( _view != null )
                {
                    _view.AddToLog( msg );
                    _view.ShowStatus( msg );
                }
                _log.Error( msg );
            }
        }

        /// <summary>
        /// Three outcomes: when the token state says sending is appropriate, the alert goes to
        /// every host and the send is recorded; when the token is invalid but sending is not
        /// appropriate, the method only logs; otherwise the alert is cleared on every host.
        /// </summary>
        private void _bim360TokenAlertTimer_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
        {
            try
            {
                if ( _config == null )
                    return;
                if ( _config.HostConfigs == null )
                    return;
                if ( _config.HostConfigs.Count == 0 )
                    return;

                if ( AutodeskLoginToken.Instance.IsSendingAlertAppropriate() )
                {
                    _log.Info( "Sending a BIM360 Token Task Server Alert!" );
                    AutodeskLoginToken.Instance.NotifySendingAlert();
                    foreach ( HostConfig c in _config.HostConfigs )
                    {
                        HostController hcrl = GetHostController( c );
                        if ( hcrl != null )
                        {
                            hcrl.SendBIM360TokenAlert( AutodeskLoginToken.Instance );
                        }
                    }
                }
                else if ( !AutodeskLoginToken.Instance.IsValid )
                {
                    _log.Info( "NOTE: Considered sending BIM360 token invalid alert, but it says it's not appropos." );
                }
                else
                {
                    _log.Info( "Clearing the BIM360 Token Task Server Alert!" );
                    foreach ( HostConfig c in _config.HostConfigs )
                    {
                        HostController hcrl = GetHostController( c );
                        if ( hcrl != null )
                        {
                            hcrl.ClearBIM360TokenSystemAlert( AutodeskLoginToken.Instance );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                _log.Error( "Error sending BIM360 Token Alert", ex );
            }
        }

        /// <summary>
        /// RAM above 90% sends a low-RAM alert to every host on each tick while it lasts, and the
        /// first tick at or below 90% afterwards clears it once. Disk works the same way with a 5
        /// GiB limit on the temp drive. A negative free-space value means unknown and ends the
        /// check before the summary line.
        /// </summary>
        private void _machinePerformanceAlertTimer_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
        {
            try
            {
                if ( _config == null )
                    return;
                if ( _config.HostConfigs == null )
                    return;
                if ( _config.HostConfigs.Count == 0 )
                    return;

                _log.Info( "Checking Machine Performance Alert" );
                double memoryUsed = MachineInfoCollector.GetMemoryUsed();
                double totalMemory = MachineInfoCollector.GetTotalMemory();
                double percentUsed = 0;
                // A zero or negative total skips the RAM check and leaves percentUsed at 0 in the
                // summary.
                if ( totalMemory > 0 )
                {
                    // For example, 15 GB used of 16 GB gives 93.75%, which sends the alert.
                    percentUsed = memoryUsed / totalMemory * 100;
                    if ( percentUsed > 90 )
                    {
                        _log.Info( "Sending a Machine Performance Alert for low memory" );
                        foreach ( HostConfig c in _config.HostConfigs )
                        {
                            HostController hcrl = GetHostController( c );
                            if ( hcrl != null )
                            {
                                _log.Warn( string.Format( "Sending Low RAM System Alert to host(s). Total: {0} Used: {1} Percent:{2}", totalMemory, memoryUsed, percentUsed ) );
                                hcrl.SendLowRAMSystemAlert();
                            }
                        }
                        _hasFiredRAMAlert = true;
                    }
                    else if ( _hasFiredRAMAlert )
                    {
                        _hasFiredRAMAlert = false;
                        _log.Info( "Clearing the Machine Performance Alert for low memory" );
                        foreach ( HostConfig c in _config.HostConfigs )
                        {
                            HostController hcrl = GetHostController( c );
                            if ( hcrl != null )
                            {
                                _log.Warn( string.Format( "Clearing Low RAM System Alert to host(s). Total: {0} Used: {1} Percent:{2}", totalMemory, memoryUsed, percentUsed ) );
                                hcrl.ClearLowRAMSystemAlert();
                            }
                        }
                    }
                }

                long freeDiskSpace = MachineInfoCollector.GetFreeDiskSpaceOnTempDrive();
                // 5L*1024*1024*1024 = 5368709120 bytes; the L keeps the product in long range.
                if ( freeDiskSpace < 5L * 1024 * 1024 * 1024 )
                {
                    if ( freeDiskSpace < 0 )
                    {
                        _log.Info( "Unable to determine the disk space on the temp drive? " + Path.GetTempPath() );
                        return;
                    }
                    _hasFiredDiskAlert = true;
                    _log.Info( "Sending a Machine Performance Alert for low disk space: " + freeDiskSpace.ToString( "N0" ) );
                    foreach ( HostConfig c in _config.HostConfigs )
                    {
                        HostController hcrl = GetHostController( c );
                        if ( hcrl != null )
                        {
                            _log.Warn( string.Format( "Sending Low Disk Space System Alert to host(s). Free Disk Space: {0}", freeDiskSpace ) );
                            hcrl.SendLowSpaceSystemAlert();
                        }
                    }
                }
                else if ( _hasFiredDiskAlert )
                {
                    _hasFiredDiskAlert = false;
                    _log.Info( "Clearing previous low disk space alert" );
                    foreach ( HostConfig c in _config.HostConfigs )
                    {
                        HostController hcrl = GetHostController( c );
                        if ( hcrl != null )
                        {
                            _log.Warn( string.Format( "Clearing Low Disk Space System Alert to host(s). Free Disk Space: {0}", freeDiskSpace ) );
                            hcrl.ClearLowSpaceSystemAlert();
                        }
                    }
                }
                _log.Info( string.Format( "Machine Perf: RAM: {0}/{1} ({2}%) Drive: {3:N0}", memoryUsed, totalMemory, percentUsed, freeDiskSpace ) );
            }
            catch ( Exception ex )
            {
                _log.Error( "Error checking Machine Performance Alert", ex );
            }
        }

        /// <summary>
        /// Groups FILE tasks and tasks whose target starts with "RSN:" by the upper-cased host of
        /// their target URI, then pings each host once through CachedPing. All tasks of a host
        /// whose ping errors, fails, throws or exceeds MaxPingTime are removed from the caller's
        /// list. Targets without a host name, such as local paths, are never pinged and stay.
        /// </summary>
        private void pingFileOrRSBasedTasks( List<Clarity.DistributedTasks.Task> tasks )
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }
            List<Clarity.DistributedTasks.Task> fileTasks =
                tasks.Where(t => t.TargetType == ConnectorTypes.FILE || t.AbsoluteTarget.ToUpper().StartsWith("RSN:")).ToList(); 
            if (fileTasks.Count == 0)
            {
                return;
            }
            Dictionary<string, List<Clarity.DistributedTasks.Task>> tasksPerServer = new Dictionary<string, List<Clarity.DistributedTasks.Task>>();
            foreach (var t in fileTasks)
            {
                Uri uri = new Uri(t.AbsoluteTarget);
                if (!string.IsNullOrEmpty(uri.DnsSafeHost))
                {
                    string hostToken = uri.DnsSafeHost.ToUpper();
                    if (!tasksPerServer.ContainsKey(hostToken))
                    {
                        tasksPerServer.Add(hostToken, new List<Clarity.DistributedTasks.Task>());
                    }
                    tasksPerServer[hostToken].Add(t);
                }
            }
            foreach (var kvp in tasksPerServer)
            {
                bool removeFromProcessing = false;
                CachedPing ping = null;
                try
                {
                    // Give it a quick little test on the ping time...
                    _log.Info("Testing ping time to " + kvp.Key);
                    if (_view != null)
                        _view.AddToLog("Testing ping time to " + kvp.Key);
                    // A cached reply may be reused; ReplyDate in the debug line shows when it was
                    // taken.
                    ping = CachedPing.Get(kvp.Key);
                    if (_log.IsDebugEnabled)
                    {
                        if (!ping.IsError)
                        {
                            _log.Debug("Ping Reply for " + kvp.Key + ": " + ping.Reply.Status.ToString() + ": " + ping.Reply.RoundtripTime.ToString() + "(cached: " + ping.ReplyDate.ToString() + ")");
                        }
                        if (ping.IsError)
                        {
                            _log.Debug("Ping Reply for " + kvp.Key + " is an error: " + ping.ErrorMessage + " (cached: " + ping.ReplyDate.ToString() + ")");
                        }
                    }
                    if (ping.IsError)
                    {
                        removeFromProcessing = true;
                    }
                    else
                    {
                        if (ping.Reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                        {
                            removeFromProcessing = true;
                            String msg = "Ping reply for " + kvp.Key + " is " + ping.Reply.Status.ToString();
                            _log.Info(msg);
                            if (_view != null)
                                _view.AddToLog(msg);
                        }
                        // Round-trip time is in milliseconds. For example, 250 ms against a
                        // MaxPingTime of 200 drops every task on that host.
                        if (ping.Reply.RoundtripTime > _config.MaxPingTime)
                        {
                            removeFromProcessing = true;
                            String msg = "Ping Time for " + kvp.Key + " is " + ping.Reply.RoundtripTime.ToString() + "ms - more than configured max: " + _config.MaxPingTime.ToString();
                            _log.Info(msg);
                            if (_view != null)
                                _view.AddToLog(msg);
                        }
                    }
                }
                catch (Exception e)
                {
                    String msg = "Exception while trying to ping " + kvp.Key + ": " + e.GetType().Name + ": " + e.Message;
                    _log.Info(msg);
                    if (_view != null)
                        _view.AddToLog(msg);
                    removeFromProcessing = true;
                }
                if (removeFromProcessing)
                {
                    String msg = "Because of ping time issues, " + kvp.Value.Count + " task(s) will not be claimed here.";
                    _log.Info(msg);
                    if (_view != null)
                        _view.AddToLog(msg);

                    foreach (var t in kvp.Value)
                    {
                        // Removes from the list the caller passed in, so pulse sees the shorter
                        // list.
                        tasks.Remove(t);
                    }
                }
            }
        }

        /// <summary>
        /// Looks at tasks not already picked for a configured version. Each one whose ProjectSystem
        /// parses as an integer below the highest configured Revit is added to tasks, to run in
        /// that higher version. Returns that version if any were added, else -1. For example, with
        /// 2024 the highest configured, an unclaimed 2019 task is added and 2024 returned, while
        /// "N/A" or a higher number is left out.
        /// </summary>
        private int checkCreativeTaskOptions(ICollection<Clarity.DistributedTasks.Task> allTasks, List<Clarity.DistributedTasks.Task> tasks)
        {
            List<Clarity.DistributedTasks.Task> remainingTasks = allTasks.Except(tasks).ToList();
            if (remainingTasks.Count == 0)
            {
                // All tasks Processing...
                return -1;
            }
            int highestRevit = _config.GetHighestRevitConfigured();
            bool bSkipped = false;
            foreach (var t in remainingTasks)
            {
                int v = 0;
                if(int.TryParse(t.ProjectSystem, out v))
                {
                    if(v < highestRevit)
                    {
                        String msg = "Claiming Task: " + t + " which is " + t.ProjectSystem + " but we will use " + highestRevit;
                        if (_view != null)
                            _view.AddToLog(msg);
                        _log.Info(msg);
                        tasks.Add(t);
                        bSkipped = true;
                    }
                }
            }
            if (bSkipped)
            {
                return highestRevit;
            }
            return -1;
        }

        /// <summary>
        /// Blocks the calling thread one minute per recent error; 7 errors sleep 7 minutes. pulse
        /// calls it while the check-in timer is stopped.
        /// </summary>
        private void incrementalSleep(string desc, int numErrors)
        {
            int sleep = numErrors * 60; //in seconds
            _log.Info(desc + " Sleeping for a bit: " + numErrors + " minutes...");
            System.Threading.Thread.Sleep(sleep * 1000); //in ms
        }
        /// <summary>
        /// Reports each task version that has no configured Revit, to both the view and the log.
        /// </summary>
        private void logVersionIssues(List<string> taskVersions, TaskConfiguration config)
        {
            foreach (string tversion in taskVersions)
            {
                if (!config.IsRevitVersionConfigured(tversion))
                {

                    string msg = "There were tasks for Revit v" + tversion + " but we do not have that configured.";
                    _log.Info(msg);
                    addToLog(msg);
                }
            }
        }

        /// <summary>
        /// True when a login was flagged as needed, or when a known expiry is already past on the
        /// UTC clock.
        /// </summary>
        private bool _needsBIM360Login()
        {
            if ( _needsLogin )
            {
                _log.Info( "Autodesk 360 needs login. Try to re-login via explorer!" );
                return true;
            }
            if ( _lastViableExpirationDate != DateTime.MinValue && _lastViableExpirationDate < DateTime.UtcNow )
            {
                _log.Info( "Autodesk 360 login expired. Try to re-login via explorer!" );
                return true;
            }
            return false;
        }

        /// <summary>
        /// Undoes the display-sleep prevention set up in the constructor and closes every hub
        /// connection. Timers are not stopped here.
        /// </summary>
        internal void Closing()
        {
            if ( _config.PreventDisplaySleep )
            {
                _log.Info( "Reset to allow power down." );
                ExecutionStateMgr.AllowMonitorPowerdown();
            }

            if ( _hubControllers != null )
            {
                foreach ( var kvp in _hubControllers )
                {
                    kvp.Value.Close();
                }
            }
        }

        #region INITIALIZING REVIT

        /// <summary>
        /// One check-in for a host, with the check-in timer stopped throughout. It needs a host
        /// config, configured Revit versions, a controller, a valid connection (tested if not yet
        /// valid) and registered plugins, and on the first successful pulse it sends the version
        /// and status "None". It then checks availability, running tasks and ASAP cleanup, and
        /// stops if the schedule or a maintenance window says so. Otherwise it polls, filters and
        /// hands tasks to the instance manager.
        /// </summary>
        private void pulse(HostConfig hc)
        {
            HostController hcrl = null;
            try
            {
                // Stopped here and started again in finally, so a long pulse never overlaps the
                // next tick.
                _checkinTimer.Stop();
                showStatus(string.Empty);
                if (hc == null)
                {
                    string msg = "No Clarity server is configured yet. Please configure the server!";
                    _log.Info(msg);
                    if (_viewLogger != null)
                        _viewLogger.ShowStatus(msg);
                    return;
                }
                // Without any configured Revit version there is nothing to run tasks in, so
                // polling is skipped.
                if (_config.WhichRevit == null || _config.WhichRevit.Count == 0)
                {
                    string msg = "No Revit Versions are configured yet. Please configure which Revit to use!";
                    _log.Info(msg);
                    if (_viewLogger != null)
                        _viewLogger.ShowStatus(msg);
                    return;
                }
                // Manage our stuff...
                hcrl = GetHostController(hc.HostName);
                if (hcrl == null)
                {
                    _log.Info("Weird: No Host Controller for host name: " + hc.HostName);
                    return;
                }

                // Test the Connection to see what's up...
                if (!hcrl.ValidConnection)
                {
                    // Only an invalid connection is re-tested; once valid, it stays valid until
                    // something else resets it.
                    hcrl.ValidConnection = TestConnection(_config, hc);
                    if (_view != null)
                    {
                        if(_viewLogger != null)
                            _viewLogger.ShowStatus("Connection to Clarity Server: " + hc.HostName + " is " + (hcrl.ValidConnection ? "Good" : "Invalid"));

                        _view.UpdateServerStatus(hc, hcrl.ValidConnection, _lastConnectionError);
                    }
                }
                if (!hcrl.ValidConnection)
                    return;

                // NumberOfPulses counts only pulses that got past the connection check.
                if (hcrl.NumberOfPulses == 0)
                {
                    _log.Info("First connection: Informing " + hc.HostName + " of our version.");
                    hcrl.SendClarityVersion();
                    hcrl.SendStatus("None");
                }
                hcrl.NumberOfPulses++;

                if (!hcrl.AlreadyRegistered)
                {
                    // While the Revit launched for plugin registration is still alive,
                    // registration checks wait. GetProcessById throws for a process that has
                    // exited, and the empty catch turns that into "not running".
                    if (_initializingRevitId > 0)
                    {
                        bool stillRunning = false;

                        try
                        {
                            stillRunning = (Process.GetProcessById(_initializingRevitId) != null);
                        }
                        catch { }

                        if (stillRunning)
                        {
                            _log.Info("Revit is still registering plugins");
                            return;
                        }
                    }
                    _initializingRevitId = -1;

                    // testInitialized may launch a Revit to register plugins and store its id in
                    // _initializingRevitId.
                    hcrl.AlreadyRegistered = testInitialized(hc);

                    string msg = "Checking to see if plugins are registered already on " + hc.HostName + ": " + hcrl.AlreadyRegistered;
                    addToLog(msg);

                    _view.UpdateServerStatus(hc, hcrl.ValidConnection,
                                            hc.HostName + ": " + (hcrl.ValidConnection ? "Good" : "Invalid") +
                                            " Registered: " + hcrl.AlreadyRegistered);
                }

                // Anyway...bail if we haven't registered Revit...
                if (!hcrl.AlreadyRegistered)
                    return;
                _initializingRevitId = -1;

                // An unavailable host ends this pulse before any task or cleanup work.
                if (hcrl.IsAvailable() == false)
                {
                    return;
                }

                // More than five recent errors make this pulse sleep that many minutes before
                // polling.
                if (hcrl.RecentTaskErrors > 5)
                {
                    //Cut off the poll if the task server is pounding the network with errors.
                    incrementalSleep("Encountering errors retrieving tasks.", hcrl.RecentTaskErrors);
                }

                if (_revitInstanceManager != null)
                {
                    // Running tasks are checked and add-ins removed before the schedule check, so
                    // this happens even outside the working window.
                    _revitInstanceManager.CheckRunningTasks();
                    _revitInstanceManager.RemoveAddins();
                    if (_config.PeriodicCleanupASAP)
                    {
                        if (_revitInstanceManager.WasRecentlyRunningButNoMore())
                        {
                            addToLog("Going to do an ASAP Cleanup...");
                            _revitInstanceManager.ResetRecentlyRunningFlag();
                            cleanupFiles(true); // to avoid the 'cleaning in use' problem...IF NOT IN USE ANY MORE.
                        }
                    }
                }
                // Polling stops when WouldNowBeOk is false or a maintenance window is active.
                if (!_config.WouldNowBeOk())
                {
                    // All done for now!
                    return;
                }
                if (_config.AreWeInMaintenanceWindow())
                {
                    _viewLogger.AddToLog("NOTE: We are in a maintenance window at this time.");
                    return;
                }

                /* ---------------------------------------------
                 * Get tasks for this Processor... 
                 * ---------------------------------------------
                 */
                _viewLogger.AddToLog("Polling for Tasks on " + hc.HostName + "...");
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                ICollection<Clarity.DistributedTasks.Task> allTasks = hcrl.PollForTasks();
                sw.Stop();
                // A poll that takes over 20 seconds is logged as a warning but still processed.
                if (sw.Elapsed.TotalSeconds > 20)
                {
                    _log.Warn("Polling the server for available tasks took longer than expected: " + sw.Elapsed.TotalSeconds + " seconds!");
                }

                if (allTasks != null && allTasks.Count > 0)
                {
                    _log.Info("Found " + allTasks.Count + " task(s) to evaluate...");
                    
                    /* ---------------------------------------------
                     * Separate the tasks by what revit they want... 
                     * ---------------------------------------------
                     */
                    List<Clarity.DistributedTasks.Task> tasksForRevit = new List<Clarity.DistributedTasks.Task>();
                    // taskVersions lists, in ascending order, each configured version that has
                    // tasks. A task matches only when ProjectSystem equals the version text
                    // exactly, e.g. "2024".
                    List<string> taskVersions = new List<string>();

                    // Check for 2012..
                    if (_config.IsRevitVersionConfigured("2012"))
                    {
                        var tasks2012 = allTasks.Where(t => t.ProjectSystem == "2012").ToList();
                        if (tasks2012 != null && tasks2012.Count > 0)
                        {
                            tasksForRevit.AddRange(tasks2012);
                            taskVersions.Add("2012");
                        }
                    }

                    // Check for 2013..
                    if (_config.IsRevitVersionConfigured("2013"))
                    {
                        var tasks2013 = allTasks.Where(t => t.ProjectSystem == "2013").ToList();
                        if (tasks2013 != null && tasks2013.Count > 0)
                        {
                            tasksForRevit.AddRange(tasks2013);
                            taskVersions.Add("2013");
                        }
                    }

                    // Check for 2014..
                    if (_config.IsRevitVersionConfigured("2014"))
                    {
                        var tasks2014 = allTasks.Where(t => t.ProjectSystem == "2014").ToList();
                        if (tasks2014 != null && tasks2014.Count > 0)
                        {
                            tasksForRevit.AddRange(tasks2014);
                            taskVersions.Add("2014");
                        }
                    }

                    // Check for 2015..
                    if ( _config.IsRevitVersionConfigured( "2015" ) )
                    {
                        var tasks2015 = allTasks.Where( t => t.ProjectSystem == "2015" ).ToList();
                        if ( tasks2015 != null && tasks2015.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2015 );
                            taskVersions.Add( "2015" );
                        }
                    }

                    // Check for 2016..
                    if ( _config.IsRevitVersionConfigured( "2016" ) )
                    {
                        var tasks2016 = allTasks.Where( t => t.ProjectSystem == "2016" ).ToList();
                        if ( tasks2016 != null && tasks2016.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2016 );
                            taskVersions.Add( "2016" );
                        }
                    }

                    // Check for 2017..
                    if ( _config.IsRevitVersionConfigured( "2017" ) )
                    {
                        var tasks2017 = allTasks.Where( t => t.ProjectSystem == "2017" ).ToList();
                        if ( tasks2017 != null && tasks2017.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2017 );
                            taskVersions.Add( "2017" );
                        }
                    }

                    // Check for 2018..
                    if ( _config.IsRevitVersionConfigured( "2018" ) )
                    {
                        var tasks2018 = allTasks.Where( t => t.ProjectSystem == "2018" ).ToList();
                        if ( tasks2018 != null && tasks2018.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2018 );
                            taskVersions.Add( "2018" );
                        }
                    }

                    // Check for 2019..
                    if ( _config.IsRevitVersionConfigured( "2019" ) )
                    {
                        var tasks2019 = allTasks.Where( t => t.ProjectSystem == "2019" ).ToList();
                        if ( tasks2019 != null && tasks2019.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2019 );
                            taskVersions.Add( "2019" );
                        }
                    }

                    // Check for 2020..
                    if ( _config.IsRevitVersionConfigured( "2020" ) )
                    {
                        var tasks2020 = allTasks.Where( t => t.ProjectSystem == "2020" ).ToList();
                        if ( tasks2020 != null && tasks2020.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2020 );
                            taskVersions.Add( "2020" );
                        }
                    }

                    // Check for 2021..
                    if ( _config.IsRevitVersionConfigured( "2021" ) )
                    {
                        var tasks2021 = allTasks.Where( t => t.ProjectSystem == "2021" ).ToList();
                        if ( tasks2021 != null && tasks2021.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2021 );
                            taskVersions.Add( "2021" );
                        }
                    }

                    // Check for 2022..
                    if ( _config.IsRevitVersionConfigured( "2022" ) )
                    {
                        var tasks2022 = allTasks.Where( t => t.ProjectSystem == "2022" ).ToList();
                        if ( tasks2022 != null && tasks2022.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2022 );
                            taskVersions.Add( "2022" );
                        }
                    }

                    // Check for 2023..
                    if ( _config.IsRevitVersionConfigured( "2023" ) )
                    {
                        var tasks2023 = allTasks.Where( t => t.ProjectSystem == "2023" ).ToList();
                        if ( tasks2023 != null && tasks2023.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2023 );
                            taskVersions.Add( "2023" );
                        }
                    }

                    // Check for 2024..
                    if ( _config.IsRevitVersionConfigured( "2024" ) )
                    {
                        var tasks2024 = allTasks.Where( t => t.ProjectSystem == "2024" ).ToList();
                        if ( tasks2024 != null && tasks2024.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2024 );
                            taskVersions.Add( "2024" );
                        }
                    }

                    // Check for 2025..
                    if ( _config.IsRevitVersionConfigured( "2025" ) )
                    {
                        var tasks2025 = allTasks.Where( t => t.ProjectSystem == "2025" ).ToList();
                        if ( tasks2025 != null && tasks2025.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2025 );
                            taskVersions.Add( "2025" );
                        }
                    }

                    // Check for 2026..
                    if ( _config.IsRevitVersionConfigured( "2026" ) )
                    {
                        var tasks2026 = allTasks.Where( t => t.ProjectSystem == "2026" ).ToList();
                        if ( tasks2026 != null && tasks2026.Count > 0 )
                        {
                            tasksForRevit.AddRange( tasks2026 );
                            taskVersions.Add( "2026" );
                        }
                    }

                    // Upgrade claiming runs only when some tasks matched no configured version and
                    // EnableTasksWithUpgrades is on. The highest version is then added to
                    // taskVersions along with the matched ones.
                    if (tasksForRevit.Count < allTasks.Count && _config.EnableTasksWithUpgrades)
                    {
                        int skipToHighest = checkCreativeTaskOptions(allTasks, tasksForRevit);
                        if (skipToHighest > 0)
                            taskVersions.Add(skipToHighest.ToString());
                    }

                    if (ConfigUtility.GetBool("EnableExplorerLaunchBIM360Login", true))
                    {
                        // Login is forced only for batches with a BIM360-type target while a login
                        // is needed or the token has expired.
                        if (tasksForRevit.Any(t => t.TargetType.StartsWith("BIM360")) && _needsBIM360Login())
                        {
                            forceExplorerLoginUI();
                        }
                    }
                    // Cleared after every batch, whether or not a login was forced.
                    _needsLogin = false;
                    if (_config.PingTestFileTasks)
                    {
                        pingFileOrRSBasedTasks(tasksForRevit);
                    }

                    // An empty list here means no task matched a configured version or every task
                    // failed the ping test. Only version mismatches are logged.
                    if (tasksForRevit.Count == 0)
                    {
                        // Oops...we bailed on this batch...
                        // Make sure the user knows about this...
                        List<string> existingversions = allTasks.Select(t => t.ProjectSystem).Distinct().ToList(); //existing ones
                        logVersionIssues(existingversions, _config);
                        return; // don't need to do any more.
                    }

                    // Tasks with three or more retries are marked errored on the host and removed;
                    // a task with RetryCount 3 is errored, one with 2 stays.
                    List<Clarity.DistributedTasks.Task> failedTasks = tasksForRevit.Where(task => task.RetryCount >= 3).ToList();

                    if (failedTasks.Count > 0)
                    {
                        foreach (var t in failedTasks)
                        {
                            String msg = "Task " + t.Id + " has retried " + t.RetryCount + " times already. It will be errored.";
                            _log.Info(msg);
                            if (_viewLogger != null)
                                _viewLogger.AddToLog(msg);
                            
                            t.ErrorMessage = "Task has retried " + t.RetryCount + " times already. Marking as errored.";
                            hcrl.SetTaskInErrored(t);
                        }
                    }
                    _log.Info("Removing tasks that have already retried too many times.");
                    tasksForRevit = tasksForRevit.Where(task => task.RetryCount < 3).ToList(); //remove failed ones..

                    // With a preferred-project list, only tasks whose clarity.projectexternalid
                    // parameter is in the list remain.
                    if (hc.PreferredProjects != null && hc.PreferredProjects.Count > 0)
                    {
                        _log.Info("Removing tasks that aren't from the preferred projects list.");
                        tasksForRevit = tasksForRevit.Where( task => hc.PreferredProjects.Contains( task.GetTaskParam("clarity.projectexternalid") ) ).ToList();
                    }

                    /* ---------------------------------------------
                     * Setup the revits...
                     * ---------------------------------------------
                     */
                    if( _revitInstanceManager.SetupTasksToRunInRevit(tasksForRevit, taskVersions, hcrl, _viewLogger) )
                    {
                        // Set only when the instance manager reports that it set tasks up.
                        _lastAction = "Running tasks...";
                    }
                }
                else
                {
                    _log.Info("Found no task(s) to evaluate...");
                    if (_lastAction != string.Empty)
                    {
                        // Reset so the status line is shown once, on the first empty poll after
                        // work.
                        _lastAction = string.Empty;
                        if ( _viewLogger != null )
                            _viewLogger.ShowStatus("Returning to watching/waiting...");
                    }
                }

            }
            catch (Exception e)
            {
                _log.Error("Error in timed callback for Revit", e);
                addToLog("Error in timed callback for Revit", e);
                // Errors also trigger the incremental sleep, so a failing host is polled less
                // often.
                if (hcrl != null && hcrl.RecentTaskErrors > 5)
                {
                    //Cut off the poll if the task server is pounding the network with errors.
                    incrementalSleep("Encountering errors retrieving tasks.", hcrl.RecentTaskErrors);
                }
            }
            finally
            {
                _checkinTimer.Start();
            }
        }

        /// <summary>
        /// Returns whether the host already has registered plugins. If not and a version is
        /// configured, it launches the lowest configured version from its list, records the process
        /// id for pulse, and counts the attempt. Once more than three attempts have been made since
        /// Start, it pauses the controller instead.
        /// </summary>
        private bool testInitialized(HostConfig hc)
        {
            // We need to know what Revit Versions we have installed
            List<String> revitVersions = new List<string>();

            // Check for 2014..
            if (_config.IsRevitVersionConfigured("2014"))
            {
                revitVersions.Add("2014");
            }

            // Check for 2015..
            if ( _config.IsRevitVersionConfigured( "2015" ) )
            {
                revitVersions.Add( "2015" );
            }

            // Check for 2016..
            if ( _config.IsRevitVersionConfigured( "2016" ) )
            {
                revitVersions.Add( "2016" );
            }

            // Check for 2017..
            if ( _config.IsRevitVersionConfigured( "2017" ) )
            {
                revitVersions.Add( "2017" );
            }

            // Check for 2018..
            if ( _config.IsRevitVersionConfigured( "2018" ) )
            {
                revitVersions.Add( "2018" );
            }

            // Check for 2019..
            if ( _config.IsRevitVersionConfigured( "2019" ) )
            {
                revitVersions.Add( "2019" );
            }

            // Check for 2020..
            if ( _config.IsRevitVersionConfigured( "2020" ) )
            {
                revitVersions.Add( "2020" );
            }

            // Check for 2021..
            if ( _config.IsRevitVersionConfigured( "2021" ) )
            {
                revitVersions.Add( "2021" );
            }

            // Check for 2022..
            if ( _config.IsRevitVersionConfigured( "2022" ) )
            {
                revitVersions.Add( "2022" );
            }

            // Check for 2023..
            if ( _config.IsRevitVersionConfigured( "2023" ) )
            {
                revitVersions.Add( "2023" );
            }

            // Check for 2024..
            if ( _config.IsRevitVersionConfigured( "2024" ) )
            {
                revitVersions.Add( "2024" );
            }

            // Check for 2025..
            if ( _config.IsRevitVersionConfigured( "2025" ) )
            {
                revitVersions.Add( "2025" );
            }

            // Check for 2026..
            if ( _config.IsRevitVersionConfigured( "2026" ) )
            {
                revitVersions.Add( "2026" );
            }

            // Manage our stuff...
            HostController hcrl =  GetHostController(hc.HostName);
            if ( hcrl == null )
            {
                return false;
            }

            // First Check to ensure Revit Plugins have registered
            bool bInit = hcrl.HasRegisteredPlugins();
            if (!bInit)
            {
                if ( revitVersions.Count == 0 )
                {
                    _log.Info("No Revit product configured yet...");
                    if (_view != null)
                        _view.ShowStatus("No Revit Product Configured Yet...");
                    return false;
                }
                // If there are no plugins init'ed, then start one revit for this process...
                _launchRegisterCount++;
                // For example, calls 1 to 3 each launch Revit, and the fourth calls Pause and
                // returns false.
                if (_launchRegisterCount > 3)
                {
                    string msg = "Already tried several times to launch Revit and register... no result. Waiting for now...";
                    _log.Warn(msg);
                    if (_view != null)
                        _view.ShowStatus(msg);
                    Pause(); // Don't try again...until restart...
                    return false;
                }

                string m = "There are no registered plugins for " + hc.HostName + " (yet). Launching Revit.";
                _log.Info(m);
                if (_view != null)
                    _view.ShowStatus(m);
                _log.Info("Revit Version(s) configured: " + string.Join(",", revitVersions));

                if (revitVersions.Count > 0)
                {
                    // A separate instance manager, not _revitInstanceManager, starts this
                    // registration Revit.
                    RevitInstanceManager revitMgr =
                        new RevitInstanceManager( _config, _configuredHosts );
                    { 
                        _initializingRevitId = revitMgr.StartRevit( revitVersions[ 0 ], hcrl.Config, null, null, null, null );
                    }
                }
            }
            // False after a launch, so pulse waits on _initializingRevitId and checks again on a
            // later tick.
            return bInit;
        }
        #endregion

        /// <summary>
        /// Kills the host's hub connection before removing its controller from the host list.
        /// </summary>
        public void RemoveHost(HostConfig hc )
        {
            removeHub(GetHostController(hc));
            _configuredHosts.RemoveHost(hc);
        }

        /// <summary>
        /// Keeps a WhichRevit entry only if some installed product has Version text "Revit" plus
        /// the key and a Name equal to the value ignoring case; for example, key "2024" needs
        /// Version "Revit2024". When no installed Revit is found, every entry is removed.
        /// </summary>
        private void cleanupOldRevits(TaskConfiguration config)
        {
            if (config.WhichRevit.Count > 0)
            {
                // Determine what Revits are installed
                List<RevitProductClone> revits = RevitInstanceManager.GetRevitVersions();
                if (revits == null || revits.Count == 0)
                {
                    config.WhichRevit.Clear();
                    return;
                }

                // Look for any configured revits that doesn't exist anymore!
                List<String> badSelections = new List<string>();
                foreach (var pair in config.WhichRevit)
                {
                    if (
                        revits.FirstOrDefault(
                        p => p.Version.ToString() == "Revit" + pair.Key && p.Name.ToUpper() == pair.Value.ToUpper()) ==
                        null)
                    {
                        _log.Info("Removing config entry for Revit which no longer exists? " + pair.Key + ": " +
                                  pair.Value);
                        badSelections.Add(pair.Key);
                    }
                }
                // Removals happen after the scan, because a dictionary cannot change while it is
                // being enumerated.
                foreach (string v in badSelections)
                {
                    config.WhichRevit.Remove(v);
                }
            }
        }

        /// <summary>
        /// Same path as GetFilename for the current major version, but it creates the folder when
        /// missing, so Write and GetConfiguration can use the path directly.
        /// </summary>
        private string getFilename()
        {
            string dataFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "VelbeDor Technologies",
                string.Format("Clarity Task Server {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major));

            if (!Directory.Exists(dataFolder))
                Directory.CreateDirectory(dataFolder);
            return Path.Combine(dataFolder, "ClarityTaskService.config");
        }

    }
}
