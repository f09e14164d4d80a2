namespace Clarity.Utilities
{
    /// <summary>
    /// The task tray's pipe: its process, its pipe and the message format that its pipe server reads.
    /// </summary>
    internal static class Constants
    {
        internal const string TASKTRAY_NAME = "ClarityTaskTray";
        internal const string TASKTRAY_PIPE = "ClarityTaskTrayPipe";
        internal const string TASKTRAY_PIPE_DELIMITER = "___";
        internal const string TASKTRAY_PIPE_DC_SYNC_CMD = "DCSYNC";
    }
}
