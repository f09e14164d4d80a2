namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// The service state changes on which the tasks of this server are handed back to the host.
    /// </summary>
    internal static class ServiceState
    {
        internal enum State
        {
            Stop,
            Shutdown
        }
    }
}
