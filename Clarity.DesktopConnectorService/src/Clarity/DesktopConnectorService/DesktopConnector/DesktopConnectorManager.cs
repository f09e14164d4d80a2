/*
 * Coordinates the desktop connector tray process before a document is opened, so that the copy
 * running in the current session belongs to the current user. The nested Factory builds a manager
 * only when checks are enabled. The constructor prepares a UserLaunchChecker, and whether it has
 * entries decides if any later method does work. PrepareToOpenDocument takes a machine-wide named
 * mutex and keeps a matching connector if one is running. Otherwise it asks the task tray over a
 * pipe to clear the session's connectors and launches its own copy. The mutex lives in a static
 * field shared by all instances, and it stays held after a successful prepare until releaseMutex
 * or Dispose is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clarity.ProcessUtils;
using Clarity.ProcessUtils.Utilities;
using Clarity.SysUtils;

namespace Clarity.DesktopConnectorService.DesktopConnector
{
    public sealed class DesktopConnectorManager : IDisposable
    {
        public class Factory
        {
            /// <summary>
            /// Returns a manager with a fixed 10-minute mutex wait only when enabled is true and
            /// targetType matches BIM360DOCS regardless of case (for example "bim360docs"). Every
            /// other target type, and the disabled case, gives null, and only the disabled case is
            /// logged.
            /// </summary>
            public static DesktopConnectorManager? getTaskExecuteDesktopConnectorMgr(string targetType, bool enabled, Action<string, bool> addToLog)
            {
                if (!enabled)
                    addToLog("Desktop connector checks disabled.", false);

                if (enabled)
                {
                    const int WaitForDesktopConnectorTimeoutInMinutes = 10;

                    if (targetType.ToUpper() == "BIM360DOCS")
                        return new DesktopConnectorManager(WaitForDesktopConnectorTimeoutInMinutes, addToLog);
                    else
                        return null;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Unlike the execute variant, this ignores the target type and uses the caller's
            /// timeout, so any enabled call yields a manager.
            /// </summary>
            public static DesktopConnectorManager? getTaskServerDesktopConnectorMgr(int waitTimeoutInMin, bool enabled, Action<string, bool> addToLog)
            {
                if (!enabled)
                    addToLog("Desktop connector checks disabled.", false);

                if (enabled)
                    return new DesktopConnectorManager(waitTimeoutInMin, addToLog);
                else
                    return null;
            }
        }

        /// <summary>
        /// Static, so one handle is shared by every manager in the process. Each
        /// PrepareToOpenDocument call that reaches the mutex step overwrites it, and Dispose clears
        /// it for all instances.
        /// </summary>
        private static Mutex? _openDocumentMutex;

        private readonly Action<string, bool> _log;
        private readonly int _waitTimeoutInMin;
        /// <summary>
        /// Cached install path: PrepareToOpenDocument sets it, and once it is non-empty
        /// IsDesktopConnectorInstalled returns it unchanged.
        /// </summary>
        private string? _desktopConnectorLocation;
        private readonly UserLaunchChecker _userLaunchChecker;

        internal DesktopConnectorManager(int waitTimeoutInMinutes, Action<string, bool> log)
        {
            _log = log;
            _waitTimeoutInMin = waitTimeoutInMinutes;

            // Determine the active windows user account name
            String activeWindowsUserName = "UNKNOWN";
            // The session user lookup is best effort; on any exception the name stays "UNKNOWN"
            // and construction continues.
            try
            {
                activeWindowsUserName = Clarity.ProcessUtils.Utilities.UserUtils.GetWindowsSessionUserName(System.Diagnostics.Process.GetCurrentProcess().SessionId, true);
                _log($"Active windows user name by identity {activeWindowsUserName}", false);
            }
            catch (Exception)
            {
                _log($"Error outputting active windows info", true);
            }
            // The checker gets the Logs subfolder of the configuration directory together with the
            // session user name resolved above.
            _userLaunchChecker = new UserLaunchChecker(System.IO.Path.Combine(getConfigurationDirectory(), "Logs", "Revit"), activeWindowsUserName, _log);

        }

        public void InitUserLaunchedChecker(String user)
        {
            _log($"InitUserLaunchedChecker {user}", false);
            // Once the checker's Any() returns true, TestConnection and PrepareToOpenDocument stop
            // returning early.
            _userLaunchChecker.SetOrAdd(user);
        }

        public void TestConnection(bool logDetails)
        {
            // do not test connection when we are not using desktop connector.
            if (!_userLaunchChecker.Any())
            {
                return;
            }

            // when testing during init - output some more details on what desktop connector instances are out there.
            if(logDetails)
                OutputDC((m) => _log(m, true));

            // The pipe test targets the task tray pipe of the active session.
            _log("Sending test message to Task Tray pipe server.", false);
            var client = new ClarityPipeClient(_log);
            client.TestConnection(PipeName.PipeNameSessionType.Active, logDetails);
        }

        /// <summary>
        /// Returns true when no work is needed, when the connector is not found (logged as a
        /// warning), when a matching connector already runs, or after launching one. Returns false
        /// only after an exception, and that path also calls releaseMutex.
        /// </summary>
        public bool PrepareToOpenDocument()
        {
            // do not listen and wait for desktop connector when we are not using desktop connector.
            if (!_userLaunchChecker.Any())
            {
                return true;
            }

            _log("Prepare desktop connector to open BIM360 Document", false);

            _desktopConnectorLocation = IsDesktopConnectorInstalled();
            if (String.IsNullOrEmpty(_desktopConnectorLocation))
            {
                _log("Autodesk Desktop Connector does not seem to be installed. Some links might not resolve correctly.", true);
                return true;
            }

            try
            {
                // The name has the Global\ prefix, so this step is serialized across all sessions
                // and processes on the machine, not only within this process.
                _openDocumentMutex = MutexUtilities.GetMutexByName(@"Global\{5aaa8ce8-26a7-40b0-9b34-26d43dfa0727}", (m) => _log(m, false));

                try
                {
                    //lock the global reference mutex so only one thread accesses it at a time regardless of work item process.
                    if (!_openDocumentMutex.WaitOne(new TimeSpan(0, _waitTimeoutInMin, 0), false))
                    {
                        throw new TimeoutException(ThreadMessage.GetMessageWithThreadId($"Timeout occurred waiting {_waitTimeoutInMin} minutes to open a new bim 360 document with a different desktop connector."));
                    }
                }
                catch (AbandonedMutexException ex)
                {
                    _log("Abandoned mutex exception :" + ex.Message + "!", false);
                }

                // This count covers all sessions and is only logged; the decisions below use the
                // session-scoped finders.
                var dcProcesses = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension("DesktopConnector.Applications.Tray.exe"));
                _log($"Found {"DesktopConnector.Applications.Tray.exe"} executable instances {dcProcesses.Count()} processes running in all sessions.", false);

                // Find an evaluate running desktop connectors.
                var currentWindowsSessionDcProcesses = ProcessFinder.FindRunningProcessAsCurrentSession("DesktopConnector.Applications.Tray.exe");
                _log($"Looking for desktop connector launched by {Environment.UserName} in {currentWindowsSessionDcProcesses.Count()} processes running in active windows session.", false);

                if (ProcessFinder.FindRunningProcessAsUserSIDInCurrentSession("DesktopConnector.Applications.Tray.exe", SidUtils.getUserSid(Environment.UserName, Environment.UserName)))
                {
                    _log("Already running the correct desktop connector for me!", false);
                    return true;
                }
                else if (ProcessFinder.FindRunningProcessAsUserInCurrentSession("DesktopConnector.Applications.Tray.exe", Environment.UserDomainName + @"\" + Environment.UserName))
                {
                    _log("Already running the correct desktop connector for me!", false);
                    return true;
                }

                _log("Sending message to Task Tray to clean up desktop connector usage.", false);
                ClarityPipeClient client = new ClarityPipeClient(_log);
                // The tray is asked to end connectors in the active session, with 1000 as the send
                // argument, followed by a fixed one-second pause.
                client.Send("CLEAR_DESKTOP_CONNECTOR",
                    PipeName.GetPipeName("ClarityTaskTrayPipe", "ClarityTaskTray", PipeName.PipeNameSessionType.Active), 1000);

                // sleep 1 seconds - before rechecking if our process is there or not.
                System.Threading.Thread.Sleep(1000);
                _log("Sent message to Task Tray to clean up desktop connector usage.", false);

                // Any connector still running in this session after the pause means cleanup
                // failed. The throw leads to a false result and a mutex release.
                var cleanUpDcProcesses = ProcessFinder.FindRunningProcessAsCurrentSession("DesktopConnector.Applications.Tray.exe");
                _log($"Found {cleanUpDcProcesses.Count()} desktop connector tasks after.", false);
                if (cleanUpDcProcesses.Any())
                {
                    throw new System.ApplicationException("Task Tray failed to clean up the Desktop Connector instances!");
                }

                _log("Launching desktop connector as " + System.Environment.UserName + " (me)", false);
                // The path is quoted so that install folders containing spaces reach Process.Start
                // as a single file name.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "\"" + _desktopConnectorLocation + "\"",
                    Arguments = @"StartType:Auto"
                });

                // now that we launched desktop connector (our version) we need to wait till it finishes its logic of login and launching. Sleep for 2 minutes.
                System.Threading.Thread.Sleep(System.TimeSpan.FromMinutes(2));

                // Success leaves the mutex held, so the caller must later call releaseMutex or
                // Dispose before other processes can proceed.
                return true;
            }
            catch (Exception ex)
            {
                _log("Failure to start desktop connector for me! Details: " + ex.Message, true);
                releaseMutex();
            }

            return false;
        }

        /// <summary>
        /// Lookup order is: the cached path, then the main module of the first connector running in
        /// the current session, then the first match from a recursive search of the program folder,
        /// then a fixed default path. Returns an empty string when none exists, and never sets the
        /// cache itself.
        /// </summary>
        public String IsDesktopConnectorInstalled()
        {
            // already know where its installed
            if (!String.IsNullOrEmpty(_desktopConnectorLocation))
            {
                return _desktopConnectorLocation!;
            }

            // Reading MainModule can throw for processes this one cannot inspect. The exception is
            // logged and the file search runs instead.
            try
            {
                var currentWindowsSessionDcProcesses = ProcessFinder.FindRunningProcessAsCurrentSession("DesktopConnector.Applications.Tray.exe");
                if (currentWindowsSessionDcProcesses.Any()
                    && currentWindowsSessionDcProcesses.FirstOrDefault() != null
                    && currentWindowsSessionDcProcesses.First().MainModule != null)
                {
                    return currentWindowsSessionDcProcesses.First().MainModule!.FileName;
                }
            }
            catch (Exception ex)
            {
                _log("Unknow error when determining if desktop connector is a running process. Backup method will be used. Details: " + ex.Message, false);
            }

            // if no processes found running
            string[] filesFound = Array.Empty<string>();
            // The recursive search can fail on missing or unreadable folders. In that case
            // filesFound stays empty and the fixed-path check still runs.
            try
            {
                filesFound = Directory.GetFiles(@"c:\Program Files\Autodesk\", "DesktopConnector.Applications.Tray.exe", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                _log("Unable to search the Autodesk program folder for desktop connector. Details: " + ex.Message, false);
            }
            if (filesFound.Any())
                return filesFound[0];

            var fullPathName = System.IO.Path.Combine(@"C:\Program Files\Autodesk\Desktop Connector", "DesktopConnector.Applications.Tray.exe");
            return File.Exists(fullPathName) ? fullPathName : "";

        }

        private String getConfigurationDirectory()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.Major;
            var folderName = String.Format("Clarity Task Server {0}", version);
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "VelbeDor Technologies", folderName);
        }

        /// <summary>
        /// Diagnostic only: logs the id, session, owner and SID of each connector process on the
        /// machine, then the current process. Any exception is swallowed so TestConnection can
        /// proceed.
        /// </summary>
        private void OutputDC(Action<string> log)
        {
            // output info about windows sesison and dc sessions etc.
            try
            {
                var processes = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension("DesktopConnector.Applications.Tray.exe"));
                var current = System.Diagnostics.Process.GetCurrentProcess();

                if (processes == null)
                    return;

                foreach (var proc in processes)
                {
                    string sid = Clarity.ProcessUtils.Utilities.ProcessUtils.GetProcessOwnerSid(proc.Id);
                    string owner = Clarity.ProcessUtils.Utilities.ProcessUtils.GetProcessOwner(proc.Id);
                    log($"DC Id {proc.Id} - Session {proc.SessionId} {Environment.NewLine}   Owner {owner}{Environment.NewLine}   Sid {sid}");
                }

                log($"Revit Id {current.Id} - Session {current.SessionId} {Environment.NewLine}   Owner {Environment.UserName}{Environment.NewLine} ");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Mutex.ReleaseMutex throws when the calling thread does not own the mutex, for example
        /// after a timed-out wait or a second call. That exception is logged and discarded.
        /// </summary>
        public void releaseMutex()
        {
            try
            {
                if (_openDocumentMutex != null)
                {
                    _log("Release open BIM360 document mutex.", false);
                    _openDocumentMutex.ReleaseMutex();
                }
            }
            catch (Exception ex)
            {
                _log($"Release open BIM360 document mutex error. Ex: {ex}", false);
            }
        }

        /// <summary>
        /// Releases before disposing, then nulls the static field so later releaseMutex calls skip
        /// the mutex. This affects every manager in the process.
        /// </summary>
        public void Dispose()
        {
            _log("Dispose open BIM360 document mutex.", false);
            releaseMutex();
            _openDocumentMutex?.Dispose();
            _openDocumentMutex = null;
        }
    }
}
