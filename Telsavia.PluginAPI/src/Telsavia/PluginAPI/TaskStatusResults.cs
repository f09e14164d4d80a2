/*
 * Tracks the status of a list of task ids. WaitMaxSecondsUntilFinished polls the ITaskApi
 * repeatedly, and InterpretResults sorts each returned task into an in-process, succeeded or
 * failed list. The summary properties are computed from those three lists. The lists are rebuilt
 * on each interpretation, so the properties reflect only the latest poll that returned data.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;

namespace Telsavia.PluginAPI
{
    public sealed class TaskStatusResults
    {
        /// <summary>
        /// With an empty id list and no results, this is true.
        /// </summary>
        public bool Success { get { return succeededTasks.Count == taskIds.Count && failedTasks.Count == 0; } }
        /// <summary>
        /// A failure counts as partial only if something succeeded or is still running. AllFailures
        /// ignores running tasks, so both properties can be true at once.
        /// </summary>
        public bool SomeFailures { get { return (succeededTasks.Count > 0 || tasksInProcess.Count > 0) && failedTasks.Count > 0; } }
        public bool AllFailures { get { return succeededTasks.Count == 0 && failedTasks.Count > 0; } }
        public bool SomeProcessing { get { return tasksInProcess.Count > 0; } }
        public int NumberFailures { get { return failedTasks.Count; } }
        public int NumberStillProcessing { get { return tasksInProcess.Count; } }
        /// <summary>
        /// Each entry is the returned task object's ToString text, not necessarily its bare id.
        /// </summary>
        public string StillProcessingList { get { return string.Join(", ", tasksInProcess);  } }
        public string FailedList { get { return string.Join(", ", failedTasks); } }

        /// <summary>
        /// The caller's list is kept by reference, and its Count drives both Success and the check
        /// for missing ids.
        /// </summary>
        private List<int> taskIds;

        IList<String> succeededTasks = new List<String>();
        IList<String> failedTasks = new List<String>();
        IList<String> tasksInProcess = new List<String>();

        private readonly ITaskApi taskApi;
        private readonly ITaskLogger log;

        public TaskStatusResults(ITaskApi taskApi, List<int> taskIds, ITaskLogger log)
        {
            this.taskIds = taskIds;
            this.taskApi = taskApi;
            this.log = log;
        }

        /// <summary>
        /// A null result marks every id as failed. Otherwise missing ids throw before sorting, and
        /// an Unknown or unlisted status throws.
        /// </summary>
        internal void InterpretResults(ICollection<Clarity.DistributedTasks.Task> statusFromResults)
        {
            tasksInProcess.Clear();
            succeededTasks.Clear();
            failedTasks.Clear();
            if (statusFromResults == null)
            {
                // This replaces the list object itself, and the entries are the bare ids as
                // strings.
                failedTasks = taskIds.ConvertAll(x => x.ToString());
                return;
            }
            verifyAllReturned(statusFromResults);
            foreach (var s in statusFromResults)
            {
                switch (s.Status)
                {
                    case TaskManagerConsts.TaskStatusEnum.New:
                    case TaskManagerConsts.TaskStatusEnum.InProgress:
                    case TaskManagerConsts.TaskStatusEnum.Uploading:
                        tasksInProcess.Add(s.ToString());
                        break;
                    case TaskManagerConsts.TaskStatusEnum.Completed:
                        succeededTasks.Add(s.ToString());
                        break;
                    case TaskManagerConsts.TaskStatusEnum.Failed:
                    case TaskManagerConsts.TaskStatusEnum.Error:
                    case TaskManagerConsts.TaskStatusEnum.Killed:
                        failedTasks.Add(s.ToString());
                        break;
                    case TaskManagerConsts.TaskStatusEnum.Unknown:
                    default:
                        throw new ClarityException($"Unable to determine status '{s.Status}' for task '{s}'", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.TaskApiInvalidInput);
                }
            }
        }

        /// <summary>
        /// Every requested id must appear among the returned tasks, and all missing ids are listed
        /// in one exception.
        /// </summary>
        private void verifyAllReturned(ICollection<Clarity.DistributedTasks.Task> statusFromResults)
        {
            var missingStatuses = new List<int>();
            foreach (var id in taskIds)
            {
                if (!statusFromResults.Any(x => x.Id == id))
                    missingStatuses.Add(id);
            }
            if (missingStatuses.Count > 0)
                throw new ClarityException($"Task status for {missingStatuses.Count} tasks was not returned with the api: {string.Join(",", missingStatuses)}");
        }

        /// <summary>
        /// Runs at least once, even with a limit of 0, and returns this for chaining. Exceptions
        /// from InterpretResults propagate. With a fast API and a limit of 2, the loop sleeps 300
        /// ms about seven times, until the truncated elapsed time reaches 2.
        /// </summary>
        public TaskStatusResults WaitMaxSecondsUntilFinished(int maxWaitInSeconds)
        {
            var startTime = DateTime.Now;
            var checkTime = 0;
            var noStatuses = false;
            do
            {
                var statusFromResults = taskApi.GetTaskStatuses(taskIds);
                // An empty id list never counts as missing statuses, so it ends after one pass.
                // When nothing is returned, the previous lists are kept.
                noStatuses = taskIds.Count > 0 && (statusFromResults == null || statusFromResults.Count == 0);
                if (statusFromResults != null && statusFromResults.Count > 0)
                    InterpretResults(statusFromResults.Values);
                else
                    log.Log("No task statuses were returned from the api. Retry after waiting some time.");
                System.Threading.Thread.Sleep(300);
                // The cast truncates: 1.8 seconds counts as 1.
                checkTime = (int)(DateTime.Now - startTime).TotalSeconds;
                log.Log($"Waited {checkTime} seconds for {taskIds.Count} created tasks to finish");
            } while ((noStatuses || SomeProcessing) && checkTime < maxWaitInSeconds);

            return this;
        }
    }
}
