namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// Brings a task's target to this machine before the task runs (DownloadFactory picks one by target type).
    /// </summary>
    interface IDownloadAccess
    {
        /// <returns>The local path of the target file.</returns>
        string Retrieve(Clarity.DistributedTasks.Task t);
    }
}
