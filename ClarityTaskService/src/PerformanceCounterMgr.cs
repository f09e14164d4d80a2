/*
 * Periodically logs the private working set, thread count and handle count of the current process,
 * each with the change since the last reading. The constructor reads the interval in minutes and
 * does nothing more when it is zero or less. InitAndStart must then be called to start the timer.
 * Each tick stops the timer, samples all three counters and restarts it, so samples never overlap.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using log4net;

namespace ClarityTaskService
{
  internal class PerformanceCounterMgr
  {
    /// <summary>
    /// Each flag gates creation of one counter; nothing sets them false, so all three are created.
    /// </summary>
    private bool _watchWsCounter = true;
    private bool _watchHandleCounter = true;
    private bool _watchThreadCounter = true;
    private PerformanceCounter _wsCounter;
    private PerformanceCounter _threadCounter;
    private PerformanceCounter _handleCounter;
    /// <summary>
    /// Last readings; zero means no reading yet, so the next reading is logged without a delta.
    /// </summary>
    private int _lastWSetPrivate;
    private int _lastHandleCount;
    private int _lastThreadCount;
    private Timer _performanceOutputTimer;
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public PerformanceCounterMgr()
    {
      // Interval in minutes; the default 30 gives 30 * 60 * 1000 = 1,800,000 ms.
      double performanceTimer = ConfigUtility.GetDouble("PerformanceOutputTimer", 30);
      if (performanceTimer > 0)
      {
        _lastWSetPrivate = 0;
        // InitAndStart creates the counters again and replaces these instances.
        initializePerformanceCounters();
        _performanceOutputTimer = new Timer(performanceTimer * 60 * 1000); //minutes to seconds to milliseconds - every n minutes take a memory reading
        _performanceOutputTimer.Elapsed += _performanceOutputTimer_Elapsed;
      }
    }

    internal void InitAndStart()
    {
      if (_performanceOutputTimer == null) return;
      _log.Info("Watching performance counters");
      // If the counters cannot be created, the timer never starts and nothing is logged.
      if (initializePerformanceCounters()) _performanceOutputTimer.Start();
    }

    private bool initializePerformanceCounters()
    {
      Process p = Process.GetCurrentProcess();

      try
      {
        string instanceName = getInstanceName(p);
        if (_watchWsCounter) _wsCounter = new PerformanceCounter("Process", "Working Set - Private", instanceName);
        if (_watchThreadCounter) _threadCounter = new PerformanceCounter("Process", "Thread Count", instanceName);
        if (_watchHandleCounter) _handleCounter = new PerformanceCounter("Process", "Handle Count", instanceName);
      }
      catch
      {
        _log.Warn("Unable to query 'Process' performance counters due to a known Windows issue.  Try to resolve with 'lodctr /R' command.");
        return false;
      }
      return true;
    }

    private static string getInstanceName(Process p)
    {
      PerformanceCounterCategory category = new PerformanceCounterCategory("Process");
      foreach (string instance in category.GetInstanceNames())
      {
        if (!string.Equals(instance, p.ProcessName, StringComparison.OrdinalIgnoreCase) &&
            !instance.StartsWith(p.ProcessName + "#", StringComparison.OrdinalIgnoreCase)) continue;
        try
        {
          using (PerformanceCounter idCounter = new PerformanceCounter("Process", "ID Process", instance, true))
          {
            if ((int)idCounter.RawValue == p.Id) return instance;
          }
        }
        catch (InvalidOperationException)
        {
          // The instance exited between enumeration and reading; try the next one.
        }
      }
      return p.ProcessName;
    }

    private void _performanceOutputTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // A System.Timers.Timer fires on a pool thread; stopping here stops a slow sample from
      // overlapping the next tick, and the restart begins a full new interval.
      _performanceOutputTimer.Stop();
      try
      {
        processWsCounter();
        processThreadCounter();
        processHandleCounter();
      }
      catch
      {
        _log.Warn("Unable to query 'Process' performance counters due to a known Windows issue.  Try to resolve with 'lodctr /R' command.");
      }
      _performanceOutputTimer.Start();
    }

    private void processHandleCounter()
    {
      if (_handleCounter == null) return;
      // NextValue returns a float, which Convert.ToInt32 rounds to the nearest integer.
      int handleCount = Convert.ToInt32(_handleCounter.NextValue());
      string strMsg = "Handle Count: " + handleCount;
      if (_lastHandleCount != 0 && Math.Abs(handleCount - _lastHandleCount) > 0)
        strMsg += " / Delta: " + (handleCount - _lastHandleCount);

      // Logs only the first reading or a change. Example: last 500, now 512 logs "Handle Count:
      // 512 / Delta: 12"; 512 again logs nothing.
      if (_lastHandleCount == 0 || Math.Abs(handleCount - _lastHandleCount) > 0) _log.Info(strMsg);

      _lastHandleCount = handleCount;
    }

    private void processThreadCounter()
    {
      if (_threadCounter == null) return;
      int thread = Convert.ToInt32(_threadCounter.NextValue());
      string strMsg = "Thread Count: " + thread;
      if (_lastThreadCount != 0 && Math.Abs(thread - _lastThreadCount) > 0)
        strMsg += " / Delta: " + (thread - _lastThreadCount);

      if (_lastThreadCount == 0 || Math.Abs(thread - _lastThreadCount) > 0) _log.Info(strMsg);

      _lastThreadCount = thread;
    }

    private void processWsCounter()
    {
      int workingSetPrivate = 0;
      if (_wsCounter == null) return;
      // Bytes divided by 1024 gives KB; 104,857,600 bytes logs as 102400Kb.
      workingSetPrivate = Convert.ToInt32((_wsCounter.NextValue()) / 1024);
      string strMsg = "";
      strMsg = "Working Set - Private: " + workingSetPrivate + "Kb";
      if (_lastWSetPrivate != 0 && Math.Abs(workingSetPrivate - _lastWSetPrivate) > 0)
        strMsg += " / Delta: " + (workingSetPrivate - _lastWSetPrivate);

      if (_lastWSetPrivate == 0 || Math.Abs(workingSetPrivate - _lastWSetPrivate) > 0) _log.Info(strMsg);

      _lastWSetPrivate = workingSetPrivate;
    }
  }
}
