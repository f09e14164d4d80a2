/*
 * Settable types describing workset choices for a task: one selected workset by name and id, plus
 * a list of custom workset names, optionally wrapped for a parent task. None of them initialise
 * their properties, so each starts null.
 */
using System.Collections.Generic;

namespace Clarity.DistributedTasks.Proxies
{
    public class ParentTaskWorkSetOptions
    {
        public TaskWorksetOptions TaskWorksetOptions { get; set; }
    }
    public class TaskWorksetOptions
    {
        public WorksetSelection Selection { get; set; }
        public List<CustomWorkset> CustomWorksets { get; set; }
    }

    public class WorksetSelection
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }

    public class CustomWorkset
    {
        public string Name { get; set; }
    }
}
