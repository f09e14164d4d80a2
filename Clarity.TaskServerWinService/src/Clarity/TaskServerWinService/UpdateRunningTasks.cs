/*
 * Returns the tasks this host holds to the task manager when the service state changes.
 * ResetTasksOnHost splits the list by status and calls SetTaskToStatus for each task: tasks not in
 * progress go back to NEW, and in-progress tasks are marked errored with a message naming the
 * cause. Both methods do nothing when no manager was given.
 */
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using static Clarity.DistributedTasks.TaskManagerConsts;
using static Clarity.TaskServerWinService.ServiceState;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// Contains methods for resetting tasks to default (NEW) value
    /// </summary>
    internal class UpdateRunningTasks
    {
        /// <summary>
        /// Logger named after the declaring class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// May be null, in which case both methods return without touching any task.
        /// </summary>
        ITaskManager _manager = null;

        /// <summary>
        /// Constructor with Task Manager
        /// </summary>
        /// <param name="mgr">ITaskManager type</param>
        public UpdateRunningTasks(ITaskManager mgr)
        {
            this._manager = mgr;
        }


        /// <summary>
        /// Sets the given task to the given status
        /// </summary>
        /// <param name="t">Task to be updated</param>
        /// <param name="statusToSet">Status to be updated to</param>
        /// <param name="stateChange">Service state change that caused the update</param>
        internal void SetTaskToStatus(Task t, TaskStatusEnum statusToSet, ServiceState.State stateChange)
        {
            if (_manager == null)
                return;

            // Only New and Error are handled; any other requested status leaves the task
            // unchanged.
            if (statusToSet == TaskStatusEnum.New)
            {
                // The status is set on the object before ResetTaskToNew, so the manager receives
                // the task already marked NEW.
                t.Status = TaskManagerConsts.TaskStatusEnum.New;
                this._manager.ResetTaskToNew(t);
            }
            else if (statusToSet == TaskStatusEnum.Error)
            {
                // Only the Shutdown state gets the shutdown message; every other state gets the
                // service-stopped text.
                t.ErrorMessage = stateChange == ServiceState.State.Shutdown
                    ? "This task was killed when the machine was shut down"
                    : "This task was killed when the service was stopped.";
                this._manager.SetTaskInErrored(t);
            }
        }


        /// <summary>
        /// Resets the tasks on current service
        /// </summary>
        internal void ResetTasksOnHost(IList<Task> currentTasksRunningFromServer, ServiceState.State stateChange)
        {
            if (this._manager == null)
            {
                log.Info("No manager for resetting tasks on shutdown");
                return;
            }                

            // A null or empty list ends the call quietly, with nothing logged.
            if (currentTasksRunningFromServer == null || currentTasksRunningFromServer.Count == 0)
                return;

            // Any status other than InProgress counts here, so three tasks with one InProgress
            // give two resets to NEW and one error.
            List<Task> newTasks = currentTasksRunningFromServer.Where(t => t.Status != TaskStatusEnum.InProgress).ToList();
            List<Task> claimedTasks = currentTasksRunningFromServer.Where(t => t.Status == TaskStatusEnum.InProgress).ToList();


            if (newTasks != null && newTasks.Count > 0)
            {
                log.Info("Setting " + newTasks.Count + " claimed tasks associated with windows task server back to NEW : " + string.Join(",", newTasks.Select(x => x.Id)));

                newTasks.ForEach(t =>
                {
                    SetTaskToStatus(t, TaskStatusEnum.New, stateChange);
                });
            }

            // Errored tasks are handled after all resets, and each message uses the same
            // stateChange.
            if (claimedTasks != null && claimedTasks.Count > 0)
            {
                log.Info("Setting " + claimedTasks.Count + " in-progress tasks with windows task server to errored : " + string.Join(",", claimedTasks.Select(x => x.Id)));

                claimedTasks.ForEach(t =>
                {
                    SetTaskToStatus(t, TaskStatusEnum.Error, stateChange);
                });
            }
        }

    }
}
