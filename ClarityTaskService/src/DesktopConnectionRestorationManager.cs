/*
 * Starts the desktop connector executable when it is not already running, either as the current
 * user or under a given account, with launch attempts spaced at least a configured number of
 * minutes apart. Both public launch methods first check for a running instance, then call launch.
 * launch checks the interval, finds the executable, records the launch time and starts the
 * process. The executable path and last launch time are static, so every instance shares them
 * until Clear resets them, while the interval belongs to each instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.ProcessUtils.Utilities;
using log4net;

namespace ClarityTaskService
{
    /// <summary>
    /// Keeps the Autodesk desktop connector running for the Revits the tray launches: it is started (for the
    /// current user or the security-context user) when it is installed and not running, at most once per interval.
    /// </summary>
    internal class DesktopConnectionRestorationManager
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Cached executable path; once set, later lookups return it without searching again.
        /// </summary>
        private static string _desktopConnectorLocation;
        /// <summary>
        /// Starting at MinValue lets the first launch pass the interval check.
        /// </summary>
        private static DateTime _lastLaunch = DateTime.MinValue;
        private readonly int _restoreEveryMinutes;

        public DesktopConnectionRestorationManager(int restoreEveryMinutes)
        {
            _restoreEveryMinutes = restoreEveryMinutes;
        }

        /// <summary>The desktop connector's tray executable (running, or installed under Autodesk); null when there is none.</summary>
        public static string isDesktopConnectorInstalled()
        {
            if (!string.IsNullOrEmpty(_desktopConnectorLocation)) return _desktopConnectorLocation;
            try
            {
                var running = ProcessFinder.FindRunningProcessAsCurrentSession(DesktopConnectorConsts.DESKTOP_CONNECTOR_EXE).FirstOrDefault();
                // Uses the running process's own path first; reading MainModule can throw, which
                // is only logged before falling back to the folder search.
                if (running?.MainModule != null) return _desktopConnectorLocation = running.MainModule.FileName;
            }
            catch (Exception ex)
            {
                _log.Debug("Unable to read the running desktop connector: " + ex.Message);
            }
            var autodesk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
            if (!Directory.Exists(autodesk)) return null;
            // Searches every subfolder and takes the first match; when none is found the cache
            // stays empty, so the next call searches again.
            return _desktopConnectorLocation = Directory.GetFiles(autodesk, DesktopConnectorConsts.DESKTOP_CONNECTOR_EXE, SearchOption.AllDirectories).FirstOrDefault();
        }

        /// <summary>Forgets what was found and launched (the desktop connector was ended).</summary>
        public static void Clear()
        {
            _desktopConnectorLocation = null;
            _lastLaunch = DateTime.MinValue;
        }

        public void LaunchDesktopConnectorCurrentUser()
        {
            if (DesktopConnUtils.IsMyDesktopConnectorRunning()) return;
            launch(null, null);
        }

        public void LaunchDesktopConnector(string account, string password)
        {
            if (ProcessFinder.FindRunningProcessAsUserInCurrentSession(DesktopConnectorConsts.DESKTOP_CONNECTOR_EXE, account)) return;
            launch(account, password);
        }

        private void launch(string account, string password)
        {
            // With an interval of 5 and a last launch 3 minutes ago, 3 < 5 and nothing starts.
            if ((DateTime.Now - _lastLaunch).TotalMinutes < _restoreEveryMinutes) return;
            var exe = isDesktopConnectorInstalled();
            if (string.IsNullOrEmpty(exe)) return;
            // The time is recorded before starting, so a failed start also waits out the full
            // interval.
            _lastLaunch = DateTime.Now;
            try
            {
                var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
                if (!string.IsNullOrEmpty(account))
                {
                    string user = "", domain = "";
                    // Splits the account into separate user and domain values.
                    UserUtils.SplitUserAndDomain(account, ref user, ref domain);
                    info.UserName = user;
                    info.Domain = domain;
                    info.Password = password.StringToSecureString();
                    info.LoadUserProfile = true;
                }
                Process.Start(info);
                _log.Info("Started the desktop connector " + exe + (string.IsNullOrEmpty(account) ? "" : " as " + account));
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to start the desktop connector: " + ex.Message);
            }
        }
    }
}
