/*
 * Holds the Windows task server's settings. The first group is read from appSettings through
 * DllConfig when an instance is built, using the second argument as the default. The second group
 * keeps its C# default of false until it is set from the task server configuration.
 */
using Telsavia;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// The Windows task server's settings: the appSettings of its .config read through DllConfig, with
    /// these defaults; WindowsTaskController sets the others from the task server configuration.
    /// </summary>
    internal class Configuration
    {
        /// <summary>
        /// Each getter-only value is fixed when the object is built, so changes to the .config take
        /// effect only in a new instance.
        /// </summary>
        public int PollingMinutes { get; } = DllConfig.GetValueInt("PollingMinutes", 1);
        public int MaxTasksToClaim { get; } = DllConfig.GetValueInt("MaxTasksToClaim", 5);
        // seconds
        public int SleepTimeBetweenPulses { get; } = DllConfig.GetValueInt("SecondsBetweenCheckForTasks", 10);
        public int MaxExceptions { get; } = DllConfig.GetValueInt("MaxExceptions", 5);
        public int MinutesBetweenProcessorUpdate { get; } = DllConfig.GetValueInt("MinutesBetweenProcessorUpdate", 60);
        /// <summary>
        /// The appSettings key differs from the property name, so renaming the property does not
        /// change what the .config must contain.
        /// </summary>
        public bool RealTimeLogs { get; } = DllConfig.GetValueBool("RealTimeTaskLogs", true);
        /// <summary>
        /// The key is "SkipNetworkDriveQuery", not the property name.
        /// </summary>
        public bool SkipNetworkDriveCheck { get; } = DllConfig.GetValueBool("SkipNetworkDriveQuery", false);
        public bool CleanHybridTaskOutputZip { get; } = DllConfig.GetValueBool("CleanHybridTaskOutputZip", true);
        /// <summary>
        /// The value is in seconds, with a default of 30.
        /// </summary>
        public int WaitTimeInSecondBeforePostAction { get; } = DllConfig.GetValueInt("WaitTimeInSecondBeforePostAction", 30);
        /// <summary>
        /// The value is in minutes, with a default of 60.
        /// </summary>
        public int DataSourceReloginIntervalInMin { get; } = DllConfig.GetValueInt("DataSourceReloginIntervalInMin", 60);
        public int WaitTimeInSecondsForDesktopConnectorSync { get; } = DllConfig.GetValueInt("WaitTimeInSecondsForDesktopConnectorSync", 30);
        public bool UsePipeSelection { get; } = DllConfig.GetValueBool("UsePipeSelection", false);
        public bool DownloadPublishedDWGIfNoSync { get; } = DllConfig.GetValueBool("DownloadPublishedDWGIfNoSync", false);
        public bool DownloadAllDWGFilesInProject { get; } = DllConfig.GetValueBool("DownloadAllDWGFilesInProject", false);

        // From the task server configuration (WindowsTaskController)
        public bool PoachTaskActions { get; set; }
        /// <summary>
        /// These settable values stay false until they are assigned.
        /// </summary>
        public bool UseIMSLogin { get; set; }
        public bool AdjustDesktopConnectorProjects { get; set; }
        public bool CheckForLockedFilesBeforePostTaskActions { get; set; }
        public bool OverrideArchiveWithHostUNC { get; set; }
        public bool ProcessFilesWithChunking { get; set; }
    }
}
