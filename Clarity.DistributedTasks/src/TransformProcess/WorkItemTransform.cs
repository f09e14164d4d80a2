namespace Clarity.DistributedTasks.TransformProcess
{
    /// <summary>
    /// The result of a design-automation work item that a task was handed to.
    /// </summary>
    public class WorkItemTransform
    {
    }
}
