/*
 * Marks a batch of tasks as errored with one shared error number, message and type, and reports
 * each task through the task manager. Parent supertasks of those tasks are then asked to check
 * whether they are complete. Callers set the error properties before calling MarkAllInError.
 */
using Clarity.DistributedTasks.Interfaces;
using System.Collections.Generic;
using System.Linq;
using Telsavia.PluginAPI;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.TaskService;

namespace DalviVia
{
    internal class HandleExceptionOnTasks
    {
        private ITaskManager _taskManager;

        /// <summary>
        /// Stays System unless a caller sets another type.
        /// </summary>
        public TaskErrorType ErrorType { get; internal set; } = TaskErrorType.System;

        public HandleExceptionOnTasks(ITaskManager taskManager) { _taskManager = taskManager; }

        public string ErrorMessage { get; internal set; }
        public int ErrorNumber { get; internal set; }
        public bool ErrorMessageAppend { get; internal set; }

        internal void MarkAllInError(Dictionary<Clarity.DistributedTasks.Task, ITaskProcessor> taskToProcessor, List<TaskWrapper> superTasksWithChildren)
        {
            IList<TaskWrapper> superTasksModified = new List<TaskWrapper>();

            foreach (var pair in taskToProcessor)
            {
                pair.Key.Status = Clarity.DistributedTasks.TaskManagerConsts.TaskStatusEnum.Error;
                pair.Key.ErrorNumber = ErrorNumber;
                // When appending, the new message follows the task's existing message after a
                // space.
                pair.Key.ErrorMessage = (ErrorMessageAppend == false) ? ErrorMessage : pair.Key.ErrorMessage + " " + ErrorMessage;
                pair.Key.ErrorType = ErrorType;
                _taskManager.SetTaskInErrored(pair.Key);

                // A child task whose parent is in the supplied list is counted as finished on that
                // parent.
                if (pair.Key.ParentId.HasValue)
                {
                    var possibleMatch = superTasksWithChildren.FirstOrDefault(x => x.GetTask().Id == pair.Key.ParentId.Value);
                    if (possibleMatch != null)
                    {
                        possibleMatch?.OneTaskFinished(pair.Key);
                        superTasksModified.Add(possibleMatch);
                    }
                }
            }

            // Completion checks run only after every task has been marked, so each parent sees all
            // of its failed children.
            foreach (var super in superTasksModified)
            {
                super.CheckCompleted(_taskManager);
            }
        } //end of method

    } // end of class
} //end of namespace
