/*
 * Packs model-open metrics for internal-model tasks into metrics.zip in the output folder. The
 * serialized ModelOpenMetrics become taskGeneralMetrics.json in a per-task temp folder. A
 * metrics.json found by GetMetricsJSONFile is copied beside it and its source deleted, then both
 * are zipped and the temp folder removed. Tasks without metrics, or of any other scope, are
 * skipped and still report success.
 */
using System;
using System.IO;

using Clarity.DistributedTasks;
using Clarity.SysUtils;
using Clarity.TaskServerCommon.Interfaces;

namespace Clarity.TaskServerCommon
{
    internal sealed class MetricsOutputCollector : IOutputCollector
    {
        string IOutputCollector.Name => "MetricsOutputCollector";

        private Task _currentTask;
        private string _artifactPath;
        private readonly Action<string, bool> _log;
        private readonly ModelOpenMetrics _modelOpenMetrics;

        public MetricsOutputCollector(
            ModelOpenMetrics modelOpenMetrics,
            Task currentTask,
            string artifactPath,
            Action<string, bool> log)
        {
            _modelOpenMetrics = modelOpenMetrics;
            _log = log;
            _currentTask = currentTask;
            _artifactPath = artifactPath;
        }

        public bool Collect(string logLocation, string outputLocation)
        {
            // Skipped cases return true, so a lack of metrics never marks collection as failed.
            if (_modelOpenMetrics == null)
            {
                return true;
            }

            if (_currentTask.Scope != TaskManagerConsts.TaskScopeEnum.internalModel)
            {
                return true;
            }

            // Named after the task's external id. The finally block removes it on every exit path,
            // including exceptions from writing or zipping.
            var tmpDir = TempLocationUtils.CreateTempLocation("TaskOut_" + _currentTask.ExternalId + "_metricsTemp");
            try
            {
                var zipfile = Path.Combine(outputLocation, "metrics.zip");
                try
                {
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

                // Write the metrics file to output send doen channel
                var tempMetricsJSONFile = Path.Combine(tempMetricsDir, "taskGeneralMetrics.json");
                try
                {
                    if (File.Exists(tempMetricsJSONFile))
                        File.Delete(tempMetricsJSONFile);
                }
                catch
                {

                }
                log("Writing out the open metrics to JSON to file: " + tempMetricsJSONFile);
                // Unlike the delete and copy steps, this write is not wrapped in a try, so a
                // failure here propagates out of Collect after the temp folder is removed.
                File.WriteAllText(tempMetricsJSONFile, _modelOpenMetrics.Serialize());

                var enumMetricsJSON = GetMetricsJSONFile();
                // When neither location holds the file, only the serialized open metrics go into
                // the zip.
                if (File.Exists(enumMetricsJSON))
                {
                    log("Writing out the enumerated metrics JSON to file: " + tempMetricsJSONFile);
                    try
                    {
                        var metricsJSON = Path.Combine(tempMetricsDir, "metrics.json");
                        File.Copy(enumMetricsJSON, metricsJSON, true);

                        try
                        {
                            // The source is removed only after a successful copy. A failed delete
                            // is ignored, and so is a failed copy.
                            File.Delete(enumMetricsJSON);
                        }
                        catch
                        {

                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    log("Metrics JSON file is missing: " + enumMetricsJSON + "!");
                }

                log("Creating Metrics Zip File: " + zipfile);
                ZipArchiveCreator.ZipFolder(tempMetricsDir, zipfile, (m, b) => log(m, b));
                return true;

            }
            finally
            {
                tmpDir.DeleteDirectory();
            }
        }

        /// <summary>
        /// Prefers &lt;artifactPath&gt;\metrics.json. Otherwise it scans the task's output files
        /// for a file name equal to metrics.json, ignoring case, and keeps the last match. With no
        /// match it returns the artifact path although that file does not exist, and Collect
        /// reports it as missing.
        /// </summary>
        private string GetMetricsJSONFile()
        {
            var fn = Path.Combine(_artifactPath, "metrics.json");

            if (!File.Exists(fn))
            {
                foreach (var f in _currentTask.OutputFiles)
                {
                    if (Path.GetFileName(f).ToLower() != "metrics.json")
                    {
                        continue;
                    }

                    var fi = new FileInfo(f);
                    // Only logs the size; Collect later copies the file and deletes its source.
                    log("  => Moving metrics json file " + f + " Size:  " + Formatting.BytesToString(fi.Length) + " to metrics folder");

                    fn = f;

                }
            }
            return fn;
        }

        private void log(string msg, bool toUI = true)
        {
            _log?.Invoke(msg, toUI);
        }
    }
}
