/*
 * Adapts ITaskLogger to a plain string callback, prefixing each entry with its creation time and
 * task id; a null callback drops the entries.
 */
using System;
using System.Threading.Tasks;
using TaskActionAPI;

namespace Clarity.TaskServerCommon
{
    public class PostTaskActionDetailedLogger: ITaskLogger
    {
        private Action<string> _logF;

        public PostTaskActionDetailedLogger(Action<string> log)
        {
            _logF = log;
        }

        public void AddToTaskLog(int taskId, string logEntry, DateTime created)
        {
            _logF?.Invoke($"{created.ToString()} Post Task Action {taskId}: {logEntry}");
        }
    }
}
