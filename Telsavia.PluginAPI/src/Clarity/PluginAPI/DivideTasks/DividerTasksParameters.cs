/*
 * Turns a task's parameters into its division settings: whether to split, above how many items,
 * and in batches of what size. It also records whether the task is itself a sub task and which
 * items it holds. The setters are private, so CreateDefault is the only way values get in.
 */
using System.Collections.Generic;
using Telsavia.PluginAPI;
using Telsavia.PluginAPI.V000000;

namespace Clarity.PluginAPI.DivideTasks
{
    /// <summary>
    /// How a task divides its items into sub tasks, read from its parameters.
    /// </summary>
    public sealed class DividerTasksParameters : IDividerTaskParameters
    {
        private const string SplitLargeTasksParameter = "Split Large Tasks";
        private const string SplitIfGreaterThanXItemsParameter = "Split If Greater Than X Items";
        private const string BatchSizeParameter = "Split Batch Size";

        public bool SplitLargeTasks { get; private set; }
        public int SplitIfGreaterThanXItems { get; private set; }
        public int BatchSize { get; private set; }
        public bool IsSubTask { get; private set; }
        public string SubTaskItemCombinedSuffix { get; private set; }
        public IList<string> SubTaskItemIds { get; private set; }

        public static DividerTasksParameters CreateDefault(Task t)
        {
            // The sub-task fields are copied from DividerSubTasksParameters, which reads the same
            // task.
            var subTask = DividerSubTasksParameters.Create(t);
            // With none of the three parameters set, there is no splitting, the threshold is 50
            // and batches hold 25. A batch size such as "abc" that doesn't parse as an integer
            // also gives 25.
            return new DividerTasksParameters
            {
                SplitLargeTasks = t.GetParameterBool(SplitLargeTasksParameter, false),
                SplitIfGreaterThanXItems = t.GetParameterInt(SplitIfGreaterThanXItemsParameter, 50),
                BatchSize = t.GetParameterInt(BatchSizeParameter, 25),
                IsSubTask = subTask.IsAProcessingSubTask,
                SubTaskItemCombinedSuffix = subTask.SubTaskCombinedSuffix,
                SubTaskItemIds = subTask.SubTaskItems
            };
        }

        public override string ToString()
        {
            return $"Divide tasks: split {SplitLargeTasks}, above {SplitIfGreaterThanXItems} item(s), batches of {BatchSize}; sub task {IsSubTask} with {SubTaskItemIds?.Count ?? 0} item(s) {SubTaskItemCombinedSuffix}";
        }
    }
}
