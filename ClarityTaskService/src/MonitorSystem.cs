/*
 * Logs session, power, unhandled-exception and process-exit events for the tray process. The
 * constructor subscribes every handler and Dispose removes the same set. SystemEvents and
 * AppDomain events are static, so they hold this instance until Dispose runs.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Microsoft.Win32;

namespace ClarityTaskService
{
  internal class MonitorSystem : IDisposable
  {
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public MonitorSystem()
    {
      addEvents();
    }

    #region IDisposable Members

    /// <summary>
    /// Must run to detach the handlers. Removal with newly created delegates still works because
    /// delegates that share a target and method compare equal.
    /// </summary>
    public void Dispose()
    {
      removeEvents();
    }

    #endregion

    private void removeEvents()
    {
      SystemEvents.SessionEnding -= this.SystemEvents_SessionEnding;
      SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
      SystemEvents.SessionEnded -= SystemEvents_SessionEnded;
      SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
      AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(Controller_UnhandledException);
      Application.ThreadException -= new ThreadExceptionEventHandler(ThreadExceptionHandler);
      AppDomain.CurrentDomain.ProcessExit -= new EventHandler(CurrentDomain_ProcessExit);
    }

    private void addEvents()
    {
      SystemEvents.SessionEnding += this.SystemEvents_SessionEnding;
      SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
      SystemEvents.SessionEnded += SystemEvents_SessionEnded;
      SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
      // Only logs; it does not stop the runtime ending the process when IsTerminating is true.
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Controller_UnhandledException);
      // Receives exceptions that escape Windows Forms event handlers on the UI thread; with a
      // handler attached the default error dialog is not shown.
      Application.ThreadException += new ThreadExceptionEventHandler(ThreadExceptionHandler);
      AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
    }

    private void CurrentDomain_ProcessExit(object sender, EventArgs e)
    {
      // EventArgs.ToString gives the type name, so the first branch adds little beyond that.
      if (e != null) _log.Info("Task Tray Process is exiting : " + e.ToString());
      else
        _log.Info("Task Tray Process is exiting ");
    }

    private void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
    {
      if (e != null && e.Exception != null)
      {
        _log.Error("Unhandled Thread Exception : " + e.Exception.ToString());
        // The exception is logged twice, the second time with the app domain name and id added.
        string errMsg = string.Format("Unhandled Thread Exception: {0} in thread {1}-{2}.", e.Exception.ToString(), Thread.GetDomain().FriendlyName, Thread.GetDomainID());
        _log.Error(errMsg);
      }
      else
      {
        _log.Error("Unknown Unhandled Thread Exception occurred!");
      }
    }

    private void Controller_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      if (e != null && e.ExceptionObject != null)
      {
        _log.Error("Unhandled Exception : " + e.ExceptionObject.ToString());
        // IsTerminating is logged so the entry shows whether the process was about to end.
        string errMsg = string.Format("Unhandled Exception: {0} in thread {1}-{2}.  Is terminating? {3}", e.ExceptionObject.ToString(), Thread.GetDomain().FriendlyName, Thread.GetDomainID(), e.IsTerminating.ToString());
        _log.Error(errMsg);
      }
      else
      {
        _log.Error("Unknown Unhandled Exception occurred!");
      }
    }

    private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
      _log.Info("Power mode changed: " + e.Mode.ToString());
    }

    private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
    {
      _log.Info("System event for session ended: " + e.Reason.ToString());
    }

    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
      _log.Info("System event for session switch: " + e.Reason.ToString());
    }

    void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
    {
      _log.Info("System event for session ending: " + e.Reason.ToString());
    }
  }
}
