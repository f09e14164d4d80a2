/*
 * Holds one unit of work for the task server, either a wrapped task sequence or a single task,
 * together with its consumer data. Id reads TaskWrapper.ParentId when a wrapper is set and
 * otherwise Task.Id, so one of the two must be set.
 */
using Clarity.DistributedTasks;
using System.Collections.Generic;

namespace Clarity.TaskServerWinService
{
    internal class TaskDataContainer
    {
        public DalviVia.TaskWrapper TaskWrapper { get; set; }
        public Clarity.DistributedTasks.Task Task { get; set; }
        public bool IsTaskSequence {  get { return TaskWrapper != null; } }

        public int Id
        {
            get
            {
                if (IsTaskSequence)
                    return TaskWrapper.ParentId;
                return Task.Id;
            }
        }
        public List<WindowsTaskConsumerData> TaskData = new List<WindowsTaskConsumerData>();
    }
}
