using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.ProcessUtils;
using Clarity.SysUtils;
using static Clarity.SysUtils.ProgramDataUtils;
using ClarityTaskService;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// Class implementing IHubEventHandler, for the handling of messages sent from 
    ///   the calling Clarity host.  This is for SignalR events only.
    /// </summary>
    class HubEventHandler : IHubEventHandler
    {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        Action<int> _killTask;
        Action _refreshConfiguration;
        Action<bool> _setWatching;

        readonly string PROCESSORNAME = DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer.ToString();
        readonly string PROCESSORNAMECLOUD = DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes.ClarityCloudTaskServer.ToString();
        readonly string _revitVersion;
        bool _serviceUpgrade;
        CollectDiagnostics _collectDiagnostics;
        readonly DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes _processorType;
        ITaskManager _manager;
        readonly Timer _runUpgradeTimer;
        Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Constructor with base values only.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="serverType"></param>
        /// <param name="collDiagnostics"></param>
        public HubEventHandler(ITaskManager manager, DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes serverType, CollectDiagnostics collDiagnostics)
        {
            _manager = manager;
            _collectDiagnostics = collDiagnostics;
            _processorType = serverType;
            _runUpgradeTimer = new System.Timers.Timer(120000);  // 2 minutes.
            _runUpgradeTimer.Elapsed += _runUpgradeTimer_Elapsed;
            _revitVersion = "";
        }

        /// <summary>
        /// Constructor with parameters for upgrade, pausing and self unloading.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="serverType"></param>
        /// <param name="collDiagnostics"></param>
        /// <param name="killTask"></param>
        /// <param name="setWatching"></param>
        /// <param name="refreshConfiguration"></param>
        /// <param name="serviceUpgrade"></param>
        public HubEventHandler(ITaskManager manager, DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes serverType, CollectDiagnostics collDiagnostics, Action<int> killTask, Action<bool> setWatching, Action refreshConfiguration, bool serviceUpgrade) : this(manager, serverType, collDiagnostics)
        {
            _killTask = killTask;
            _serviceUpgrade = serviceUpgrade;
            _setWatching = setWatching;
            _revitVersion = "";
            _refreshConfiguration = refreshConfiguration;
        }

        /// <summary>
        /// Full constructor, including allowing diagnostics to be retrieved from
        /// the host for the specific Revit version/processor.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="serverType"></param>
        /// <param name="revitVersion"></param>
        /// <param name="collDiagnostics"></param>
        /// <param name="killTask"></param>
        /// <param name="setWatching"></param>
        /// <param name="refreshConfiguration"></param>
        /// <param name="serviceUpgrade"></param>
        public HubEventHandler(ITaskManager manager, DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes serverType, string revitVersion, CollectDiagnostics collDiagnostics, Action<int> killTask, Action<bool> setWatching, Action refreshConfiguration, bool serviceUpgrade) : this(manager, serverType, collDiagnostics)
        {
            _killTask = killTask;
            _serviceUpgrade = serviceUpgrade;
            _setWatching = setWatching;
            _revitVersion = revitVersion;
            _refreshConfiguration = refreshConfiguration;
        }

        /// <summary>
        /// Timer method for controlling the upgrade process for cases when the service 
        ///   can't process until no tasks are running.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _runUpgradeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (isTaskServerRunning())
            {
                _log.DebugFormat("Still waiting because task server running.{0}/{1} minutes since start.", Math.Truncate(_stopwatch.Elapsed.TotalMinutes), "30");
                if (_stopwatch.Elapsed.TotalMinutes > 30)
                {
                    _runUpgradeTimer.Enabled = false;
                    _log.Info("Task Server upgrade has been waiting over 30 minutes for tasks to finish.  Cancelling!");
                    SendStatus("Error");
                    _setWatching(true);
                }
                else
                {
                    _log.Info("Task Server upgrade is queued and waiting on tasks to finish. " +
                        string.Format("{0}", Math.Floor(_stopwatch.Elapsed.TotalMinutes)) + " minutes elapsed.");
                    SendStatus("Pending");
                }
            }
            else
            {
                LaunchUpgrade s = new LaunchUpgrade(_serviceUpgrade);
                if (s.Service)
                {
                    _log.Info("Sending upgrade command to Updater Service.");
                }
                else
                {
                    _log.Info("Launching upgrade.");
                }
                if (!s.Upgrade())
                {
                    _log.Info("Launching upgrade failed.");
                    SendStatus("Error");
                    _setWatching?.Invoke(true);
                }
                else
                {
                    _log.Info("Launching upgrade in progress.");
                    SendStatus("In Progress");
                }
                _runUpgradeTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Call out to the host to send the status update for the task server.
        /// </summary>
        /// <param name="status">The status to send to the host.</param>
        internal void SendStatus(string status)
        {
            try
            {
                if (_manager is ILocalStatusTaskManager localStatusManager)
                {
                    localStatusManager.UpdateTaskServerStatus(status);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error sending version info to Clarity Host.", ex);
            }
        }

        /// <summary>
        /// Method to verify whether the task server is in the middle of processing 
        ///   tasks or not.  This can be used to verify the use of the host without
        ///   worrying about it jumping in the middle of the tasks.
        /// </summary>
        /// <returns></returns>
        bool isTaskServerRunning()
        {
            IList<DistributedTasks.Task> tasklist = _manager.RetrieveMyTasks(true);

            if (tasklist != null && tasklist.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Entry function call back to kill a specific task.
        /// </summary>
        /// <param name="taskId">Id of the task to kill (or set to cancelled with clarity version)</param>
        /// <param name="procId">Process Id associated with the task to kill, if found.</param>
        /// <returns></returns>
        public bool KillTask(int taskId, int procId)
        {
            if (_killTask != null)
            {
                _killTask(taskId);
                return true;
            }

            return true;
        }

        /// <summary>
        /// Entry function call back to run the update for the task server service.
        /// This will send the call to the onsite updater in the service, if not
        /// already in the process of updating.
        /// </summary>
        /// <param name="serverProcessor">Specific server/processor combination to make sure
        /// that the update is meant to run for this task server.</param>
        /// <returns></returns>
        public bool RunUpdate(string serverProcessor)
        {
            string[] sp = serverProcessor.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Do not send the upgrade command for the service if it only applies to a specific processor server.
            if (sp.Length>1 && sp[1].ToUpper()!=PROCESSORNAME.ToUpper() && sp[1].ToUpper() != PROCESSORNAMECLOUD.ToUpper())
            {
                _log.Debug("Update Task was not sent to my processor. Skipping!");
                return false;
            }

            if (_runUpgradeTimer.Enabled)
            {
                _log.Info("Upgrade is already in process.");
                return true;
            }

            string reasonForCancel = "";
            if (!LaunchUpgrade.CanUpgrade(_serviceUpgrade, out reasonForCancel))
            {
                _log.Info("Upgrade message sent from host but he current application can not run upgrades.  Reason: " + reasonForCancel);
                return false;
            }

            if (_setWatching != null)
            {
                _log.Info("Pausing Task Claims for upgrade");
                _setWatching(false);
            }
            _log.Info("Initiating Task Server Upgrade Process.");

            _stopwatch.Restart();
            _runUpgradeTimer.Start();
            _runUpgradeTimer_Elapsed(null, null);
            return true;
        }

        /// <summary>
        /// Entry function call from callback into the service to send diagnostics back to the Customer Experience
        ///   team for a specific support case or injest.
        /// </summary>
        /// <param name="taskId">Task in question from the client for the diagnostics required, and to lookup
        ///   the information about log files (and child tasks for composite operations).</param>
        /// <param name="emailFrom">Email from the requesting user wanting to send the information.</param>
        /// <param name="emailTo">Email to send to.</param>
        /// <param name="caseNo">Case number associated with the support case.</param>
        /// <param name="msg">Message from the client.</param>
        /// <param name="firstName">First Name</param>
        /// <param name="lastName">Last Name</param>
        /// <returns></returns>
        public bool SendDiagnosticsSupport(int taskId, string emailFrom, string emailTo, string caseNo, string msg, string firstName, string lastName)
        {
            if (_collectDiagnostics == null) throw new NullReferenceException("Unable to send Diagnostics, no diagnostics class");
            _log.Info(string.Format("Send Diagnostics Detailed - Clarity " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, new object[0]));

            DistributedTasks.Task task = _manager.GetTaskStatusDetailed(taskId);

            if (task == null)
            {
                _log.Info(string.Format("Unable to find diagnostic task id {0} on the host {1}", taskId, _manager.CentralServer));
                return false;
            }

            string server = task.Processor.Split(new char[] { '\\' }).First();
            string processor = task.Processor.Split(new char[] { '\\' }).Last();

            if (string.Compare(server, _manager.ServerName, true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this server {1}. ", taskId, _manager.ServerName));
                return false;
            }
            else if (string.Compare(processor, _processorType.ToString(), true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this processor {1}. ", taskId, PROCESSORNAME));
                return false;
            }
            else if (!string.IsNullOrEmpty(_revitVersion) && task.ProjectSystem != _revitVersion)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this processor version {1}. ", taskId, _revitVersion));
                return false;
            }

            string diagnosticsText = string.Empty;

            Dictionary<string, string> diagnosticsDetails = null;

            IList<string> logFilenames = null;

            _log.Info("Finding logs for " + task.ToString());

            LogCollector collect = new LogCollector(delegate (string m, bool b)
            {
                _log.Info(m);
            });
            collect.AddCollector(new CollectTaskTrayAndWindows());
            collect.AddCollector(new CollectJournal(task.LogFileName, true));
            collect.AddCollector(new CollectSelectProjects(-1));
            if (task.TypeName.ToLower().Contains("autocad") || task.TypeName.ToLower().Contains("civil"))
            {
                _log.Info("Collect AutoCAD metrics");
                collect.AddCollector(new CollectAcad());
            }
            else if (task.TypeName.ToLower().Contains("navis"))
            {
                _log.Info("Collect NavisWorks metrics");
                collect.AddCollector(new CollectNavisworks());
            }

            logFilenames = collect.CollectLogs(task.Id);

            if (logFilenames == null) _log.Info("Send Diagnostics, no files!");
            else _log.Info(string.Format("Send Diagnostics, {0} files", logFilenames.Count));

            List<DistributedTasks.Task> childTasks = null;
            if (task.ChildTasks != null && task.ChildTasks.Count > 0)
            {
                childTasks = new List<DistributedTasks.Task>();
                foreach (int childId in task.ChildTasks)
                {
                    try
                    {
                        DistributedTasks.Task child = _manager.GetTaskStatusDetailed(childId);
                        if (child != null)
                        {
                            childTasks.Add(child);
                            IList<string> childfiles = collect.CollectLogs(child.Id);
                            foreach (var myfile in childfiles)
                            {
                                if (!logFilenames.Contains(myfile)) logFilenames.Add(myfile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Unable to retrieve child " + childId + " of task " + taskId, ex);
                    }
                }
            }


            /// Get the Post Action for the Parent task if this is a Composite Task.
            DistributedTasks.TaskPostAction post = _manager.GetTaskPostAction(task.Id);
            if (post != null)
            {
                _collectDiagnostics.SetPostTaskActions(post);
            }

            _collectDiagnostics.SetTask(task, childTasks);

            _collectDiagnostics.RequestingUser = emailFrom;
            _collectDiagnostics.DeliverToEmail = emailTo;

            _collectDiagnostics.CollectDiagnosticInfo(out diagnosticsDetails, out diagnosticsText);

            diagnosticsDetails.Add("AuthorizationCode", DalviVia.LicenseHelper.AuthorizationCode);

            CERController.SendDiagnostics(emailFrom, emailTo, caseNo, msg, diagnosticsDetails, diagnosticsText, logFilenames, firstName, lastName);
            return true;
        }

        /// <summary>
        /// Entry function call from callback into the service to send diagnostics back to the customer for a 
        ///   specific task.
        /// </summary>
        /// <param name="taskId">Task in question from the client for the diagnostics required, and to lookup
        ///   the information about log files (and child tasks for composite operations).</param>
        /// <param name="emailFrom">Email from the requesting user wanting to send the information.</param>
        /// <param name="emailTo">Email to send to.</param>
        /// <param name="caseNo">Case number associated with the support case.</param>
        /// <param name="msg">Message from the client.</param>
        /// <returns></returns>
        public bool SendDiagnostics(int taskId, string emailFrom, string emailTo, string caseNo, string msg)
        {
            if (_collectDiagnostics == null) throw new NullReferenceException("Unable to send Diagnostics, no diagnostics class");
            _log.Info(string.Format("Send Diagnostics Detailed - Clarity "+Assembly.GetExecutingAssembly().GetName().Version, new object[0]));

            DistributedTasks.Task task = _manager.GetTaskStatusDetailed(taskId);

            if (task == null)
            {
                _log.Info(string.Format("Unable to find diagnostic task id {0} on the host {1}", taskId, _manager.CentralServer));
                return false;
            }

            string server = task.Processor.Split(new char[] {'\\'}).First();
            string processor = task.Processor.Split(new char[] {'\\'}).Last();

            if (string.Compare(server, _manager.ServerName, true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this server {1}. ", taskId, _manager.ServerName));
                return false;
            }
            else if (string.Compare(processor, _processorType.ToString(), true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this processor {1}. ", taskId, PROCESSORNAME));
                return false;
            }
            else if (!string.IsNullOrEmpty(_revitVersion) && task.ProjectSystem != _revitVersion)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this processor version {1}. ", taskId, _revitVersion));
                return false;
            }

            string diagnosticsText = string.Empty;

            Dictionary<string, string> diagnosticsDetails = null;

            IList<string> logFilenames = null;

            _log.Info("Finding logs for " + task.ToString());

            LogCollector collect = new LogCollector(null); // No Action because selectprojects won't show up in logs.
            collect.AddCollector(new CollectTaskTrayAndWindows());
            collect.AddCollector(new CollectSelectProjects(-1));
            collect.AddCollector(new CollectJournal(task.LogFileName, true));
            if (task.TypeName.ToLower().Contains("autocad"))
            {
                collect.AddCollector(new CollectAcad());
            }
            else if (task.TypeName.ToLower().Contains("navis"))
            {
                collect.AddCollector(new CollectNavisworks());
            }
            logFilenames = collect.CollectLogs(task.Id);

            if (logFilenames == null) _log.Info("Send Diagnostics, no files!");
            else _log.Info(string.Format("Send Diagnostics, {0} files", logFilenames.Count));

            List<DistributedTasks.Task> childTasks = null;
            if (task.ChildTasks != null && task.ChildTasks.Count > 0)
            {
                childTasks = new List<DistributedTasks.Task>();
                foreach (int childid in task.ChildTasks)
                {
                    try
                    {
                        DistributedTasks.Task child = _manager.GetTaskStatusDetailed(childid);
                        if (child != null)
                        {
                            childTasks.Add(child);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Unable to retrieve child "+childid+" of task " + taskId, ex);
                    }
                }
            }

            /// Get the Post Action for the Parent task if this is a Composite Task.
            DistributedTasks.TaskPostAction post = _manager.GetTaskPostAction(task.Id);
            if (post != null)
            {
                _collectDiagnostics.SetPostTaskActions(post);
            }
            _collectDiagnostics.SetTask(task, childTasks);

            _collectDiagnostics.RequestingUser = emailFrom;
            _collectDiagnostics.DeliverToEmail = emailTo;

            _collectDiagnostics.CollectDiagnosticInfo(out diagnosticsDetails, out diagnosticsText);

            CERController.SendDiagnostics(emailFrom, emailTo, caseNo, msg, diagnosticsDetails, diagnosticsText, logFilenames);
            return true;
        }

        /// <inheritdoc />
        public bool GlobalConfigurationChange()
        {
            if (_refreshConfiguration != null)
            {
                _refreshConfiguration();
            }
            return true;
        }

        /// <inheritdoc />
        public void InitialHello(string host)
        {
            _log.Info("Messaging Connection Initial Hello to " + host + " = SUCCESS.");
        }
    }
}
