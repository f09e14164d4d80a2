using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ClarityTaskService
{
    class MonitorProcesses
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const int MAX_SNAPSHOTS = 5; // This is how many consecutive snapshots detected that the process is dormant
        const int SUPER_MAX_SNAPSHOTS = 10;

        public enum ResponsiveLitmas
        {
            LogAndMemory,
            MemoryAndResponsive
        }

        Stack<long> LogSizeSnapShots { get; set; }
        Stack<bool> RespondingSnapshots { get; set; }
        Stack<long> MemSnapShots { get; set; }
        Stack<long> MemDiffs { get; set; }

        private string _logFile;
        private readonly ResponsiveLitmas _typeOfResponsiveCheck;
        public int ProcId { get { return _processId; } }


        #region MinimumMemoryChange

        int _processId = -1;
        long _minimumMemoryChange = 10;

        #endregion MinimumMemoryChange

        public MonitorProcesses(int processId, ResponsiveLitmas litmas, long minimumMemoryChange = 0)
        {
            MemSnapShots = new Stack<long>();
            RespondingSnapshots = new Stack<bool>();
            MemDiffs = new Stack<long>();
            _processId = processId;
            _typeOfResponsiveCheck = litmas;
            _minimumMemoryChange = minimumMemoryChange;
            _log.Info("Initializing monitoring process: " + processId + " type:  " + litmas + " Snapshots: " + MAX_SNAPSHOTS);
        }

        public MonitorProcesses(int processId, string logFile, ResponsiveLitmas litmas, long minimumMemoryChange = 0) : this (processId, litmas, minimumMemoryChange)
        {
            LogSizeSnapShots = new Stack<long>();
            this._logFile = logFile;
        }

        /// <summary>
        /// Resgisters the log file for the process to watch - used for logAndMemory
        /// </summary>
        internal void SetLog(string file)
        {
            if (string.IsNullOrEmpty(this._logFile))
            {
                _log.Info("Setting log file for  type: " + _typeOfResponsiveCheck + " : " + file);
                if (LogSizeSnapShots == null)
                {
                    LogSizeSnapShots = new Stack<long>();
                }
                this._logFile = file;
                LogSizeSnapShots.Push(getLogSize(file));
            }
        }

        public bool IsLockedUp()
        {
            if (_processId <= 0)
            {
                return false;
            }
            Process proc = null;
            try
            {
                proc = Process.GetProcessById(_processId);
            }
            catch (System.ArgumentException)
            {
                return false;
            }

            using (proc)
            {
                _log.Info("Testing for unresponsive Revit litmus(" + _typeOfResponsiveCheck + "):");
                var memSnapshotsExceeded = this.memSnapshotsExceeded(proc);
                switch (this._typeOfResponsiveCheck)
                {
                    case ResponsiveLitmas.LogAndMemory:
                        var logExceeded = this.loggingChangeNotDetectedExceeded(proc);
                        var logSnapshotsExceeded = logExceeded.Item1;
                        var logSuperExceeded = logExceeded.Item2;
                        if (memSnapshotsExceeded && logSnapshotsExceeded)
                        {
                            _log.Info(" => EXCEEDED Memory and log size.");
                            return true;
                        }
                        else if (logSuperExceeded)
                        {
                            _log.Info(" => EXCEEDED super long log size.");
                            return true;
                        }
                        else
                        {
                            _log.Info(" => Snapshots not exceeded the maximum super log size threshold.");
                        }
                        break;
                    case ResponsiveLitmas.MemoryAndResponsive:
                        if (MemSnapShots.Count > 1)
                        {
                            var responsiveSnapshotsExceeded = this.responsiveSnapshotsExceeded(proc);
                            if (memSnapshotsExceeded && responsiveSnapshotsExceeded)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            //don't check for responsiveness until we have more than 1 snapshot
                            RespondingSnapshots.Clear();
                        }
                        break;
                    default:
                        return false;
                }

                return false;
            }
        }

        private long getLogSize(string logFile)
        {
            if (!File.Exists(logFile))
            {
                throw new ApplicationException("Input file is not valid for monitoring: " + logFile);
            }
            var fileInfo = new FileInfo(logFile);
            return fileInfo.Length;
        }

        /// <summary>
        /// Gets the sum of the private memory and the working set of the process in bytes.
        /// </summary>
        /// <returns>Zero if the process is not found</returns>
        private long getMemory(int processId)
        {
            Process process = null;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (System.ArgumentException)
            {
                return 0;
            }
            using (process)
            {
                return (process.PrivateMemorySize64 + process.WorkingSet64);
            }
        }

        /// <summary>
        /// Compares the last CHANGED log size (character count in log file) with the current one.  If they are the same the snapshot cycle is added.
        /// Returns whether the snapshot count exceeds MAX_SNAPSHOTS and whether it exceeds SUPER_MAX_SNAPSHOTS.
        /// </summary>
        private Tuple<bool, bool> loggingChangeNotDetectedExceeded(Process proc)
        {
            if (this._typeOfResponsiveCheck != ResponsiveLitmas.LogAndMemory)
            {
                return new Tuple<bool, bool>(false, false);
            }
            //this test for whether the responsiveness can't be done if the log file hasn't been set on the monitor.
            if (string.IsNullOrEmpty(this._logFile))
            {
                return new Tuple<bool, bool>(false, false);
            }
            var logFileLength = new FileInfo(this._logFile).Length;
            if (LogSizeSnapShots.Count > 0)
            {
                if (LogSizeSnapShots.Peek() == logFileLength)
                {
                    LogSizeSnapShots.Push(logFileLength);
                }
                else
                {
                    LogSizeSnapShots.Clear();
                    LogSizeSnapShots.Push(logFileLength);
                }
            }
            else
            {
                LogSizeSnapShots.Push(logFileLength);
            }
            _log.Info(" => LogSize Snapshots for : " + proc.Id + " : " + string.Join(",", LogSizeSnapShots));
            if (LogSizeSnapShots.Count > SUPER_MAX_SNAPSHOTS) { 
                _log.Info(string.Format(" => EXCEEDED SUPERSNAPSHOT: {0} Journal file snapshots for process {1} {2} size.", SUPER_MAX_SNAPSHOTS, proc.Id, LogSizeSnapShots.Peek()));
                return new Tuple<bool, bool>(true, true);
            }
            if (LogSizeSnapShots.Count > MAX_SNAPSHOTS)
            {
                _log.Info(string.Format(" => EXCEEDED: {0} Journal file snapshots for process {1} {2} size.", MAX_SNAPSHOTS, proc.Id, LogSizeSnapShots.Peek()));
                return new Tuple<bool, bool>(true, false);
            }
            return new Tuple<bool, bool>(false, false);
        }

        /// <summary>
        /// Tracks consecutive snapshots in which the process is not responding. The Proc.Responding
        /// test doesn't tell you if the process is actually in a responsive state for the user.
        /// </summary>
        private bool responsiveSnapshotsExceeded(Process proc)
        {
            if (proc.MainWindowHandle == System.IntPtr.Zero)
            {
                RespondingSnapshots.Push(false);
            }
            else
            {
                if (proc.Responding)
                {
                    RespondingSnapshots.Clear();
                    return false;
                }
                else if (!proc.Responding)
                {
                    //wait a little and then test again to see, this responsive flag may just be temporary for a long running process.
                    System.Threading.Thread.Sleep(5 * 1000);
                    proc.Refresh();
                    if (!proc.Responding)
                    {
                        RespondingSnapshots.Push(false);
                    }
                }
            }
            _log.Info(" => Responsive Snapshots for : " + proc.Id + " : " + string.Join(",", RespondingSnapshots));
            if (RespondingSnapshots.Count > MAX_SNAPSHOTS)
            {
                _log.Info(" => Responsive snapshots for process " + proc.Id + " exceeded the " + MAX_SNAPSHOTS + " count.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// <para>
        /// This is the primary testing criteria for determining whether the process is "dormant" in memory size.  If the
        /// memory changes response is true (not dormant) the reset is cleared and a new check is then pushed for a comparision
        /// with the next cycle through the control class.
        /// </para>
        /// </summary>
        private bool memSnapshotsExceeded(Process proc)
        {
            long memory = proc.PrivateMemorySize64 + proc.WorkingSet64;
            if (MemSnapShots.Count > 0)
            {
                var memoryLast = MemSnapShots.Peek();

                //set a range on the memory - CL-6898
                long memUpper = memoryLast + _minimumMemoryChange;
                long memLower = memoryLast - _minimumMemoryChange;
                if (memLower <= memory && memory <= memUpper)
                {
                    //In the range of the MinimumMemoryChange - we track as a running snapshot
                    if (_minimumMemoryChange == 0)
                    {
                        _log.Info($"Saving Memory snapshot {memory}");
                    }
                    else
                    {
                        _log.Info($"Saving Memory snapshot {memory} in range {memLower} - {memUpper} ");
                    }
                    MemSnapShots.Push(memory);
                    MemDiffs.Push(Math.Abs(memory - memoryLast));
                }
                else
                {

                    //Outside the range - pop these and restart
                    MemDiffs.Clear();
                    MemSnapShots.Clear();
                    MemSnapShots.Push(memory);
                }
            }
            else
            {
                MemSnapShots.Push(memory);
            }

            _log.Info(" => Mem Snapshots for : " + proc.Id + " : " + string.Join(",", MemSnapShots));
            _log.Info(" => Mem Diffs for : " + proc.Id + " : " + string.Join(",", MemDiffs));
            if (MemSnapShots.Count > MAX_SNAPSHOTS)
            {
                _log.Info(string.Format(" => EXCEEDED: {0} Memory snapshots for process {1} {2} memory.", MAX_SNAPSHOTS, proc.Id, MemSnapShots.Peek()));
                return true;
            }
            return false;
        }
    }
}
