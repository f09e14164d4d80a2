/*
 * Request bodies sent to the cloud when claiming tasks, reporting a task's error and posting its
 * log progress.
 */
using System.Collections.Generic;

namespace Clarity.DistributedTasks.ClarityCloud.Models.Requests
{
    public class TaskClaimRequest
    {
        /// <summary>
        /// The IDs of the tasks to claim, sent with the claiming process's ID.
        /// </summary>
        public List<int> TasksIds { get; set; }

        public int ProcessId { get; set; }
    }

    public class TaskErrorRequest
    {
        public int CurrentTaskId { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorType { get; set; }
    }

    public class TaskLogMessageRequest
    {
        public int CurrentTaskId { get; set; }

        public string LogEntry { get; set; }

        public int PercentComplete { get; set; }
    }
}
