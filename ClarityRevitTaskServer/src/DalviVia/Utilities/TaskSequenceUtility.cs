using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using DalviVia.TaskHandlers;

namespace DalviVia.Utilities
{
    internal class TaskSequenceUtility
    {
        internal class TaskLogging
        {
            public ITaskManager TaskManager { get; set; }

            public Action<string> LogAction { get; set; }

            public void log(string msg)
            {
                LogAction?.Invoke(msg);
            }

            public void logToTask(int id, string msg)
            {
                TaskManager?.SendTaskLog(id, new TaskEventLogEntry { Message = msg, TimeStamp = DateTime.Now }, true);
            }
        }

        /// <summary>
        /// Once we have claimed all of our tasks, we need to remove the wrapping task and task sequences that didnt claim all of their children tasks.
        /// This is a workaround for where the c4r client issues getList and claim and requires the claim of all child tasks at once, however that action
        /// uses the last saved list.  In cases of multiple child tasks and a large number of parents, a single parent may fail to claim all of its children, 
        /// losing its position to receive the last child and currently keeping it from allowing children with its parent id to get claimed by another parent.
        /// This can result in a task lockup where no task server can claim due to the following: parent 2000 has no children, parent 2001 has no children,
        /// children of parent 2000 are all present except one, but parent 2001 is not able to claim its 2 tasks because they are partially claimed by 2000.
        /// When this happens, no client can claim tasks until a partially claimed task is unclaimed and returned to the pool. 
        /// The other name for this issue is "First to the finish line".
        /// </summary>
        /// <param name="claimed"></param>
        /// <param name="tasksWrappedWithChildren"></param>
        /// <param name="taskLogging"></param>
        internal static void getUpdatedTasksWithChildrenBasedOnClaimed(ICollection<Clarity.DistributedTasks.Task> claimed, List<TaskWrapper> tasksWrappedWithChildren, TaskLogging taskLogging)
        {
            if (claimed == null || claimed.Count == 0)
            {
                return;
            }

            if (!claimed.Any(x => x.HasChildTasks))
            {
                return;
            }

            var claimedParentTasks = new List<TaskWrapper>();
            foreach (var t in claimed)
            {
                if (!t.HasChildTasks)
                {
                    continue;
                }
                
                // We need to align our already wrapped task with its children from claimed...
                var parentTask = tasksWrappedWithChildren.FirstOrDefault(x => x.GetTask().Id == t.Id);
                if (t.ChildTasks.Count == parentTask.ChildTasksTotalCount)
                {
                    taskLogging.log($"TaskWrapper: Task '{t}' has {t.ChildTasks.Count} children and {parentTask.ChildTasksTotalCount} were already assigned to it.  No need to re-wrap the task.");
                    continue;
                }
                var childTasks = claimed.Where(x => t.ChildTasks.Contains(x.Id)).ToList();
                if (childTasks.Count != t.ChildTasks.Count)
                {
                    claimedParentTasks.Add(parentTask);
                    taskLogging.log($"TaskWrapper: Parent Task '{t}' lists {t.ChildTasks.Count} children but {childTasks.Count} were found in the claimed list!");
                    t.ErrorMessage = $"Unable to find the correct number of children for the task sequnece, expected {t.ChildTasks.Count} but only found {childTasks.Count} in the claimed tasks.";
                    t.ErrorNumber = (int)Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.TaskSequenceMissingChildren;
                    taskLogging.TaskManager.SetTaskInErrored(t);
                    foreach (var childTask in childTasks)
                    {
                        childTask.ErrorMessage = $"Unable to find the correct number of children for the task sequnece, expected {t.ChildTasks.Count} but only found {childTasks.Count} in the claimed tasks.";
                        childTask.ErrorNumber = (int)Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.TaskSequenceMissingChildren;
                        taskLogging.TaskManager.SetTaskInErrored(childTask);
                    }
                    continue;
                }
                // The wrapped task is missing children who were claimed in the same batch.
                taskLogging.log($"TaskWrapper: Claimed Task '{t}' has {t.ChildTasks.Count} children but only {parentTask.ChildTasksTotalCount} were already assigned to it.  Re-wrapping the task with the correct children");
                parentTask.SetChildAndParent(t, childTasks);
            }

            if (claimedParentTasks.Count <= 0)
            {
                return;
            }

            try
            {
                foreach (var p in claimedParentTasks)
                {
                    taskLogging.log($"TaskWrapper: Removing {claimedParentTasks.Count} errored tasks from our processing list.");
                    foreach (var c in p.ChildTasksTotal)
                    {
                        var childTask = claimed.FirstOrDefault(x => x.Id == c.Id);
                        if (childTask != null)
                            claimed.Remove(childTask);
                    }

                    
                    var parentTask = claimed.FirstOrDefault(x => x.Id == p.GetTask().Id);
                    if (parentTask != null)
                    {
                        claimed.Remove(parentTask);
                    }
                    tasksWrappedWithChildren.Remove(p);
                }

                taskLogging.log($"{claimedParentTasks.Count} tasks failed to match the claimed count and were removed from processing at this time.");
            }
            catch (Exception e)
            {
                taskLogging.log("TaskWrapper: Error removing errored tasks from processing list: " + e.Message);
            }
        }

