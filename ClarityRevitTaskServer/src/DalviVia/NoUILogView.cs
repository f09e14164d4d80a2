/*
 * Stands in for a log view when there is no window: every message goes to a log4net logger.
 * WriteLine also passes the message, prefixed, to the application's WriteJournalComment when an
 * application was given. The show, hide, pulse, disable and title requests only write a log entry.
 */
using log4net;

namespace DalviVia
{
    class NoUILogView : ILogView
    {
        RevitApplication _app;
        /// <summary>
        /// A single logger is shared by all instances and named after the declaring type.
        /// </summary>
        static ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        internal NoUILogView(RevitApplication app)
        {
            _app = app;
        }

        public void WriteLine(string msg)
        {

            Log.Info(msg);
            // A null application is allowed, and then messages reach only the log4net logger.
            if (_app != null)
            {
                _app.WriteJournalComment("TASKSERVER: " + msg, true);
            }


        }

        public void Hide()
        {
            Log.Debug("Requested HIDE of Log");
        }

        public void Pulse()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Requested Pulse of Log");
            }
        }

        public void Disable()
        {
            Log.Warn("Requested Disabling of Log View");
        }

        public void Show()
        {
            Log.Debug("Requested SHOW of Log View");

        }

        public void SetTitle(string msg)
        {
            Log.Info("Requested Set Title to: " + msg);
        }
    }
}
