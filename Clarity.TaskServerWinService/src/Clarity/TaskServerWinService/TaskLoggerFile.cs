/*
 * A task logger that appends every message to a local file and forwards selected messages to the
 * task manager as task event log entries. Sends to the host run on the thread pool and are not
 * awaited, so a slow or failing server does not hold up the caller; host errors are written to the
 * file. Each file line is built by getFormattedMessage from Id and Prefix, optionally after a
 * timestamp. Id must be set to the task's id before host logging works, and -1 marks a logger with
 * no task.
 */
using Clarity.DistributedTasks.Proxies;
using System;
using System.Threading.Tasks;
using System.IO;

namespace Clarity.TaskServerWinService
{
    // Logs to host (telsavia server) and a log file on the server
    internal class TaskLoggerFile : Telsavia.PluginAPI.ITaskLogger
    {

        private Clarity.DistributedTasks.Interfaces.ITaskManager _manager;
        private string _filename;
        private int _id;
        public string Prefix { get { return _prefixForLog; } set { _prefixForLog = value; } }
        /// <summary>
        /// Stays 0 until it is set. A value of -1 makes getFormattedMessage leave out the id and
        /// makes LogToHost refuse to send.
        /// </summary>
        public int Id { get { return _id; } set { _id = value; } }

        private string _prefixForLog = "";

        private readonly bool _supportsQATests = false;

        public bool supportsQATests
        {
            get
            {
                return _supportsQATests;
            }
        }

        private bool _addDateTime = false;

        public TaskLoggerFile(Clarity.DistributedTasks.Interfaces.ITaskManager manager, string fileName, bool addDateTime)
        {
            this._manager = manager;
            this._filename = fileName;
            _addDateTime = addDateTime;
            _prefixForLog = "CLARITYCLOUD:";
            // Fixed at construction; LogToQATests does nothing when this is false.
            _supportsQATests = TaskLogger.QATestTaskLoggerHelper.initSupportsQATests();
        }

        /// <summary>
        /// visible only controls the send to the host; the message is always written to the file.
        /// With timestamps enabled, the file write goes through LogWithTimeStamp with visible
        /// false, so the host does not receive the message twice.
        /// </summary>
        public void Log(string message, bool visible)
        {
            if (visible)
            {
                Task.Run(() => LogToHost(message)); //never block
            }
            if (_addDateTime)
                LogWithTimeStamp(message, false);
            else
                log(getFormattedMessage(message));
        }
        public void LogToQATests(string message)
        {
            if (!supportsQATests)
                return;
            Task<bool>.Run(() => LogToHost(TaskLogger.QATestTaskLoggerHelper.QATestMsgPrefix + message));
        }

        /// <summary>
        /// Always sends a one-line summary to the host, using UNKNOWN when ex is null. It then
        /// writes the message and the exception's type, message and stack trace to the file.
        /// </summary>
        public void LogException(string message, System.Exception ex)
        {

            Task.Run(() => LogToHost(String.Format("{0}.  Details: {1}", message, ex != null ? ex.Message : "UNKNOWN")));


            if (_addDateTime)
                LogWithTimeStamp(message, false);
            else
                log(getFormattedMessage(message));
            if (ex != null)
            {
                log("EXCEPTION: " + message);
                log("EXCEPTION TYPE: " + ex.GetType().Name);
                if (ex is AggregateException)
                {
                    log("AGGREGATE EXCEPTION MESSAGE: " + ex.Message);
                    int i = 0;
                    // Flatten unwraps nested AggregateExceptions so that every leaf exception gets
                    // its own line, numbered from 1.
                    foreach (var e in (ex as AggregateException).Flatten().InnerExceptions)
                    {
                        log(string.Format("Inner Exception #{0}: {1} : {2}", ++i, e.GetType().Name, e.Message));
                    }
                }
                else
                {
                    log("EXCEPTION MESSAGE: " + ex.Message);
                }
                log("EXCEPTION TRACE: " + ex.StackTrace);
            }
            else
            {
                log("EXCEPTION: UNKNOWN");
            }
        }

        // Ex: " ==> Running command: dfsfs"
        public void LogWithTimeStamp(string message, bool visible)
        {
            if (visible)
            {
                Task.Run(() => LogToHost(message));
            }

            // DateTime.Now.ToString uses the current culture's format, and a tab separates the
            // time from the message.
            log(DateTime.Now.ToString() + "\t" + getFormattedMessage(message));

        }

        /// <summary>
        /// Example: Id 42 with an empty prefix gives "==&gt;Clarity Task:42 Done", and with prefix
        /// P it gives "==&gt;42 P: Done". With Id -1 and prefix P the result is "==&gt; P: Done".
        /// </summary>
        private string getFormattedMessage(string message)
        {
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
        /// <summary>
        /// Returns false only when there is no task id. A failed send is logged to the file and
        /// still returns true.
        /// </summary>
        private bool LogToHost(string msg)
        {
            if (Id == -1)
            {
                log("Unable to send log info to server without a valid task id");
                return false;
            }

            var entry = new Clarity.DistributedTasks.Proxies.TaskEventLogEntry { TimeStamp = DateTime.Now, Message = msg };

            try
            {
                _manager.SendTaskLog(Id,  entry, true);
            }
            catch (Exception ex)
            {
                log("Exception sending task log info to server for task: " + Id.ToString() + ": " + ex.GetType().Name + ": " + ex.Message);
            }
            return true;
        }
        /// <summary>
        /// Opens the file, appends one line and closes it on each call, including calls from the
        /// background host sends. A missing filename throws. On an IOException, such as a file held
        /// by another writer, the line is dropped without notice.
        /// </summary>
        private void log(string msg)
        {
            if (String.IsNullOrEmpty(_filename))
                throw new ApplicationException("No Filename specified for logging!");
            try
            {
                using (StreamWriter w = File.AppendText(_filename))
                {
                    w.WriteLine(msg);
                }
            }
            catch (IOException)
            {
            }

        }
    }
}
