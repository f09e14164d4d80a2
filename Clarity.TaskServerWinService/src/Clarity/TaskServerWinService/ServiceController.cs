using Clarity.DistributedTasks;
using DalviVia;
using Telsavia;
using log4net;
using System.Linq;
using System.Reflection;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// Runs the Windows task server, as a service or in the Interactive window: checks the licence, then has a
    /// WindowsTaskController take and run the tasks of the central server host of the task server configuration.
    /// </summary>
    internal class ServiceController
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private WindowsTaskController _controller;

        internal bool IsStarted { get; private set; }

        internal void Start()
        {
            log.Info("Starting Clarity Windows Task Server v" + Assembly.GetExecutingAssembly().GetName().Version);
            log.Info("Checking licensing...");
            if (!LicenseHelper.CheckLicense())
            {
                log.Error("No licence for the Clarity Windows Task Server: it takes no tasks.");
                return;
            }

            var host = CentralServerLoader.readTaskServiceConfig()?.HostConfigs.FirstOrDefault();
            if (host == null)
            {
                log.Error("No central server host in " + TaskConfiguration.DefaultFile + ": the Windows Task Server takes no tasks.");
                return;
            }

            // the settings of Configuration and WindowsTaskController: the appSettings of this program's .config
            DllConfig.SetFile(Assembly.GetExecutingAssembly().Location + ".config");
            _controller = new WindowsTaskController(host.HostName);
            _controller.Start();
            IsStarted = true;
        }

        internal void OnStop()
        {
            _controller?.ResetRunningTasks(ServiceState.State.Stop);
        }

        internal void OnShutdown()
        {
            _controller?.ResetRunningTasks(ServiceState.State.Shutdown);
        }
    }
}
