/*
 * Decides whether an external process has hung by combining memory readings with a check on
 * whether its window responds. TestProcessInstance takes a first memory reading when it is built.
 * Each later IsLockedUp call takes one more reading and checks the window. ProcessTimer is a timer
 * that only carries the id of the process to watch.
 */
using System;
using System.Collections.Generic;
using Clarity.SysUtils;

namespace Clarity.CadCommon
{
    internal class TestProcessInstance
    {
        private const int MAX_SNAPSHOTS = 6;
        private int _processId = -1;

        public Stack<long> MemSnapShots { get; set; }

        internal TestProcessInstance(int processId)
        {
            MemSnapShots = new Stack<long>();
            _processId = processId;
            MemSnapShots.Push(getMemory(processId));
        }

        /// <summary>
        /// The reading is private bytes plus working set. An id that no longer matches a running
        /// process gives 0.
        /// </summary>
        private long getMemory(int processId)
        {
            System.Diagnostics.Process proc = null;
            try
            {
                proc = System.Diagnostics.Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return 0;
            }

            using (proc)
            {
                return proc.PrivateMemorySize64 + proc.WorkingSet64;
            }
        }

        public bool IsLockedUp(Action<string> log)
        {
            // A non-positive id counts as locked up without looking for any process. A process
            // that can't be found counts as not locked up.
            if (_processId <= 0) return true;

            System.Diagnostics.Process proc = null;
            try
            {
                proc = System.Diagnostics.Process.GetProcessById(_processId);
            }
            catch (ArgumentException)
            {
                return false;
            }

            using (proc)
            {
                var snapshotsExceeded = memSnapshotsExceeded(proc);
                if (snapshotsExceeded)
                {
                    log(string.Format("Max snapshots ({0}) exceeded for {1}", MAX_SNAPSHOTS, proc.Id));
                    return true;
                }

                log(string.Format("Monitoring Process: {0}. Memory Snapshots: ", proc.Id) + 
                    string.Join(",", MemSnapShots));

                // A process with no main window is judged by its memory readings alone.
                if (proc.MainWindowHandle == IntPtr.Zero)
                {
                    return false;
                }

                try
                {
                    if (!proc.Responding)
                    {
                        // Waits five seconds and asks again so a brief stall is not reported. If
                        // the process exits during the wait, it counts as not hung.
                        System.Threading.Thread.Sleep(5000);
                        if (!proc.Responding)
                        {
                            if (noLongerExists()) return false;

                            log(string.Format("Process {0} not responding.", proc.Id));
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                }

                return false;
            }
        }

        private bool noLongerExists()
        {
            try
            {
                System.Diagnostics.Process.GetProcessById(_processId).Dispose();
            }
            catch (ArgumentException)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: a stack holding 500 and a new reading of 500 gives a count of 2. A reading of
        /// 600 empties the stack without storing itself, so the next call starts a new run. The
        /// result is true once more than 6 equal readings are stacked.
        /// </summary>
        private bool memSnapshotsExceeded(System.Diagnostics.Process proc)
        {
            long currentMemory = proc.PrivateMemorySize64 + proc.WorkingSet64;

            if (MemSnapShots.Count > 0)
            {
                if (MemSnapShots.Peek() == currentMemory)
                {
                    MemSnapShots.Push(currentMemory);
                }
                else
                {
                    MemSnapShots.Clear();
                }
            }
            else
            {
                MemSnapShots.Push(currentMemory);
            }

            return MemSnapShots.Count > MAX_SNAPSHOTS;
        }
    }

    internal class ProcessTimer : System.Timers.Timer
    {
        public int ProcessToWatch { get; set; }

        public ProcessTimer( double interval )
            : base(interval)
        {
            // -1 means no process has been assigned yet.
            ProcessToWatch = -1;
        }
    }
}
