using System;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using log4net;

namespace DalviVia
{
    /// <summary>
    /// The log of a task run in the modeller: every line goes to the task server's log and the journal; lines
    /// marked visible also go to the task's log on the central server, as they happen when real-time task logs are on.
    /// </summary>
    internal class TaskLogger : Telsavia.PluginAPI.ITaskLogger
    {
        private readonly RevitApplication _app;
        private readonly ITaskManager _manager;
        private readonly ILog _log;
        private readonly bool _realTimeLogs;

        public TaskLogger(RevitApplication app, ITaskManager manager, ILog log, bool realTimeLogs)
        {
            _app = app;
            _manager = manager;
            _log = log;
            _realTimeLogs = realTimeLogs;
        }

        public string Prefix { get; set; } = "";

        public bool supportsQATests => false;

        public int Id { get; set; } = -1;

        /// <summary>
        /// Sends one line to the log of a task on the central server.
        /// </summary>
        internal static void LogToHostAsTask(int taskId, ITaskManager manager, string message)
        {
            manager?.SendTaskLog(taskId, new TaskEventLogEntry { Message = message, TimeStamp = DateTime.Now }, true);
        }

        public void Log(string message, bool visible = false)
        {
            var line = format(message);
            _log?.Info(line);
            _app?.WriteJournalComment(line, true);
            if (visible && _realTimeLogs && Id != -1)
            {
                try
                {
                    LogToHostAsTask(Id, _manager, message);
                }
                catch (Exception ex)
                {
                    _log?.Info("Unable to send the task log line to the server for task " + Id + ": " + ex.Message);
                }
            }
        }

        public void LogToQATests(string message)
        {
        }

        public void LogWithTimeStamp(string message, bool visible)
        {
            Log(message + " : " + DateTime.Now.ToLongTimeString(), visible);
        }

        public void LogException(string message, Exception ex)
        {
            Log(message + ". Details: " + (ex?.Message ?? "UNKNOWN"), true);
            if (ex != null)
            {
                _log?.Info("EXCEPTION: " + ex.GetType().Name + " " + ex.StackTrace);
            }
        }

        private string format(string message)
        {
            var prefix = string.IsNullOrEmpty(Prefix) ? "" : Prefix + ": ";
            return Id == -1 ? "==> " + prefix + message : "==>Clarity Task " + Id + ": " + prefix + message;
        }
    }
}
