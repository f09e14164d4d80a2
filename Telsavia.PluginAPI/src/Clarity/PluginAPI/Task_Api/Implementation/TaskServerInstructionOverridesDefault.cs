/*
 * Reads three task-server instructions from a task's parameters and writes them back as parameters
 * for a new task. Values survive the round trip: ToParameters emits only what is set, and the
 * constructor reads it back the same way. The division subclass presets DoNotCombineWithOtherTasks
 * and nothing else.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.PluginAPI.Task_Api.Implementation
{
    /// <summary>
    /// What a task tells the task servers about running it, read from its parameters.
    /// </summary>
    public class TaskServerInstructionOverridesDefault
    {
        private const string DoNotUseTaskServersParameter = "TaskServer.DoNotUse";
        private const string DoNotCombineWithOtherTasksParameter = "TaskServer.DoNotCombineWithOtherTasks";
        private const string ShutDownImmediatelyParameter = "TaskServer.ShutDownImmediately";

        // Names of task servers, '|' between them.
        protected string DoNotUseTaskServers { get; set; }
        public bool DoNotCombineWithOtherTasks { get; protected set; }
        public bool ShutDownImmediately { get; protected set; }

        public bool DoNotUseThisTaskServer
        {
            get
            {
                // Splits at '|', trims each name and compares it with this machine's name
                // regardless of case. For example, "TS01 | ts02" on machine TS02 gives true, and a
                // null list gives false.
                return (DoNotUseTaskServers ?? "").Split('|').Any(s => string.Equals(s.Trim(), Environment.MachineName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Lets the subclass start with every instruction unset and set only those it needs.
        /// </summary>
        protected TaskServerInstructionOverridesDefault()
        {
        }

        public TaskServerInstructionOverridesDefault(IList<Clarity.DistributedTasks.TaskParameter> parameters)
        {
            DoNotUseTaskServers = value(parameters, DoNotUseTaskServersParameter);
            DoNotCombineWithOtherTasks = isTrue(value(parameters, DoNotCombineWithOtherTasksParameter));
            ShutDownImmediately = isTrue(value(parameters, ShutDownImmediatelyParameter));
        }

        internal Dictionary<string, string> ToParameters()
        {
            var p = new Dictionary<string, string>();
            // Unset instructions are left out rather than written as false.
            if (!string.IsNullOrEmpty(DoNotUseTaskServers))
                p[DoNotUseTaskServersParameter] = DoNotUseTaskServers;
            if (DoNotCombineWithOtherTasks)
                p[DoNotCombineWithOtherTasksParameter] = "true";
            if (ShutDownImmediately)
                p[ShutDownImmediatelyParameter] = "true";
            return p;
        }

        private static string value(IList<Clarity.DistributedTasks.TaskParameter> parameters, string name)
        {
            // Takes the first parameter of that name, regardless of case; returns null when the
            // list is null or holds no such parameter.
            return parameters?.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        private static bool isTrue(string v)
        {
            // Only "true" or "yes" count, in any case and with spaces trimmed; "1", null or
            // anything else is false.
            return v != null && (v.Trim().ToUpper() == "TRUE" || v.Trim().ToUpper() == "YES");
        }
    }

    /// <summary>
    /// Sub tasks of a divided task each run alone.
    /// </summary>
    public sealed class TaskServerInstrucionOverridesForTaskDivision : TaskServerInstructionOverridesDefault
    {
        public static TaskServerInstructionOverridesDefault OverridesForDivision()
        {
            // Calling ToParameters on this yields just TaskServer.DoNotCombineWithOtherTasks =
            // true.
            return new TaskServerInstrucionOverridesForTaskDivision { DoNotCombineWithOtherTasks = true };
        }
    }
}
