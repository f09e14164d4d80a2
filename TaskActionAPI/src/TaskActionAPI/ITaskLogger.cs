namespace TaskActionAPI
{
    /// <summary>
    /// The logger that the task server hands to a post-task action's task.
    /// </summary>
    public interface ITaskLogger
    {
    }
}
