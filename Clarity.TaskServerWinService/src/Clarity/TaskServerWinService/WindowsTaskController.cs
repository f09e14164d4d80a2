/*
 * Runs a Windows task server that loads task-processor plugins from a "plugins" folder beside the
 * executing assembly, registers this host with a distributed task manager and then polls that
 * manager on timers for tasks it can run. The constructor must run first: through RefreshConfig it
 * builds the task configuration, the task manager, the security lookup and the WindowsTaskConsumer
 * that Start and every timer handler depend on. Each poll orders the offered tasks and filters
 * them through host, security, plugin, data-source and shared-resource checks. It claims the
 * survivors, works out artifact folders and downloads files, and queues task containers on the
 * consumer's own processing thread. Each repeating timer handler stops its own timer on entry and
 * restarts a timer on exit, so no handler runs concurrently with itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Telsavia.PluginAPI;
using log4net;
using log4net.Appender;
using Clarity.BIM360Utils.LoginState;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.TaskService;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using ClarityTaskService;
using DalviVia;
using DalviVia.Utilities;
using Clarity.DesktopConnectorService.DesktopConnector;
using static Clarity.DistributedTasks.TaskManagerConsts;
using Clarity.ProcessUtils;
using System.Threading;
using Clarity.TaskServerCommon;
using Clarity.PluginAPI.TaskErrorCodes;
using Timer = System.Timers.Timer;
using Task = Clarity.DistributedTasks.Task;

namespace Clarity.TaskServerWinService
{
	/// <summary>
	/// Central task controller service.  Polls for and runs tasks.
	/// </summary>
	internal class WindowsTaskController
	{
		/// <summary>
		/// Logger named after the declaring type, so every entry from this controller shares one
		/// logger category.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Processor name passed to the task and security manager factories and used in the alert
		/// context string, so all three identify this server the same way.
		/// </summary>
		private readonly string PROCESSORNAME = TaskServerProcessingTypes.ClarityWindowsTaskServer.ToString();
		/// <summary>
		/// Host name of the central server; it is also the key used to pick this machine's entry
		/// out of the host configurations.
		/// </summary>
		private readonly string _centralServer = "";
		/// <summary>
		/// Main polling timer. Its handler restarts it, or hands over to _waitAndCheckTimer after
		/// too many consecutive failures.
		/// </summary>
		private Timer _checkStartTaskTimer;
		/// <summary>
		/// One-shot back-off timer: it clears data-source claims and then restarts the polling
		/// timer.
		/// </summary>
		private Timer _waitAndCheckTimer;
		/// <summary>
		/// Started only while a claimed batch is being queued and during the pause after it, so the
		/// manager is contacted while the polling thread is busy.
		/// </summary>
		private Timer _checkInTimer;
		private Timer _periodicCheckTasksInTimer;
		private Timer _clearAlertsTimer;
		/// <summary>
		/// Prototype plugin instances, in file load order; lookupProcessor matches against these
		/// and usually hands out a fresh instance rather than the prototype.
		/// </summary>
		private readonly List<ITaskProcessor> _plugins = new List<ITaskProcessor>();
		/// <summary>
		/// Capability descriptions sent to the manager on registration; capabilities disabled for
		/// this host are never added.
		/// </summary>
		private readonly List<Plugin> _dtPlugins = new List<Plugin>();
		private readonly WindowsTaskKiller _taskKiller = new WindowsTaskKiller();
		private readonly AssemblyResolverWindows _assemblyResolver;
		/// <summary>
		/// Count of consecutive failed polling passes. A full successful pass or a successful
		/// registration resets it to zero, and the finally block of the polling handler compares it
		/// to the configured limit.
		/// </summary>
		private int _exceptionCount = 0;
		/// <summary>
		/// Root folder for task artifacts, set by initializeFileLocations on every configuration
		/// refresh.
		/// </summary>
		private string _artifactLocation;
		/// <summary>
		/// Prefix joined with a plugin's user-specific resource value to name the mutex that keeps
		/// such tasks from sharing a resource.
		/// </summary>
		internal const string TASKSERVERMUTEX_USERSPECIFICRESOURCES = "{96188ffc-0348-49a2-94c6-8d854786f502}";

		/// <summary>
		/// Copied from ValidatePathsAccessible on each refresh; when true, the polling pass also
		/// requires a task's absolute target to be reachable.
		/// </summary>
		private bool _checkTaskPathsReachable = false;

		/// <summary>
		/// Rebuilt on every RefreshConfig call, so code that keeps an older reference works with a
		/// manager that may since have been replaced.
		/// </summary>
		private ITaskManager _manager = null;

		private TaskConfiguration _taskConfig = null;

		/// <summary>
		/// Starting at MinValue makes the first updateProcessorInfo call register immediately,
		/// whatever the throttle interval is.
		/// </summary>
		private DateTime _lastProcessorUpdate = DateTime.MinValue;
		private MonitorSystem _monitorSystem = null;

		/// <summary>
		/// Created lazily on the first task evaluation and never rebuilt after that, even when the
		/// configuration is refreshed.
		/// </summary>
		private ProjectFileAccessManager _projectFileAccessManager;
		/// <summary>
		/// Default download root; initializeFileLocations replaces it with the configured temp
		/// location whenever a task configuration is loaded.
		/// </summary>
		string _tempDownloadLocation = @"C:\Temp\WindowsTaskServer\Projects";

		private readonly Configuration _configuration;
		/// <summary>
		/// Upper limit handed to DataSourceClaimedCheck for combining data sources (config default
		/// 3).
		/// </summary>
		private readonly int _maxDSCount;
		private WindowsTaskConsumer _taskConsumer;
		private HubEventHandler _hubEventHandler ;
		private HubController _hubController;
		private SecurityAPILookup _securityAPILookup;

		/// <summary>
		/// Wait for data-source tasks to finish (config default 90), also passed to
		/// DataSourceClaimedCheck.
		/// </summary>
		private readonly int _maxWaitForDS;
		/// <summary>
		/// Shared data-source claim tracker: the polling pass asks it whether a task may proceed,
		/// the back-off timer clears it, and every queued task carries a reference to it.
		/// </summary>
		private readonly DataSourceClaimedCheck _checkDS;

		/// <summary>
		/// Mutex used for plugins that declare user-specific resources; it is created lazily during
		/// evaluation and closed through disposeUserSpecificResourceMutex after a task.
		/// </summary>
		private Mutex _resourceSharingMutex;
		private string _resourceSharingMutexName;

		/// <summary>
		/// Inits the controller and prepares the timer
		/// </summary>
		public WindowsTaskController(string centralServer)
		{
			// Every exception is logged and swallowed, so construction always finishes, even if
			// some fields are still unset when Start is called.
			try
			{
				_assemblyResolver = new AssemblyResolverWindows();
				// The resolve handler is hooked before any configuration or plugin work, so
				// assembly loads triggered by those later steps pass through the resolver.
				AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
				_centralServer = centralServer;
				_configuration = new Configuration();
				log.Info($"Connecting to Central Host: {_centralServer}");
				// Builds _taskConfig, _manager, _securityAPILookup and _taskConsumer; Start
				// dereferences _taskConfig and _taskConsumer, so this call has to succeed before
				// Start runs.
				RefreshConfig();
				
				_maxWaitForDS = Telsavia.DllConfig.GetValueInt("TimeToWaitForDataSourceTaskToFinish",90);
				log.Info($"Time to wait for Data Source Tasks to Finish: {_maxWaitForDS}");

				_maxDSCount = Telsavia.DllConfig.GetValueInt("CombineDataSourcesMaxCount", 3);
				log.Info($"Combined Data Sources Max Count: {_maxDSCount}");

				// This value is only logged here; the claim limit used when polling comes from
				// _configuration.
				var _maxTasks = Telsavia.DllConfig.GetValueInt("MaxTasksToClaim", 5);
				log.Info($"Max Tasks to Claim: {_maxTasks}");
				
				log.Info($"Adjusting Selected Projects: {_configuration.AdjustDesktopConnectorProjects}");

				var waittimeout = Telsavia.DllConfig.GetValueInt("DocumentOpenWaitTimeout", DesktopConnectorConsts.MUTEX_WAIT_TIMEOUT_IN_MINUTES);

				// The lambda routes the tracker's messages into this logger at Info level.
				_checkDS = new DataSourceClaimedCheck((string m) => { log.Info(m); }, _maxDSCount, _maxWaitForDS);
				
			}
			catch (Exception ex)
			{
				log.Error($"Exception in Clarity Windows Task Server initialization: {ex.GetType().Name}: {ex.Message}");
				log.Error("Stack: " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Order matters: plugins are loaded before registration so their capabilities are
		/// included, the hub handler is created before the timers, and the consumer thread is
		/// started last.
		/// </summary>
		internal void Start()
		{
			try
			{
				// Throws when the plugins folder is missing; the outer catch then logs the
				// exception and skips all timers and the consumer, leaving the service idle.
				loadPlugins();

				//Get the processor info setup
				try
				{
					log.Info("Updating Processor Info...");
					// Wrapped in its own try so a failed registration still lets the hub, the
					// timers and the consumer start; the periodic timer tries again later.
					updateProcessorInfo();
				}
				catch (Exception e)
				{
					log.Error("Error updating processor info/connection", e);
				}


				// Hub callbacks kill a task, pause or resume polling, and refresh configuration.
				// The pause/resume lambda reads the timer fields when it is invoked, and those
				// fields are only assigned further down in this method.
				_hubEventHandler = new HubEventHandler(_manager, TaskServerProcessingTypes.ClarityWindowsTaskServer, new CollectDiagnostics(_taskConfig,
											new Dictionary<string, ClarityTaskService.HostProperties> { { _centralServer, new HostProperties { } } }),
											(t) => { _taskKiller.KillTask(t); },
											(bool s) => {
												if (s)
												{
													_checkStartTaskTimer.Start();
													_waitAndCheckTimer.Start();
												}
												else
												{
													_checkStartTaskTimer.Stop();
													_waitAndCheckTimer.Stop();
												}
											},
											() => { RefreshConfig(); },
											_taskConfig.UpdateAsAService);

				//Following section for SignalR connections to the Central Host. SignalR connections are not supported to Clarity Cloud
				if (!DistributedTasksFactory.IsClarityCloud(_centralServer))
				{
					_hubController = new HubController(Environment.MachineName, _centralServer, CentralServerLoader.GetServerURI(_taskConfig, _centralServer), "ClarityWindowsTaskServer", _hubEventHandler, false);
					_hubController.Init();
					_hubController.Start();
				}

				// Interval in milliseconds is PollingMinutes × 65.9 × 1000; for example, 2 polling
				// minutes gives 131,800 ms.
				_checkStartTaskTimer = new Timer(_configuration.PollingMinutes * 65.9 * 1000);
				_checkStartTaskTimer.Elapsed += _checkStartTaskTimer_Elapsed;
				_checkStartTaskTimer.Start();

				// 60,000 ms back-off delay; this timer is started only from the polling handler's
				// finally block or from a hub resume request.
				_waitAndCheckTimer = new Timer(60000);
				_waitAndCheckTimer.Elapsed += _waitAndCheckTimer_Elapsed;

				// 600,000 ms (10 minutes); it is started and stopped around each batch run by the
				// polling handler.
				_checkInTimer = new Timer(600000);
				_checkInTimer.Elapsed += _checkInTimer_Elapsed;

				// 180,000 ms (3 minutes) periodic data-source liveness and capacity check.
				_periodicCheckTasksInTimer = new Timer(180000);
				_periodicCheckTasksInTimer.Elapsed += _periodicCheckTasksInTimer_Elapsed;
				_periodicCheckTasksInTimer.Start();

				// 360,000 ms (6 minutes). The direct call below clears alerts once right away; the
				// handler ignores its sender and event arguments, so null is fine there.
				_clearAlertsTimer = new Timer(360000);
				_clearAlertsTimer.Elapsed += _clearAlertsTimer_Elapsed;
				_clearAlertsTimer_Elapsed(null, null);
				_clearAlertsTimer.Start();

				// 15,000 ms one-shot delay before the pipe test and system monitoring start.
				_startupActionsTimer = new Timer(15000);
				_startupActionsTimer.Elapsed += _startupActionsTimer_Elapsed;
				_startupActionsTimer.Start();

				log.Info("Starting task consumer thread.");
				// The consumer loop runs on a thread-pool thread; claimed work reaches it only
				// through QueueForProcessing in runTasks.
				System.Threading.Tasks.Task.Run(() => { _taskConsumer.StartProcessing(); });
			}
			catch (Exception e)
			{
				log.Error($"Exception in Clarity Windows Task Server Start: {e.GetType().Name}: {e.Message}");
				log.Error("Stack: " + e.StackTrace);
			}
		}

		/// <summary>
		/// Returns null while the resolver is not set, which lets the runtime carry on with its
		/// normal resolution failure.
		/// </summary>
		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			return _assemblyResolver?.Resolve(args);
		}

		
		/// <summary>
		/// One-shot timer: its handler stops it and never restarts it.
		/// </summary>
		private Timer _startupActionsTimer;
		private void _startupActionsTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			log.Info("Performing Startup Actions...");
			// Stopping first keeps the startup actions from running a second time.
			_startupActionsTimer.Stop();

			try
			{
				//Start up the client process for passing messages between service/processes
				if (!Environment.UserInteractive)
				{
					log.Info("Testing pipe client connection.");
					// The test result is discarded; only exceptions matter here, and they are
					// logged below.
					_ = new WindowsToTaskTrayPipeClient().TestConnection(PipeName.PipeNameSessionType.User, true);
				}
			}
			catch (Exception ex)
			{
				log.Error($"Exception Testing pipe client connection", ex);
			}

			try
			{
				// A construction failure is only logged, so _monitorSystem stays null and startup
				// goes on.
				_monitorSystem = new MonitorSystem();
			}
			catch (Exception ex)
			{
				log.Error($"Exception starting system monitoring", ex);
			}
			log.Info("Done with startup actions.");
		}

		/// <summary>
		/// Checks that claimed data-source tasks are still alive and lets the consumer re-evaluate
		/// capacity. Errors are swallowed and the finally block restarts the timer.
		/// </summary>
		private void _periodicCheckTasksInTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			_periodicCheckTasksInTimer.Stop();
			log.Info("Periodic Check Tasks Timer Elapsed");
			try
			{
				_checkDS.CheckDSTasksAlive(_manager);
				_taskConsumer.CanClaim();
			}
			catch { }
			finally
			{
				//start the check for start task timer back up
				_periodicCheckTasksInTimer.Start();
			}
			try
			{
				// Throttled by MinutesBetweenProcessorUpdate, so on most ticks this call does
				// nothing.
				updateProcessorInfo();
			}
			catch { }
		}

		/// <summary>
		/// Fires only while started around a batch run; the returned task list is discarded and the
		/// call serves only to keep contacting the manager while the polling handler is occupied.
		/// </summary>
		private void _checkInTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			_checkInTimer.Stop();
			log.Info("CheckIn Timer Elapsed");
			try
			{
				_manager.RetrieveSuitableTasks("", false);
			}
			catch { }
			_checkInTimer.Start();
		}

		/// <summary>
		/// Back-off path after too many consecutive polling exceptions: all data-source claims are
		/// dropped, then normal polling resumes. _exceptionCount is not reset here.
		/// </summary>
		private void _waitAndCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			log.Info("Start: Check Start Task Timer.");
			_waitAndCheckTimer.Stop();
			try
			{
				_checkDS.ClearAll();
			}
			finally
			{
				//start the check for start task timer back up
				_checkStartTaskTimer.Start();
			}
		}

		/// <summary>
		/// Main polling pass: capacity and manager checks, then retrieving tasks,
		/// window/time/memory gating, per-task evaluation, claiming and queueing. The finally block
		/// always decides which timer runs next, including after the early returns.
		/// </summary>
		private void _checkStartTaskTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			_checkStartTaskTimer.Stop();

			try
			{
				// With no manager the method returns; the finally block still restarts polling
				// unless the exception limit is already exceeded.
				if (_manager == null)
				{
					return;
				}

				// Maps each claimed leaf task to a fresh processor instance for runTasks.
				Dictionary<Task, ITaskProcessor> finalList = new Dictionary<Task, ITaskProcessor>();

				log.Info("Checking for tasks to start on Windows Processor...");

				// Asks the consumer whether its queue has room; when full, nothing is retrieved
				// this pass.
				var queueAtLimit = !_taskConsumer.CanClaim();
				if (queueAtLimit)
				{
					log.Info($"Task queue is at the max ({_configuration.MaxTasksToClaim}), waiting.");
					return;
				}

				// Get our tasks!
				ICollection<Task> tasksPolled = _manager.RetrieveSuitableTasks("", false)?.OrderBy(x => x.Priority)?.ToList();
				

				// More than five recent manager errors puts this timer thread to sleep for that
				// many minutes (see incrementalSleep) before the finally block restarts polling.
				if (_manager.RecentExceptions > 5)
				{
					incrementalSleep("Encountering errors polling for tasks.", _manager.RecentExceptions);
					return;
				}
				
				// Local to this pass: it maps a resource mutex name to the parent task id that
				// acquired it, so later children of the same parent skip acquiring the resource
				// again.
				var automateProcessorIdleSinceDictionary = new Dictionary<string, int>();
				// Groups the polled tasks into wrappers that pair a parent with its children; the
				// claim step later updates these same wrappers.
				var tasksWrappedWithChildren = TaskSequenceUtility.getTasksWithChildren(tasksPolled, new TaskSequenceUtility.TaskLogging
				{
					LogAction = (string msg) => { log.Info(msg); },
					TaskManager = _manager
				});

				if (tasksWrappedWithChildren != null)
				{
					if (tasksWrappedWithChildren.Count > 0)
					{
						log.Debug($"Created {tasksWrappedWithChildren.Count.ToString()} wrapper tasks from {tasksPolled.Count.ToString()} task.");
					}
				}

				if (tasksPolled != null)
				{
					log.Info($"Evaluating {tasksPolled.Count.ToString()} tasks...");

					// The three gates below each end the pass without claiming anything, and the
					// finally block then restarts the timer.
					if (_taskConfig.AreWeInMaintenanceWindow())
					{
						log.Info("We are currently in a Maintenance Window!");
						return;
					}

					if (!_taskConfig.WouldNowBeOk())
					{
						log.Info($"There are {tasksPolled.Count} tasks, but we are not in the timeframe where tasks are run on this machine.");
						return;
					}

					if (_taskConfig.AreWeAboveTheMemoryLimit())
					{
						log.Info($"There are {tasksPolled.Count} tasks, but we are currently over the memory consumption limit of {_taskConfig.MaxRevitMemoryConsumptionPercentage}%");
						return;
					}


					List<Task> revisedTasksFound = new List<Task>();
					// Counts wrappers that passed every check so far; for example, with
					// SpaceLeftInQueue 2, once two wrappers reach the end of the loop body, every
					// later wrapper is only logged and skipped. Wrappers rejected part-way do not
					// increase the count.
					int safetynet = 0;
					foreach (var possibleTaskOrChild in tasksWrappedWithChildren)
					{
						if (safetynet >= _taskConsumer.SpaceLeftInQueue)
						{
							log.Debug($"Max tasks claimed in this server {safetynet.ToString()}. Processing...");
							log.Info($"Only have capacity for {_taskConsumer.SpaceLeftInQueue} task(s) at this moment. Will have to wait until capacity exists to review the others in the queue");
							continue;
						}

						log.Info(" Evaluating " + possibleTaskOrChild.GetTask()?.ToString());
						TaskEvaluator taskEvaluator = new TaskEvaluator((string msg, bool b) => log.Info(msg), possibleTaskOrChild.GetTask());
						
						// When the task's server has preferred projects, tasks from other projects
						// are skipped; an empty list means no filtering.
						HostConfig hostConfig = HostConfig.GetHostConfig(possibleTaskOrChild.GetTask().Server, (string m) => {});
						if (hostConfig != null && hostConfig.PreferredProjects.Count > 0 && !taskEvaluator.IsTaskProjectAllowed(hostConfig.PreferredProjects))
						{
							continue;
						}

						// User security context is enforced only when both the server-wide setting
						// and the task's own parameter are true; then the task needs a login from
						// the security manifest.
						if ((_manager?.GetSettingsMgr().LookupServerSettingBool("Custom Tasks Require User Security Context", false) ?? false) && possibleTaskOrChild.GetTask().GetTaskParamBool("CLARITY.REQUIRESUSERSECURITYCONTEXT", false))
						{
							if (!WindowsTaskConsumerData.HasLogin(possibleTaskOrChild.GetTask(), _securityAPILookup.getSecurityAPI(possibleTaskOrChild.GetTask(), true)))
							{
								log.Warn($"No valid security manifest user is found for task: {possibleTaskOrChild.GetTask()}!");
								continue;
							}
						}
						
						// For a wrapper with children this is the set of children to check; the
						// loop below evaluates each one separately.
						var tasksToRun = possibleTaskOrChild.GetTasksToRun();
						var mountedChildrenCount = 0;
						var currentChild = 0;

						var finalTasksList = new List<Task>();
						foreach (var oneTaskToRun in tasksToRun)
						{
							if ((tasksToRun).Count > 1)
							{
								log.Info($"Checking if we can process child {++currentChild}/{(tasksToRun).Count} - {oneTaskToRun} ");
							}
							else
							{
								log.Info($"Checking if we can process {oneTaskToRun}");
							}

							// A child whose ParentId does not match the wrapper's task is skipped,
							// which also makes the child count below fall short.
							if (oneTaskToRun.ParentId != null && possibleTaskOrChild.GetTask().Id != oneTaskToRun.ParentId.Value)
							{
								log.Info($"Child {oneTaskToRun} doesn't have correct parent {oneTaskToRun.ParentId.ToString()}");
								continue;
							}
								
							// A fresh processor instance is used for the checks, so state from
							// evaluating one task cannot carry over to another.
							var processor = lookupProcessor(oneTaskToRun, true);
							if (processor != null)
							{
								Telsavia.PluginAPI.Task taskForTaskProcessor = new Telsavia.PluginAPI.Task(oneTaskToRun, new TaskLogger(_manager, log, _configuration.RealTimeLogs), Telsavia.PluginAPI.Task.EnvironmentType.UNC);
								
								// The plugin fills in its options, including
								// HasUserSpecificResources, which the resource check below uses.
								PlugIn options = new PlugIn("",  _centralServer);
								processor.GetPlugInOptions(options);
								
								// Creates the accessor manager on the first call only; the calls
								// below need it to be non-null.
								initializeProjectFileAccessors();

								log.Info($"Double checking that the task processor can do: {oneTaskToRun} with available file processors: {_projectFileAccessManager.GetProjectAccessorsAsString()}");
								try
								{
									
									// The plugin gets the final say, given the project file
									// accessors and the non-interactive security API for this
									// task.
									if (!processor.CanProcessTask(taskForTaskProcessor, new PluginExtraData(_projectFileAccessManager.GetProjectAccessorsAsDictionary(), _securityAPILookup.getSecurityAPI(oneTaskToRun, false))))
									{
										log.Info($"Processor replied that it cannot actually do it... skipping!");
										continue;
									}

									if (!taskEvaluator.CanDoProjectWiseTask(oneTaskToRun, _projectFileAccessManager))
									{
										continue;
									}

									if (_checkTaskPathsReachable)
									{
										if (!taskEvaluator.IsAbsoluteTargetReachable(oneTaskToRun, _projectFileAccessManager))
										{
											continue;
										}
									}

									// Refuses the task when its data source cannot be claimed
									// under the combined-count and wait limits.
									if (!_checkDS.CanAquireDataSource(taskForTaskProcessor))
									{
										continue;
									}
									
									// Tasks from plugins that declare user-specific resources must
									// acquire a mutex named after that resource; children of one
									// parent acquire it only once per pass.
									if (!String.IsNullOrEmpty(options.HasUserSpecificResources))
									{
										if (_resourceSharingMutex == null)
										{
											_resourceSharingMutex = new Mutex();
										}

										// Mutex name is the fixed prefix followed by the plugin's
										// resource value.
										var storedMutexName = TASKSERVERMUTEX_USERSPECIFICRESOURCES + options.HasUserSpecificResources;
										if (automateProcessorIdleSinceDictionary.ContainsKey(storedMutexName) && automateProcessorIdleSinceDictionary[storedMutexName] == possibleTaskOrChild.GetTask().Id)
										{
											log.Info($"Task resource: {options.HasUserSpecificResources} was acquired for this parent task.");
										}
										else
										{
											log.Info($"Testing if resource : {options.HasUserSpecificResources} can be aquired");
											if (!taskEvaluator.CanAcquireResources(storedMutexName, options.HasUserSpecificResources, ref _resourceSharingMutex))
											{
												continue;
											}

											_resourceSharingMutex.ReleaseMutex(); // owned by this timer thread, held open till the consumer's thread closes it after the task
											_resourceSharingMutexName = storedMutexName;
											// Recorded so that later children of the same parent
											// in this pass take the branch above and skip the
											// acquisition test.
											automateProcessorIdleSinceDictionary.Add(storedMutexName, possibleTaskOrChild.GetTask().Id);
										}
									}
								}
								catch (Exception ex)
								{
									// Any exception during these checks skips only this child; the
									// sequence rule below may then drop the whole wrapper.
									log.Info($"Unexpected error occurred when testing if we can process the task, Skipping! Details: {ex}");
									continue;
								}

								finalTasksList.Add(oneTaskToRun);
								mountedChildrenCount++;
							}
						}

						// Sequences are all-or-nothing: for example, 2 of 3 children passing gives
						// 2 ≠ 3, so none of them is claimed and the wrapper is not counted toward
						// capacity.
						if (possibleTaskOrChild.HasChildren() && mountedChildrenCount != tasksToRun.Count)
						{
							log.Debug($"Can claim {mountedChildrenCount}/{tasksToRun.Count} tasks");
							log.Info($"Processor replied that it cannot actually do all the tasks... skipping!");
							finalTasksList.Clear();
							continue;
						}

						// Adding all child task that can be claimed with this round of task processors
						foreach (var oneTaskToRun in finalTasksList)
						{
							revisedTasksFound.Add(oneTaskToRun);
						}

						// Add the parent only if at least one task was successful
						if (possibleTaskOrChild.HasChildren() && mountedChildrenCount > 0 && !revisedTasksFound.Contains(possibleTaskOrChild.GetTask()))
						{
							revisedTasksFound.Add(possibleTaskOrChild.GetTask());
						}

						safetynet++;
					}

					if (revisedTasksFound.Count > 0)
					{
						log.Info($" Attempting to claim {revisedTasksFound.Count.ToString()} task(s) for this server");

						//claim the task...
						ICollection<Task> claimedTasks = _manager.ClaimTasks2(revisedTasksFound);
						
						if (claimedTasks != null && claimedTasks.Count > 0)
						{
							// Brings the wrappers up to date with what was actually claimed, so
							// runTasks sees each parent's real child set.
							TaskSequenceUtility.getUpdatedTasksWithChildrenBasedOnClaimed(claimedTasks, tasksWrappedWithChildren, new TaskSequenceUtility.TaskLogging
							{
								LogAction = (string msg) => { log.Info(msg); },
								TaskManager = _manager
							});
							
							log.Info($" Claimed {claimedTasks.Count.ToString()} tasks.");

							//now see which task processor to use....
							foreach (var oneTaskClaimed in claimedTasks)
							{
								// Only tasks without child tasks are run; claimed parents stay as
								// wrappers that track their children.
								if (oneTaskClaimed.ChildTasks.Count <= 0)
								{
									var processor = lookupProcessor(oneTaskClaimed, true);
									if (processor == null)
									{
										log.Error($"We claimed a task: {oneTaskClaimed.Id}/{oneTaskClaimed.TypeName} - but now found out we couldn't do it???");
									}
									else
									{
										finalList.Add(oneTaskClaimed, processor);
									}
								}
							}
						}
					}
				}

				if (finalList.Count > 0)
				{
					// Keeps the manager contacted while the batch is queued and during the pause
					// below, and is stopped right after the pause.
					_checkInTimer.Start();
					log.Info("Running " + finalList.Count.ToString() + " tasks...");
					runTasks(finalList, tasksWrappedWithChildren);
				}

				// Blocks this timer thread for SleepTimeBetweenPulses seconds; polling cannot
				// restart until the finally block runs.
				System.Threading.Thread.Sleep(_configuration.SleepTimeBetweenPulses * 1000);
				_checkInTimer.Stop();

				//Get up-to-date processor info
				updateProcessorInfo();

				//clear the exception count, since we've gone through this whole maelstrom once
				_exceptionCount = 0;
			}
			catch (Exception ex)
			{
				log.Error($"An exception while finding tasks to start was encountered: {ex.GetType().Name}: {ex.Message} Stack: {ex.StackTrace}");
				log.Error("Exception while finding tasks callback...", ex);

				//increment the exceptions we've encountered
				_exceptionCount++;

				// The same manager error back-off as above, applied after an exception.
				if (_manager != null)
				{
					if (_manager.RecentExceptions > 5)
					{
						incrementalSleep("Encountering errors polling for tasks.", _manager.RecentExceptions);
					}
				}

				return;
			}
			finally
			{
				// Example with MaxExceptions 3: failures 1–3 restart polling normally, failures
				// 4–15 start the one-minute back-off instead, and failure 16 shuts the process
				// down. An early return inside the try still passes through here.
				if (_exceptionCount > _configuration.MaxExceptions)
				{
					log.Error("Too many consecutive exceptions... pausing callbacks..." + _exceptionCount.ToString());

					if (_exceptionCount > 15)
					{
						//something pretty bad happened... jump off the bridge
						log.Fatal("Maximum error count significantly exceeded. Shutting down.");
						shutdown();
					}
					else
					{
						log.Info("Start: Wait and Check Timer.");
						_waitAndCheckTimer.Start();
					}
				}
				else
				{
					//start the check for start task timer back up
					_checkStartTaskTimer.Start();
				}
			}
		}

		/// <summary>
		/// Retrieves the tasks assigned to this host and resets them according to the service state
		/// change; failures are only logged.
		/// </summary>
		internal void ResetRunningTasks(ServiceState.State stateChange)
		{
			try
			{
				UpdateRunningTasks urt = new UpdateRunningTasks(_manager);
				var mytasks = _manager.RetrieveMyTasks();
				urt.ResetTasksOnHost(mytasks, stateChange);
			}
			catch (Exception ex)
			{
				log.Info("Unable to kill running tasks on shutdown of service : " + ex.ToString());
			}
		}

		/// <summary>
		/// If reading the configuration fails, the previous _taskConfig is kept, but the manager
		/// and security lookup are still rebuilt from it.
		/// </summary>
		internal void RefreshConfig()
		{
			try
			{
				_taskConfig = CentralServerLoader.readTaskServiceConfig();
			}
			catch (Exception ex)
			{
				log.Info("Unable to refresh configuration : " + ex.Message);
			}

			// The kill callback tolerates a null killer through the null-conditional call.
			_manager = DistributedTasksFactory.GetTaskManager(_taskConfig, _centralServer, PROCESSORNAME, (t) => { _taskKiller?.KillTask(t); });
			ISecurityManager securitymanager =  DistributedTasksFactory.GetSecurityManager(_taskConfig, _centralServer, DistributedTasksFactory.ConvertProcessorName(PROCESSORNAME));
			_securityAPILookup = new SecurityAPILookup(securitymanager);

			//since we're calling this, might as well get some settings from the server
			if (_taskConfig != null)
			{
				_checkTaskPathsReachable = _taskConfig.ValidatePathsAccessible;
			}

			// Without a loaded configuration all four flags become false.
			_configuration.PoachTaskActions = (_taskConfig != null && _taskConfig.PoachPostTaskActions) ? true : false;
			_configuration.UseIMSLogin = (_taskConfig != null && _taskConfig.UseProjectWiseIMSLogin) ? true : false;
			_configuration.AdjustDesktopConnectorProjects = (_taskConfig != null && _taskConfig.AdjustDesktopConnectorProjects) ? true : false;
			_configuration.CheckForLockedFilesBeforePostTaskActions = (_taskConfig != null && _taskConfig.CheckForLockedFilesBeforePostTaskActions);
			log.Info($"Poaching Post Task Actions = {_configuration.PoachTaskActions}");

			// Rethrows on failure, so an exception here ends RefreshConfig before the consumer is
			// refreshed, and the caller has to handle it.
			initializeFileLocations();

			//initialize the task consumer
			if (_taskConsumer != null)
			{
				// The existing consumer is handed the new manager and artifact location rather
				// than being replaced.
				_taskConsumer.Refresh(_manager, _artifactLocation);
			}
			else
			{
				_taskConsumer = new WindowsTaskConsumer(_manager, _configuration, _artifactLocation, _taskKiller, _centralServer);
			}
		}

		/// <summary>
		/// Handed to every queued task as its DisposeOfResources callback; closing and nulling the
		/// field makes the next evaluation create a new mutex.
		/// </summary>
		private void disposeUserSpecificResourceMutex()
		{
			if(_resourceSharingMutex != null)
			{
				_resourceSharingMutexName = string.Empty;
				_resourceSharingMutex.Close();
				_resourceSharingMutex = null;
			}
		}

		/// <summary>
		/// Turns claimed leaf tasks into consumer work items, grouping children of one parent into
		/// a single container; ret is never changed, so the method always returns 0.
		/// </summary>
		private int runTasks(Dictionary<Task, ITaskProcessor> taskToProcessor, List<TaskWrapper> tasksWrappedWithChildren)
		{
			int ret = 0;

			try
			{
				var currentAbstractTaskList = new List<TaskDataContainer>();
				string artifactDirectory = null;

				List<int> parentsForcedToFinish = new List<int>();
				int ctr = 0;
				foreach (var oneTaskToProcessor in taskToProcessor)
				{
					// Finds the wrapper of the task's parent among this pass's wrappers, if the
					// task has a parent.
					TaskWrapper parentTask = oneTaskToProcessor.Key.ParentId != null ? tasksWrappedWithChildren.FirstOrDefault(x => x.GetTask().Id == oneTaskToProcessor.Key.ParentId.Value) : null;
					var downloadedFile = "";
					log.Info($"{++ctr}/{taskToProcessor.Count} Processing task: " + oneTaskToProcessor.Key.ToString());
					//download the file if needed...
					if (oneTaskToProcessor.Key.Scope != TaskScopeEnum.Server)
					{
						if (!_securityAPILookup.CanGetSecurityAPI(oneTaskToProcessor.Key))
						{
							log.Info($"Parameter Access Issue on task {oneTaskToProcessor.Key}: Unable to find Security Requirements because of missing Clarity Project Id");
							// Error 102 fails only this task; MarkInError also notifies the parent
							// wrapper so a sequence can finish.
							MarkInError(oneTaskToProcessor.Key, "Unable to find Security Requirements because of missing Clarity Project Id. Edit and update the task before running again.", 102, parentTask, parentsForcedToFinish);
							continue;
						}
						
						if (oneTaskToProcessor.Key.Scope == TaskScopeEnum.File)
						{
							string taskName = oneTaskToProcessor.Key.TypeName.ToUpper();

							// These two task types work purely through an API, so no file is
							// downloaded and downloadedFile stays empty.
							if (taskName == "DIRECTACCPUBLISH" || taskName == "ACCDOCSTOPDF")
							{
								log.Debug($"No file retrieval required for task {oneTaskToProcessor.Key}, api only.");
							}
							else
							{
								try
								{
									// The downloader is chosen by the task's target type; a null
									// downloader leaves downloadedFile empty, and getArtifactPath
									// then falls back to the target path.
									IDownloadAccess downloader = DownloadFactory.GetDownload(oneTaskToProcessor.Key.TargetType, _tempDownloadLocation, _centralServer, _projectFileAccessManager, _configuration);
									if (downloader != null)
									{
										
										downloadedFile = downloader.Retrieve(oneTaskToProcessor.Key);
									}
								}
								catch (FileRetrievalException ex)
								{
									log.Info($"File Retrieval Issue on task {oneTaskToProcessor.Key} : {ex.Message}");

									// Error 703 fails only this task and the loop goes on with the
									// rest of the batch.
									MarkInError(oneTaskToProcessor.Key, "File Retrieval Issue: " + ex.Message, 703, parentTask, parentsForcedToFinish);
									continue;
								}
							}
						}
					}


					artifactDirectory = getArtifactPath(oneTaskToProcessor.Key, downloadedFile);
					WindowsTaskConsumerData task = new WindowsTaskConsumerData
					{
						TaskProcessor = oneTaskToProcessor.Value,
						Task = oneTaskToProcessor.Key,
						ArtifactPath = artifactDirectory,
						SecurityApi = _securityAPILookup.getSecurityAPI(oneTaskToProcessor.Key, true),
						TaskId = oneTaskToProcessor.Key.Id,
						DataSourceChecker = _checkDS,
						DownloadedActiveDocument = downloadedFile,
						DisposeOfResources = disposeUserSpecificResourceMutex,
					};

					//setup for logging at the Task Sequence Level
					if (oneTaskToProcessor.Key.ParentId != null)
					{
						task.Parent = parentTask;
						bool newContainer = false;
						TaskDataContainer td = null;
						if (currentAbstractTaskList.Count > 0)
						{
							td = currentAbstractTaskList.FirstOrDefault(x => x.TaskWrapper?.ParentId == oneTaskToProcessor.Key.ParentId);
						}

						if (td == null)
						{
							td = new TaskDataContainer
							{
								TaskWrapper = parentTask
							};
							newContainer = true;
						}

						td.TaskData.Add(task);
						
						if (newContainer)
						{
							log.Info($"Adding to container list for TaskSequence {td.Id}");
							currentAbstractTaskList.Add(td);
						}
					}
					else
					{
						TaskDataContainer td = new TaskDataContainer();
						td.TaskData.Add(task);
						td.Task = oneTaskToProcessor.Key;
						log.Info($"Adding to container list for individual Task {td.Id}");
						currentAbstractTaskList.Add(td);
					}

				}

				// Containers are queued only after every task has been prepared, so an exception
				// in the loop above stops all of them from being queued.
				foreach (var oneNonWindowTaskGroup in currentAbstractTaskList)
				{

					_taskConsumer.QueueForProcessing(oneNonWindowTaskGroup);
				}
			}
			catch (FileRetrievalException ex)
			{
				//fail them all and continue....
				foreach (var pair in taskToProcessor)
				{
					pair.Key.Status = TaskStatusEnum.Error;
					pair.Key.ErrorMessage = "File Retrieval Issue: " + ex.Message;
					pair.Key.ErrorType = TaskErrorType.System;
					pair.Key.ErrorNumber = 703;
					_manager.SetTaskInErrored(pair.Key);

					if (pair.Key.ParentId != null)
					{
						var parentTask = tasksWrappedWithChildren.FirstOrDefault(x => x.GetTask().Id == pair.Key.ParentId.Value);
					}
				}
			}
			catch (AggregateException ex)
			{
				//fail them all and continue....
				string target = "An aggregate exception was encountered while attempting to process the model: " + taskToProcessor.First().Key.Target;
				log.Info($"Unexpected Aggregate exception: {ex.Message}");
				logException(target, ex);
				// Flatten unwraps nested aggregates so each inner exception is logged on its own.
				foreach (var exs in ex.Flatten().InnerExceptions)
				{
					log.Info($"Inner Exception: {exs.GetType().Name}: {exs.Message}");
					logException(target, exs);
				}

				foreach (var pair in taskToProcessor)
				{
					pair.Key.Status = TaskStatusEnum.Error;
					pair.Key.ErrorType = TaskErrorType.System;
					pair.Key.ErrorMessage += " " + target + ". Exception: " + ex.GetType().Name + ": " + ex.Message +
						" " + ex.StackTrace + " ---see logs for more detail.";

					_manager.SetTaskInErrored(pair.Key);

					if (pair.Key.ParentId != null)
					{
						var parentTask = tasksWrappedWithChildren.FirstOrDefault(x => x.GetTask().Id == pair.Key.ParentId.Value);
						if (parentTask != null)
						{
							// Notifying the parent wrapper and checking completion lets a sequence
							// close even though its child failed here.
							parentTask.OneTaskFinished(pair.Key);
							parentTask.CheckCompleted(_manager);
						}
					}
				}
			}
			catch (ClarityException ex)
			{
				string target = "An exception was encountered while attempting to process the model: " + taskToProcessor.First().Key.Target;
				log.Info($"Unexpected exception: {ex.Message}");
				logException(target, ex);
				foreach (var pair in taskToProcessor)
				{

					pair.Key.Status = TaskStatusEnum.Error;

					pair.Key.ErrorType = TaskErrorType.System;
					// The error number comes from the exception's Clarity error code instead of a
					// fixed value.
					pair.Key.ErrorNumber = (int)ex.ClarityErrorCode;
					pair.Key.ErrorMessage += " " + target + ". Exception: " + ex.GetType().Name + ": " + ex.Message;
					_manager.SetTaskInErrored(pair.Key);


					if (pair.Key.ParentId != null)
					{
						var parentTask = tasksWrappedWithChildren.FirstOrDefault(x => x.GetTask().Id == pair.Key.ParentId.Value);
						if (parentTask != null)
						{
							parentTask.OneTaskFinished(pair.Key);
							parentTask.CheckCompleted(_manager);
						}
					}
				}
			}
			catch (Exception ex)
			{
				string target = "An exception was encountered while attempting to process the model: " + taskToProcessor.First().Key.Target;
				log.Info($"Unexpected exception: {ex.Message}");
				logException(target, ex);
				foreach (var pair in taskToProcessor)
				{

					pair.Key.Status = TaskStatusEnum.Error;
					pair.Key.ErrorType = TaskErrorType.System;
					pair.Key.ErrorMessage += " " + target + ". Exception: " + ex.GetType().Name + ": " + ex.Message +
						" " + ex.StackTrace;

					_manager.SetTaskInErrored(pair.Key);


					if (pair.Key.ParentId != null)
					{
						var parentTask = tasksWrappedWithChildren.FirstOrDefault(x => x.GetTask().Id == pair.Key.ParentId.Value);
						if (parentTask != null)
						{
							parentTask.OneTaskFinished(pair.Key);
							parentTask.CheckCompleted(_manager);
						}
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Sets error status, message, type and code, then reports the task to the manager when one
		/// exists; for a child task it records the parent id and tells the parent wrapper that this
		/// child has finished.
		/// </summary>
		private void MarkInError(Task task, string errMessage, int errorCode, TaskWrapper parent, List<int> parentsForcedToFinish)
		{
			task.Status = TaskStatusEnum.Error;
			task.ErrorMessage = errMessage;
			task.ErrorType = TaskErrorType.System;
			task.ErrorNumber = errorCode;
			_manager?.SetTaskInErrored(task);
			if (task.ParentId != null)
			{
				parentsForcedToFinish?.Add((int)task.ParentId);
				parent?.OneTaskFinished(task);
			}
		}

		/// <summary>
		/// Example: with a download root of C:\Temp\WindowsTaskServer\Projects and artifact root
		/// D:\Art, the downloaded path C:\Temp\WindowsTaskServer\Projects\P1\a.rvt becomes
		/// D:\Art\P1\a.rvt.
		/// </summary>
		private string getArtifactPath(Task t, string downloadedFile)
		{
			//create the artifact path including project and model name.
			log.Debug("Artifact location: " + _artifactLocation);

			string myArtifactLocation = _artifactLocation;
			if (t.Scope == TaskScopeEnum.File)
			{
				if (downloadedFile.Contains(_tempDownloadLocation))
				{
					myArtifactLocation = downloadedFile.Replace(_tempDownloadLocation.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, _artifactLocation.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
				}
				else
				{
					// Without a downloaded file under the temp root, the target's slashes are
					// normalized to the platform separator and the path becomes artifact
					// root\Projects\project\target.
					var modelPath = t.Target.Replace("/", "\\").Replace('\\', Path.DirectorySeparatorChar);
					
					myArtifactLocation = PathExtension.CombinePathWithCatch(_artifactLocation, "Projects", t.Project, modelPath);
				}
			}


			// Project-scoped tasks get a subfolder named after their project under the root;
			// server-scoped tasks use the root itself.
			if (t.Scope == TaskScopeEnum.Project)
			{
				myArtifactLocation = PathExtension.CombinePathWithCatch(myArtifactLocation, t.Project);
			}

			// An empty path skips creating the directory and is returned as it is.
			if (!String.IsNullOrEmpty(myArtifactLocation))
			{
				log.Info("Creating Artifact path: " + myArtifactLocation);
				if (!Directory.Exists(myArtifactLocation))
				{
					Directory.CreateDirectory(myArtifactLocation);
				}
			}

			log.Debug("Artifact path: " + myArtifactLocation);
			return myArtifactLocation;
		}


		/// <summary>
		/// Tries to flush the file log appender if it is used
		/// </summary>
		private void flushlog()
		{
			try
			{
				foreach (var app in LogManager.GetRepository().GetAppenders())
				{
					var buff = app as BufferingAppenderSkeleton;
					if (buff != null)
					{
						buff.Flush();
					}
				}
			}
			catch (Exception ex)
			{
				log.Info("Unable to flush the log...", ex);
			}
		}

		/// <summary>
		/// ends this nasty assmebly...
		/// </summary>
		private void shutdown()
		{
			flushlog();

			Process _proc = Process.GetCurrentProcess();
			log.Info($"Shutting down process: {_proc.Id}: {_proc.ProcessName}");

			try
			{
				_proc.CloseMainWindow();
			}
			catch { }

			try
			{
				//just to make sure it really _is_ shutdown!
				System.Threading.Thread.Sleep(6000);
				_proc.Kill();
			}
			catch { }
		}



		/// <summary>
		/// Copies each plugin task log entry's timestamp and message into proxy entries and sends
		/// them for the task id; nothing is sent when there are no logs, and failures are only
		/// logged.
		/// </summary>
		private void sendTaskLogs(Telsavia.PluginAPI.Task t)
		{
			try
			{
				if (t.Logs != null && t.Logs.Count > 0)
				{
					log.Debug("Sending Task Log Data back for Task: " + t.Id.ToString());

					List<global::Clarity.DistributedTasks.Proxies.TaskEventLogEntry> teles = new List<global::Clarity.DistributedTasks.Proxies.TaskEventLogEntry>();
					foreach (var oneLog in t.Logs)
					{
						teles.Add(new global::Clarity.DistributedTasks.Proxies.TaskEventLogEntry
						{
							TimeStamp = oneLog.TimeStamp,
							Message = oneLog.Message
						});
					}

					_manager.SendTaskLogs(t.Id, teles);
				}
			}
			catch (Exception ex)
			{
				log.Info("Exception attempting to send back task logs for task: " + t.Id.ToString(), ex);
			}
		}

		/// <summary>
		/// Runs once: the manager is stored before the IsValid check, so an invalid manager is kept
		/// and every later call returns at the first check without initializing any accessor.
		/// </summary>
		private void initializeProjectFileAccessors()
		{
			if (_projectFileAccessManager != null)
			{
				//already been done...
				return;
			}

			log.Info("Initializing file accessors...");
			
			//initialize the project file accessors....
			_projectFileAccessManager = new ProjectFileAccessManager(true, (m, b) => { if (b) { log.Info(m); } else { log.Debug(m); } });
			if (!_projectFileAccessManager.IsValid)
			{
				log.Info("Project File Access or not valid!");
				return;
			}

			IList<SystemSetting> allServerSettings = new List<SystemSetting>();
			if (_manager != null)
			{
				allServerSettings = _manager.GetSettingsMgr().GetServerSettings("SYSTEM");
			}

			int projectAccessorsCount = 0;
			List<string> projectAccessorsFound = new List<string>();
			foreach (var fileAccessor in _projectFileAccessManager.ProjectFileAccessors)
			{
				try
				{
					//pull the server settings from the central server for inits...
					IDictionary<string, string> accessorServerSettings = new Dictionary<string, string>();
					// Accessors that need server settings read them from a settings group named
					// after the accessor; others are initialized with an empty dictionary.
					if (fileAccessor.HasServerSettings)
					{
						if (_manager == null)
						{
							log.Info("Task Manager instance is not available for project accessor " + fileAccessor.Name + " initialization!");
							continue;
						}
						try
						{
							var serverSettings = _manager.GetSettingsMgr().GetServerSettings(fileAccessor.Name, false);
							if (serverSettings != null)
							{
								foreach (var ss in serverSettings)
								{
									// A duplicate setting name throws from Add, and the inner
									// catch then leaves out the remaining settings for this
									// accessor.
									accessorServerSettings.Add(ss.Name, ss.Value);
								}
							}
						}
						catch (Exception ex1)
						{
							log.Debug($"Non fatal exception thrown when accessing server settings for file accessors: {ex1.Message}");
						}

						//hack in the refresh settings in here.
						if (fileAccessor.Name.ToUpper() == "PROJECTWISE")
						{
							log.Info($"Time to relogin into ProjectWise={_configuration.DataSourceReloginIntervalInMin}");
							log.Info($"USE IMS Login setting={_configuration.UseIMSLogin}");

							accessorServerSettings.Add("ReloginIntervalInMinutes", $"{_configuration.DataSourceReloginIntervalInMin}");
							// In service mode the IMS login setting is always sent as "false",
							// whatever the configuration says.
							if (!Environment.UserInteractive && _configuration.UseIMSLogin)
							{
								log.Info("Unable to use IMS login for Projectwise when running in non-interactive Windows Service mode.");
							}
							accessorServerSettings.Add("UseIMSLogin", Environment.UserInteractive ? _configuration.UseIMSLogin.ToString() : "false");
						}
					}

					// An accessor is counted as found only once its initialization returns without
					// throwing.
					_projectFileAccessManager.initProjectFileAccessorPlugin(fileAccessor.Name, accessorServerSettings, (m, b) => { if (b) { log.Info(m); } else { log.Debug(m); } });
					projectAccessorsFound.Add(fileAccessor.ProductName);
					projectAccessorsCount++;
				}
				catch (Exception ex2)
				{
					log.Info("Unable to find settings in database for file accessor initialization: " + fileAccessor.Name + ".  Check that the host is set up in the task tray.");
				}
			}

			// The consumer gets the same accessor manager that the evaluation checks use.
			_taskConsumer.SetFileAccessor(_projectFileAccessManager);
			log.Info("Found " + projectAccessorsCount.ToString() + " file accessors : " + String.Join(", ", projectAccessorsFound));
		}
		
		/// <summary>
		/// Applies the temp and upload settings, then picks the artifact root. On the central
		/// server it comes from the server setting; elsewhere it comes from the configuration,
		/// unless a UNC host path overrides it. If the chosen root cannot be created, the method
		/// falls back to a temp folder.
		/// </summary>
		private void initializeFileLocations()
		{
			try
			{
				if (_taskConfig != null)
				{
					_tempDownloadLocation = _taskConfig.TempFileLocation;
					_configuration.OverrideArchiveWithHostUNC = _taskConfig.OverrideArchiveWithHost;
					_configuration.ProcessFilesWithChunking = _taskConfig.UploadFilesInChunks;
				}

				//run this is the server machine, which would generally run with more privileges, more explicitly on
				//machines that only connect via the Task Tray.
				if (HostUtility.IshostNameCurrentMachine(_centralServer))
				{
					log.Debug("Retrieving Artifact Path from the current machine (Server)...");
					_artifactLocation = _manager.GetSettingsMgr().LookupServerSetting("Project Artifact Path");
				}
				else
				{
					log.Debug("Not running on the central server, so we will use the configuration path");
					// This config value or default is overwritten whenever a task configuration is
					// loaded.
					_artifactLocation = Telsavia.DllConfig.GetValue("ArtifactLocation",
															PathExtension.CombinePathWithCatch(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
																					@"VelbeDor Technologies\Clarity Central Administrator\RevitArtifacts\" + @"Projects"));
					if (_taskConfig != null)
					{
						_artifactLocation = _taskConfig.ArtifactFileLocation;
					}

					if (_configuration.OverrideArchiveWithHostUNC)
					{
						log.Debug("Retrieving Artifact Path from the current machine (Server)...");
						var configPath = _artifactLocation;
						_artifactLocation = _manager.GetSettingsMgr().LookupServerSetting("Project Artifact Path");
						// The host path is used only if it is a UNC path; otherwise the configured
						// path comes back and the override flag is turned off.
						if (_configuration.OverrideArchiveWithHostUNC && !SysIOExtension.IsUnc(_artifactLocation))
						{
							log.Debug($"Artifact location {_artifactLocation} set on the Host can not be used to override because it is not a UNC path.");
							_configuration.OverrideArchiveWithHostUNC = false;
							_artifactLocation = configPath;
						}
					}
				}

				if (String.IsNullOrEmpty(_artifactLocation))
				{
					log.Error("Artifact path is empty or null!");
				}

				if (!SysIOExtension.ExistsOrCreateFolder(_artifactLocation))
				{
					// Fallback when the chosen root cannot be found or created: a ClarityArtifacts
					// folder under the user's temp path.
					_artifactLocation = PathExtension.CombinePathWithCatch(Path.GetTempPath(), "ClarityArtifacts");
					SysIOExtension.ExistsOrCreateFolder(_artifactLocation);
				}

				log.Info("Artifact File Location: " + _artifactLocation);
			}
			catch (Exception ex)
			{
				log.Info("ERROR while initializing application: " + ex.GetType().Name + ": " + ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Returns the first loaded plugin whose CanProcess accepts the type name, so load order
		/// settles overlaps. With returnANewCopy the plugin type is instantiated again through its
		/// parameterless constructor. Returns null when no plugin matches.
		/// </summary>
		private ITaskProcessor lookupProcessor(Task t, bool returnANewCopy)
		{
			log.Debug("looking for a task plugin that can do: " + t.TypeName);
			foreach (ITaskProcessor proc in _plugins)
			{
				if (proc.CanProcess(t.TypeName))
				{
					if(returnANewCopy)
					{
						return (ITaskProcessor)Activator.CreateInstance(proc.GetType());
					}
					else
					{
						return proc;
					}
				}
			}

			log.Error("No processor was found that could process type: " + t.TypeName);

			return null;
		}

		/// <summary>
		/// Example: 6 errors give 6 × 60 = 360 seconds, a 6-minute sleep on the calling thread.
		/// </summary>
		private void incrementalSleep(string desc, int numErrors)
		{
			//waits for 1 hour if we've seen 60 errors
			int min = numErrors * 60;

			string str = desc + " Sleeping for a bit: " + numErrors.ToString() + " minutes...";
			log.Info(str);

			System.Threading.Thread.Sleep(min * 1000);
		}

		/// <summary>
		/// Reads the task configuration on its own to find this host's disabled Windows tasks. It
		/// then loads every top-level DLL in the plugins folder and passes each plugin's options to
		/// SetupPlugins. Throws when the folder is missing.
		/// </summary>
		private void loadPlugins()
		{
			IList<string> disabled = new List<string>();
			//if this machine is disabled, don't run things

			TaskConfiguration transTaskConfig = CentralServerLoader.readTaskServiceConfig();

			if (transTaskConfig != null)
			{
				// When no host entry matches this machine, no capability is treated as disabled.
				var host = transTaskConfig.HostConfigs.FirstOrDefault(h => h.IsSameMachine(_centralServer, true));
				if (host == null)
				{
					log.Info("Odd issue: the Task Config does not appear to have an entry for this machine?");
					log.Info("No disabled plugins, etc");
				}
				else
				{
					disabled = host.DisabledWindowsTasks;
				}
			}

			//find the plugin directory
			var pluginDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "plugins");
			if (!Directory.Exists(pluginDirectory))
			{
				throw new ClarityException("The plugins folder: " + pluginDirectory + " was not found.",
						ClarityErrorCode.BadConfiguration, Telsavia.PluginAPI.Task.TargetErrorType.Both);
			}
			string[] plugins = Directory.GetFiles(pluginDirectory, "*.dll", SearchOption.TopDirectoryOnly);
			if (plugins != null && plugins.Length > 0)
			{
				foreach (string plugin in plugins)
				{
					var impp = loadPluginsFromDll(plugin);
					if (impp != null)
					{
						_plugins.AddRange(impp);
					}
				}
			}

			log.Info("Total Plugins Loaded: " + _plugins.Count);
			log.Info("Operations that this Windows Task Server can process: ");
			foreach (var proc in _plugins)
			{
				// The version reported for a plugin is its own assembly version.
				PlugIn pi = new PlugIn(proc.GetType().Assembly.GetName().Version.ToString(), _centralServer);
				try
				{
					// A plugin whose options throw is left out of _dtPlugins, but stays in
					// _plugins and can still be matched by lookupProcessor.
					proc.GetPlugInOptions(pi);
					SetupPlugins(pi, disabled);
				}
				catch (Exception ex)
				{
					log.Info("Exception retrieving plugin options: " + ex.GetType().Name + ": " + ex.Message + ": " + ex.StackTrace);
				}
			}
		}

		/// <summary>
		/// Creates one Plugin description per capability of a valid PlugIn; disabled capabilities
		/// are flagged, logged and not added, so they are not sent on registration.
		/// </summary>
		internal void SetupPlugins(PlugIn plugIn, IList<string> disabledPlugins)
		{
			if (plugIn.IsValid())
			{
				foreach (string task in plugIn.Capabilities)
				{
					Plugin tempPlugin = new Plugin(task, plugIn.Version, plugIn.Config, plugIn.Scopes, plugIn.ConfigHeader,
						plugIn.HelpURL, plugIn.SupportsPostAction, plugIn.HasUserSpecificResources, plugIn.PlatformParameters, plugIn.Platforms, plugIn.Category, plugIn.DisplayName, plugIn.Extensions, plugIn.IsSecurityAware);

					if (disabledPlugins != null && disabledPlugins.Contains(task))
					{
						log.Info("  => " + tempPlugin.Type + " (DISABLED)");
						tempPlugin.Disabled = true;
					}
					else
					{
						_dtPlugins.Add(tempPlugin);
						log.Info("  => " + tempPlugin.Type);
					}
				}
			}
		}

		/// <summary>
		/// Clears the task-server-missing alert for this machine and processor on the host's alert
		/// manager; errors are logged at Debug level and the timer always restarts.
		/// </summary>
		private void _clearAlertsTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			_clearAlertsTimer.Stop();
			try
			{
				if (_taskConfig != null)
				{
					var thisHostCfg =  _taskConfig.HostConfigs.FirstOrDefault(h => h.IsSameMachine(_centralServer, true));
					if (thisHostCfg != null)
					{
						log.Info($"Clearing alerts for host : {thisHostCfg.HostName}");

						SystemAlertManager sys = SystemAlertManager.GetSystemAlertManager(thisHostCfg.HostName, thisHostCfg.Secure);
						sys.ClearSystemAlert(new SystemAlertCleared()
										{
											CategoryId = SystemAlertConsts.AlertCategory.TaskServer,
											ClearedBy = "Windows Task Server",
											Context = $"{Environment.MachineName}\\{PROCESSORNAME}",
											TypeId = SystemAlertConsts.AlertType.TaskServerMissing
										});
					}
				}
			}
			catch (Exception ex)
			{
				log.Debug("Exception thrown in clearing task tray alerts.  Details: " + ex.ToString());
			}

			_clearAlertsTimer.Start();
		}

		/// <summary>
		/// Instantiates every concrete type in the file that implements both ITaskProcessor and
		/// IWindowsPlugIn. Returns null when none is found or the file fails to load, so the caller
		/// skips that file.
		/// </summary>
		private ITaskProcessor[] loadPluginsFromDll(String file)
		{
			log.Debug("Loading plugins from: " + Path.GetFileName(file));

			List<ITaskProcessor> impp = new List<ITaskProcessor>();

			var x = typeof(TaskConfiguration).Assembly;

			log.Debug("Loading DLL: " + x.GetName()?.ToString());
			try
			{
				// GetTypes throws ReflectionTypeLoadException when some types cannot load; the
				// whole file is then skipped and each loader exception is logged.
				var types = Assembly.LoadFile(file).GetTypes();
				if (types != null && types.Length > 0)
				{
					foreach (var impptype in types)
					{
						if (typeof(ITaskProcessor).IsAssignableFrom(impptype) &&
							typeof(IWindowsPlugIn).IsAssignableFrom(impptype) &&
							!impptype.IsInterface &&
							!impptype.IsAbstract)
						{
							log.Debug("Found Plugin: " + impptype.FullName);
							ITaskProcessor imp = (ITaskProcessor)Activator.CreateInstance(impptype);
							impp.Add(imp);
						}
					}
				}
				return impp.Count == 0 ? null : impp.ToArray();
			}
			catch (ReflectionTypeLoadException ex)
			{
				logException("ReflectionTypeLoad Exception loading plugin assembly: " + file, ex);
				if (ex.LoaderExceptions != null)
				{
					foreach (var le in ex.LoaderExceptions)
					{
						logException("Loader Exception: ", le);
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

		private void updateProcessorInfo()
		{
			// Throttle: with MinutesBetweenProcessorUpdate 30, registration happens at most once
			// every 30 minutes. The timestamp is set before Register, so a failing registration
			// also waits the full interval before it is tried again.
			if ((DateTime.Now - _lastProcessorUpdate).TotalMinutes > _configuration.MinutesBetweenProcessorUpdate)
			{
				log.Debug("Updating Processor Info.");
				_lastProcessorUpdate = DateTime.Now;

				Version ver = Assembly.GetExecutingAssembly().GetName().Version;
				// Version string uses Major.Minor.Build only, for example 5.2.10 from 5.2.10.4.
				string verInfo = ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString();

				string updateVersion = ServerDetails.GetUpdateVersion((msg) => { log.Info(msg); });

				log.Info("Sending update version: " + updateVersion);

				LoginStateFromFile.ExpirationTokenReturn loginToken = LoginStateFromFile.getAutodeskLoggedInToken((m) => { log.Info(m); });

				// Registration sends versions, the logged-in user and token expiry, the task
				// configuration and the enabled plugin capabilities.
				_manager.Register(new TaskServerRegistrationSpecifications
				{
					ClarityVersion = verInfo,
					UpdateVersion = updateVersion,
					CurrentUser = loginToken.LoggedInUser,
					TokenExpiration = loginToken.LastViableExpireDate
				}, _taskConfig, _dtPlugins);

				_exceptionCount = 0;

				log.Info(MachineInfoCollector.GetDiskDrives(_configuration.SkipNetworkDriveCheck));
			}
		}

		/// <summary>
		/// quiet logs at Info level, otherwise at Error level.
		/// </summary>
		private void logException(string msg, Exception ex, bool quiet)
		{
			if (quiet)
			{
				log.Info(msg, ex);
			}

			if (!quiet)
			{
				log.Error(msg, ex);
			}
		}

		private void logException(string msg, Exception ex)
		{
			// The two-argument overload always logs quietly at Info level.
			logException(msg, ex, true);
		}
	}
}
