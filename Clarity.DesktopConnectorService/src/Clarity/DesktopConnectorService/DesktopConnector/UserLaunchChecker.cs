using System;
using System.Collections.Generic;

namespace Clarity.DesktopConnectorService.DesktopConnector
{
    /// <summary>
    ///     The users for whom the Task Tray launched this process; only then does the desktop connector of that user
    ///     have to be the one running. The task plug-ins make their own managers in the same process, so the users
    ///     are kept for the whole process.
    /// </summary>
    internal class UserLaunchChecker
    {
        private static readonly HashSet<string> LaunchedUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly string _logDirectory;
        private readonly string _activeWindowsUserName;
        private readonly Action<string, bool> _log;

        public UserLaunchChecker(string logDirectory, string activeWindowsUserName, Action<string, bool> log)
        {
            _logDirectory = logDirectory;
            _activeWindowsUserName = activeWindowsUserName;
            _log = log;
        }

        public void SetOrAdd(string user)
        {
            lock (LaunchedUsers)
            {
                if (LaunchedUsers.Add(user))
                {
                    _log?.Invoke($"Launched for {user} in the session of {_activeWindowsUserName}; logs in {_logDirectory}.", false);
                }
            }
        }

        public bool Any()
        {
            lock (LaunchedUsers)
            {
                return LaunchedUsers.Count > 0;
            }
        }
    }
}
