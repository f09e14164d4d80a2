/*
 * Creates tasks from the schedule named in a running task's parameters and reads back their
 * statuses. Each call goes through a fresh task api built for the task's server and processor, and
 * the api's messages land in the task's log.
 */
using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.PluginAPI.Task_Api.Interfaces.Implementation;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.PluginAPI.Task_Api.Implementation
{
    /// <summary>
    /// Creates tasks from a running task's schedule and follows them, through the central server's task api.
    /// </summary>
    public static class CreateTaskApiManager
    {
        private const string ScheduleIdParameter = "Clarity.ScheduleId";

        /// <summary>
        /// Returns the id of the created task, or -1.
        /// </summary>
        public static int CreateTask(Task t, TaskCreateOptions options, TaskServerInstructionOverridesDefault overrides)
        {
            // Copies the options so the caller's object is left unchanged. The instruction
            // overrides are written afterwards, so they win over an option with the same key.
            var parameters = new Dictionary<string, string>(options?.TaskParameterOverrides ?? new Dictionary<string, string>());
            if (overrides != null)
                foreach (var p in overrides.ToParameters())
                    parameters[p.Key] = p.Value;
            // Only a file-scoped task passes its target on; other scopes send an empty target.
            var target = t.Scope == Task.TaskScopeEnum.File ? t.Target : "";
            var ids = getApi(t).CreateTask(t.GetParameterValue(ScheduleIdParameter, ""), target, parameters);
            // The first id returned is the result, e.g. [812, 813] gives 812; a null or empty list
            // gives -1.
            return ids != null && ids.Count > 0 ? ids[0] : -1;
        }

        public static TaskStatusResults GetTaskStatuses(Task t, List<int> taskIds)
        {
            var api = getApi(t);
            var results = new TaskStatusResults(api, taskIds, t.TaskLogger);
            results.InterpretResults(api.GetTaskStatuses(taskIds)?.Values);
            return results;
        }

        public static TaskStatusResults GetTaskStatusesAndWaitForCompleted(Task t, List<int> taskIds, int maxWaitInSeconds)
        {
            return new TaskStatusResults(getApi(t), taskIds, t.TaskLogger).WaitMaxSecondsUntilFinished(maxWaitInSeconds);
        }

        private static ITaskApi getApi(Task t)
        {
            // The api's messages go through AddToLog unforced, so they reach the logger but not
            // Logs.
            return DistributedTasksFactory.GetTaskCreateApi(t.Server, t.Processor, m => t.AddToLog(m, false));
        }
    }
}
