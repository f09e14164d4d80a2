/*
 * Declares read-only contracts for dividing a task: a public one with split threshold, batch size
 * and sub-task item ids, and an internal one describing one processing sub-task.
 */
using System.Collections.Generic;

namespace Clarity.PluginAPI.DivideTasks
{
    public interface IDividerTaskParameters
    {
        bool SplitLargeTasks { get; }
        int SplitIfGreaterThanXItems { get; }
        int BatchSize { get; }

        bool IsSubTask { get; }
        string SubTaskItemCombinedSuffix { get; }
        IList<string> SubTaskItemIds { get; }
    }

    /// <summary>
    /// Being internal, this contract is visible only inside its own assembly.
    /// </summary>
    internal interface IDividerSubTaskParameters
    {
        bool IsAProcessingSubTask { get; }
        string SubTaskName { get; }
        IList<string> SubTaskItems { get; }
        string SubTaskCombinedSuffix { get; }
    }
}
