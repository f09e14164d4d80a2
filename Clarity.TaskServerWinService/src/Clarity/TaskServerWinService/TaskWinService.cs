/*
 * Windows service host for the task server. It creates and starts a ServiceController when the
 * service starts and passes stop and shutdown notices on to it. Power and session events are only
 * logged and then handled by the base class.
 */
using log4net;
using log4net.Core;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;

namespace Clarity.TaskServerWinService
{
    public class  TaskWinService : ServiceBase
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private IContainer components;
        ServiceController _controller = null;


        public TaskWinService()
        {
            InitializeComponent();
            // These flags make the service control manager deliver power, session-change and
            // shutdown notifications to the overrides below.
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
        }

        // Event fires if machine is power-suspended or resumed.
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            log.Info("SERVICE: PowerEvent: " + powerStatus.ToString());
            return base.OnPowerEvent(powerStatus);
        }

        // Event indicates a change in user session.
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            log.Info("SERVICE: SessionChange Event: " + changeDescription.Reason.ToString() + " Session: " + changeDescription.SessionId.ToString());
            base.OnSessionChange(changeDescription);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _controller = new ServiceController();
                _controller.Start();
                // If the controller does not report itself started, or throws while starting, the
                // service gets a nonzero ExitCode and no exception escapes OnStart.
                if (!_controller.IsStarted)
                {
                    this.ExitCode = 1065;
                }
            }
            catch (Exception ex)
            {
                log.Fatal("Unexpected Error on Clarity Windows Service startup.  Details: " + ex.Message);
                this.ExitCode = 1065;
            }
        }


        protected override void OnStop()
        {
            log.Info("SERVICE STOP.");
            // The null-conditional call covers a start that threw before _controller was assigned.
            _controller?.OnStop();
        }

        protected override void OnShutdown()
        {
            log.Info("SERVICE: SHUTDOWN");
            // The base handler runs before the controller is notified.
            base.OnShutdown();
            _controller?.OnShutdown();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
