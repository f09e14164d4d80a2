using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Clarity.DistributedTasks.Interfaces;
using utilities;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// The task server's settings (ClarityTaskService.config in the program-data folder): the hosts
    /// it works for, its schedule, the Revit versions it runs, folders and clean-up rules.
    /// </summary>
    [Serializable]
    public class TaskConfiguration
    {
        public const string FileName = "ClarityTaskService.config";

        // The program-data folder that ProgramDataUtils names (its version as a year).
        public static string DefaultFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VelbeDor Technologies", $"Clarity Task Server {Assembly.GetExecutingAssembly().GetName().Version.Major % 2000 + 2000}", FileName);

        private IGlobalTaskConfiguration _centralizedSettings;

        // The tray's configuration, set where the tray reads or makes it. HostConfig.GetHostConfig falls back on its
        // hosts: the tray's host added but not saved yet.
        internal static TaskConfiguration Held { get; set; }

        public List<HostConfig> HostConfigs { get; set; } = new List<HostConfig>();

        // Schedule: all day, or between StartingTime and EndTime (time of day only)
        public bool Is24Hour { get; set; } = true;
        public DateTime StartingTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime? MaintenanceStartTime { get; set; }
        public DateTime? MaintenanceEndTime { get; set; }

        // Minutes
        public double PollingInterval { get; set; } = 1;
        public double ReleaseInterval { get; set; } = 1;
        public double HostAppShutdown { get; set; } = 30;
        // Milliseconds
        public double MaxPingTime { get; set; } = 100;

        /// <summary>Revit version (year) to the product chosen for it.</summary>
        [XmlIgnore]
        public Dictionary<string, string> WhichRevit { get; set; } = new Dictionary<string, string>();

        [XmlArray("WhichRevit"), XmlArrayItem("Revit")]
        public RevitSelection[] WhichRevitEntries
        {
            get => WhichRevit?.Select(kv => new RevitSelection { Version = kv.Key, Product = kv.Value }).ToArray();
            set => WhichRevit = value?.GroupBy(e => e.Version).ToDictionary(g => g.Key, g => g.Last().Product) ?? new Dictionary<string, string>();
        }

        public bool AllowMultipleHostAppSessions { get; set; }
        public bool AllowMultipleRevitInstances { get; set; }
        public int MaxInstancesOfRevit { get; set; } = 1;
        public double MaxRevitMemoryConsumptionPercentage { get; set; } = 80;
        public int MaxRevitMemoryConsumptionPercentageAsInt => (int)Math.Round(MaxRevitMemoryConsumptionPercentage);

        public string TempFileLocation { get; set; }
        public string ArtifactFileLocation { get; set; }
        public string ScriptFolder { get; set; }
        public string Office { get; set; }
        public string PDFDefault { get; set; } = "ClarityPDF";
        public string CADLanguage { get; set; }
        public string RevitErrorHandleOptions { get; set; }
        public string SpecifiedRevitErrorsToHandle { get; set; }
        public string DialogOverrideOptions { get; set; }
        public string SendBIM360ModelIdentMethod { get; set; }

        public bool RunHidden { get; set; }
        public bool UseViewer { get; set; }
        public bool ValidatePathsAccessible { get; set; } = true;
        public bool ValidateBIM360Login { get; set; }
        public bool EnableTasksWithUpgrades { get; set; }
        public bool ResetTaskWhenOpenFails { get; set; }
        public bool PreventDisplaySleep { get; set; }
        public bool UseProjectWiseIMSLogin { get; set; }
        public bool FinishApparentlyDeadTasks { get; set; }
        public bool PingTestFileTasks { get; set; }
        public bool SendFileOpenTimesToHost { get; set; }
        public bool SendJournalFiles { get; set; }
        public bool UseUserFolderForAddin { get; set; }
        public bool SuppressRevitDlgs { get; set; }
        public bool UpdateAsAService { get; set; }
        public bool OverrideArchiveWithHost { get; set; }
        public bool UseOtherPDFDrivers { get; set; }
        public bool PoachPostTaskActions { get; set; }
        public bool AdjustDesktopConnectorProjects { get; set; }
        public bool CheckForLockedFilesBeforePostTaskActions { get; set; }
        public bool ShortenArtifactPaths { get; set; }
        public bool UploadFilesInChunks { get; set; }

        public bool PeriodicCleanupRevitTemp { get; set; }
        public bool PeriodicCleanupArtifacts { get; set; }
        public bool PeriodicCleanupTemp { get; set; }
        public bool PeriodicCleanupBIM360Cache { get; set; }
        public bool PeriodicCleanupCEFCache { get; set; }
        public bool PeriodicCleanupASAP { get; set; }
        public bool AggressiveCleanupCEFCache { get; set; }
        public int RevitTempDaysToKeep { get; set; }
        public int ArtifactsDaysToKeep { get; set; }
        public int BIM360CacheDaysToKeep { get; set; }

        [XmlIgnore]
        public string RevitStatus { get; private set; } = "Unknown";

        public static TaskConfiguration Read()
        {
            var file = DefaultFile;
            return File.Exists(file) ? Deserialize(file) : null;
        }

        /// <summary>
        /// Reads a configuration file. Given a host being edited (hc), only the settings are read: the
        /// caller holds the hosts (hc among them, edited, not yet saved) and adds them itself.
        /// </summary>
        public static TaskConfiguration Deserialize(string file, HostConfig hc = null)
        {
            TaskConfiguration config;
            using (var stream = File.OpenRead(file))
                config = (TaskConfiguration)new XmlSerializer(typeof(TaskConfiguration)).Deserialize(stream);

            if (config.HostConfigs == null || hc != null)
                config.HostConfigs = new List<HostConfig>();
            return config;
        }

        public void Serialize(string file)
        {
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            using (var stream = File.Create(file))
                new XmlSerializer(typeof(TaskConfiguration)).Serialize(stream, this);
        }

        /// <summary>
        /// Applies the settings a central server imposes (null drops them): every setting it holds
        /// a value for is taken over, and a setting it locks can't be changed here.
        /// </summary>
        public void SetCentralizedSettings(IGlobalTaskConfiguration settings)
        {
            _centralizedSettings = settings;
            if (settings == null)
                return;

            foreach (var p in GetType().GetProperties().Where(p => p.CanWrite && p.GetSetMethod() != null))
            {
                if (settings.IsDefault(p.Name))
                    continue;
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (type != typeof(string) && !type.IsPrimitive && type != typeof(DateTime))
                    continue;
                p.SetValue(this, Convert.ChangeType(settings.Value(p.Name), type, CultureInfo.InvariantCulture));
            }
        }

        public bool IsConfigSettingLocked(string propName)
        {
            return _centralizedSettings != null && !string.IsNullOrEmpty(propName) && _centralizedSettings.IsLocked(propName);
        }

        /// <summary>True when tasks may run now: all day, or within the start and end times.</summary>
        public bool WouldNowBeOk()
        {
            return Is24Hour || isInWindow(DateTime.Now.TimeOfDay, StartingTime.TimeOfDay, EndTime.TimeOfDay);
        }

        public bool AreWeInMaintenanceWindow()
        {
            return MaintenanceStartTime.HasValue && MaintenanceEndTime.HasValue
                && isInWindow(DateTime.Now.TimeOfDay, MaintenanceStartTime.Value.TimeOfDay, MaintenanceEndTime.Value.TimeOfDay);
        }

        public bool AreWeAboveTheMemoryLimit()
        {
            return PerformanceInfo.GetProcessorMemoryConsumption() > MaxRevitMemoryConsumptionPercentage;
        }

        /// <summary>True when a product is chosen for the version ("(None)" is saved as "").</summary>
        public bool IsRevitVersionConfigured(string version)
        {
            return !string.IsNullOrEmpty(version) && WhichRevit != null && WhichRevit.TryGetValue(version, out var product) && !string.IsNullOrEmpty(product);
        }

        public int GetHighestRevitConfigured()
        {
            return configuredVersions().DefaultIfEmpty(0).Max();
        }

        /// <summary>The lowest configured Revit version above version, or -1 when there is none.</summary>
        public int GetLowestRevitConfiguredGreaterThanInput(int version, Action<string> log)
        {
            var higher = configuredVersions().Where(v => v > version).ToList();
            if (higher.Count == 0)
            {
                log?.Invoke($"No Revit version above {version} is configured.");
                return -1;
            }
            return higher.Min();
        }

        public void RefreshStatus()
        {
            var running = Process.GetProcessesByName("Revit").Length;
            RevitStatus = running == 0 ? "Not running" : $"Running ({running})";
        }

        private IEnumerable<int> configuredVersions()
        {
            foreach (var key in WhichRevit?.Keys ?? Enumerable.Empty<string>())
            {
                if (IsRevitVersionConfigured(key) && int.TryParse(key, out var v))
                    yield return v;
            }
        }

        // A window whose end is before its start runs past midnight
        private static bool isInWindow(TimeSpan now, TimeSpan start, TimeSpan end)
        {
            return start <= end ? now >= start && now < end : now >= start || now < end;
        }

        public class RevitSelection
        {
            [XmlAttribute]
            public string Version { get; set; }
            [XmlAttribute]
            public string Product { get; set; }
        }
    }
}
