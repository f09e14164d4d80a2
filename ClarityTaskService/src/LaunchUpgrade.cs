/*
 * Starts an upgrade in one of two ways: by sending a custom command to a running Windows updater
 * service, or by launching the updater executable directly as a process. CanUpgrade is a static
 * pre-check that finds the executable and, in service mode, confirms the service is installed.
 * Upgrade first resolves the executable path into _upgradeExe through getUpgradeExe and only then
 * acts. Failures are logged and returned as false rather than thrown.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ClarityTaskService
{
    class LaunchUpgrade
    {
        /// <summary>
        /// Custom service command code sent to the updater service; Windows only delivers
        /// user-defined commands in the 128–255 range, and 130 falls within it.
        /// </summary>
        public static readonly int UPDATE_TASKSERVER = 130;

        /// <summary>
        /// Chooses the path Upgrade takes: true sends the service command, false starts the
        /// executable.
        /// </summary>
        public bool Service { get; set; }

        private string _upgradeExe;

        private static readonly log4net.ILog _log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        public LaunchUpgrade(bool updateAsAService = false)
        {
            Service = updateAsAService;
        }

        /// <summary>
        /// Returns true only when the executable is found, updateAsAService is true and the service
        /// is installed; with updateAsAService false, reason is always set, so the result is false
        /// and reason names the setting to change.
        /// </summary>
        public static bool CanUpgrade(bool updateAsAService, out string reason)
        {
            reason = string.Empty;

            if (!UpgradeExeExists())
            {
                reason = "Upgrade executable doesn't exist!";
                return false;
            }

            if (updateAsAService)
            {
                if (!DoesServiceExist("VelbeDor Updater Service", Environment.MachineName))
                {
                    reason = "VELBEDOR Updater Service does not exist on " + Environment.MachineName + "!";
                }
            }
            else
            {
                reason = "The Task Tray option is not set to Update as a Service.  Please modify this settings in the configuration.";
            }
            // Success means reason is still empty, so every failing branch must assign a non-empty
            // message.
            return reason==string.Empty;
        }

        private static bool DoesServiceExist(string serviceName, string machineName)
        {
            // Lists every service on the machine and matches ServiceName with case-sensitive
            // equality.
            ServiceController ctl = ServiceController.GetServices(machineName).FirstOrDefault(s => s.ServiceName == serviceName);
            return ctl != null;
        }

        internal bool Upgrade()
        {
            // Launch the update exe
            if (!getUpgradeExe())
                return false;

            try
            {
                if (Service)
                {
                    ServiceController control = new ServiceController("VelbeDor Updater Service") ;
                    // Status throws if the service is not installed; this catch turns that, and
                    // any ExecuteCommand failure, into a logged false.
                    try
                    {
                        if (control != null && control.Status == ServiceControllerStatus.Running)
                        {
                            // Only a running service receives the command; a stopped or pending
                            // service makes Upgrade return false without logging.
                            control.ExecuteCommand(UPDATE_TASKSERVER);
                        }
                        else
                            return false;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Unable to pass command to Upgrader Service", ex);
                        return false;
                    }
                }
                else
                {
                    ProcessStartInfo startInfo;

                    startInfo = new ProcessStartInfo();

                    // Launches without the shell, so FileName must be the resolved executable path
                    // rather than a document or shell verb.
                    startInfo.UseShellExecute = false;

                    startInfo.FileName = _upgradeExe;

                    startInfo.Arguments = "-AUTOCLOSEONOK";

                    _log.Info("Launching upgrade process: " + _upgradeExe + " " + startInfo.Arguments);

                    Process process = Process.Start(startInfo);

                    if (process.Id <= 0)
                    {
                        _log.Error("Error when launching upgrade executable! No Process ID!");
                        return false;
                    }
                }
            }
            catch (Exception exc)
            {
                _log.Error("Error when launching upgrade executable! Exception: " + exc.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks first beside the running assembly, then one folder up; it logs and returns false
        /// only when neither location holds the file.
        /// </summary>
        private static bool UpgradeExeExists()
        {
            // The update .exe is in the root folder = Should be One Up from there...
            string updaterFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string updaterFile = "VelbeDor.Updater.exe";
            string updaterPath = Path.Combine(updaterFolder, updaterFile);

            // Yes if this happens again it probably means the File is not there....
            // which it looks likE!!!!!!!!!!!
            if (!File.Exists(updaterPath))
            {
                // Trace: an assembly in C:\App\bin gives C:\App\bin\../, GetFullPath normalises it
                // to C:\App\, and GetDirectoryName strips the trailing separator, leaving C:\App.
                string rootFolder = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../")));

                updaterPath = Path.Combine(rootFolder, updaterFile);

                if (!File.Exists(updaterPath))
                {
                    _log.Error("Update file doesn't exist in " + updaterPath + ".  Unable to run!");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same two-location search as UpgradeExeExists but also stores the found path, so
        /// keep both searches in step when changing either.
        /// </summary>
        private bool getUpgradeExe()
        {
            // The update .exe is in the root folder = Should be One Up from there...
            string updaterFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string updaterFile = "VelbeDor.Updater.exe";
            string updaterPath = Path.Combine(updaterFolder, updaterFile);

            // Yes if this happens again it probably means the File is not there....
            // which it looks likE!!!!!!!!!!!
            if (!File.Exists(updaterPath))
            {
                string rootFolder = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../")));

                updaterPath = Path.Combine(rootFolder, updaterFile);

                if (!File.Exists(updaterPath))
                {
                    _log.Error("Update file doesn't exist in " + updaterPath + ".  Unable to run!");
                    return false;
                }
            }

            // Set only on success, so a failed search leaves any earlier path in place, though
            // Upgrade returns before using it.
            _upgradeExe = updaterPath;
            return true;
        }
    }
}
