/*
 * Reads a sub task's settings from three named task parameters and exposes them through
 * IDividerSubTaskParameters, including a set-number suffix derived from the sub task name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Clarity.PluginAPI.DivideTasks;

namespace Telsavia.PluginAPI.V000000
{
    /// <summary>
    /// The parameters a divided task hands to each sub task it creates.
    /// </summary>
    internal sealed class DividerSubTasksParameters : IDividerSubTaskParameters
    {
        /// <summary>
        /// Parameter names read by Create. Whatever writes the sub task's parameters must use these
        /// same strings.
        /// </summary>
        public const string IsProcessingParameter = "SubTask.IsProcessing";
        public const string SubTaskNameParameter = "SubTask.Name";
        public const string SubTaskItemsParameter = "SubTask.Items";

        public bool IsAProcessingSubTask { get; private set; }
        public string SubTaskName { get; private set; }
        public IList<string> SubTaskItems { get; private set; }

        // "Split into Set: 2/5" gives "Set_[2]_of_[5]", as the main task names its own set.
        public string SubTaskCombinedSuffix
        {
            get
            {
                // A name with no "digits / digits" part, or a null name, gives an empty suffix.
                var m = Regex.Match(SubTaskName ?? "", @"(\d+)\s*/\s*(\d+)");
                return m.Success ? $"Set_[{m.Groups[1].Value}]_of_[{m.Groups[2].Value}]" : "";
            }
        }

        /// <summary>
        /// Missing parameters fall back to false and empty strings. Items are split on '|', and
        /// empty pieces are dropped, so "a||b|" gives two items and an unset parameter gives an
        /// empty list.
        /// </summary>
        public static DividerSubTasksParameters Create(Task t)
        {
            return new DividerSubTasksParameters
            {
                IsAProcessingSubTask = t.GetParameterBool(IsProcessingParameter, false),
                SubTaskName = t.GetParameterValue(SubTaskNameParameter, ""),
                SubTaskItems = t.GetParameterValue(SubTaskItemsParameter, "").Split('|').Where(s => s.Length > 0).ToList()
            };
        }
    }
}
