/*
 * Keeps a set of process watchers alive across repeated calls to Check and reports on each call
 * which watched processes are responsive, unresponsive or gone. Each call merges the caller's map
 * of process id to log file name into the persistent _revitProcessesMonitoring list and, if
 * enabled, adds a watcher for every other running instance that RevitTaskComputer finds. Any
 * watcher whose id was not seen in this call is dropped and reported NotFound, and every remaining
 * watcher is then asked IsLockedUp. Because the watchers persist between calls, Check should be
 * called repeatedly on the same instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace ClarityTaskService
{
  internal class MonitorRevitProcesses
  {
    /// <summary>
    /// Chooses between the current-session and all-sessions lookup in Check; the constructor always
    /// overwrites this initial value.
    /// </summary>
    private readonly bool _inMySession = true;
    private readonly bool _watchOtherRevitInstances;
    /// <summary>
    /// Passed to every MonitorProcesses watcher when it is created, so a watcher keeps the value it
    /// was built with.
    /// </summary>
    private long _minimumMemoryChange;
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Shared state between Check calls, with at most one watcher per process id in normal use;
    /// entries leave the list only through removeUnused.
    /// </summary>
    private List<MonitorProcesses> _revitProcessesMonitoring = new List<MonitorProcesses>();


    /// <summary>
    /// Object to track health of spawned Revit processes
    /// </summary>
    /// <param name="watchOtherRevitInstances"> Watch other Revit instances</param>
    /// <param name="inMySession">true to watch only Revit in the current session (i.e. users logged in session 1)</param>
    /// <param name="minimumMemoryChange">minimum memory change to count as an iteration change and determine process being responsive</param>
    public MonitorRevitProcesses(bool watchOtherRevitInstances, bool inMySession = true, long minimumMemoryChange = 50000)
    {
      _log.Info("Initialize monitoring for hanging Revit processes.");
      _inMySession = inMySession;
      _watchOtherRevitInstances = watchOtherRevitInstances;
      _minimumMemoryChange = minimumMemoryChange;
    }

    /// <summary>
    /// Get running revit processes and verify that they are lockedup
    /// </summary>
    /// <param name="revitAndJournal"></param>
    /// <returns></returns>
    internal List<MonitorRevitProcessesState> Check(Dictionary<int, string> revitAndJournal)
    {
      // These running instances are used only for the other-instances pass; caller-supplied ids
      // are kept whether or not they appear here.
      var revitProcessesRunning = RevitTaskComputer.GetRevitInstancesRunning(_inMySession ? RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_CURRENTUSER_ONLY : RevitTaskComputer.REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL);
      var revitProcesses = string.Join(",", revitProcessesRunning.Select(x => x.Id));
      _log.Info(string.Format("Checking {0} Clarity Revit processes for responding: {1}.", revitProcessesRunning.Length, revitProcesses));

      List<int> inMonitor = new List<int>();
      var retVal = new List<MonitorRevitProcessesState>();

      // Every caller id goes into inMonitor before any other check, so its watcher survives
      // removeUnused even when the log name is empty. A new id gets a watcher that judges by log
      // and memory.
      foreach (var revitProcId in revitAndJournal.Keys)
      {
        inMonitor.Add(revitProcId);
        var proc = _revitProcessesMonitoring.FirstOrDefault(x => x.ProcId == revitProcId);
        if (proc != null)
        {
          //in case the journalFilename log file has changed names (for example if it changes from checking in one thread to another
          if (string.IsNullOrEmpty(revitAndJournal[revitProcId])) continue;
          // Repoints an existing watcher at the caller's current log name; an empty name skips
          // this and keeps the previous log.
          proc.SetLog(revitAndJournal[revitProcId]);
        }
        else _revitProcessesMonitoring.Add(new MonitorProcesses(revitProcId, revitAndJournal[revitProcId], MonitorProcesses.ResponsiveLitmas.LogAndMemory, _minimumMemoryChange));
      }

      if (inMonitor.Count > 0)
        _log.Info("Watching " + inMonitor.Count + " of Clarity launched Revit processes to verify they are still responding.");

      // Caller ids are skipped here, so a process keeps its log-based watcher and never gets a
      // second, memory-only one.
      if (_watchOtherRevitInstances)
      {
        _log.Debug("Checking other Revit processes as responding.");
        int numOthers = 0;
        foreach (var proc in revitProcessesRunning)//add any new ones that appear
        {
          if (inMonitor.Contains(proc.Id))
          {
            _log.Debug("Clarity Revit instance " + proc.Id + ". Do not monitor as other Revit not launched by Clarity, skipping");
            continue;
          }

          var other = _revitProcessesMonitoring.FirstOrDefault(x => x.ProcId == proc.Id);
          if (other == null) //new ones
          {
            _log.Info("Monitoring Revit " + proc.Id + " as a other Revit instance not launched by Clarity.");
            _revitProcessesMonitoring.Add(new MonitorProcesses(proc.Id, MonitorProcesses.ResponsiveLitmas.MemoryAndResponsive, _minimumMemoryChange));
          }

          // Added even when a watcher already exists, otherwise removeUnused would drop and report
          // NotFound every other instance after its first check.
          inMonitor.Add(proc.Id);
          numOthers += 1;
        }

        if (numOthers > 0)
          _log.Info("Watching " + numOthers + " of other Revit processes not launched by Clarity to verify they are still responding.");

      }

      // Removal runs first, so a dead process is reported only as NotFound and not also as
      // Responsive or Unresponsive. The result lists NotFound entries, then one state for each
      // remaining watcher.
      retVal.AddRange(removeUnused(inMonitor));
      retVal.AddRange(getUnresponsiveProcesses());

      return retVal;
    }

    /// <summary>
    /// remove Revit processes no longer alive
    /// </summary>
    private List<MonitorRevitProcessesState> removeUnused(List<int> inMonitor)
    {
      List<MonitorRevitProcessesState> procState = new List<MonitorRevitProcessesState>();
      try
      {
        var removeList = new List<int>();
        for (int i = _revitProcessesMonitoring.Count - 1; i >= 0; i--)
        {
          var m = _revitProcessesMonitoring[i];
          // Example: watchers for 10 and 20 with inMonitor {10} gives one NotFound entry for 20,
          // and 20 is then removed below.
          if (!inMonitor.Contains(m.ProcId))
          {
            removeList.Add(m.ProcId);
            //tag this so the calling code will stop monitoring the journal as well
            procState.Add(new MonitorRevitProcessesState() { ProcId = m.ProcId, State = MonitorRevitProcessesState.MonitorState.NotFound });
          }
        }

        if (removeList.Count > 0)
        {
          _log.Info("Removed monitoring for " + removeList.Count + " Revit processes that are no longer alive: " + string.Join(",", removeList));
          foreach (var proc in removeList)
          {
            try
            {
              // A failure removing one id is logged and the loop goes on with the rest.
              var m = _revitProcessesMonitoring.FirstOrDefault(x => x.ProcId == proc);
              _revitProcessesMonitoring.Remove(m);
            }
            catch
            {
              _log.Warn(string.Format("Unable to remove process from monitoring: {0}", proc));
            }
          }
        }
      }
      catch (System.Exception e)
      {
        _log.Error("Error removing unused processes from monitoring", e);
      }

      return procState;
    }

    /// <summary>
    /// Reports every watcher still in the list, either Unresponsive when IsLockedUp is true or
    /// Responsive otherwise, so callers get one state per watched process.
    /// </summary>
    private List<MonitorRevitProcessesState> getUnresponsiveProcesses()
    {
      List<MonitorRevitProcessesState> procState = new List<MonitorRevitProcessesState>();
      foreach (var m in _revitProcessesMonitoring)
      {
        if (m.IsLockedUp()) procState.Add(new MonitorRevitProcessesState() { ProcId = m.ProcId, State = MonitorRevitProcessesState.MonitorState.Unresponsive });
        else procState.Add(new MonitorRevitProcessesState() { ProcId = m.ProcId, State = MonitorRevitProcessesState.MonitorState.Responsive });
      }
      return procState;
    }
  }
}
