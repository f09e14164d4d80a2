/*
 * Copies Windows task log files from the Clarity logs folder into the log location. It takes every
 * top-level file whose name starts with "windowstask" in any letter case, or only the most
 * recently written one when latestOnly is set. The result does not depend on any task, and copies
 * overwrite files of the same name.
 */
using Clarity.SysUtils;

using Clarity.TaskServerCommon.Interfaces;
using System;
using System.IO;
using System.Linq;


namespace Clarity.TaskServerCommon.OutputCollection
{
    /// <summary>
    /// This class is responsible for collecting windows task logs and pass along with a task so the log can be attached to the task for debugging/diagnosing purposes
    /// </summary>
    internal sealed class WindowsLogsCollector : IOutputCollector
    {


        readonly Action<string, bool> _log;
        readonly bool _latestOnly;

        public string Name => "WindowsLogsCollector";

       public WindowsLogsCollector( bool latestOnly, Action<string,bool> log)
       {
            _log = log;
            _latestOnly = latestOnly; 
       }

        public bool Collect(string logLocation, string outputLocation)
        {
            string path = ProgramDataUtils.ClarityLogsFolder;
               
            log($"Adding Windows logging diagnostics for task processing {path} { (_latestOnly?" (LatestOnly)":"")}");

            
            DirectoryInfo d = new DirectoryInfo(path);

            // Lazy query: the folder listing is filtered only when it is enumerated below.
            // GetFiles lists the top level only, so subfolders are not searched.
            var files = d.GetFiles().Where(x => x.Name.ToLower().StartsWith("windowstask"));
            if (!_latestOnly)
            {
                foreach (var logFile in files)
                {
                    File.Copy(logFile.FullName, SysUtils.PathExtension.CombinePathWithCatch(logLocation, Path.GetFileName(logFile.FullName)), true);

                }
            }
            else
            {
                // Takes the file with the newest LastWriteTime. With no matching file this is null
                // and nothing is copied.
                var logFile = files.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                if (logFile != null)
                    File.Copy(logFile.FullName, SysUtils.PathExtension.CombinePathWithCatch(logLocation, Path.GetFileName(logFile.FullName)), true);
            }

            return true;
        }
        private void log(string msg, bool toUI = true)
        {
            _log?.Invoke(msg, toUI);
        }


    }
}
