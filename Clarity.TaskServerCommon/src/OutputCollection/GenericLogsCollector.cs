/*
 * Copies the log files that an ILogCollector gathers for the current task id into the log
 * location. Paths that contain "journal" or "taskserver" are renamed to fixed names, and other
 * files keep their own names. Missing files are logged and skipped. Copy errors are not caught and
 * reach the caller.
 */
using Clarity.DistributedTasks;
using static Clarity.SysUtils.ProgramDataUtils;
using Clarity.TaskServerCommon.Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Clarity.TaskServerCommon.OutputCollection
{
    /// <summary>
    /// This class is responsible for collecting all forms of application logging that make sense to collect 
    /// and pass along with a task so the log can be attached to the task for debugging/diagnosing purposes
    /// </summary>
    internal sealed class GenericLogsCollector : IOutputCollector
    {
        ILogCollector fileCollector;

        readonly Action<string, bool> _log;
        private Clarity.DistributedTasks.Task _currentTask;

        string IOutputCollector.Name => "GenericLogsCollector";

        public GenericLogsCollector(Clarity.DistributedTasks.Task currentTask, ILogCollector collectJournal, Action<string,bool> log)
        {
            _currentTask = currentTask;
            fileCollector = collectJournal;
            _log = log;
        }

        public bool Collect(string logLocation, string outputLocation)
        {
            // Messages from the log collector are logged with toUI false, so they stay out of the
            // UI.
            var files = fileCollector.Collect(_currentTask.Id, m => log(m,false));
            log($"Adding logging diagnostics for task {_currentTask.Id}");
            foreach (var sourceFile in files)
            {
                if (System.IO.File.Exists(sourceFile))
                {
                    // The match runs on the whole lowercased path, folders included, and "journal"
                    // is tested first. A path containing both words is therefore named
                    // journal.0001.txt. Several files mapping to the same name overwrite each
                    // other, so the last one copied wins.
                    string newLogFile = sourceFile.ToLower().Contains("journal") ? "journal.0001.txt"
                                                                                 : sourceFile.ToLower().Contains("taskserver") ? "taskserver-log.txt"
                                                                                                                               : System.IO.Path.GetFileName(sourceFile);

                    System.IO.File.Copy(sourceFile, SysUtils.PathExtension.CombinePathWithCatch(logLocation,newLogFile), true);
                   
                    
                }
                else
                    log("Task log file doesn't exist: " + sourceFile, true);
            }
            // Returns true even when some listed files were missing.
            return true;
        }

        private void log(string msg, bool toUI = true)
        {
            _log?.Invoke(msg, toUI);
        }

    }
}
