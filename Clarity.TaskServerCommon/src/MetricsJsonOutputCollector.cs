/*
 * Packs a metrics.json left in the artifact folder's metrics subfolder into metrics.zip in the
 * output folder, working inside a per-task temporary directory that is removed on every exit. The
 * source file and its folder are deleted after copying. When the source is missing, no zip is
 * written and the call still reports success.
 */
using System;
using System.IO;

using Clarity.DistributedTasks;
using Clarity.SysUtils;
using Clarity.TaskServerCommon.Interfaces;

namespace Clarity.TaskServerCommon
{
    internal sealed class MetricsJsonOutputCollector : IOutputCollector
    {
        string IOutputCollector.Name => "MetricsJsonOutputCollector";

        private Task _currentTask;
        private string _artifactPath;
        private readonly Action<string, bool> _log;

        public MetricsJsonOutputCollector(
            Task currentTask,
            string artifactPath,
            Action<string, bool> log)
        {
            _log = log;
            _currentTask = currentTask;
            _artifactPath = artifactPath;
        }

        public bool Collect(string logLocation, string outputLocation)
        {
            // Named after the task's external id. The finally block deletes it on every exit path,
            // including exceptions.
            var tmpDir = TempLocationUtils.CreateTempLocation("TaskOut_" + _currentTask.ExternalId + "_metricsTemp");
            try
            {
                var zipfile = Path.Combine(outputLocation, "metrics.zip");
                try
                {
                    // A leftover zip from an earlier run is removed first, and a failed delete is
                    // ignored.
                    if (File.Exists(zipfile))
                        File.Delete(zipfile);
                }
                catch
                {

                }
                var tempMetricsDir = tmpDir.CombinePathWithCatch("Metrics");

                if (!Directory.Exists(tempMetricsDir))
                {
                    Directory.CreateDirectory(tempMetricsDir);
                }

                var tempMetricsJSONFile = Path.Combine(tempMetricsDir, "taskGeneralMetrics.json");
                try
                {
                    if (File.Exists(tempMetricsJSONFile))
                        File.Delete(tempMetricsJSONFile);
                }
                catch
                {

                }
                var metricsOutputDirectory = _artifactPath.CombineAndCreate("metrics");
                var metricsFileLocation = Path.Combine(metricsOutputDirectory, "metrics.json");
                // Missing metrics are not an error: Collect returns true without writing a zip.
                if (!File.Exists(metricsFileLocation))
                {
                    log("No metrics json but expected here: " + metricsFileLocation);
                    return true;
                }
                log("Writing out the enumerated metrics JSON to file: " + tempMetricsJSONFile);
                try
                {
                    var metricsJSON = Path.Combine(tempMetricsDir, "metrics.json");
                    // Overwrites any copy already in the temp folder. If copying throws, the error
                    // is swallowed and the zip is still built from whatever the folder holds.
                    File.Copy(metricsFileLocation, metricsJSON, true);

                    try
                    {
                        // Cleanup failures are ignored. A file left behind here would be found
                        // again by a later call.
                        File.Delete(metricsFileLocation);
                        metricsOutputDirectory.DeleteDirectory();
                    }
                    catch
                    {

                    }
                }
                catch
                {


                }

                log("Creating Metrics Zip File: " + zipfile);
                // Zip messages are forwarded to the same logger together with their UI flag.
                ZipArchiveCreator.ZipFolder(tempMetricsDir, zipfile, (m, b) => log(m, b));
                return true;

            }
            finally
            {
                tmpDir.DeleteDirectory();
            }
        }

        private void log(string msg, bool toUI = true)
        {
            _log?.Invoke(msg, toUI);
        }
    }
}
