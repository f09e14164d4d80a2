/*
 * Implements ITaskLogger by writing to the console and the active AutoCAD editor. The constructor
 * chooses one of two modes. Web-hook mode adds a cloud progress line on the console for visible
 * messages, exceptions and timestamped messages. Real-time mode sends visible messages to an
 * ITaskManager through LogToHost, while Id is not -1. Hidden messages go only to the console and
 * the editor, and QA-test messages are always dropped.
 */
using System;
using System.Diagnostics;
using Telsavia.PluginAPI;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Clarity.DistributedTasks.Helpers;

namespace Clarity.ForgeTaskProcessor
{
    class TaskLogger : ITaskLogger
    {
        #region Private Data
        /// <summary>
        /// The three fields are set only by the constructors. _manager is non-null only in
        /// real-time mode.
        /// </summary>
        private bool _usesWebHooks;
        private bool _realTimeLogs;
        private ITaskManager _manager = null;

        #endregion

        #region Public Properties
        public string Prefix { get; set; }
        /// <summary>
        /// An Id of -1 stops LogToHost from sending anything. A new logger starts with Id 0, so
        /// sending goes ahead unless Id is set to -1.
        /// </summary>
        public int Id { get; set; }
        #endregion

        #region ITaskLogger Methods
        public bool supportsQATests
        {
            get { return false; }
        }
        #endregion

        #region Constructor
        public TaskLogger(bool usesWebHooks)
        {
            _usesWebHooks = usesWebHooks;
            _realTimeLogs = false;
        }
        /// <summary>
        /// Real-time mode turns web hooks off, so visible messages reach the host through the
        /// manager instead of as progress lines.
        /// </summary>
        public TaskLogger(ITaskManager mgr)
        {
            _usesWebHooks = false;
            _realTimeLogs = true;
            _manager = mgr;
        }
        #endregion

        #region Logging Methods
        public void Log(string message, bool visible)
        {
            // Hidden messages skip the host and the progress output entirely.
            if (!visible)
            {
                Console.WriteLine(message);
                Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\n" + message);

                return;
            }

            // Send this message to the host - to be prepended to log
            // This will either be just written to console in web hook mode, or 
            // it will send these log messages via real time logs mode
            LogToHost(message);


            System.Console.WriteLine("TOLOG: {0}", message);
            Editor ed2 = Application.DocumentManager.MdiActiveDocument.Editor;
            ed2.WriteMessage("\n" + message);

            // If required - send back the progress message
            if (_usesWebHooks)
            {
                // and send back a progress message
                System.Console.WriteLine(CloudLogging.FormatDACloudMessage("onProgress", "", -1, message, null, null));
            }

        }
        public void LogException(string message, Exception ex)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            System.Console.WriteLine("TOLOG: EXCEPTION: " + message + ": " + ex.GetType().Name + ": " + ex.Message);
            ed.WriteMessage("TOLOG: EXCEPTION: " + message + ": " + ex.GetType().Name + ": " + ex.Message);

            // If required - send back the progress message
            if (_usesWebHooks)
            {

                // The exception object goes to the formatter along with the message, while the
                // console lines above carry only its type name and text.
                System.Console.WriteLine(CloudLogging.FormatDACloudMessage("onProgress", "", -1, message, ex, null));
            }

            // Only one level of inner exception is reported, and deeper inner exceptions are not
            // printed.
            if (ex.InnerException != null)
            {
                ed.WriteMessage("=> Inner Exception: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                System.Console.WriteLine("=> Inner Exception: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
            }

            ed.WriteMessage("StackTrace: " + ex.StackTrace);
            System.Console.WriteLine("StackTrace: " + ex.StackTrace);
        }
        public void LogToQATests(string message)
        {
            // QA test messages are not supported by this logger
            if (!supportsQATests)
                return;

            // This line is unreachable while supportsQATests returns false.
            System.Console.WriteLine("$QATESTMSG:{message}");
        }

        private bool LogToHost(string msg)
        {
            if (!_realTimeLogs)
                return false;

            // Sending needs real-time mode, an Id other than -1, and a manager. Each guard returns
            // false without logging anything.
            if (Id == -1)
            {
                return false;
            }
            if (_manager == null)
            {
                return false;
            }
            TaskEventLogEntry entry = new TaskEventLogEntry() { TimeStamp = DateTime.Now, Message = msg };
            try
            {
                _manager.SendTaskLog(Id, entry, true);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("LOGTOHOST: {0} EX", ex.Message);
                // LogWithTimeStamp does not call LogToHost, so a failed send cannot trigger
                // another send.
                LogWithTimeStamp("Exception sending task log info to server for task: " + Id.ToString() + ": " + ex.GetType().Name + ": " + ex.Message, true);
            }
            // True means a send was attempted, even if it threw. Log ignores this result.
            return true;
        }


        /// <summary>
        /// The UTC time is read separately for each write, so the console, editor and progress
        /// lines can show slightly different times.
        /// </summary>
        public void LogWithTimeStamp(string message, bool visible)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            System.Console.WriteLine(DateTime.UtcNow.ToString() + ": " + message);
            ed.WriteMessage(DateTime.UtcNow.ToString() + ": " + message);


            // If required - send back the progress message
            if (_usesWebHooks)
            {
                // and send back a progress message
                System.Console.WriteLine(CloudLogging.FormatDACloudMessage("onProgress", "", -1, DateTime.UtcNow.ToString() + ": " + message, null, null));
            }

        }
        #endregion
    }
}
