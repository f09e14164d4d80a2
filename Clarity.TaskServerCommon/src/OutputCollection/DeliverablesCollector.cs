/*
 * Gathers a task's output files into a single outputFiles.zip in the output location. Collect
 * copies each output file into a per-task temp folder, skipping any file named metrics.json in any
 * letter case and renaming name clashes. It then zips the whole temp folder and deletes that
 * folder in a finally block, whether or not zipping succeeded. Progress and copy failures go to
 * the optional log callback.
 */
using Clarity.DistributedTasks;
using Clarity.SysUtils;
using System;

namespace Clarity.TaskServerCommon.OutputCollection
{
    /// <summary>
    /// This class is responsible for collecting the output of a task and placing into the task output array. 
    /// </summary>
    internal sealed class DeliverablesCollector : Interfaces.IOutputCollector
    {
        Task _currentTask;

        readonly Action<string, bool> _log;

        string Interfaces.IOutputCollector.Name => "DeliverablesCollector";

        public DeliverablesCollector(Task currentTask, Action<string, bool> log)
        {
            _currentTask = currentTask;
            _log = log;
        }

        public bool Collect(string logLocation, string outputLocation)
        {
            var workingTempOut = TempLocationUtils.CreateTempLocation("TaskOut_" + _currentTask.ExternalId + "_deliverablesTemp");
            try
            {

                var outputFile = System.IO.Path.Combine(outputLocation, "outputFiles.zip");
                // Names that differ only in letter case count as clashes, so two files that would
                // collide in the flat temp folder get distinct names.
                var usedNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in _currentTask.OutputFiles)
                {
                    if (System.IO.Path.GetFileName(item).ToLower() == "metrics.json")
                        continue;
                    var itemInfo = new System.IO.FileInfo(item);
                    log("  => Moving output file " + item + " Size:  " + Formatting.BytesToString(itemInfo.Length) + " to temp output folder: " + workingTempOut, true);
                    var copyName = System.IO.Path.GetFileName(item);
                    var dupIndex = 1;
                    // Add fails while the name is taken, so a suffix is tried until one is free.
                    // For example, a second report.pdf becomes report_1.pdf, and if that is also
                    // taken the counter moves on to report_2.pdf. The counter restarts at 1 for
                    // each file.
                    while (!usedNames.Add(copyName))
                        copyName = System.IO.Path.GetFileNameWithoutExtension(item) + "_" + dupIndex++ + System.IO.Path.GetExtension(item);
                    var fileCopyLoc = System.IO.Path.Combine(workingTempOut, copyName);
                    // A failed delete is ignored here. The copy below then fails on the existing
                    // file and that failure is logged.
                    try
                    {
                        if (System.IO.File.Exists(fileCopyLoc))
                            System.IO.File.Delete(fileCopyLoc);
                    }
                    catch
                    {
                    }
                    // A failed copy is logged and the file is left out of the zip. The method
                    // still goes on and returns true.
                    try
                    {
                        System.IO.File.Copy(item, fileCopyLoc);
                    }
                    catch (Exception ex)
                    {
                        log(string.Format("Unable to move output file to {0} . Details: {1}", fileCopyLoc, ex), true);
                        
                    }

                  

                }
                log("Creating Output Zip File: " + outputFile, true);
                // Everything in the temp folder is zipped, so the archive holds only the files
                // whose copy succeeded.
                ZipArchiveCreator.ZipFolder(workingTempOut, outputFile, (m, b) => log(m,b));
                return true;
            }
            finally
            {
                try
                {
                    SysIOExtension.DeleteDirectory(workingTempOut);
                }    //if this fails, the cleanup service gets it the next pass
                catch { }
            }
        }
        private void log(string msg, bool toUI = true)
        {
            _log?.Invoke(msg, toUI);
        }


    }
}
