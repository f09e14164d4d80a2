/*
 * Timestamped message, one entry of a task's event history.
 */
using System;

namespace Clarity.DistributedTasks.Proxies
{
    public class TaskEventLogEntry
    {
        public DateTime TimeStamp { get; set; }

        public string Message { get; set; }
    }
}
