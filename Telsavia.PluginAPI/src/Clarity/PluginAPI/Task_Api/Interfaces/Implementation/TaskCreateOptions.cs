using System.Collections.Generic;

namespace Clarity.PluginAPI.Task_Api.Interfaces.Implementation
{
    /// <summary>
    /// The parameter values a created task gets on top of its schedule's.
    /// </summary>
    public sealed class TaskCreateOptions
    {
        internal Dictionary<string, string> TaskParameterOverrides { get; } = new Dictionary<string, string>();

        public TaskCreateOptions Add(string name, object value)
        {
            TaskParameterOverrides[name] = value is bool b ? (b ? "true" : "false") : value?.ToString();
            return this;
        }
    }
}
