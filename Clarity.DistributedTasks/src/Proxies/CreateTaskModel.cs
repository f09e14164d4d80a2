using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.DistributedTasks.Proxies
{
    /// <summary>
    /// The body of a request that launches a task schedule: the model to run it on, and task
    /// parameters that replace the schedule's own.
    /// </summary>
    public class CreateTaskModel
    {
        public string SpecifiedModel { get; set; }

        public Dictionary<string, string> TaskParameterOverrides { get; set; } = new Dictionary<string, string>();

        public void ValidateParameters()
        {
            var unnamed = TaskParameterOverrides?.Keys.Count(string.IsNullOrWhiteSpace) ?? 0;
            if (unnamed > 0)
                throw new ApplicationException($"{unnamed} task parameter override(s) have no parameter name.");
        }
    }
}
