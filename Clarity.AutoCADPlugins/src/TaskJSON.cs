using Clarity.DistributedTasks;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Clarity.AutoCADPlugins
{
    internal class TaskJSON
    {
        public TaskJSON() { }
        internal static Clarity.DistributedTasks.Task GetTaskFromJSON(string taskOutputDir)
        {
            Clarity.DistributedTasks.Task t = null;
            // JSON output from the Task Processor
            if (Directory.Exists(taskOutputDir))
            {
                string jsonData = File.ReadAllText(Path.Combine(taskOutputDir, "taskOutput.json"));
                t = TaskSerializer.DeSerialize(jsonData);
            }
            return t;
        }

        internal static string FindMetricsJson(string tmpFolder, Action<string> log)
        {
            for(int i=0; i<3; i++)
            {
                string jsonPath = System.IO.Path.Combine(tmpFolder, "Metrics.json");
                if (!System.IO.File.Exists(jsonPath))
                {
                    jsonPath = System.IO.Path.Combine(Path.Combine(tmpFolder, "output"), "Metrics.json");
                    if (!System.IO.File.Exists(jsonPath))
                    {
                        jsonPath = System.IO.Path.Combine(Path.Combine(tmpFolder, "metrics"), "Metrics.json");
                        log($"Expected to find the metric file here, but it's not: {jsonPath}");
                    }
                }
                //sometimes metrics are a little slow to show up before doing the rest of the check, so let's just sleep for just a 
                //moment just in case.
                System.Threading.Thread.Sleep(300);

                //If found, return right away
                if (System.IO.File.Exists(jsonPath))
                {
                    return jsonPath;
                }
            }

            //it should have been found at this point
            throw new ClarityException("The metrics were not generated or the metric data was not found after running? Check logs.", ClarityErrorCode.ParentFileCountMismatch, TargetErrorType.Server);
        }
    }
}