        /// <summary>
        /// As C4r code on the host will claim task sequences and parent tasks separately, we need to wrap them together before we can process them.
        /// When we send the list of claimed tasks back to the host, the parent and child tasks will actually be the only tasks in the claimed list.
        /// </summary>
        /// <param name="tasksToClaim"></param>
        /// <param name="taskLogging"></param>
        /// <returns></returns>
        internal static List<TaskWrapper> getTasksWithChildren(ICollection<Clarity.DistributedTasks.Task> tasksToClaim, TaskLogging taskLogging)
        {
            var tasksWrapped = new List<TaskWrapper>();
            if (tasksToClaim == null || tasksToClaim.Count == 0)
            {
                return tasksWrapped;
            }

            var tasksWithChildTasks = tasksToClaim.Where(t => t.ParentId.HasValue).ToList();
            taskLogging.log($"TaskWrapper: Wrapping {tasksToClaim.Count} tasks with {tasksWithChildTasks.Count} children in the list");
            foreach (var t in tasksToClaim)
            {
                if (t.Parameters == null)
                {
                    taskLogging.log($"TaskWrapper: Task '{t}' has no parameters. Please edit this task to correct parameters and restart the task. Can not claim!");
                    continue;
                }
                // These catches were neccessary if you wish to claim (lock) the tasks even if not completing for 'not expected' reasons. 
                // Currently the client does not claim tasks that don't have all of the parent/child info they need.

                string taskInfo = t.TypeName;
                if (t.HasChildTasks)
                {
                    taskInfo += " - With Child Tasks";
                }
                if (t.ParentId.HasValue)
                {
                    taskInfo += $" - Is Child of {t.ParentId}";
                }

                taskLogging.log($"TaskWrapper: Wrapping task '{t}' of type '{taskInfo}'");
                var childMissing = new List<int>();
                if (t.HasChildTasks)
                {
                    // If we can't find child tasks, we have 3 options:
                    // 1. check the task server job executes directory - 
                    // 2. add a to do for host people to clean out task server database for future child tasks
                    // 3. allow the host to ignore the error (Remember, for legacy tasks on task server this child task did not exist, 
                    // we are just finding less children than we really expect.
                    var childTasks = new List<Clarity.DistributedTasks.Task>();
                    taskLogging.log($"Task {t} has {t.ChildTasks.Count} parameters we need to find. Ids: {string.Join(",", t.ChildTasks)}");

                    // In some cases the task sequence parts of the queue get confused and these may not be in the right order.
                    foreach (var childId in t.ChildTasks)
                    {
                        var childTask = tasksToClaim.FirstOrDefault(x => x.Id == childId);
                        // there are issues with the Host creating tasks with id's despite the transaction issue fix
                        // there's nothing we can do to fix an error on the host directly.
                        // A new release is needed mark all task sequences with no tasks with a 'missing child' error?
                        // Or, on the back-end, when claiming a parent with the same id as a sequence, set the sequence to be missing child unless it has all it needs right then and there.
                        if (childTask == null)
                        {
                            taskLogging.log($"TaskWrapper: Task sequence '{t}' is missing a necessary child task '{childId}' in the list of tasks retrieved from the HOST.");
                            childMissing.Add(childId);
                        }
                        else
                        {
                            if (childTask.ParentId.GetValueOrDefault() != t.Id)
                            {
                                // If our child task is not assigned to a valid parent, we will pass on that because the Revit Client app doesnt care.
                                taskLogging.log($"TaskWrapper: Child Task '{childTask}' has the wrong parent id! Expected '{t.Id}' but found '{childTask.ParentId.GetValueOrDefault()}'. This is just a warning, we will still claim the task sequence.");
                            }
                            childTasks.Add(childTask);
                        }
                    }
                    if (childTasks.Count == 0)
                    {
                        // Added to support a running host plugin workaround (see the git history for more info).
                        taskLogging.log($"TaskWrapper: No children tasks found for parent task: {t}.  Task will not be claimed!");
                    }
                    else if (childTasks.Count != t.ChildTasks.Count)
                    {

                        string msg = $"Waiting to claim '{t}' on Task Server {Environment.MachineName} until all {t.ChildTasks.Count} of the child tasks are available? Missing Children: {string.Join(",", childMissing)}";
                        taskLogging.logToTask(t.Id, msg);
                        taskLogging.log($"TaskWrapper: Expected '{t.ChildTasks.Count}' but host only returned '{childTasks.Count}' tasks.  Task will not be claimed!");
                    }
                    else
                    {
                        taskLogging.log($"TaskWrapper: Task '{t}' has all '{childTasks.Count}' children, Adding to task wrapper for claiming");
                        tasksWrapped.Add(new TaskWrapper(t, childTasks, taskLogging.log));
                    }
                }
                else if (!TaskWrapper.HasAParentTask(t)) //if it has no parent or children then wrap it.
                {
                    taskLogging.log($"TaskWrapper: Wrapped a singular task {t} for processing");
                    tasksWrapped.Add(new TaskWrapper(t, null, taskLogging.log));
                }
                else if (!TaskWrapper.ValidateChildTaskHasParentInAvailableTasks(t, tasksToClaim))
                {
                    taskLogging.log($"TaskWrapper: A task sequence child task {t} is missing parent task '{t.ParentId.GetValueOrDefault()}' in returned available task list! Waiting to claim!");
                }
            }
            return tasksWrapped;
        }
    }
}
