/*
 * Decides when this machine launches Revit processes for queued tasks, launches them with optional
 * per-user credentials and server settings, and then tracks, monitors and retires them.
 * SetupTasksToRunInRevit is the entry point: it refreshes cached process state, errors tasks whose
 * process is gone, gates launches through memory, instance-count, mutex and cache checks, and
 * hands the chosen version group to StartRevit. StartRevit and the two timer handlers share the
 * process cache and the list of task ids whose logon failed, so tasks with bad credentials drop
 * out of later passes. The release timer, first started by a launch, ends idle processes unless a
 * host is still processing. The monitor timer, wired only in 24-hour mode, kills processes by
 * checked state and resets or errors their tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Xml;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.ProcessUtils.Utilities;
using Clarity.SysUtils;
using Telsavia.RevitTaskPlugins;
using Telsavia.Tasks;
using log4net;
using Environment = System.Environment;
using Task = Clarity.DistributedTasks.Task;

namespace ClarityTaskService
{
    /// <summary>
    /// Holds one process cache for its whole lifetime; the timer handlers run on timer threads
    /// while the launch path runs on the caller's thread, and the release timer is stopped around
    /// each launch so idle release is not triggered while a new process is being set up.
    /// </summary>
    class RevitInstanceManager
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Processes launched by this manager; consulted for idle release, busy checks, journals,
        /// liveness, instance values and kills, and emptied when no Revit process is found in any
        /// session.
        /// </summary>
        private readonly RevitInstanceManagerCache _revitInstancesCache;
        /// <summary>
        /// Null when the responsive check is disabled, which is harmless because its only user, the
        /// monitor handler, is attached only in that same branch.
        /// </summary>
        private readonly MonitorRevitProcesses _monitorRevitProcs;
        /// <summary>
        /// Built with the restore interval in whole minutes and asked by StartRevit to launch the
        /// connector either for the manifest user or for the current user.
        /// </summary>
        private readonly DesktopConnectionRestorationManager _desktopConnectorMgr;
        /// <summary>
        /// Chooses which version groups to launch and answers per-task questions about free
        /// resources, unique requirement names, resources and security manifests.
        /// </summary>
        private readonly RevitInstancesToLaunch _findRevitInstances;
        /// <summary>
        /// Ids of tasks whose credential check or launch failed with a user name or password
        /// message; each SetupTasksToRunInRevit pass filters them out, and this class adds ids but
        /// never removes them.
        /// </summary>
        private IList<int> _tasksFailedWithInvalidSecurityLogon = new List<int>();
        /// <summary>
        /// Checked to detect another task server on the machine; the Global\ prefix puts the first
        /// name in the machine-wide namespace so it is seen from other sessions, while the second
        /// name has no prefix.
        /// </summary>
        private readonly string TASKSERVERMUTEX_ALLUSERS = @"Global\{FE910E82-AFA7-4B14-AF24-C780FC6E970C}";
        private readonly string TASKSERVERMUTEX_CURRENTUSER = @"{b3dd3f41-4fe8-4e7c-bdee-9930fbb89db0}";
        private readonly TaskConfiguration _config;
        /// <summary>
        /// Null when ReleaseInterval is 0 or less, so each use outside killIdleRevits checks for
        /// null; the constructor does not start it, StartRevit does, so idle release begins
        /// counting only after the first launch.
        /// </summary>
        private readonly System.Timers.Timer _releaseTimer;
        /// <summary>
        /// Null when the responsive check is disabled; started by the constructor only in 24-hour
        /// mode.
        /// </summary>
        private readonly System.Timers.Timer _monitorRevitTimer;
        private readonly Hosts _configuredHosts;
        /// <summary>
        /// Set by StartRevit just before launching and cleared only by ResetRecentlyRunningFlag;
        /// read by WasRecentlyRunningButNoMore to report that launched processes have since all
        /// exited.
        /// </summary>
        private bool _launchedRevitRecently;

        //the .42 version start Revit once per pulse.
        private readonly bool _onePerPulse = true;

        /// <summary>
        /// Reads timer intervals and monitor thresholds from configuration and builds the helpers;
        /// no launch or check happens until the public methods or timers run.
        /// </summary>
        public RevitInstanceManager(TaskConfiguration config, Hosts hosts)
        {
            // Logs the same ErrorTaskWhenSecurityManifestLaunchFails setting that StartRevit reads
            // again on each credentialed launch.
            _log.Info($"Error on Logon : {ConfigUtility.GetBool("ErrorTaskWhenSecurityManifestLaunchFails", true)}");
            _config = config;
            _configuredHosts = hosts;
            double relInt = _config.ReleaseInterval;
            _revitInstancesCache = new RevitInstanceManagerCache(relInt);
            if (relInt > 0)
            {
                // Timer intervals are in milliseconds, so a ReleaseInterval of 15 minutes becomes
                // 15 * 60 * 1000 = 900,000 ms.
                _releaseTimer = new System.Timers.Timer(relInt * 60 * 1000);
                _releaseTimer.Elapsed += _releaseTimer_Elapsed;
            }

            if (ConfigUtility.GetBool("EnableResponsiveRevitCheck", true))
            {
                _log.Info("Enabling Responsive Revit Check with Settings: " +
                          ConfigUtility.GetDouble("RevitNotResponsiveCheckInMinutes", 8).ToString() + " minutes : Non-Clarity Check: " +
                          ConfigUtility.GetBool("CheckOtherRevitInstancesNotResponsive", true).ToString());
                // The default of 8 minutes gives a monitor interval of 8 * 60 * 1000 = 480,000 ms
                // at the timer below.
                var iCheckEveryNMinutes = ConfigUtility.GetDouble("RevitNotResponsiveCheckInMinutes", 8);
                // Default is 50 * 1000 = 50,000; a configured value of zero or less is replaced by
                // 50, not by that default.
                long needSpecificMin = ConfigUtility.GetLong("MinimumMemoryChangeForResponsiveRevit", 50L * 1000);
                if (needSpecificMin <= 0)
                {
                    needSpecificMin = 50L;
                }

                // Passes the CheckOtherRevitInstancesNotResponsive setting logged above, a fixed
                // true, and the memory-change threshold just computed.
                _monitorRevitProcs = new MonitorRevitProcesses(ConfigUtility.GetBool("CheckOtherRevitInstancesNotResponsive", true), true,
                    needSpecificMin);
                _monitorRevitTimer = new System.Timers.Timer(iCheckEveryNMinutes * 60 * 1000);
                // Unresponsive monitoring only runs when tasks run around the clock; with selected
                // hours the timer is built but neither wired nor started.
                if (_config.Is24Hour)
                {
                    _log.Info("Setup monitoring processes every " + iCheckEveryNMinutes.ToString() + " minutes. Monitor all Revit processes = " +
                              ConfigUtility.GetBool("CheckOtherRevitInstancesNotResponsive", true));
                    _monitorRevitTimer.Elapsed += _monitorRevitTimer_Elapsed;
                    _monitorRevitTimer.Start();
                }
                else
                {
                    _log.Info("Unable to monitor unresponsive Revit processes while only running tasks during selected hours only.");
                }
            }

            _findRevitInstances = new RevitInstancesToLaunch(_config);

            // The double setting is truncated to whole minutes by the int cast, so 5.7 becomes 5.
            _desktopConnectorMgr =
                new DesktopConnectionRestorationManager((int)ConfigUtility.GetDouble("DesktopConnectorRestoreStateInMinutes", 5));
            _log.Info($"Check Desktop Connector every {(int)ConfigUtility.GetDouble("DesktopConnectorRestoreStateInMinutes", 5)} minutes");
        }

        /// <summary>
        /// Runs one scheduling pass for a host. Returns false for no tasks, no configured versions,
        /// a null launch plan, or when capacity checks block; returns true when a cached process
        /// can serve running tasks, when another server blocks launching (status is only shown), or
        /// after the launch loop even if every task in it was skipped.
        /// </summary>
        public bool SetupTasksToRunInRevit(IList<Task> tasksToRun, List<string> taskVersions, HostController hControl, ViewLogger view)
        {
            if (tasksToRun == null || tasksToRun.Count == 0)
            {
                return false;
            }

            // Refreshes the cache against current tasks first, so busy checks and print driver
            // cleanup happen even on passes that launch nothing.
            CheckRunningTasks();
            string msg = "Investigating " + tasksToRun.Count + " tasks on " + hControl.Name + " that WE could do!";
            // taskVersions is only tested for emptiness here; the versions actually launched come
            // from the launch plan.
            if (taskVersions.Count == 0)
            {
                msg += Environment.NewLine + "BUT No Revit is configured!";
                view?.ShowStatus(msg);
                _log.Info(msg);
                return false;
            }

            // Evaluated once up front; when true no launch is attempted and the pass ends by
            // showing msg, which by then carries the reason the check appended.
            bool alreadyRunning = notAllowedBecauseAlreadyRunning(ref msg);
            var securityManager =
                DistributedTasksFactory.GetSecurityManager(hControl.Config.HostName, hControl.Config.Secure);

            // Tasks every configured host reports for this server; used both for dead-task cleanup
            // and to ask the cache whether a launched process can serve them.
            List<Task> currentTasksRunningFromServer = getCurrentTasksRunningOnServer();
            RevitTaskComputer sessionRevitInstancesRunning = new(_config);
            // No Revit process in any session means every task still reported as running has lost
            // its process, so those tasks are errored and the cache is emptied before anything new
            // is launched.
            if (sessionRevitInstancesRunning.GetNumberOfRevitInstancesRunning(
                    RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) == 0)
            {
                cleanupDeadTasks(currentTasksRunningFromServer, hControl, view);

                //clear out cache since there are no revit instances running that we can find 
                _revitInstancesCache.KillAllRevits();
            }

            // With tasks already running and launching allowed, a cached process that can take
            // them ends the pass with true instead of starting another.
            if (currentTasksRunningFromServer is { Count: > 0 } && !alreadyRunning)
            {
                if (availableRevitAlreadyLaunched(currentTasksRunningFromServer))
                {
                    return true;
                }

                if (string.IsNullOrEmpty(msg))
                {
                    msg += Environment.NewLine + "But nothing is running!";
                }
            }

            //let's do this for a while now that we know we're starting to work on this task
            tasksToRun = removeTasksThatFailedInSecurity(tasksToRun);
            if (!alreadyRunning)
            {
                // Only an exact true from the host setting enables the per-user security context;
                // a null result counts as false.
                bool useSecurityContext =
                    hControl?.GetSettingBool("Custom Tasks Require User Security Context") == true;
                // A null security manager means FindRevitToLaunch receives no security details; a
                // null plan means nothing can be launched and the pass returns false.
                var toLaunch = _findRevitInstances.FindRevitToLaunch(tasksToRun,
                    securityManager != null
                        ? new SecurityContextDetails(securityManager, useSecurityContext)
                        : null);
                if (toLaunch == null)
                {
                    return false;
                }

                // Counts groups entered; with _onePerPulse set, every entry after the first is
                // skipped, so one version group is launched per pass.
                int launchCount = 0;

                //the .42 version start Revit once per pulse
                foreach (var extraTaskItems in toLaunch)
                {
                    if (_onePerPulse && launchCount != 0) continue;

                    // Requirement names already launched within this group, so tasks that share a
                    // unique requirement start one process set rather than one per task.
                    List<string> requirementsLaunchedAlready = new List<string>();
                    launchCount++;
                    msg = $"Working on the Task Queue ({tasksToRun.Count} tasks)";
                    // toLaunch.Count is the number of version groups in the plan, not the number
                    // of tasks.
                    _log.DebugFormat("Task server has {0} tasks it can actually claim at this moment.", toLaunch.Count);

                    // Capacity is checked before announcing the launch; since only the first group
                    // gets here, launchCount - 1 is 0 and the message ends in plain Waiting.
                    if (!canStartNewVersion(ref msg))
                    {
                        msg += Environment.NewLine +
                               (_config.AllowMultipleRevitInstances && launchCount - 1 > 0
                                   ? $"{launchCount - 1} Task Servers launched.  Waiting..."
                                   : "Waiting...");
                        view?.ShowStatus(msg);
                        _log.Info(msg);
                        return false;
                    }

                    msg += Environment.NewLine + "Starting Revit " + extraTaskItems.Value + " ...";
                    view?.ShowStatus(msg);
                    _log.Info(msg);
                    _log.Info("Finding resources needed for Revit tasks...");


                    // Each task of the group is examined, but every launch passes the whole
                    // group's task list to StartRevit.
                    foreach (Task task in extraTaskItems.Key)
                    {
                        // Rechecked per task because each earlier StartRevit may have raised
                        // memory use or the instance count.
                        if (!canStartNewVersion(ref msg))
                        {
                            return false;
                        }

                        // A task whose resources are busy is skipped without stopping the rest of
                        // the group.
                        if (!_findRevitInstances.CanLaunch(task))
                        {
                            _log.Info($"Resource are in use for task {task}. Unable to launch.");
                            continue;
                        }

                        //find out if we need a specific resource...in the case of Revit Server
                        var specialRequirement = _findRevitInstances.GetUniqueRequirementName(task);
                        // A task with no unique requirement launches a plain process at once; a
                        // later task of the same kind triggers another launch, limited only by the
                        // capacity check above.
                        if (string.IsNullOrEmpty(specialRequirement))
                        {
                            _log.InfoFormat("Launching Revit {0}: " + Environment.NewLine + "Working on the Task {1}",
                                extraTaskItems.Value, FindOutputStringForLaunchedTasks(extraTaskItems.Key));
                            StartRevit(extraTaskItems.Value, hControl.Config, extraTaskItems.Key, view);
                            continue;
                        }

                        // A second task with the same requirement name in this group does not
                        // start another process.
                        if (requirementsLaunchedAlready.Contains(specialRequirement))
                        {
                            _log.Debug("Already launched a " + extraTaskItems.Value +
                                       " revit with the specified requirements " + specialRequirement);
                            continue;
                        }

                        //we haven't launched this requirement, but we need to
                        var taskExtraLaunchDetails = _findRevitInstances.GetRequirements(task);
                        // A task that reported a unique requirement but returns no details is
                        // skipped with a warning.
                        if (taskExtraLaunchDetails == null)
                        {
                            _log.Warn("Were supposed to get Extra requirements " + specialRequirement + " but returned NULL!");
                            continue;
                        }

                        // A task needing security whose manifest is invalid is logged and skipped;
                        // if smEx is null the property pattern does not match and the task
                        // proceeds.
                        if (taskExtraLaunchDetails is { NeedsSecurity: true, smEx.IsValid: false })
                        {
                            _log.Error("Unable to process " + FindOutputStringForLaunchedTasks(extraTaskItems.Key) +
                                       ". Security manifest " + taskExtraLaunchDetails.smEx.SecurityContextName +
                                       " is not valid! " +
                                       (string.IsNullOrEmpty(taskExtraLaunchDetails.smEx.Error)
                                           ? ""
                                           : taskExtraLaunchDetails.smEx.Error));
                            continue;
                        }


                        _log.Info("Launching Revit " + extraTaskItems.Value + ": " + Environment.NewLine + " Working on the Task " +
                                  FindOutputStringForLaunchedTasks(extraTaskItems.Key) + ", Extra: " +
                                  taskExtraLaunchDetails.getResourceString() + "  " + taskExtraLaunchDetails.GetSecurityString());

                        // One process per listed resource, each given that resource string; the
                        // loop stops early once capacity is used up.
                        if (taskExtraLaunchDetails.Resource != null && taskExtraLaunchDetails.Resource.Count > 0)
                        {
                            foreach (string separateRes in taskExtraLaunchDetails.Resource)
                            {
                                StartRevit(extraTaskItems.Value, hControl.Config, extraTaskItems.Key, view, separateRes,
                                    taskExtraLaunchDetails.smEx);
                                requirementsLaunchedAlready.Add(specialRequirement);
                                if (!canStartNewVersion(ref msg)) break;
                            }
                        }
                        else
                        {
                            // Without resources a single process is started with an empty resource
                            // string but still with the manifest.
                            StartRevit(extraTaskItems.Value, hControl.Config, extraTaskItems.Key, view, "",
                                taskExtraLaunchDetails.smEx);
                            requirementsLaunchedAlready.Add(specialRequirement);
                        }
                    }
                }
            }
            else
            {
                // Another server or session blocks launching, so only the reason is reported; the
                // pass still returns true.
                view?.ShowStatus(msg);
                _log.Info(msg);
            }

            return true;
        }

        /// <summary>
        /// Prepares credentials, permissions, server lists and connector state, then launches one
        /// Revit of the configured version and returns its process id, or -1 when elevation, failed
        /// logon validation or an already starting process prevents the launch. A missing product
        /// or a failing launch throws; each of these early exits restarts the release timer.
        /// </summary>
        public int StartRevit(string versionNumber, HostConfig hc, IList<Task> tasks, ViewLogger view, string resourceToSendToRevit = "",
            RevitLaunchExtraDetails.SecurityManifestEx securityManifest = null)
        {
            //stop the timer, so that we don't kill a Revit process while we're setting up to start another
            if (_releaseTimer is { Enabled: true })
            {
                _releaseTimer.Stop();
            }


            String userSecurityContext = "";
            // Credential setup runs only when a manifest with a user name is supplied; otherwise
            // the process runs as the current user and userSecurityContext stays empty.
            if (securityManifest != null && !String.IsNullOrEmpty(securityManifest.Username))
            {
                userSecurityContext = securityManifest.Username;
                // try to validate user login
                bool errorTaskWhenSecurityManifestLaunchFails = ConfigUtility.GetBool("ErrorTaskWhenSecurityManifestLaunchFails", true);
                // An elevated process is refused a launch under another user's context, so the
                // attempt ends before any credentials are tested.
                if (UserUtils.IsCurrentUserElevated())
                {
                    var error =
                        "Unable to launch Revit instances in with a specific user security context because the Clarity Task Tray is elevated as an administrator.";
                    _log.Info(error);
                    view?.AddToLog(error);
                    _releaseTimer?.Start();
                    return -1;
                }


                // When the setting is off, credentials are not tested here and a bad logon only
                // surfaces if LaunchRevit fails below.
                if (errorTaskWhenSecurityManifestLaunchFails)
                {
                    try
                    {
                        string userName = "";
                        string domainToUse = "";

                        // SplitUserAndDomain fills userName and domainToUse from the combined
                        // name; an invalid logon is turned into an exception so it shares the
                        // handling below.
                        UserUtils.SplitUserAndDomain(securityManifest.Username, ref userName, ref domainToUse);
                        if (!TokenUtils.IsValidUser(userName, securityManifest.Password, domainToUse))
                        {
                            throw new ApplicationException("Unable to login!");
                        }
                    }
                    catch (Exception e)
                    {
                        // Every task of the group is recorded, so the next pass filters them out
                        // instead of retrying with the same credentials.
                        foreach (var task in tasks)
                        {
                            _tasksFailedWithInvalidSecurityLogon.Add(task.Id);
                        }

                        //handle badly formed tasks from web on credential download and security lookup
                        _log.Error($"Tried to start on server {System.Environment.MachineName} but the credentials for {userSecurityContext} did not exist or were incorrect. Details: {e.Message}");
                        _releaseTimer?.Start();
                        return -1;
                    }
                }

                //secure location with the right security context is required to run tasks
                _log.Info("Adding Artifact path and Revit temp Path to LocalUsers for user security context");
                // The manifest user needs access to the artifact and temp folders and to journals
                // before Revit starts under that account.
                PathPermissionsForTasks.GiveLocalPathAccess(_config.ArtifactFileLocation);
                PathPermissionsForTasks.GiveLocalPathAccess(_config.TempFileLocation);
                PathPermissionsForTasks.GiveMePathAccessToJournals(securityManifest.Username);

                //we'll need to be able to access artifact file location (even if temp is different)
                if (hc.IsCurrentMachine())
                {
                    // Project Artifact Path is a host setting, granted only when the host config
                    // names this machine and its controller is found.
                    var thisMachineHost = _configuredHosts.GetHostController(hc.HostName);
                    if (thisMachineHost != null)
                    {
                        PathPermissionsForTasks.GiveLocalPathAccess(thisMachineHost.GetSetting("Project Artifact Path"));
                    }
                }
            }


            //start Revit and get product, etc for revit
            var revits = GetRevitVersions();
            // versionNumber is a key such as 2024, mapped through WhichRevit to a product name
            // that must equal an installed product's Name exactly.
            string targetVersion = _config.WhichRevit[versionNumber];
            var revitProduct = revits.FirstOrDefault(p => p.Name == targetVersion);
            if (revitProduct == null)
            {
                _releaseTimer?.Start();
                throw new ApplicationException("The selected Revit Product does not exist: " + targetVersion);
            }

            // Set before the launch attempt, so it stays set even if LaunchRevit throws.
            _launchedRevitRecently = true;
            BackgroundRevitManager br =
                new BackgroundRevitManager(revitProduct, _config.RunHidden, _config.UseViewer, _config.AdjustDesktopConnectorProjects,
                    resourceToSendToRevit)
                {
                    PutAddinInUserFolder = _config.UseUserFolderForAddin, HostServer = hc.HostName, Language = _config.CADLanguage
                };
            // When the new manager already reports Starting or Started, a process for this setup
            // is treated as still running and no second launch is made.
            if (br.Status is BackgroundRevitManager.RevitStatusEnum.Starting or BackgroundRevitManager.RevitStatusEnum.Started)
            {
                _log.Info("Revit Status: " + br.Status + "...skipping launch.");
                view?.AddToLog("Revit Status: " + br.Status + " (" + br.Product.Name + ") is still running. Skipping Launch...");
                // The waiting message appears only when the running product differs from the one
                // requested.
                if (targetVersion != br.Product.Name)
                {
                    view?.ShowStatus("Waiting for " + br.Product.Name);
                }

                _releaseTimer?.Start();
                return -1;
            }

            // Points this version's task server config at the host and adds the host to that
            // version's Revit Server list before the launch.
            updateCentralServerConfigEntry(_config, hc, versionNumber);
            updateRSNFile(_config, hc.HostName, versionNumber);

            //the task server host name may not be the Revit Server, but let's go ahead and throw the task server in the list too
            if (tasks != null)
            {
                var taskServers = tasks.Where(t => t.Target.ToUpper().StartsWith("RSN://")).Select(t => t.Target).Distinct().ToList();
                List<string> addedRevitHosts = new();
                foreach (string s in taskServers)
                {
                    // A target that is not a valid URI only logs a warning; the remaining targets
                    // are still handled.
                    try
                    {
                        Uri targetUrl = new Uri(s);
                        if (!addedRevitHosts.Contains(targetUrl.DnsSafeHost))
                        {
                            addedRevitHosts.Add(targetUrl.DnsSafeHost);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"Unable to successfully handle task target: {s} as a URI", ex);
                    }
                }

                //ok, now that we have more excellent distinct hosts, let's add them to our rsn file
                foreach (var revitHost in addedRevitHosts)
                {
                    string addingHostTo = $"Adding/Checking host {revitHost} in Revit Server {versionNumber} config file.";
                    _log.Info(addingHostTo);
                    view?.AddToLog(addingHostTo);
                    updateRSNFile(_config, revitHost, versionNumber);
                }
            }

            // Called with an empty string when no security context is used.
            RegistryPermissionsForTasks.GiveRegistryAccess(userSecurityContext);


            // Uses the manifest credentials when a user context was set; securityManifest is
            // non-null on this branch because userSecurityContext is only filled from it.
            if (!String.IsNullOrEmpty(userSecurityContext))
            {
                _desktopConnectorMgr.LaunchDesktopConnector(userSecurityContext, securityManifest.Password);
            }
            else
            {
                _desktopConnectorMgr.LaunchDesktopConnectorCurrentUser();
            }

            try
            {
                // Passes the cache's next instance value, the manifest and a priority name that
                // defaults to BelowNormal.
                br.LaunchRevit(_revitInstancesCache.GetNextInstance(), securityManifest,
                    ConfigUtility.GetString("LaunchRevitProcessPriority", "BelowNormal"));
            }
            catch (Exception e1)
            {
                // Failures whose message mentions a user name or password, in any case, mark the
                // group's tasks as logon failures; every failure is rethrown after the timer
                // restarts.
                if (e1.Message.ToLower().Contains("user name") || e1.Message.ToLower().Contains("password"))
                {
                    foreach (var task in tasks)
                    {
                        _tasksFailedWithInvalidSecurityLogon.Add(task.Id);
                    }

                    //handle badly formed tasks from web on credential download and security lookup
                    _log.Error(
                        $"Tried to start on server {System.Environment.MachineName} but the credentials for {userSecurityContext} did not exist or were incorrect. Details: {e1.Message}");
                }

                _releaseTimer?.Start();
                throw e1;
            }

            // Only a started and alive process is added to the cache; otherwise its id is still
            // returned but the cache does not track it for release or kills.
            if (br.Status == BackgroundRevitManager.RevitStatusEnum.Started && br.isAlive())
            {
                _revitInstancesCache.Add(br);
            }
            else
            {
                _log.Warn($"Revit process {br.GetProcessId()} did not seem to start!  Unable to add to running Revit cache.");
            }

            if (_releaseTimer != null)
            {
                _releaseTimer.Start();
            }

            return br.GetProcessId();
        } //startRevit

        /// <summary>
        /// Drops any task whose id was recorded after a failed logon; the result is a new list, so
        /// the caller's list is left as it was.
        /// </summary>
        private IList<Task> removeTasksThatFailedInSecurity(IList<Task> tasksToRun)
        {
            return tasksToRun.Where(x => !_tasksFailedWithInvalidSecurityLogon.Contains(x.Id)).ToList();
        }

        internal static List<RevitProductClone> GetRevitVersions()
        {
            return RevitProductUtilityClone.GetAllInstalledRevitProducts();
        }


        /// <summary>
        /// Lets the cache compare its processes with tasks still reported by the hosts; when that
        /// check returns false print drivers are cleaned up. Any exception is ignored, so the
        /// scheduling pass that calls this continues.
        /// </summary>
        public void CheckRunningTasks()
        {
            _log.Info("Check running tasks...");
            string msg = string.Empty;
            try
            {
                List<Task> tasks = getCurrentTasksRunningOnServer();

                //could kill processes used by a task that is still running
                if (!_revitInstancesCache.CheckForStillBusyProcesses(tasks, ref msg))
                {
                    cleanupPrintDrivers();
                }

                if (!string.IsNullOrEmpty(msg))
                {
                    _log.Debug(msg);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the add-in for each configured version, but only when no Revit process runs in
        /// any session; a failure for one version is logged and the rest continue.
        /// </summary>
        public void RemoveAddins()
        {
            try
            {
                RevitTaskComputer sessionRevitInstancesRunning = new(_config);
                if (sessionRevitInstancesRunning.GetNumberOfRevitInstancesRunning(
                        RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) != 0)
                {
                    return;
                }

                _log.Debug("Remove Addin files...");
                var revits = GetRevitVersions();
                foreach (var pair in _config.WhichRevit)
                {
                    string targetVersion = pair.Value;
                    // Example: key 2024 matches a product whose Version text is Revit2024 and
                    // whose Name equals the configured value ignoring case.
                    var revitProduct = revits.FirstOrDefault(p => p.Version.ToString() == "Revit" + pair.Key && p.Name.ToUpper() == targetVersion.ToUpper());
                    if (revitProduct == null) continue;
                    _log.Debug("Removing Addin from Revit instance " + pair.Key + ": " + targetVersion);
                    try
                    {
                        BackgroundRevitManager.RemoveAddin(revitProduct, _config.UseUserFolderForAddin);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("Unable to remove Addin from Revit instance " + pair.Key + ": " + targetVersion, ex);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when a launch happened since the last reset and no Revit process now runs in
        /// any session.
        /// </summary>
        public bool WasRecentlyRunningButNoMore()
        {
            if (!_launchedRevitRecently) return false;
            RevitTaskComputer sessionRevitInstancesRunning = new(_config);
            if (sessionRevitInstancesRunning.GetNumberOfRevitInstancesRunning(
                    RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Until this is called, WasRecentlyRunningButNoMore keeps returning true whenever no Revit
        /// process runs.
        /// </summary>
        public void ResetRecentlyRunningFlag()
        {
            _launchedRevitRecently = false;
        }

        /// <summary>
        /// Ends leftover BBPrint processes, but only when CleanupPrintDrivers is enabled,
        /// PDFDefault matches either accepted spelling ignoring case, and no Revit process runs in
        /// any session.
        /// </summary>
        private void cleanupPrintDrivers()
        {
            //printing cleanup can live with being dumb

            var cleanupPrinters = ConfigUtility.GetBool("CleanupPrintDrivers", false);
            if (!cleanupPrinters) return;

            if (_config.PDFDefault.ToUpper() == "BLUEBEAM PDF" || _config.PDFDefault.ToUpper() == "BLUEBEAMPDF")
            {
                // 1. close any Bluebeam print driver instances if they are still running. 
                RevitTaskComputer sessionRevitInstancesRunning = new(_config);
                if (sessionRevitInstancesRunning.GetNumberOfRevitInstancesRunning(
                        RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL) != 0)
                {
                    return;
                }

                // Processes in other sessions are filtered out below, so only this session's print
                // driver instances are ended.
                Process[] bbProcs = Process.GetProcessesByName("BBPrint");
                Process currentProcess = Process.GetCurrentProcess();
                //ensure we're only doing that in our session!
                bbProcs = bbProcs.Where(r => r.SessionId == currentProcess.SessionId).ToArray();
                _log.InfoFormat("Cleaning up {0} BBPrint driver instances in session {1}", bbProcs.Length, currentProcess.SessionId);
                foreach (var proc in bbProcs)
                {
                    proc.Kill();
                }
            }
        }

        /// <summary>
        /// Kills the process only if the host still lists taskId among the tasks of that process;
        /// the target task is marked Killed and every other task of the process is reset to New,
        /// since their progress is unknown.
        /// </summary>
        internal void FindTaskAndKill(int processId, int taskId, HostController hc)
        {
            // Tasks the host attributes to processId; an empty list means there is nothing to
            // kill.
            IList<Task> tasksThisTaskServerProcessedThatOurHostCouldStillFind = hc.RetrieveMyTasks(processId);
            if (tasksThisTaskServerProcessedThatOurHostCouldStillFind.Count <= 0)
            {
                _log.Info("No running tasks were found on this task server to kill");
                return;
            }

            string taskMsg = string.Empty;
            bool showThatTaskKilled = tasksThisTaskServerProcessedThatOurHostCouldStillFind.FirstOrDefault(t => t.Id == taskId) != null;
            if (!showThatTaskKilled)
            {
                _log.Info($"Task {taskId}: was not found as a in process task on the host.");
                return;
            }

            _log.Info("This is our task to kill Revit - Id: " + processId);

            //kill revit then
            _revitInstancesCache.KillRevit(processId);

            //set all tasks on that revit (including our task) to apppropriate status
            foreach (Task thisTask in tasksThisTaskServerProcessedThatOurHostCouldStillFind)
            {
                if (thisTask.Id == taskId)
                {
                    thisTask.ErrorMessage =
                        $"The task was killed at the host. Please check the logs/journals for more information.";
                    thisTask.Status = TaskManagerConsts.TaskStatusEnum.Killed;
                    hc.SetTaskKilled(thisTask);
                    taskMsg = $"Task: {thisTask.Id.ToString()} was killed by the host.";
                }
                else
                {
                    //do not know if this task started or not...set it back to new if it's not the trigger task to kill
                    //I don't have a better means to determine if it's started or not
                    _log.Info($"Task {thisTask}: was reset to new status");
                    thisTask.Status = TaskManagerConsts.TaskStatusEnum.New;
                    hc.ResetTaskToNew(thisTask);
                    taskMsg = $"Task: {thisTask.Id.ToString()} was reset to new by the host.";
                }

                _log.Info(taskMsg);
            }
        }

        /// <summary>
        /// Drops cache entries for processes that dialog handling already closed, by calling
        /// KillRevit for each id.
        /// </summary>
        public void FreeRevitByIds(List<int> revitIdsAlsoKilled)
        {
            _log.Debug("Free Revit by ids on kill dialogs...");
            //if we have a kill dialog check, then tell our in-memory revit instances to free themselves
            foreach (int id in revitIdsAlsoKilled)
            {
                _log.Info("Dialog caused this Revit Process to close: " + id.ToString() + ". Free our in-memory references!");
                _revitInstancesCache.KillRevit(id);
            }
        }

        /// <summary>
        /// True when either task server mutex exists or any host reports tasks for this server.
        /// </summary>
        public bool IsRevitTaskServerRunning()
        {
            if (MutexUtilities.DoesMutexExist(TASKSERVERMUTEX_ALLUSERS) || MutexUtilities.DoesMutexExist(TASKSERVERMUTEX_CURRENTUSER))
            {
                _log.Info("Task server mutexes are still running tasks.");
                return true;
            }

            IList<Task> currentTasksRunningFromServer = getCurrentTasksRunningOnServer();
            if (currentTasksRunningFromServer.Count > 0)
            {
                _log.Info("Task server mutexes are still running tasks.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same checks as IsRevitTaskServerRunning, but hosts are asked with allProcessorsOnServer
        /// set to true.
        /// </summary>
        public bool IsAnyTaskRunningOnAnyProcessor()
        {
            if (MutexUtilities.DoesMutexExist(TASKSERVERMUTEX_ALLUSERS) || MutexUtilities.DoesMutexExist(TASKSERVERMUTEX_CURRENTUSER))
            {
                _log.Info("Task server mutexes are still running tasks.");
                return true;
            }

            var currentTasksRunningFromServer = getCurrentTasksRunningOnServer(true);
            if (currentTasksRunningFromServer.Count > 0)
            {
                _log.Debug("Clarity has tasks still running or claimed on this task server.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Merges the tasks each host controller returns; a null list from a host is skipped, and
        /// with no hosts the result is an empty list rather than null.
        /// </summary>
        private List<Task> getCurrentTasksRunningOnServer(bool allProcessorsOnServer = false)
        {
            var hostControllers = _configuredHosts.HostControllers;
            List<Task> currentTasksRunningFromServer = new List<Task>();
            if (hostControllers != null && hostControllers.Count() > 0)
            {
                foreach (var thisHost in hostControllers)
                {
                    IList<Task> retrievedTasks = thisHost.Value.RetrieveMyTasks(allProcessorsOnServer);
                    if (retrievedTasks != null)
                    {
                        currentTasksRunningFromServer.AddRange(retrievedTasks);
                    }
                }
            }

            return currentTasksRunningFromServer;
        }

        /// <summary>
        /// Null tasks give false; otherwise the cache's IsRevitVersionAlreadyLaunched answer is
        /// returned.
        /// </summary>
        private bool availableRevitAlreadyLaunched(List<Task> currentTasksRunningFromServer)
        {
            if (currentTasksRunningFromServer == null)
            {
                return false;
            }

            _log.Info("Check for available revit processes...");
            return _revitInstancesCache.IsRevitVersionAlreadyLaunched(currentTasksRunningFromServer);
        }


        /// <summary>
        /// Marks tasks as errored with number 201 when they are reported running but no Revit
        /// process exists; nothing happens for an empty list or when FinishApparentlyDeadTasks is
        /// off. The cause is diagnosed once and shared by all tasks.
        /// </summary>
        private void cleanupDeadTasks(ICollection<Task> deadTasks, HostController hControl, ViewLogger view)
        {
            if (deadTasks == null || deadTasks.Count == 0) return;
            if (_config == null || !_config.FinishApparentlyDeadTasks) return;

            int count = deadTasks.Count;
            string detectionMsg =
                $"Found {count} task(s) marked as running, but no Revit process is active on {Environment.MachineName} (Revit apparently died). " +
                "These tasks will be marked as failed.";
            _log.Info(detectionMsg);
            view?.AddToLog(detectionMsg);

            // Check system resources to help identify root cause
            string resourceIssue = DiagnoseTaskFailureCause(view);

            foreach (Task t in deadTasks)
            {
                // Captured before Status is overwritten, for the log messages and the Claimed
                // check.
                TaskManagerConsts.TaskStatusEnum originalStatus = t.Status;

                // Build detailed error message for customer
                string errorMsg = BuildCustomerErrorMessage(t, resourceIssue);

                t.ErrorMessage = errorMsg;
                t.Status = TaskManagerConsts.TaskStatusEnum.Error;
                t.ErrorNumber = 201;

                // Log diagnostic info about the task's state
                LogDiagnosticInfo(t, originalStatus);

                // The host call's result only chooses which message is logged; the in-memory task
                // keeps its Error status either way.
                bool isSetToFailureStatus = hControl.SetTaskInErrored(t);

                string msg = isSetToFailureStatus
                    ? $"Task {t.Id}: The task appeared to be running, but Revit was no longer active on {Environment.MachineName}. Status changed from '{originalStatus}' to an errored/dead task."
                    : $"Task {t.Id}: Detected orphaned task (Revit not running), but failed to update status from '{originalStatus}' to an errored/dead task.";

                _log.Info(msg);
            }
        }

        /// <summary>
        /// Diagnoses system resources to help identify why a task's host process died.
        /// </summary>
        private string DiagnoseTaskFailureCause(ViewLogger view)
        {
            // Checks free space on the temp drive. Example: a temp path of C:\Temp\ gives root C:\
            // and drive name C:; 750,000,000 free bytes is below 1,000,000,000 and reads as 750
            // MB. Returns null when space suffices or the check throws.
            try
            {
                // Check disk space
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetTempPath()).TrimEnd('\\'));
                if (drive.AvailableFreeSpace < 1000000000) // Less than 1GB
                {
                    string diskMsg = $"Drive {drive.VolumeLabel} has {drive.AvailableFreeSpace / 1000000:N0} MB free, which is below the 1 GB threshold. " +
                                   "Consider freeing up disk space.";
                    _log.Info(diskMsg);
                    view?.AddToLog(diskMsg);
                    return "Possible cause: Low disk space on drive " + drive.VolumeLabel + " " +
                           $"({drive.AvailableFreeSpace / 1000000:N0} MB remaining). Revit requires sufficient disk space to operate.";
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Unable to check disk space: {ex.GetType().Name}: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Builds a user-friendly but informative error message for the task failure.
        /// </summary>
        private string BuildCustomerErrorMessage(Task task, string rootCause)
        {
            // Builds the text from a fixed preamble, the optional cause, a sequence note when the
            // task has a parent, and fixed guidance; a null or empty cause is left out.
            var sb = new StringBuilder();
            sb.Append(
                "Revit closed unexpectedly while this task was running. " +
                "No Revit process is active on " + Environment.MachineName + " (Revit apparently died) ");

            // Add root cause if available
            if (!string.IsNullOrEmpty(rootCause))
            {
                sb.Append(rootCause).Append(" ");
            }

            // Add task-specific guidance
            if (task.ParentId.HasValue)
            {
                sb.Append("This task was part of a sequence that may have been interrupted. ");
            }

            sb.Append("Common causes include: ");
            sb.Append("(1) Revit crashed - can be triggered by corrupt models or memory issues, ");
            sb.Append("(2) The task server was restarted, ");
            sb.Append("(3) Insufficient system resources. ");
            sb.Append("Check the Revit journal files for details.");

            return sb.ToString();
        }

        /// <summary>
        /// Logs diagnostic information about the task's state to help troubleshooting.
        /// </summary>
        private void LogDiagnosticInfo(Task t, TaskManagerConsts.TaskStatusEnum originalStatus)
        {
            // Warns for child tasks and for tasks that were only Claimed, which points to the
            // process ending before the task began.
            if (t.ParentId.HasValue)
            {
                _log.Warn($"Task {t.Id} is a child task (parent: {t.ParentId}). " +
                          "The parent task sequence may have been interrupted.");
            }

            if (originalStatus == TaskManagerConsts.TaskStatusEnum.Claimed)
            {
                _log.Warn($"Task {t.Id} was only 'Claimed' (not 'InProgress'). " +
                          "Revit may have crashed before starting the task. " +
                          "Consider if this task should be retried automatically.");
            }
        }

        /// <summary>
        /// True for a positive id found in the cache, or for one alive in this session even if not
        /// launched here; zero or negative ids are rejected at once.
        /// </summary>
        public bool IsThisOurRevitProcess(int processId)
        {
            if (processId <= 0) return false;

            BackgroundRevitManager check = _revitInstancesCache.FindRevit(processId);
            if (check != null) return true;

            //if we didn't find it in 'our' list, see if it's even a Revit process in our session...if not, we can't do anything?
            if (BackgroundRevitManager.IsAliveInMySession(processId)) return true;

            _log.Info($"Unable to find revit process id {processId} to kill on this task server.");
            return false;
        }


        /// <summary>
        /// With multiple instances allowed, blocks when memory use exceeds
        /// MaxRevitMemoryConsumptionPercentage or the current user's Revit count has reached
        /// MaxInstancesOfRevit. Example: 85 against a limit of 80 blocks while 80 passes; a limit
        /// of 3 with 3 running blocks. The session and mutex rules then apply in every mode.
        /// </summary>
        private bool canStartNewVersion(ref string msg)
        {
            RevitTaskComputer sysInfo = new(_config);
            int consumptionStatus = sysInfo.GetProcessorMemoryConsumption();
            if (_config.AllowMultipleRevitInstances)
            {
                if (consumptionStatus > _config.MaxRevitMemoryConsumptionPercentage)
                {
                    //ok...memory IS too much to run another revit.  
                    _log.InfoFormat("Unable to launch a new Revit. {0} memory usage with a memory consumption limit of {1}", consumptionStatus,
                        _config.MaxRevitMemoryConsumptionPercentage);
                    msg += Environment.NewLine + "But the server memory is above the set memory consumption limit.";
                    return false;
                }

                //memory usage is okay....do we are still good Revit Instance wise?
                int runningRevitsInCurrentSession =
                    sysInfo.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_CURRENTUSER_ONLY);
                _log.InfoFormat("Found {0} Revit instances running in the current session.", runningRevitsInCurrentSession);
                if (runningRevitsInCurrentSession >= _config.MaxInstancesOfRevit)
                {
                    //ok...we can't run anymore Revit instances
                    _log.InfoFormat("Unable to launch a new Revit. {0} instances of Revit are running with a maximum Revit limit setting of {1}",
                        runningRevitsInCurrentSession, _config.MaxInstancesOfRevit);
                    msg += Environment.NewLine + "But the server is above the set Revit instances limit.";
                    return false;
                }
            }

            return !notAllowedBecauseAlreadyRunning(ref msg);
        }


        /// <summary>
        /// Returns true when another server or session blocks launching, appending the reason to
        /// msg. With both multiple instances and multiple sessions enabled nothing blocks; each of
        /// the other three combinations uses its own rule below.
        /// </summary>
        private bool notAllowedBecauseAlreadyRunning(ref string msg)
        {
            //multi-revits in same session == multiple revit _tasks_ per task server machine
            if (_config.AllowMultipleRevitInstances)
            {
                //multi-sessions allowed and multi revits allowed will end up here..don't even worry about original logic, it will work every time anyway.
                if (_config.AllowMultipleHostAppSessions) return false;

                //one session, but still allowing multiple revits
                if (!areWeAbleTOLaunchANewMultipleInstanceOfRevitUsingOneSession())
                {
                    _log.Info(
                        "Unable to launch a new Revit because another user has an already launched instance of Clarity Task Server and multiple host sessions are not configured.");
                    msg += Environment.NewLine + "But Clarity Task Server already appears to be running in another session.";
                    return true;
                }

                return false;
            }

            //single revit per task server machine
            if (_config.AllowMultipleHostAppSessions)
            {
                if (!areWeAbleTOLaunchANewSingleInstanceOfRevitUsingMultiSession())
                {
                    _log.Info(
                        "Unable to launch a new Revit because another instance or Clarity Task Server is running and multiple Revit instances are not configured.");
                    msg += Environment.NewLine + "But Clarity Task Server already appears to be running.";
                    return true;
                }

                return false;
            }

            if (!areWeAbleTOLaunchANewSingleInstanceOfRevitUsingOneSession())
            {
                _log.Info(
                    "Unable to launch a new Revit because another Clarity Task Server is launched by this user or another user and multiple Revit instances are not configured.");
                msg += Environment.NewLine + "But Clarity Task Server already appears to be running.";
                return true;
            }

            return false;
        }


        /// <summary>
        /// Single instance with multiple sessions: launch when no Revit runs for this user,
        /// otherwise only when the current-user mutex is absent and the cache holds no alive
        /// process.
        /// </summary>
        private bool areWeAbleTOLaunchANewSingleInstanceOfRevitUsingMultiSession()
        {
            //ok, here we can relax while the current user session has a revit instance running
            if (!areRevitsRunningInMySession()) return true; //if there are no revits running under my session, I can launch a new revit instance

            if (doesMutexExist(false) || isMyRevitRunningAccordingToTheInMemoryCache()) return false;
            return true;
        }

        /// <summary>
        /// Multiple instances in one session: with Revit running for this user, launch when the
        /// all-users mutex is absent or when the cache holds an alive process of ours, which allows
        /// the launch rather than blocking it.
        /// </summary>
        private bool areWeAbleTOLaunchANewMultipleInstanceOfRevitUsingOneSession()
        {
            //if there are no revits running under my session, I can launch a new revit instance
            if (!areRevitsRunningInMySession()) return true;
            return !doesMutexExist() || isMyRevitRunningAccordingToTheInMemoryCache();
        }

        /// <summary>
        /// Single instance in one session: with Revit running for this user, either the all-users
        /// mutex or any alive cached process blocks the launch.
        /// </summary>
        private bool areWeAbleTOLaunchANewSingleInstanceOfRevitUsingOneSession()
        {
            //no mutex for the task server can be running too
            //if there are no revits running under my session, I can launch a new revit instance
            if (!areRevitsRunningInMySession()) return true;

            if (doesMutexExist() || isMyRevitRunningAccordingToTheInMemoryCache()) return false;
            return true;
        }

        /// <summary>
        /// Checks only one of the two names; allUser true, the default, checks the Global name.
        /// </summary>
        private bool doesMutexExist(bool allUser = true)
        {
            if (allUser)
            {
                if (MutexUtilities.DoesMutexExist(TASKSERVERMUTEX_ALLUSERS))
                {
                    _log.Info("All Users Mutex Exists.");
                    return true;
                }
            }
            else
            {
                if (MutexUtilities.DoesMutexExist(TASKSERVERMUTEX_CURRENTUSER))
                {
                    _log.Info("Current Users Mutex Exists.");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts Revit processes of the current user only, so other users' processes never count
        /// here.
        /// </summary>
        private bool areRevitsRunningInMySession()
        {
            RevitTaskComputer sysInfo = new(_config);
            int runningRevitsInCurrentUserSession =
                sysInfo.GetNumberOfRevitInstancesRunning(RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_CURRENTUSER_ONLY);
            if (runningRevitsInCurrentUserSession > 0)
            {
                _log.Info($"Found {runningRevitsInCurrentUserSession} Revit instances running under the current user");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts cached processes that the cache reports as alive.
        /// </summary>
        private bool isMyRevitRunningAccordingToTheInMemoryCache()
        {
            int myHangCount = _revitInstancesCache.AliveRevitCount();
            if (myHangCount > 0)
            {
                _log.Info($"Found {myHangCount} alive Revit instances running in the memory cached Revit Manager");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops the timer and restarts it in finally, so a long check does not overlap the next
        /// and checks resume after an error. Runs when other processes are to be checked or the
        /// cache is non-empty, builds a process-to-journal map from current tasks, and acts on each
        /// state the monitor returns.
        /// </summary>
        private void _monitorRevitTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //stop the timer, so that we don't kill a Revit process while we're setting up to start another
            _monitorRevitTimer.Stop();
            _log.Info("Monitor Revit Timer checks..");
            try
            {
                if (ConfigUtility.GetBool("CheckOtherRevitInstancesNotResponsive", true) || _revitInstancesCache.Count() > 0)
                {
                    Dictionary<int, string> revitJournals = new();
                    List<Task> taskList = getCurrentTasksRunningOnServer();
                    revitJournals = _revitInstancesCache.GetRevitJournals(taskList);

                    foreach (var pair in revitJournals)
                    {
                        _log.Info("Found revit and journal for : " + pair.Key.ToString() + " : " + pair.Value);
                    }

                    //pass our held revit processes to see if they are working
                    var states = _monitorRevitProcs.Check(revitJournals);
                    if (states.Count > 0)
                    {
                        _log.Info("Found " + states.Count + " unresponsive Revit instances.");
                    }

                    int count = 0;
                    foreach (MonitorRevitProcessesState processState in states)
                    {
                        _log.Info(string.Format("{0} Monitoring Revit: Process = {1} State = {2}", ++count, processState.ProcId,
                            processState.State));
                        // States other than Unknown, Unresponsive and NotFound trigger a kill and
                        // task reset; those three leave the tasks running.
                        if (processState.State != MonitorRevitProcessesState.MonitorState.Unknown &&
                            processState.State != MonitorRevitProcessesState.MonitorState.Unresponsive &&
                            processState.State != MonitorRevitProcessesState.MonitorState.NotFound)
                        {
                            _log.Info(string.Format("{0} Monitoring Revit: Resetting all tasks associated with Revit Process Id = {1} State = {2}",
                                count, processState.ProcId, processState.State));
                            //if it exists (it should), kill the revit here
                            _revitInstancesCache.KillRevit(processState.ProcId);

                            //if any of the orphaned tasks are child tasks and their parents are missing, we can't reset them to new, we have to let revit timeout later
                            List<int> ignoreTheseTasks = new();

                            // A child whose parent is not in the current list is left alone.
                            // Example: tasks 10, 11 with parent 10 and 12 with parent 7 leave only
                            // 12 ignored.
                            foreach (Task childTask in taskList.Where(x => x.ParentId != null).ToList())
                            {
                                bool hasParentInCollection = taskList.Any(x => x.Id == childTask.ParentId);
                                if (!hasParentInCollection)
                                {
                                    ignoreTheseTasks.Add(childTask.Id);
                                }
                            }

                            if (ignoreTheseTasks.Count > 0)
                            {
                                _log.Info(
                                    $"Monitoring Revit: {ignoreTheseTasks.Count} child tasks are mssing their task sequence parent, we can't reset the status: {string.Join(",", ignoreTheseTasks.Select(x => x))}.");
                            }

                            // Tasks of this process not yet InProgress go back to New so another
                            // process can take them; InProgress tasks are errored below.
                            List<Task> claimedTasksOrphaned =
                                taskList.Where(t => t.TaskProcessId == processState.ProcId && t.Status != TaskManagerConsts.TaskStatusEnum.InProgress &&
                                                    !ignoreTheseTasks.Contains(t.Id)).ToList();
                            List<Task> inProgressTasksOrphaned = taskList
                                .Where(t => t.TaskProcessId == processState.ProcId && t.Status == TaskManagerConsts.TaskStatusEnum.InProgress &&
                                            !ignoreTheseTasks.Contains(t.Id)).ToList();
                            // The host map is fetched only when there is something to update and
                            // stays null otherwise.
                            Dictionary<int, HostController> allQueuedServerTaskListing = null;
                            if (claimedTasksOrphaned.Count > 0 || inProgressTasksOrphaned.Count > 0)
                            {
                                //need a list of our tsk servers that may be processing the other claimed orphaned tasks
                                allQueuedServerTaskListing = getAllTasksOnAllHosts();
                            }

                            if (claimedTasksOrphaned.Count > 0)
                            {
                                _log.Info("Setting " + claimedTasksOrphaned.Count + " claimed tasks associated with unresponsive revit process: " +
                                          processState + " back to NEW : " + string.Join(",", claimedTasksOrphaned.Select(x => x.Id)));
                                foreach (Task t in claimedTasksOrphaned)
                                {
                                    setTaskToStatus(t, allQueuedServerTaskListing, HostController.TaskStatus.New);
                                }
                            }

                            if (inProgressTasksOrphaned.Count > 0)
                            {
                                _log.Info("Setting " + inProgressTasksOrphaned.Count + " in-progress tasks associated with unresponsive revit process: " +
                                          processState + " to errored : " + string.Join(",", inProgressTasksOrphaned.Select(x => x.Id)));
                                foreach (Task t in inProgressTasksOrphaned)
                                {
                                    setTaskToStatus(t, allQueuedServerTaskListing, HostController.TaskStatus.Errored);
                                }
                            }
                        }
                        else
                        {
                            _log.Info(string.Format(
                                "{0} Monitoring Revit: Skipping reset for all tasks associated with Revit Process Id = {1} State = {2}. Tasks will continue to run.",
                                count, processState.ProcId, processState.State));
                        }
                    }
                }
            }
            catch (Exception es)
            {
                _log.Error("Error in Monitor Revit Timer", es);
            }
            finally
            {
                _monitorRevitTimer.Start();
            }
        }

        /// <summary>
        /// Finds the host controller that currently lists the task and applies the status through
        /// it; a null map logs a warning, and a task id missing from the map is left unchanged with
        /// no further log. The host call's boolean result is read as success.
        /// </summary>
        private void setTaskToStatus(Task t, Dictionary<int, HostController> hostsTasks, HostController.TaskStatus statusType)
        {
            if (hostsTasks == null)
            {
                _log.Warn("Unable to find any host tasks to set status!");
                return;
            }

            TaskManagerConsts.TaskStatusEnum currentTaskStatusBeforeChange = t.Status;
            _log.Info(
                $"Setting Task {t} from {currentTaskStatusBeforeChange} status to {statusType.ToString()} on {t.Server}!");

            if (hostsTasks.Keys.Contains(t.Id))
            {
                HostController hc = hostsTasks[t.Id];
                if (hc != null)
                {
                    bool setStatusError = false;
                    if (statusType == HostController.TaskStatus.New)
                    {
                        t.Status = TaskManagerConsts.TaskStatusEnum.New;
                        setStatusError = hc.ResetTaskToNew(t);
                    }
                    else if (statusType == HostController.TaskStatus.Errored)
                    {
                        t.ErrorMessage = $"The Revit process was unresponsive and forced to shutdown on the task server. Please check the logs/journals for more information.";

                        // Uses the same error number 201 that cleanupDeadTasks sets.
                        t.Status = TaskManagerConsts.TaskStatusEnum.Error;
                        t.ErrorNumber = 201; //force unresponsive revit error
                        setStatusError = hc.SetTaskInErrored(t);
                    }
                    else if (statusType == HostController.TaskStatus.Killed)
                    {
                        t.ErrorMessage =
                            $"The task was killed at the host. Please check the logs/journals for more information.";
                        // A Killed status is sent through SetTaskInErrored after Status is set
                        // locally.
                        t.Status = TaskManagerConsts.TaskStatusEnum.Killed;
                        setStatusError = hc.SetTaskInErrored(t);
                    }
                    else
                    {
                        _log.Warn("Unknown status type " + statusType);
                    }

                    if (!setStatusError)
                    {
                        _log.Info("Unable to set Task " + t + " to " + statusType + "!");
                        return;
                    }

                    _log.Info("Successfully set Task " + t + " to " + statusType + "!");
                    return;
                }

                _log.Info("Unable to set Task " + t + " to " + statusType + "! Can not find the host controller for " + t.Server);
            }
        }

        /// <summary>
        /// Maps each task id to the host controller that returned it; null when no hosts object
        /// exists. An id returned by two hosts makes Add throw, which reaches the monitor handler's
        /// catch.
        /// </summary>
        private Dictionary<int, HostController> getAllTasksOnAllHosts()
        {
            Dictionary<int, HostController> returnValue = new Dictionary<int, HostController>();
            if (_configuredHosts == null) return null;
            foreach (var configHost in _configuredHosts.HostControllers)
            {
                HostController host = configHost.Value;
                IList<Task> tasks = host.RetrieveMyTasks(false);
                if (tasks == null)
                {
                    _log.Warn("Found no tasks on host " + host.Name);
                    continue;
                }

                foreach (var t in tasks)
                {
                    returnValue.Add(t.Id, host);
                }
            }

            return returnValue;
        }


        /// <summary>
        /// Skips release whenever any configured host reports it is still processing; otherwise
        /// idle cached processes are ended. Errors are logged so later ticks still run.
        /// </summary>
        private void _releaseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _log.Debug("Release Timer checks..");
            try
            {
                //we shouldn't kill any revit process if the host is still working
                foreach (var config in _config.HostConfigs)
                {
                    var host = _configuredHosts.GetHostController(config.HostName);
                    if (host != null && host.IsCurrentlyProcessing())
                    {
                        _log.Debug("Do not shut down: still processing task for " + config.HostName);
                        _log.Info("Do not shut down: still processing task for " + config.HostName);
                        return;
                    }
                }

                killIdleRevits();
            }
            catch (Exception ex)
            {
                _log.Error("Error in Revit Release Timer", ex);
            }
        }

        /// <summary>
        /// Stops the timer while the cache ends idle processes; _releaseTimer is non-null here
        /// because this runs only from its own Elapsed handler.
        /// </summary>
        private void killIdleRevits()
        {
            //stop the timer, so that we don't kill a Revit process while we're setting up to start another
            _releaseTimer.Stop();
            _revitInstancesCache.KillIdleRevits();
            _releaseTimer.Start();
        }


        /// <summary>
        /// Maps a version string from 2012 to 2026 to its Revit Server enum value and adds hostName
        /// to that version's server list; any other string keeps the RS2012 initial value. The add
        /// happens only when the value compares above zero.
        /// </summary>
        private void updateRSNFile(TaskConfiguration config, string hostName, string version)
        {
            RevitServerInfo.RSVersionEnum rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2012;
            switch (version)
            {
                case "2012":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2012;
                    break;
                case "2013":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2013;
                    break;
                case "2014":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2014;
                    break;
                case "2015":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2015;
                    break;
                case "2016":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2016;
                    break;
                case "2017":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2017;
                    break;
                case "2018":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2018;
                    break;
                case "2019":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2019;
                    break;
                case "2020":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2020;
                    break;
                case "2021":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2021;
                    break;
                case "2022":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2022;
                    break;
                case "2023":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2023;
                    break;
                case "2024":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2024;
                    break;
                case "2025":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2025;
                    break;
                case "2026":
                    rsVersionUsed = RevitServerInfo.RSVersionEnum.RS2026;
                    break;
            }

            if (rsVersionUsed > 0)
            {
                RevitServerInfo.AddServerToHostList(rsVersionUsed, hostName);
            }
        }

        /// <summary>
        /// Writes host.HostName into the CentralServer appSetting of the per-version config beside
        /// this assembly. Example: version 2024 edits the file
        /// 2024\ClarityRevitTaskServer.dll.config under the assembly folder. A missing file or
        /// entry only warns.
        /// </summary>
        private void updateCentralServerConfigEntry(TaskConfiguration config, HostConfig host, string version)
        {
            string dllLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (dllLocation == null) return;
            dllLocation = Path.Combine(dllLocation, version, "ClarityRevitTaskServer.dll.config");
            if (!File.Exists(dllLocation))
            {
                _log.Warn("DLL Config file not found? " + dllLocation);
                return;
            }

            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(dllLocation);
            XmlNode range = xdoc.SelectSingleNode("/configuration/appSettings/add[@key='CentralServer']");
            if (range == null)
            {
                _log.Warn("DLL config entry for CentralServer not found?");
                return;
            }

            if (range.Attributes != null)
            {
                // An equal value ignoring case leaves the file unsaved and permissions untouched.
                if (range.Attributes["value"].InnerText.ToUpper() == host.HostName.ToUpper())
                {
                    //if it's already the version, don't save it
                    return;
                }

                range.Attributes["value"].InnerText = host.HostName;
            }

            // After saving, access is granted to everyone and to the current user; failures there
            // are ignored.
            xdoc.Save(dllLocation);
            //make sure everyone can see this new version
            try
            {
                PathPermissionsForTasks.GiveEveryoneLocalFileAccess(dllLocation);
                PathPermissionsForTasks.GiveMeFileAccess(dllLocation);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Joins tasks as numbered entries separated by a comma and space, with none after the
        /// last. Example: ids 5 and 9 of types A and B give 1: Id (5) - Type (A), 2: Id (9) - Type
        /// (B). Null gives an empty string.
        /// </summary>
        internal string FindOutputStringForLaunchedTasks(IList<Task> tasks)
        {
            var returnValue = string.Empty;
            if (tasks == null) return returnValue;
            int cnt = 0;
            foreach (var task in tasks)
            {
                cnt++;
                if (tasks.Count <= cnt)
                {
                    returnValue += string.Format("{0}: Id ({1}) - Type ({2})", cnt, task.Id, task.TypeName);
                }
                else
                {
                    returnValue += string.Format("{0}: Id ({1}) - Type ({2}), ", cnt, task.Id, task.TypeName);
                }
            }

            return returnValue;
        }
    }
}
