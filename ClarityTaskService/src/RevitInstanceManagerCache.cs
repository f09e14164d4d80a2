using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Task = Clarity.DistributedTasks.Task;

namespace ClarityTaskService
{
    /// <summary>
    /// The Revits that this tray launched and still holds: instance numbers, which tasks run in which Revit,
    /// and ending them (one, the idle ones after the release interval, or all).
    /// </summary>
    internal class RevitInstanceManagerCache
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<BackgroundRevitManager> _revits = new List<BackgroundRevitManager>();
        private readonly double _releaseIntervalMinutes;

        public RevitInstanceManagerCache(double releaseIntervalMinutes)
        {
            _releaseIntervalMinutes = releaseIntervalMinutes;
        }

        public void Add(BackgroundRevitManager revit)
        {
            lock (_revits) _revits.Add(revit);
        }

        public int Count()
        {
            lock (_revits) return _revits.Count;
        }

        public int AliveRevitCount()
        {
            lock (_revits) return _revits.Count(r => r.isAlive());
        }

        /// <summary>The lowest instance number (from 1) that no living Revit of ours uses.</summary>
        public int GetNextInstance()
        {
            lock (_revits)
            {
                var used = _revits.Where(r => r.isAlive()).Select(r => r.Instance).ToList();
                var next = 1;
                while (used.Contains(next)) next++;
                return next;
            }
        }

        public BackgroundRevitManager FindRevit(int processId)
        {
            lock (_revits) return _revits.FirstOrDefault(r => r.GetProcessId() == processId);
        }

        public void KillRevit(int processId)
        {
            var revit = FindRevit(processId);
            if (revit == null) return;
            _log.Info("Ending Revit " + processId);
            revit.Kill();
            lock (_revits) _revits.Remove(revit);
        }

        public void KillAllRevits()
        {
            lock (_revits)
            {
                foreach (var revit in _revits) revit.Kill();
                _revits.Clear();
            }
        }

        /// <summary>Ends the Revits of ours that have run for the release interval; forgets the ended ones.</summary>
        public void KillIdleRevits()
        {
            lock (_revits)
            {
                foreach (var revit in _revits.Where(r => r.isAlive() && (DateTime.Now - r.StartTime).TotalMinutes >= _releaseIntervalMinutes).ToList())
                {
                    _log.Info($"Releasing Revit {revit.GetProcessId()} ({revit.Product.Name}), started {revit.StartTime}");
                    revit.Kill();
                }
                _revits.RemoveAll(r => !r.isAlive());
            }
        }

        /// <summary>
        /// Forgets the Revits that ended; true while a Revit of ours still runs one of the tasks.
        /// </summary>
        public bool CheckForStillBusyProcesses(IList<Task> tasks, ref string msg)
        {
            lock (_revits)
            {
                var ended = _revits.Where(r => !r.isAlive()).ToList();
                if (ended.Count > 0)
                {
                    msg += $"{ended.Count} Revit instance(s) ended: {string.Join(", ", ended.Select(r => r.GetProcessId()))}. ";
                    _revits.RemoveAll(r => ended.Contains(r));
                }
                var busy = _revits.Where(r => tasks != null && tasks.Any(t => t.TaskProcessId == r.GetProcessId())).ToList();
                if (busy.Count > 0)
                {
                    msg += $"{busy.Count} Revit instance(s) still running tasks: {string.Join(", ", busy.Select(r => r.GetProcessId()))}.";
                }
                return busy.Count > 0;
            }
        }

        /// <summary>True when a living Revit of ours runs one of the tasks, or is of a release that one of them needs.</summary>
        public bool IsRevitVersionAlreadyLaunched(IList<Task> tasks)
        {
            lock (_revits)
            {
                return _revits.Where(r => r.isAlive()).Any(r => tasks.Any(t => t.TaskProcessId == r.GetProcessId() || t.ProjectSystem == r.Product.Year));
            }
        }

        /// <summary>Our living Revits and the journal of the task each runs (empty when none).</summary>
        public Dictionary<int, string> GetRevitJournals(IList<Task> tasks)
        {
            lock (_revits)
            {
                return _revits.Where(r => r.isAlive()).ToDictionary(r => r.GetProcessId(),
                    r => tasks?.FirstOrDefault(t => t.TaskProcessId == r.GetProcessId())?.LogFileName ?? "");
            }
        }
    }
}
