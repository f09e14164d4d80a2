/*
 * Splits a large set of work items across newly scheduled sub tasks, so that the running task
 * handles only part of the set itself. A caller builds a TaskDivider from a template Task and an
 * IDividerSet, may ask ShouldDivide, then calls Divide. Divide keeps chunk 0 for the running task
 * and creates one sub task per remaining chunk through CreateTaskApiManager. It records the ids of
 * the sub tasks that were created and returns the items the caller must still process. Wait and
 * LogAllSubTasksCurrentStatuses then query those recorded ids, and only Divide fills that id list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.PluginAPI.Task_Api.Interfaces.Implementation;
using Clarity.PluginAPI.Task_Api.Implementation;
using Telsavia.PluginAPI.V000000;
namespace Clarity.PluginAPI.DivideTasks
{
    /// <summary>
    /// The type argument is the item type of the divided set, and Divide returns items of that
    /// type.
    /// </summary>
    public sealed class TaskDivider<T>
    {
        /// <summary>
        /// The template task: it is copied for each sub task, it is the source of both parameter
        /// objects and its log receives all messages.
        /// </summary>
        private readonly Task _t;
        private readonly IDividerTaskParameters _divideTaskParameters;
        /// <summary>
        /// Built from the template task's own parameters and used to tell whether the current run
        /// is already a processing sub task.
        /// </summary>
        private readonly DividerSubTasksParameters _dividedSubTaskParameters;
        private readonly IDividerSet<T> _dividedSet;
        /// <summary>
        /// Stays null until Divide passes every check that would keep the items local, and
        /// afterwards holds only the ids of sub tasks created successfully.
        /// </summary>
        private List<int> _taskIdsLaunched;

        public bool SplitTask { get { return _divideTaskParameters.SplitLargeTasks; } }
        /// <summary>
        /// True only after Divide has created at least one sub task; failed creations are never
        /// recorded here.
        /// </summary>
        public bool LaunchedOtherTasks { get { return _taskIdsLaunched != null && _taskIdsLaunched.Count() > 0; } }
        private bool IsAProcessingSubTask { get { return _dividedSubTaskParameters.IsAProcessingSubTask; } }
        public bool TaskScheduleIdMissing { get { return !_t.HasParameter("Clarity.ScheduleId"); } }
        /// <summary>
        /// Reading ChunkCount makes the set do its chunking on first access.
        /// </summary>
        public int ChunkCount { get { if (_dividedSet == null) return -1; return _dividedSet.ChunkCount; } }
        /// <summary>
        /// The same parameters supply both the chunk size of the string set and the split
        /// thresholds, so the two stay consistent.
        /// </summary>
        public static TaskDivider<string> GetTaskDividerForStrings(Task t, string[] listOfStrings, IDividerTaskParameters overrideParameters = null)
        {
            var parameters = overrideParameters ?? DividerTasksParameters.CreateDefault(t);
            if (t == null) throw new ClarityException("No template task provided!", ClarityErrorCode.SubTaskProcessingError);
            return new TaskDivider<string>(t, DividerSetOfStrings.GetDividerSetOfStringsForDividing(
                parameters.BatchSize, listOfStrings), parameters);
        }

        /// <summary>
        /// Only the set is checked here; a null task is caught later by Divide and Wait.
        /// </summary>
        public TaskDivider(Task t, IDividerSet<T> dividedSet, IDividerTaskParameters overrideParameters = null)
        {
            if (overrideParameters != null) log("Overriding default split task parameters with inputted values from user.");
            if (dividedSet == null)
                throw new ClarityException("No divided set provided!", ClarityErrorCode.SubTaskProcessingError);
            _t = t;
            _divideTaskParameters = overrideParameters ?? DividerTasksParameters.CreateDefault(t);
            _dividedSubTaskParameters = DividerSubTasksParameters.Create(t);
            _dividedSet = dividedSet;
        }

        /// <summary>
        /// Returns true only when splitting is enabled and the count is strictly greater than the
        /// threshold: with a threshold of 100, 100 items give false and 101 give true. It does not
        /// check batch size, schedule id or the sub-task flag, so Divide can still keep every item
        /// local after this returns true.
        /// </summary>
        public bool ShouldDivide()
        {
            if (_dividedSet == null)
                return false;
            if (!SplitTask)
                return false;
            if (_divideTaskParameters.SplitIfGreaterThanXItems < _dividedSet.TotalCount)
                return true;
            return false;
        }

        /// <summary>
        /// Every early return below gives back the whole set, so the caller processes everything
        /// itself; only the sub-task case throws.
        /// </summary>
        public T[] Divide()
        {
            if (_t == null)
                throw new ClarityException("No template task provided!", ClarityErrorCode.SubTaskProcessingError);
            if (_dividedSet == null)
                throw new ClarityException("No divided set provided!", ClarityErrorCode.SubTaskProcessingError);
            if (_dividedSubTaskParameters == null)
                throw new ClarityException("No divided sub tasks parameters provided!", ClarityErrorCode.SubTaskProcessingError);
            if (_divideTaskParameters == null)
                throw new ClarityException("No divided task parameters provided!", ClarityErrorCode.SubTaskProcessingError);

            if (!SplitTask)
            {
                return _dividedSet.AllItems;
            }
            if (_dividedSet.TotalCount <= _divideTaskParameters.SplitIfGreaterThanXItems)
            {
                log($"Only {_dividedSet.TotalCount} items(s) - no divide and conquer.");
                return _dividedSet.AllItems;
            }
            // A set that fits in one batch would yield a single chunk, so nothing would be gained
            // by creating sub tasks.
            if (_dividedSet.TotalCount <= _divideTaskParameters.BatchSize) {
                log($"The Divide and Conquer chunk size ({_divideTaskParameters.BatchSize}) is larger than the number of items ({_dividedSet.TotalCount}) - we will not do Divide and Conquer in this case?", true);
                return _dividedSet.AllItems;
            }
            // Sub tasks are created from the template task, so without a schedule id the items
            // stay with the current run.
            if (TaskScheduleIdMissing) {
                log("Unable to create a task with no inputted scheduleId!", true);
                return _dividedSet.AllItems;
            }
            // Throwing, rather than returning all items, stops a sub task that is itself large
            // enough to split from creating further sub tasks.
            if (IsAProcessingSubTask)
                throw new ClarityException("Sub task processing is already happening, don't divide further!", ClarityErrorCode.SubTaskProcessingError);

            log($"We WILL divide and conquer the " + _dividedSet.TotalCount + " items(s).", true);
            // Chunk 0 stays with this run, and each chunk from 1 on becomes its own sub task.
            var numOfTasksToCreateIncludingFirstInSchedule = _dividedSet.ChunkCount;
            log("Breaking up into " + numOfTasksToCreateIncludingFirstInSchedule + " chunks.");
            _taskIdsLaunched = new List<int>();
            var itemsToProcessForMainTask = new List<T>();
            itemsToProcessForMainTask.AddRange(_dividedSet.FirstChunk);
            var totalTasksIncludingSelfRun = numOfTasksToCreateIncludingFirstInSchedule - 1;
            // Example: with 250 items and a batch size of 100, the set makes chunks of 84, 84 and
            // 82. The loop creates two sub tasks, named "Split into Set: 2/3" and "Split into Set:
            // 3/3", and 84 items stay local.
            for (var i = 1; i < numOfTasksToCreateIncludingFirstInSchedule; i++)
            {
                var iPlus1 = i + 1;
                // The chunk's items travel as one pipe-joined string, and the sub task is flagged
                // as a processing sub task.
                var creationOptions = new TaskCreateOptions()
                    .Add(DividerSubTasksParameters.IsProcessingParameter, true)
                    .Add(DividerSubTasksParameters.SubTaskNameParameter, $"Split into Set: {iPlus1}/{numOfTasksToCreateIncludingFirstInSchedule}")
                    .Add(DividerSubTasksParameters.SubTaskItemsParameter, _dividedSet.GetChunkAsSubsetList(i));

                // Only a positive id counts as a created task; any other value goes to the
                // fallback branch.
                var taskId = CreateTaskApiManager.CreateTask(_t, creationOptions, TaskServerInstrucionOverridesForTaskDivision.OverridesForDivision());
                if (taskId > 0) {
                    log($" => Created {iPlus1}/{numOfTasksToCreateIncludingFirstInSchedule} sub task: {taskId}. Adding to the parent list for main tast run.", true);
                    addLaunchedTask(taskId);
                }
                else {
                    log($" => Failed to create  {iPlus1}/{totalTasksIncludingSelfRun} sub task: {taskId}", true);
                    //Add the missing items back to process with the main parent task since no subtask with it.
                    itemsToProcessForMainTask.AddRange(_dividedSet.GetChunk(i));
                }
            }
            // With a single chunk the whole set is returned, so the local list is used only when a
            // split really took place.
            return numOfTasksToCreateIncludingFirstInSchedule <= 1 ? _dividedSet.AllItems : itemsToProcessForMainTask.ToArray();
        }
        /// <summary>
        /// The ErrorMessage notes are appended back to back without separators. Several can apply
        /// at once: for example, no successes, one task still running and one failure sets both
        /// AllFailures and SomeFailures.
        /// </summary>
        public TaskStatusResults Wait(int maxWait = 1200)
        {
            if (_t == null)
                throw new ClarityException("No template task provided!", ClarityErrorCode.SubTaskProcessingError);
            var statusResults = CreateTaskApiManager.GetTaskStatusesAndWaitForCompleted(_t, _taskIdsLaunched, maxWait);
            if (statusResults.SomeProcessing)
                _t.ErrorMessage += "Some Sub Tasks are still processing. Tasks: " + statusResults.StillProcessingList;
            if (statusResults.AllFailures)
                _t.ErrorMessage += "All Sub Tasks failed";
            if (statusResults.SomeFailures)
                _t.ErrorMessage += $"{statusResults.NumberFailures}/{_taskIdsLaunched.Count} Sub Tasks failed. Failed Tasks: {statusResults.FailedList}\"";
            return statusResults;
        }

        /// <summary>
        /// Gives a one-off status snapshot without waiting, and turns any exception into a log line
        /// so the caller never sees it.
        /// </summary>
        public void LogAllSubTasksCurrentStatuses() {
            try {
                if (_t == null)
                {
                    log("No template task found for logging!", false);
                    return ;
                }
                var statusResults = CreateTaskApiManager.GetTaskStatuses(_t, _taskIdsLaunched);
                if (statusResults.SomeProcessing)
                    log("Some Sub Tasks are still processing. Tasks: " + statusResults.StillProcessingList, true);
                if (statusResults.AllFailures)
                    log($"All {_taskIdsLaunched.Count} Sub Tasks failed", true);
                if (statusResults.SomeFailures)
                    log($"{statusResults.NumberFailures}/{_taskIdsLaunched.Count} Sub Tasks failed. Failed Tasks: {statusResults.FailedList}", true);
            }
            catch (Exception ex)
            {
                 log($"Unable to log sub task statuses: {ex.Message}");
            }
        }
        /// <summary>
        /// Creates the list on first use, so ids can be recorded even if Divide has not set it up.
        /// </summary>
        private void addLaunchedTask(int subTaskId)
        {
            if (_taskIdsLaunched == null)
                _taskIdsLaunched = new List<int>();
            _taskIdsLaunched.Add(subTaskId);
        }

        /// <summary>
        /// A null task makes logging a no-op; visible is passed through to the task log unchanged.
        /// </summary>
        private void log(string msg, bool visible = false) {
            _t?.AddToLog(msg, visible);
        }

    }
}
