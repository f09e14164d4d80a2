using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;

using Clarity.DistributedTasks;
using utilities;

namespace ClarityTaskService
{
    class RevitTaskComputer
    {
        internal enum REVIT_SESSION_LOOKUP
        {
            REVIT_SESSION_ALL,
            REVIT_SESSION_CURRENTUSER_ONLY,
            REVIT_SESSION_OTHER_USERS_ONLY
        }

        Clarity.DistributedTasks.TaskConfiguration _config;
        private readonly long _tolBytes = 50 * 1;

        internal RevitTaskComputer(TaskConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Calculate worker load - how many tasks of each model version the revit worker is processing
        /// </summary>
        /// <returns></returns>
        internal Dictionary<string, int> GetTaskProcessorCount(IList<Clarity.DistributedTasks.Task> tasks)
        {
            if (tasks == null || tasks.Count == 0)
                return new Dictionary<string, int>();

            Dictionary<string, List<Clarity.DistributedTasks.Task>> taskByWorker = 
                tasks.GroupBy<Clarity.DistributedTasks.Task, string>(t => t.ProjectSystem)
                .ToDictionary<IGrouping<string, Clarity.DistributedTasks.Task>, string, List<Clarity.DistributedTasks.Task>>
                (d => d.Key, d => d.ToList<Clarity.DistributedTasks.Task>());

            Dictionary<string, int> modelVersionCount = new Dictionary<string, int>();
            IEnumerable<string> modelVersions;
            foreach (KeyValuePair<string, List<Clarity.DistributedTasks.Task>> kvp in taskByWorker)
            {
                modelVersions = kvp.Value.Select(t => t.Target).Distinct(); // DON't CHECK CASE!!
                modelVersionCount.Add(kvp.Key, modelVersions.Count());
            }

            return modelVersionCount;
        }

        /// <summary>
        /// Available capacity per model version.
        /// No capacity logic is applied, so the result is always empty.
        /// </summary>
        /// <param name="modelVersionCount"></param>
        /// <returns></returns>
        internal Dictionary<string, int> GetProcessorTarget(Dictionary<string, int> modelVersionCount)
        {
            // No Capacity logic at this release - always first in first out queuing
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Gets the percentage of physical memory in use on this machine.
        /// </summary>
        internal int GetProcessorMemoryConsumption()
        {
            long physMemAvailable = PerformanceInfo.GetPhysicalAvailableMemoryInMiB();
            long totMemValue = PerformanceInfo.GetTotalMemoryInMiB();
            double availablePercent = (((double)physMemAvailable / (double)totMemValue) * 100);

            return (int)(100 - availablePercent);
        }

        private static readonly log4net.ILog _log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        internal static Process[] GetRevitInstancesRunning(REVIT_SESSION_LOOKUP revitSessionToFind = REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL)
        {
            System.Diagnostics.Process[] revits = System.Diagnostics.Process.GetProcessesByName("Revit");
            System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();

            if (revits == null)
                return null;

            _log.DebugFormat("Total Revits Running {0}", revits.Length);
            int count = 0;
            foreach (System.Diagnostics.Process revit in revits)
            {
                _log.DebugFormat(String.Format("Revit #{0}: Id={1} in Session={2}", 
                    count++, 
                    revit.Id,
                    revit.SessionId));
            }
            
            // Need to filter by session ID
            if (revitSessionToFind == REVIT_SESSION_LOOKUP.REVIT_SESSION_CURRENTUSER_ONLY)
            {
                revits = revits.Where(r => r.SessionId == current.SessionId).ToArray();
            }
            else
            if (revitSessionToFind == REVIT_SESSION_LOOKUP.REVIT_SESSION_OTHER_USERS_ONLY)
            {
                revits = revits.Where(r => r.SessionId != current.SessionId).ToArray();
            }

            current.Dispose();
            return revits;
        }

        /// <summary>
        /// Gets the number of Revit processes associated with the current user on this machine.
        /// </summary>
        /// <param name="revitSessionToFind"></param>
        /// <returns></returns>
        internal int GetNumberOfRevitInstancesRunning(REVIT_SESSION_LOOKUP revitSessionToFind = REVIT_SESSION_LOOKUP.REVIT_SESSION_ALL)
        {
            System.Diagnostics.Process[] revits = System.Diagnostics.Process.GetProcessesByName("Revit");
            System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();

            if (revits == null)
                return 0;

            System.Diagnostics.Process[] allRevits = revits;

            foreach (System.Diagnostics.Process revit in revits)
            {
                _log.DebugFormat("Total Revits Running {0}", revits.Length);
            }

            // Need to filter by session ID
            if (revitSessionToFind == REVIT_SESSION_LOOKUP.REVIT_SESSION_CURRENTUSER_ONLY)
            {
                revits = revits.Where(r => r.SessionId == current.SessionId).ToArray();
            }
            else
            if (revitSessionToFind == REVIT_SESSION_LOOKUP.REVIT_SESSION_OTHER_USERS_ONLY)
            {
                revits = revits.Where(r => r.SessionId != current.SessionId).ToArray();
            }

            // Any remaining....
            if (revits != null)
            {
                // Check for suspended Revits....
                try
                {
                    revits = removeSuspended(revits);
                }
                catch (Exception ex)
                {
                    _log.Debug("Error when removing suspended processes: " + ex.ToString() );
                }

                _log.DebugFormat("Found {0} Revit instances using {1} search with session {2}",
                    revits.Length,
                    revitSessionToFind.ToString(),
                    current.SessionId);

                int count = 0;
                foreach (System.Diagnostics.Process revit in revits)
                {
                    _log.DebugFormat("Revit {0} Id {1}, HasExited {2}, SessionId {3}",
                        ++count,
                        revit.Id,
                        ProcessHelper.HasExited(revit.Id),
                        revit.SessionId);
                }

                int found = revits.Length;
                foreach (System.Diagnostics.Process p in allRevits)
                    p.Dispose();
                current.Dispose();
                return found;
            }
            
            return 0;
        }

        /// <summary>
        /// Removal of suspended Revits - Sometimes with a crash you can get suspended processes hanging around
        /// 
        /// Note - UPDATE - March 27, 2018 - For some reason revits will be bumped down in to the below
        /// methodology.  They ARE in fact in a suspended state but could become unsuspended after being used again.  None 
        /// should be counted...???  What is this method- all processes come here, to our knowledge, following an ACTUAL
        /// revit crash where the task is complete but the revit process itself has not exited.  If this is only 
        /// true then we MUST mark processes that have come here from teh crash as FINISHED otherwise at least one 
        /// revit will always be counted and the revitCount will NEVER be zero!!  First we check if stray into this
        /// for no reason - if the private memory size less that X then just bump down processes.
        /// 
        /// </summary>
        /// <param name="revits"></param>
        /// <returns></returns>
        private Process[] removeSuspended(Process[] revits)
        {
            List<Process> okProcesses = new List<Process>();
            foreach (Process proc in revits)
            {
                bool ignoreProcess = false;
                foreach (ProcessThread pt in proc.Threads)
                {
                    if (pt.ThreadState == System.Diagnostics.ThreadState.Wait && pt.WaitReason == System.Diagnostics.ThreadWaitReason.Suspended)
                        ignoreProcess = true;
                }

                // Double check....Process may not be suspended.
                //
                // Check private memory size too....
                // If this process has a private memory size of less than 50 KB then also set it to be removed....
                if (!ignoreProcess)
                {
                    if (proc.PrivateMemorySize64 < 0 || proc.PrivateMemorySize64 / 1024 < _tolBytes)
                        ignoreProcess = true;
                }

                if (!ignoreProcess)
                    okProcesses.Add(proc);
                else
                    _log.InfoFormat("Ignoring suspeded Revit instance {0} in Session {1}", 
                        proc.Id,
                        proc.SessionId);
            }

            return okProcesses.ToArray();
        }
    }
}
