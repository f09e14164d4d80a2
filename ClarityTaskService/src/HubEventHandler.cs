/*
 * Answers the messages a task hub sends to this tray host: kill requests, update and
 * configuration-change notices, diagnostics requests and the initial hello. Before acting, each
 * kill, update or diagnostics request is checked against this machine and processor, using
 * PROCESSORNAME and, for kills, the Revit instance manager's own process list. A mismatch returns
 * false instead of acting. Update and configuration notices are forwarded as events to whatever
 * has subscribed. Diagnostics gather log files through LogCollector and task, child task and
 * post-action details through CollectDiagnostics, then hand everything to CERController, with the
 * collaborators from the constructor shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.ProcessUtils;
using static Clarity.SysUtils.ProgramDataUtils;
using log4net;
using System.IO;
using DalviVia;
using Clarity.DistributedTasks.Interfaces;

namespace ClarityTaskService
{
    class HubEventHandler : IHubEventHandler
    {
        // Events
        public event Action RunUpdateAction;
        public event Action ConfigurationUpdateAction;

        // Members
        CollectDiagnostics _collDiagnostics;
        RevitInstanceManager _revitInstanceManager;
        HostController _hostController;

        /// <summary>
        /// Holds the enum member's name as text, here "ClarityRevitTaskServer", and is compared
        /// case-insensitively with the processor part of incoming names in RunUpdate and in both
        /// diagnostics methods.
        /// </summary>
        private readonly string PROCESSORNAME = TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer.ToString();

        /// <summary>
        /// Stores the collaborators without checking them: a null instance manager surfaces in
        /// KillTask and a null diagnostics collector in the two diagnostics methods, both as
        /// NullReferenceException, while the host controller is used unchecked.
        /// </summary>
        public HubEventHandler(RevitInstanceManager _rIM, HostController hostController, CollectDiagnostics cd)
        {
            _revitInstanceManager = _rIM;
            _hostController = hostController;
            _collDiagnostics = cd;
        }

        public bool KillTask(int taskId, int procId)
        {
            // A null manager is thrown as an error rather than answered with false, so the caller
            // sees the failure instead of a plain refusal.
            if (_revitInstanceManager != null)
            {
                // Constraint - need to make sure the kill task messages are valid for THESE revit processes
                if (!_revitInstanceManager.IsThisOurRevitProcess(procId))
                {
                    _log.Debug(string.Format("Kill Task {0} was not sent to one of our revit processes {1}.", taskId, procId));
                    return false;
                }

                // True only reports that the request was handed on; nothing from FindTaskAndKill
                // is checked here.
                _revitInstanceManager.FindTaskAndKill(procId, taskId, _hostController);
                return true;
            }
            else
            {
                _log.Debug("No Revit instances.");
                throw new NullReferenceException("Revit instance manager is null");
            }
        }

        public bool RunUpdate(string serverProcName)
        {
            // Splits on either slash and drops empty pieces, so "HOST01\ClarityRevitTaskServer"
            // and "/HOST01/ClarityRevitTaskServer" both give the pieces HOST01 and
            // ClarityRevitTaskServer.
            string[] sep = serverProcName.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            // Only the second piece is compared, ignoring case; a name with a single piece such as
            // "HOST01" passes, and the server piece is never compared.
            if (sep.Length > 1 && sep[1].ToUpper() != PROCESSORNAME.ToUpper())
            {
                _log.Debug("Update Task was not sent to my processor. Skipping!");
                return false;
            }

            // Copying the event to a local first means a subscriber removed between the null test
            // and the call cannot turn the call into a null invocation.
            Action handler = RunUpdateAction;

            if (handler != null) { handler(); }
            else
            {
                _log.Info("No entity is listening to the start update event!");
            }
            // Returns true once the name matched, whether or not anyone was listening.
            return true;
        }

        // There are two different methods for supplying SendDiagnostics 
        // one contains first/last name other doesnt - need this added step 
        // for backward compat.

        public bool SendDiagnosticsSupport(int taskId, string emailFrom, string emailTo, string caseNo, string msg,
            string firstName, string lastName)
        {
            // Same flow as SendDiagnostics below, but without the selected-projects collector, and
            // it passes the requester's first and last name on to CERController.
            if (_collDiagnostics == null)
                throw new NullReferenceException("Unable to send Diagnostics, no diagnostics class");

            _log.Info(String.Format("Send Diagnostics Detailed - Clarity " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));

            // Check if the task is hosted on this processor
            Clarity.DistributedTasks.Task t = _hostController.GetTaskStatusDetailed(taskId);
            if (t == null)
            {
                _log.Debug(string.Format("Unable to find diagnostic task id {0} on the host {1}", taskId, _hostController.Name));
                return false;
            }

            // Processor is expected as "server\processor"; without a backslash both pieces equal
            // the whole string, so that one name must then match both the machine name and
            // PROCESSORNAME.
            string server = t.Processor.Split('\\').First();
            string proc = t.Processor.Split('\\').Last();

            // The third argument true makes the comparison ignore case.
            if (string.Compare(server, _hostController.GetMachineName(), true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this server {1}. ",
                    taskId, _hostController.Name));
                return false;
            }

            if (string.Compare(proc, PROCESSORNAME, true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this processor {1}. ",
                    taskId, PROCESSORNAME));
                return false;
            }

            string msgBody = string.Empty;
            Dictionary<string, string> taskDetails = null;

            // Collect Logs
            LogCollector logCollector = new LogCollector(
                (m, b) =>
                {
                    // Collector messages go to this log at Info level; the second callback
                    // argument is ignored.
                    _log.Info(m);
                });

            logCollector.AddCollector(new CollectTaskTrayAndWindows());
            logCollector.AddCollector(new CollectJournal(t.LogFileName, false));
            logCollector.AddCollector(new CollectRevit());

            // Files gathered by the collectors added above for this task id; the list may be null,
            // which is logged and passed on to CERController as is.
            IList<string> attachedFiles = logCollector.CollectLogs(t.Id);

            if (attachedFiles == null)
                _log.Info("Send Diagnostics, no files!");
            else
                _log.Info(string.Format("Send Diagnostics, {0} files", attachedFiles.Count));
            

            /**
             * Retrieve task execution details
             */

            // 2. Gather the child tasks
            List<Clarity.DistributedTasks.Task> childTasks = null;
            // childTasks stays null when the task has no children, and SetTask then receives that
            // null.
            if (t.ChildTasks != null && t.ChildTasks.Count > 0)
            {
                childTasks = new List<Clarity.DistributedTasks.Task>();
                foreach (int childTaskId in t.ChildTasks)
                {
                    // Each child is fetched on its own, so a failing lookup is logged and skipped
                    // rather than stopping the whole report; children that come back null are
                    // dropped without a log line.
                    try
                    {
                        Clarity.DistributedTasks.Task childTask = _hostController.GetTaskStatusDetailed(childTaskId);
                        if (childTask != null)
                            childTasks.Add(childTask);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Unable to retrieve child " + childTaskId + " of task " + taskId, ex);
                    }
                }
            }

            // 3. Check if there were any taskPostActions
            TaskPostAction taskPostAction = _hostController.GetTaskPostAction(t.Id);
            // Post actions are set on the collector only when the host has one for this task.
            if (taskPostAction != null)
                _collDiagnostics.SetPostTaskActions(taskPostAction);

            // 4. Set the task
            _collDiagnostics.SetTask(t, childTasks);

            // 5. Add CER specific data (emailFrom/To as its stored there instead)
            _collDiagnostics.RequestingUser = emailFrom;
            _collDiagnostics.DeliverToEmail = emailTo;
            // Must run after SetTask and the two e-mail properties, since it builds taskDetails
            // and msgBody from them; the following steps rely on taskDetails being non-null
            // afterwards.
            _collDiagnostics.CollectDiagnosticInfo(out taskDetails, out msgBody);

            // 6. add Revit Dump flag
            taskDetails["Revit Dump Exists?"] = dumpExists(t.LogFileName).ToString();

            // 7. Add available authorization code
            taskDetails.Add("AuthorizationCode", DalviVia.LicenseHelper.AuthorizationCode);

            // Send to CER
            CERController.SendDiagnostics(emailFrom, emailTo, caseNo, msg, taskDetails, msgBody, attachedFiles, firstName, lastName);

            return true;
        }


        /// <summary>
        /// GetCurrentMethod().DeclaringType inside a static initializer yields HubEventHandler, so
        /// log lines carry this class name.
        /// </summary>
        private readonly static ILog _log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Matches SendDiagnosticsSupport step for step, but also adds the selected-projects
        /// collector and passes no names to CERController.
        /// </summary>
        public bool SendDiagnostics(int taskId, string emailFrom, string emailTo, string caseNo, string msg)
        {
            if (_collDiagnostics == null)
                throw new NullReferenceException("Unable to send Diagnostics, no diagnostics class");

            _log.Info(String.Format("Send Diagnostics Detailed - Clarity " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version));

            // Check if the task is hosted on this processor
            Clarity.DistributedTasks.Task t = _hostController.GetTaskStatusDetailed(taskId);
            if (t == null)
            {
                _log.Debug(string.Format("Unable to find diagnostic task id {0} on the host {1}", taskId, _hostController.Name));
                return false;
            }

            string server = t.Processor.Split('\\').First();
            string proc = t.Processor.Split('\\').Last();

            if (string.Compare(server, _hostController.GetMachineName(), true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this server {1}. ",
                    taskId, _hostController.Name));
                return false;
            }

            if (string.Compare(proc, PROCESSORNAME, true) != 0)
            {
                _log.Debug(string.Format("No diagnostic information for task {0} as it is not processed on this processor {1}. ",
                    taskId, PROCESSORNAME));
                return false;
            }

            string msgBody = string.Empty;
            Dictionary<string, string> taskDetails = null;

            // Collect Logs
            LogCollector logCollector = new LogCollector(
                (m, b) =>
                {
                    _log.Info(m);
                });

            logCollector.AddCollector(new CollectTaskTrayAndWindows());
            logCollector.AddCollector(new CollectJournal(t.LogFileName, false));
            logCollector.AddCollector(new CollectRevit());
            logCollector.AddCollector(new CollectSelectProjects());

            IList<string> attachedFiles = logCollector.CollectLogs(t.Id);

            if (attachedFiles == null)
                _log.Info("Send Diagnostics, no files!");
            else
                _log.Info(string.Format("Send Diagnostics, {0} files", attachedFiles.Count));

            // The result is discarded here, so the call only writes its NOTE log line; the check
            // runs again for the task details below.
            dumpExists(t.LogFileName);

            /**
             * Retrieve task execution details
             */

            // 2. Gather the child tasks
            List <Clarity.DistributedTasks.Task> childTasks = null;
            if (t.ChildTasks != null && t.ChildTasks.Count > 0)
            {
                childTasks = new List<Clarity.DistributedTasks.Task>();
                foreach (int childTaskId in t.ChildTasks)
                {
                    try
                    {
                        Clarity.DistributedTasks.Task childTask = _hostController.GetTaskStatusDetailed(childTaskId);
                        if (childTask != null)
                            childTasks.Add(childTask);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Unable to retrieve child " + childTaskId + " of task " + taskId, ex);
                    }
                }
            }

            // 3. Check if there were any taskPostActions
            TaskPostAction taskPostAction = _hostController.GetTaskPostAction(t.Id);
            if (taskPostAction != null)
                _collDiagnostics.SetPostTaskActions(taskPostAction);

            // 4. Set the task
            _collDiagnostics.SetTask(t, childTasks);

            // 5. Add CER specific data (emailFrom/To as its stored there instead)
            _collDiagnostics.RequestingUser = emailFrom;
            _collDiagnostics.DeliverToEmail = emailTo;
            _collDiagnostics.CollectDiagnosticInfo(out taskDetails,out msgBody);

            // 6. add Revit Dump flag
            taskDetails["Revit Dump Exists?"] = dumpExists(t.LogFileName).ToString();

            // 7. Add available authorization code
            taskDetails.Add("AuthorizationCode", DalviVia.LicenseHelper.AuthorizationCode);

            // Send to CER
            CERController.SendDiagnostics(emailFrom, emailTo, caseNo, msg, taskDetails, msgBody, attachedFiles);

            return true;
        }

        /// <summary>
        /// Forwards the notice to ConfigurationUpdateAction subscribers and returns true even when
        /// none is attached.
        /// </summary>
        public bool GlobalConfigurationChange()
        {
            Action handler = ConfigurationUpdateAction;

            if (handler != null) { handler(); }
            else
            {
                _log.Info("No entity is listening to the update configuration event!");
            }
            return true;
        }

        /// <summary>
        /// Looks for a .dmp file beside a journal by matching the first 13 characters of the
        /// journal's file name. For C:\J\journal.0039.txt the stub is "JOURNAL.0039.", so
        /// C:\J\journal.0039.dmp matches while journal.0040.dmp does not.
        /// </summary>
        private bool dumpExists(string journal)
        {
            if (string.IsNullOrEmpty(journal))
                return false;

            // The file must exist, end in .txt ignoring case and have a full path longer than 13
            // characters; any other input falls through to false.
            if (File.Exists(journal) && journal.ToUpper().EndsWith(".TXT") && journal.Length > 13)
            {
                // Check for a dump file in the dir
                string[] dumps = Directory.GetFiles(Path.GetDirectoryName(journal), "*.dmp");

                string first = Path.GetFileName(journal);

                // chop off last instance of .0000.txt
                // journal.0039.txt
                if (first.Length > 13)
                {
                    string firstStub = first.Substring(0, 13).ToUpper();
                    foreach (string d in dumps)
                    {
                        // Compares against the whole upper-cased path, so the stub may match
                        // anywhere in it, and the first hit ends the search.
                        if (d.ToUpper().Contains(firstStub))
                        {
                            _log.Info("NOTE: journal dump file found: " + d);
                            return true;
                        }
                    }
                }
            }
            _log.Info("NOTE: NO journal dump file found for " + journal );
            return false;
        }

        /// <summary>
        /// Only logs the successful connection; no state changes.
        /// </summary>
        public void InitialHello(string host)
        {
            _log.Info("Messaging Connection Initial Hello to " + host + " = SUCCESS.");
        }
    }
}
