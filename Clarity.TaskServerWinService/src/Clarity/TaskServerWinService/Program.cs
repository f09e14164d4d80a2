using log4net.Config;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Clarity.TaskServerWinService
{
    static class Program
    {
        /// <summary>
        /// Runs as the service; run by a user (or with -interactive), shows the task server's log in the Interactive window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Clarity.DistributedTasks.TaskConfigHelpers.AppSettings.ReadAsConfigured();
            if (!Environment.UserInteractive && !args.Any(a => a.ToUpperInvariant() == "-INTERACTIVE"))
            {
                XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
                ServiceBase.Run(new TaskWinService());
                return;
            }

            var controller = new ServiceController();
            // the window logs its own console too; started once shown, the controller logs into it from its own thread
            var window = new Interactive(controller);
            window.Shown += (s, e) => System.Threading.Tasks.Task.Run(() => controller.Start());
            Application.Run(window);
            controller.OnStop();
        }
    }
}
