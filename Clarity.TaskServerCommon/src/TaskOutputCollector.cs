/*
 * Writes the serialized task to taskOutput.json in the output folder after pruning its output file
 * list. Paths ending in metrics.json, ignoring case, are dropped, which also catches names like
 * taskGeneralMetrics.json. The whole list is cleared when output is not being sent to the cloud.
 * Both changes stay on the shared Task object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Clarity.DistributedTasks;
using Clarity.SysUtils;
using Clarity.TaskServerCommon.Interfaces;

namespace Clarity.TaskServerCommon
{
    internal sealed class TaskOutputCollector : IOutputCollector
    {
        string IOutputCollector.Name => "TaskOutputCollector";

        private Task _currentTask;
        private bool _sendingOutputToCloud;

        public TaskOutputCollector(
            Task currentTask, 
            bool sendingOutputToCloud = true)
        {
            _currentTask = currentTask;
            _sendingOutputToCloud = sendingOutputToCloud;
        }

        public bool Collect(string logLocation, string outputLocation)
        {
            var newListNoMetricsJson = _currentTask.OutputFiles.Where(x => !x.ToLower().EndsWith("metrics.json")).ToList();
            if (newListNoMetricsJson.Count != _currentTask.OutputFiles.Count)
            {
                _currentTask.OutputFiles = newListNoMetricsJson;
            }

            _currentTask.OutputFiles = _sendingOutputToCloud ? _currentTask.OutputFiles : new List<string>(); 
            File.WriteAllText(outputLocation.CombinePathWithCatch("taskOutput.json"),
                              TaskSerializer.Serialize(_currentTask));
            return true;
        }
    }
}
