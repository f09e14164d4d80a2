using System;

namespace TaskActionAPI
{
    /// <summary>
    /// Where a post-task action's task writes its log entries.
    /// </summary>
    public interface ITaskLogger
    {
        void AddToTaskLog(int taskId, string logEntry, DateTime created);
    }
}
