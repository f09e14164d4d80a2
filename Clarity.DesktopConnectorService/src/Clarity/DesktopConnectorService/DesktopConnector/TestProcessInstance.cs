/*
 * Watches one process by id and decides whether it looks hung. Each IsLockedUp call reads private
 * memory plus working set. The reading is pushed onto a stack while it stays the same, and a
 * changed reading empties the stack. More than six matching readings on the stack, or a windowed
 * process that stays unresponsive across a five-second recheck, counts as locked up. A process
 * that has exited counts as not locked up.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Clarity.DesktopConnectorService.DesktopConnector
{
    class TestProcessInstance
    {
        private const int MAX_SNAPSHOTS = 6;
        public Stack<long> MemSnapShots { get; set; }
        /// <summary>
        /// Stays -1 unless set by the constructor; a non-positive id makes IsLockedUp report true
        /// at once.
        /// </summary>
        private int _processId = -1;

        public TestProcessInstance(int id)
        {
            MemSnapShots = new Stack<long>();
            _processId = id;
            // The constructor's reading is the first snapshot, so six identical later readings
            // bring the count to seven and cross the limit.
            MemSnapShots.Push(getMemory(id));
        }

        /// <summary>
        /// Returns 0 when no process has this id, so an exited process gets a first snapshot of 0.
        /// </summary>
        private long getMemory(int processId)
        {
            Process proc = null;
            try
            {
                proc = Process.GetProcessById(processId);
            }
            catch (System.ArgumentException)
            {
                return 0;
            }

            using (proc)
            {
                return proc.PrivateMemorySize64 + proc.WorkingSet64;
            }
        }

        public bool IsLockedUp(System.Action<string> log)
        {
            if (_processId <= 0)
            {
                return true;
            }

            Process proc = null;
            try
            {
                proc = Process.GetProcessById(_processId);
            }
            catch(System.ArgumentException)
            {
                return false;
            }

            using (proc)
            {
                if (memSnapshotsExceeded(proc))
                {
                    log($"Max snapshots ({MAX_SNAPSHOTS}) exceeded for {proc.Id}");
                    return true;
                }

                log($"Monitoring Process: {proc.Id}. Memory Snapshots: " + string.Join(",", MemSnapShots));

                // A process with no main window skips the responsiveness test and is judged only
                // by the memory rule.
                if (proc.MainWindowHandle == System.IntPtr.Zero)
                {
                    return false;
                }

                try
                {
                    if (!proc.Responding)
                    {
                        // One unresponsive reading is not enough; Refresh drops cached state so
                        // the second Responding check is current.
                        Thread.Sleep(5000);
                        proc.Refresh();
                        if (!proc.Responding)
                        {
                            // The process may have exited during the wait, which counts as not
                            // locked up.
                            if (noLongerExists())
                            {
                                return false;
                            }
                            log($"Process {proc.Id} not responding.");
                            return true;
                        }
                    }
                }
                catch (System.Exception)
                {

                }
                // Any exception while querying responsiveness falls through to false.
                return false;
            }
        }

        private bool noLongerExists()
        {
            try
            {
                Process.GetProcessById(_processId).Dispose();
            }
            catch (System.ArgumentException)
            {
                return true;
            }
            return false;
        }

        private bool memSnapshotsExceeded(Process proc)
        {
            var currentMemSnapshot = proc.PrivateMemorySize64 + proc.WorkingSet64;

            // Example: stack [X] and reading X gives [X, X]; reading Y empties the stack instead,
            // and the next call restarts it with its own reading through the empty-stack branch.
            if (MemSnapShots.Count > 0)
            {
                if (MemSnapShots.Peek() == currentMemSnapshot)
                {
                    MemSnapShots.Push(currentMemSnapshot);
                }
                else
                {
                    MemSnapShots.Clear();
                }
            }
            else
            {
                MemSnapShots.Push(currentMemSnapshot);
            }
    
            return MemSnapShots.Count > MAX_SNAPSHOTS;
        }
    }

}
