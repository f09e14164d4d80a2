using Clarity.DistributedTasks.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// Keeps count of the tasks of this server that work on each document-management data source: at most
    /// maxDSCount tasks at a time on one data source. A task's hold ends when it finishes, when the host no
    /// longer lists it among this server's tasks, or after maxWaitForDS minutes.
    /// </summary>
    internal class DataSourceClaimedCheck
    {
        private readonly Action<string> _log;
        private readonly int _maxDSCount;
        private readonly int _maxWaitForDS;
        // task id: its data source and since when it holds it
        private readonly Dictionary<int, Tuple<string, DateTime>> _claimed = new Dictionary<int, Tuple<string, DateTime>>();

        internal DataSourceClaimedCheck(Action<string> log, int maxDSCount, int maxWaitForDS)
        {
            _log = log;
            _maxDSCount = maxDSCount;
            _maxWaitForDS = maxWaitForDS;
        }

        internal bool CanAquireDataSource(Telsavia.PluginAPI.Task t)
        {
            var dataSource = dataSourceOf(t.Server, t.ProjectExternalDatasource);
            if (dataSource == null)
                return true;

            lock (_claimed)
            {
                if (_claimed.ContainsKey(t.Id))
                    return true;

                var count = _claimed.Values.Count(c => c.Item1 == dataSource);
                if (count >= _maxDSCount)
                {
                    _log($"Data source {dataSource} is in use by {count} task(s), the most allowed. Task {t.Id} has to wait.");
                    return false;
                }
                _claimed[t.Id] = Tuple.Create(dataSource, DateTime.Now);
                return true;
            }
        }

        internal void ClearDataSource(Clarity.DistributedTasks.Task t)
        {
            lock (_claimed)
                _claimed.Remove(t.Id);
        }

        internal void ClearAll()
        {
            lock (_claimed)
                _claimed.Clear();
        }

        internal void CheckDSTasksAlive(ITaskManager manager)
        {
            var mine = new HashSet<int>(manager.RetrieveMyTasks(false).Select(t => t.Id));
            lock (_claimed)
            {
                foreach (var held in _claimed.Where(c => !mine.Contains(c.Key) || (DateTime.Now - c.Value.Item2).TotalMinutes > _maxWaitForDS).ToList())
                {
                    _log($"Task {held.Key} no longer holds data source {held.Value.Item1}.");
                    _claimed.Remove(held.Key);
                }
            }
        }

        private static string dataSourceOf(string server, string dataSource)
        {
            return string.IsNullOrEmpty(dataSource) ? null : (server + ":" + dataSource).ToUpperInvariant();
        }
    }
}
