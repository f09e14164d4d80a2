using System.Collections.Generic;
using Clarity.DistributedTasks;

namespace DalviVia
{
    /// <summary>
    /// This task server as the central server sees it: its processor name and the plug-ins (task types) it offers.
    /// </summary>
    public class TaskProcessorProxy
    {
        public string Name { get; set; }

        public List<Plugin> Plugins { get; } = new List<Plugin>();
    }
}
