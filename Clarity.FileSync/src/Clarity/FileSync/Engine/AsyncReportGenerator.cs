using System;
using System.Collections.Concurrent;
using System.IO;
using System.Timers;

namespace Clarity.FileSync.Engine
{
    class AsyncReportGenerator
    {
        private ConcurrentQueue<String> _reportLines = new ConcurrentQueue<string>();
        string reportFilename;
        object _lock = new object();
        private System.Timers.Timer _startupTimer;

        private bool _linesAdded = false;

        /// <summary>
        /// Full filename with path that the log was written to
        /// </summary>
        public string ReportFilename
        {
            get
            {
                return reportFilename;
            }
        }

        /// <summary>
        /// Can ask the log generator if a report file was actually written at least once
        /// </summary>
        public bool HasReport
        {
            get => (!String.IsNullOrEmpty(ReportFilename) && System.IO.File.Exists(ReportFilename) && _linesAdded == true);
        }

        private Action<string> _logF;
        public AsyncReportGenerator(string reportFilename, Action<String> log, double intervalInMinutes = 0.25)
        {
            this.reportFilename = reportFilename;
            // we'll flush the very first time on a timer, then every interval as coded by the caller
            _startupTimer = new Timer(TimeSpan.FromMinutes(intervalInMinutes).TotalMilliseconds);
            _startupTimer.Elapsed += _writeTimer_Elapsed;
            _logF = log;
        }

        private void _writeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_reportLines.Count > 0)
            {
                _startupTimer.Stop();
                try
                {
                    Flush(false);
                }
                finally
                {
                    _startupTimer.Start();
                }
            }
        }

        /// <summary>
        /// restart the timer
        /// </summary>
        /// <param name="lineToAdd"></param>
        internal void WriteHeader(string lineToAdd)
        {
            _reportLines.Enqueue(lineToAdd + Environment.NewLine);
            _startupTimer.Start();
        }

        /// <summary>
        /// Any lines added, just add to the queue
        /// </summary>
        /// <param name="lineToAdd"></param>
        internal void WriteLine(string lineToAdd)
        {
            _linesAdded = true;
            _reportLines.Enqueue(lineToAdd + Environment.NewLine);
        }

        internal void Flush(bool final)
        {
            try
            {
                string line = string.Empty;
                lock (_lock)
                {
                    if (_reportLines.TryDequeue(out line))
                    {
                        // keep going until the line queue is empty
                        while (!string.IsNullOrEmpty(line))
                        {
                            try
                            {
                                // lock the write so we don't ever get a concurrency issue
                                lock (_lock)
                                {
                                    using (StreamWriter sw = File.AppendText(reportFilename))
                                    {
                                        sw.Write(line);
                                    }
                                    _reportLines.TryDequeue(out line);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logF($"Error writing report: {ex}, final = {final}");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logF($"Error writing report: {e}, final = {final}");
            }
        }
    }
}
