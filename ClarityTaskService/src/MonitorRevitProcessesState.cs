namespace ClarityTaskService
{
    /// <summary>
    /// encapsulates the monitor state of a revit process for use by watchdog task
    /// </summary>
    class MonitorRevitProcessesState
    {
        internal enum MonitorState
        {
            Responsive,
            Unresponsive,
            NotFound,
            Unknown
        }
        public int ProcId { get; set; }
        public MonitorState State { get; set; } = MonitorState.Unknown;
        public bool LockedUp { get; set; }
    }
}
