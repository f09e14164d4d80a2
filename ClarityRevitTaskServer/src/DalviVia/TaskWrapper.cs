/*
 * Wraps a claimed task together with its claimed child tasks, so that a task sequence can be run
 * and reported as one unit. The constructor copies the parent's parameters and builds instruction
 * overrides from them. GetTasksToRun yields the children, or the parent alone when there are none.
 * As each child ends, OneTaskFinished records its id and any positive error number. Once every
 * child is recorded, CheckCompleted marks the parent errored if all children errored, and
 * completed otherwise, adding an aggregate error message when any child failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.PluginAPI.Task_Api.Implementation;

namespace DalviVia
{
    class TaskWrapper
    {
        public TaskServerInstructionOverridesDefault InstructionOverrides { get; internal set; }

        public int ChildTasksTotalCount
        {
            get
            {
                if (_childTasks == null) return 0;
                return _childTasks.Count;
            }
        }

        /// <summary>
        /// Counts the distinct child ids recorded by OneTaskFinished.
        /// </summary>
        public int ChildTasksCompletedCount { get{ return _childTasksCompleted.Count;;} }

        public List<Clarity.DistributedTasks.Task> ChildTasksTotal
        {
            get { return _childTasks; }
        }

        public List<int> ChildTasksCompleted { get { return _childTasksCompleted; } }

        public List<TaskParameter> TaskParameters { get; private set; }

        /// <summary>
        /// Builds a new list with the parent first and then each child; unlike
        /// ChildTasksTotalCount, it needs a non-null child list.
        /// </summary>
        public IList<Clarity.DistributedTasks.Task> ChildrenAndParent
        {
            get
            {
                IList<Task> tasks = new List<Task>(){_parentTask};
                foreach (Task task in _childTasks)
                {
                    tasks.Add(task);
                }
                return tasks;
            }
        }
        
        public bool ChildPostTaskActionWasAMoveCommand { get; private set; }

        /// <summary>
        /// Ids of children already reported finished. Duplicate reports are ignored, so each child
        /// counts once toward the total.
        /// </summary>
        List<int> _childTasksCompleted = new List<int>();
        /// <summary>
        /// Positive error numbers from finished children, one entry per report; CheckCompleted uses
        /// them to pick the parent's error number.
        /// </summary>
        List<int> _errorCodes = new List<int>();
        private Clarity.DistributedTasks.Task _parentTask;
        private List<Clarity.DistributedTasks.Task> _childTasks;
        private Action<String> _logF;
        /// <summary>
        /// Latches after the first SetInProgress that reaches the manager, so the manager is told
        /// only once.
        /// </summary>
        private bool _setInProgress;

        public Clarity.DistributedTasks.Task GetTask()
        {
            return _parentTask;
        }

        public int ParentId { get { return _parentTask.Id; } }

        public TaskWrapper(Clarity.DistributedTasks.Task parent, List<Clarity.DistributedTasks.Task> children, Action<String> logIn)
        {
            _logF = logIn;
            _childTasks = children;
            _parentTask = parent;
            TaskParameters = new List<TaskParameter>();
            _setInProgress = false;
            // Built from the raw parent parameters before the null check below; TaskParameters is
            // a separate list holding the same items.
            InstructionOverrides = new TaskServerInstructionOverridesDefault(parent.Parameters);
            if (parent.Parameters != null)
            {
                foreach (var p in parent.Parameters)
                    TaskParameters.Add(p);
            }
            ChildPostTaskActionWasAMoveCommand = false;
        }

        internal string GetClarityProjectId()
        {
            // The parent's own project id wins; otherwise the first child with a non-empty id is
            // used, and null comes back when there is none.
            if(!string.IsNullOrEmpty(GetTask().ClarityProjectId))
                return GetTask().ClarityProjectId;
            if(_childTasks == null || _childTasks.Count == 0)
            {
                return null;
            }
            var child = _childTasks.FirstOrDefault(x => !string.IsNullOrEmpty(x.ClarityProjectId));
            if(child != null)
            {
                return child.ClarityProjectId;
            }

            return null;
        }

        internal static bool HasAParentTask(Clarity.DistributedTasks.Task t)
        {
            // Both a null parent id and 0 count as having no parent.
            return t.ParentId.HasValue && t.ParentId.GetValueOrDefault() != 0;
        }

        internal static bool IsTaskSequence(TaskWrapper parentTask)
        {
            if(parentTask == null)
                return false;
            // The type name is compared after uppercasing, so "TaskSequence" and "tasksequence"
            // both qualify.
            return parentTask.GetTask().TypeName.ToUpper() == "TASKSEQUENCE";
        }

        internal static bool ValidateChildTaskHasParentInAvailableTasks(Clarity.DistributedTasks.Task tChild, ICollection<Clarity.DistributedTasks.Task> allTasksToClaim)
        {
            var parentId = tChild.ParentId.GetValueOrDefault();
            // A child whose parent id is missing from the tasks to claim is rejected; tasks with
            // parent id null or 0 always pass.
            if (parentId != 0)
            {
                if (!allTasksToClaim.Where(x => x.Id == parentId).ToList().Any())
                    return false;
            }
            return true;
        }

        internal static void SetChildPostTaskActionResults(TaskWrapper parentTask, bool moveCommandInChild, bool sentFilesToHost)
        {
            // Only task sequences record the move flag, and once set it stays true for the
            // wrapper.
            if (!IsTaskSequence(parentTask))
                return;
            if (moveCommandInChild)
            {
                parentTask.ChildPostTaskActionWasAMoveCommand = true;
            }
        }

        /// <summary>
        /// Replaces the parent and children but keeps the completion and error lists already
        /// collected.
        /// </summary>
        internal void SetChildAndParent(Clarity.DistributedTasks.Task t, List<Clarity.DistributedTasks.Task> claimedChildren)
        {
            _childTasks = claimedChildren;
            _parentTask = t;
        }

        internal void SetInProgress(Clarity.DistributedTasks.Interfaces.ITaskManager mgr, Clarity.DistributedTasks.Task currentTask, int loadModelTime)
        {
            // Returns silently when the task was already reported or no manager is given. In the
            // second case the latch stays false, so a later call that has a manager can still
            // report.
            if (_setInProgress)
                return;
            if(mgr == null)
                return;
            // Copies the start time and process id from the running task onto the parent before
            // handing it to the manager.
            GetTask().DateStarted = currentTask.DateStarted;
            GetTask().TaskProcessId = currentTask.TaskProcessId;
            GetTask().FileLoadTime = loadModelTime;
            mgr.SetTaskInProgress(GetTask());
            _setInProgress = true;
        }

        internal bool HasChildren()
        {
            return _childTasks != null && _childTasks.Count > 0;
        }

        internal List<Clarity.DistributedTasks.Task> GetTasksToRun()
        {
            // Without children, the parent runs as its only task, in a new one-element list.
            if(!HasChildren())
                return new List<Task>(){_parentTask};
            return _childTasks;
        }

        internal void OneTaskFinished(Clarity.DistributedTasks.Task currentChildTask)
        {
            // Tasks without a parent id are not counted toward the sequence.
            if(!currentChildTask.ParentId.HasValue)
                return;
            if(!_childTasksCompleted.Contains(currentChildTask.Id))
                _childTasksCompleted.Add(currentChildTask.Id);
            _parentTask.ErrorMessage = _parentTask.ErrorMessage;
            if (currentChildTask.ErrorNumber.HasValue)
            {
                // Error numbers of zero or below are not kept.
                if (currentChildTask.ErrorNumber.Value > 0)
                    _errorCodes.Add(currentChildTask.ErrorNumber.Value);
            }
        }

        internal void CheckCompleted(Clarity.DistributedTasks.Interfaces.ITaskManager _manager)
        {
            if (!HasChildren())
                return;
                
            // Completion requires every child to have been reported through OneTaskFinished;
            // partial progress returns without calling the manager.
            if (_childTasks.Count == _childTasksCompleted.Count)
            {
                if(_childTasks.Any(x => x.Status == TaskManagerConsts.TaskStatusEnum.Error || !string.IsNullOrEmpty(x.ErrorMessage)))
                {
                    _parentTask.ErrorMessage = "Some of the tasks in the sequence failed.";
                    // Example: a single collected code 12 becomes the parent's error number, while
                    // zero or several collected codes give 9.
                    _parentTask.ErrorNumber = _errorCodes.Count == 1 ? _errorCodes.First() : 9;
                }
                // The parent is errored only when every child errored. A mix of failures and
                // successes still ends as completed, carrying the message set above.
                if(_childTasks.All(x => x.Status == TaskManagerConsts.TaskStatusEnum.Error))
                {
                    _manager.SetTaskInErrored(_parentTask);
                    return;
                }
                _manager.SetTaskCompleted(_parentTask);
            }
        }

        internal bool AreAllChildrenFinished()
        {
            _logF?.Invoke(String.Format("{0}/{1} tasks are completed for Task Sequence", ChildTasksCompletedCount, ChildTasksTotalCount));
            // Needs a non-null child list, unlike HasChildren.
            return _childTasks.Count == _childTasksCompleted.Count;
        }

        internal bool SkipWhenChildFails()
        {
            // Matches the parameter name case-insensitively and needs a non-null parameter list.
            // Only the values "NO" or "FALSE", in any case, give true; a missing parameter, a null
            // value or any other value gives false.
            var flagParam = GetTask().Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CONTINUEONERROR");
            if (flagParam == null)
                return false;
            var value = flagParam.Value;
            if (value == null)
                return false;
            if (value.ToUpper() == "NO" || value.ToUpper() == false.ToString().ToUpper())
                return true;

            return false;
        }
    }
}
