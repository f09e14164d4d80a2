/*
 * Writes a task's messages to the local log4net log and, when real-time logging is on, also sends
 * them to the host through the task manager. Each host send runs on its own background task so
 * callers never wait on the network. Visible messages and every exception report go to the host,
 * and all of them go to the local log with a prefix built from the task id. Host sends need Id set
 * to a real task id, because -1 is skipped and only noted locally. A registry switch read at
 * construction turns on extra QA-test messages, which go to the host only.
 */
using Clarity.DistributedTasks.Proxies;
using log4net;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;

namespace Clarity.TaskServerWinService
{
    // Logs to host (telsavia server) and a log file on the server
    internal class TaskLogger : Telsavia.PluginAPI.ITaskLogger
    {
        private Clarity.DistributedTasks.Interfaces.ITaskManager _manager;
        private bool _realTimeLogs = false;
        private log4net.ILog _log;
        /// <summary>
        /// Starts at 0, so until Id is assigned, messages are formatted and sent as task 0; -1 is
        /// the value that both getFormattedMessage and LogToHost treat as no task.
        /// </summary>
        private int _id;
        public string Prefix { get { return _prefixForLog; } set { _prefixForLog = value; } }
        public int Id { get { return _id; } set { _id = value; } }

        private string _prefixForLog = "";
        private readonly bool _supportsQATests = false;
        public bool supportsQATests
        {
            get { return _supportsQATests; }
        }


        public static class QATestTaskLoggerHelper
        {
            public static string QATestMsgPrefix = @"QATESTMSG:";
            /// <summary>
            /// Reads the Enabled value of the QA testing key under HKLM\SOFTWARE. A missing key or
            /// value, denied access, or a value Convert.ToBoolean cannot parse (which throws and is
            /// swallowed) all leave the result false. For example, a DWORD 1 gives true, and the
            /// string "yes" gives false.
            /// </summary>
            public static bool initSupportsQATests()
            {
                bool isEnabled = false;
                try
                {
                    using (RegistryKey ClarityQATestingKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ClarityQATesting"))
                    if (ClarityQATestingKey != null)
                    {
                        var value = ClarityQATestingKey.GetValue("Enabled");
                        if (value != null)
                            isEnabled = Convert.ToBoolean(value);
                    }
                }
                catch
                {
                }
                return isEnabled;
            }
        }

        public TaskLogger(Clarity.DistributedTasks.Interfaces.ITaskManager manager, log4net.ILog log, bool realTimeLogs)
        {
            this._manager = manager;
            _realTimeLogs = realTimeLogs;
            _log = log;
            // Set here, so by default getFormattedMessage takes its prefix branch; assigning an
            // empty Prefix switches it to the fixed task label.
            _prefixForLog = "CLARITYCLOUD:";
            _supportsQATests = QATestTaskLoggerHelper.initSupportsQATests();
        }

        /// <summary>
        /// QA messages skip the local log entirely, and they still reach the host only when
        /// real-time logging is on and Id is valid.
        /// </summary>
        public void LogToQATests(string message)
        {
            if (!supportsQATests)
                return;
            string msg = QATestTaskLoggerHelper.QATestMsgPrefix + message;
            // The prefixed text is built before Task.Run so the background task captures the final
            // string.
            Task.Run(() => LogToHost(msg));
        }

        public void Log(string message, bool visible)
        {
            if (visible)
            {
                // Each send is a separate fire-and-forget task, so several host messages from one
                // caller are not guaranteed to arrive in the order they were logged.
                Task.Run(() => LogToHost(message)); //never block
            }

            _log.Info(getFormattedMessage(message));

        }
        public void LogException(string message, System.Exception ex)
        {
            // Unlike Log, an exception is always offered to the host; a null exception sends the
            // text UNKNOWN as its details.
            Task.Run(() => LogToHost(String.Format("{0}.  Details: {1}", message, ex != null ? ex.Message : "UNKNOWN")));


            _log.Info(getFormattedMessage(message));
            if (ex != null)
            {
                _log.Info("EXCEPTION: " + message);
                _log.Info("EXCEPTION TYPE: " + ex.GetType().Name);
                // Flatten unwraps nested aggregates, so every leaf exception gets its own numbered
                // line, counting from 1.
                if (ex is AggregateException)
                {
                    _log.Info("AGGREGATE EXCEPTION MESSAGE:  " + ex.Message);
                    int i = 0;
                    foreach (var e in (ex as AggregateException).Flatten().InnerExceptions)
                    {
                        _log.Info(string.Format("Inner Exception #{0}: {1} : {2}", ++i, e.GetType().Name, e.Message));
                    }
                }
                else
                {
                    _log.Info("EXCEPTION MESSAGE: " + ex.Message);
                }
                _log.Info("EXCEPTION TRACE: " + ex.StackTrace);
            }
            else
            {
                _log.Info("EXCEPTION: UNKNOWN");
            }
        }

        // Ex: " ==> Running command: dfsfs"
        public void LogWithTimeStamp(string message, bool visible)
        {
            if (visible)
            {
                Task.Run(() => LogToHost(message));
            }

            // logging to file
            _log.Info(getFormattedMessage(message) + " : " + DateTime.Now.ToLongTimeString());

        }

        private string getFormattedMessage(string message)
        {
            // With Id 42, prefix X and message Done, the result is "==>42 X: Done"; with an empty
            // prefix the fixed task label is used instead; with Id -1 the id is dropped, giving
            // "==> X: Done".
            if (_id != -1)
            {
                var logMsg = "==>Clarity Task:" + _id.ToString() + " " + message;
                if (!String.IsNullOrEmpty(_prefixForLog))
                {
                    logMsg = "==>" + _id.ToString() + " " + _prefixForLog + ": " + message;
                }
                return logMsg;
            }
            var smsg = "".ToString();
            {
                smsg = "==>Clarity Task: " + message;
                if (!String.IsNullOrEmpty(_prefixForLog))
                {
                    smsg = "==> " + _prefixForLog + ": " + message;
                }
            }
            return smsg;
        }
        private bool LogToHost(string msg)
        {
            // The bool result is discarded by every caller, which runs this through Task.Run.
            if (!_realTimeLogs)
                return false;
            if (Id == -1)
            {
                _log.Info("Unable to send log info to server without a valid task id");
                return false;
            }

            var entry = new Clarity.DistributedTasks.Proxies.TaskEventLogEntry { TimeStamp = DateTime.Now, Message = msg };

            try
            {
                // A send failure is only written locally, so a host outage never faults the caller
                // or the background task.
                _manager.SendTaskLog(Id,  entry, true);
            }
            catch (Exception ex)
            {
                _log.Info("Exception sending task log info to server for task: " + Id.ToString() + ": " + ex.GetType().Name + ": " + ex.Message);
            }
            return true;
        }
    }
}
