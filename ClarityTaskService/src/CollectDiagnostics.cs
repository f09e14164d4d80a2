/*
 * Builds a diagnostic report for a task server. A call to CollectDiagnosticInfo fills a flat
 * dictionary of configuration settings and a multi-line text block. The text covers each
 * configured host, this machine, installed versions, login token state, the FIPS policy and, when
 * one is set, a task with its post-task actions and child tasks. The constructor supplies the
 * configuration and a host-to-properties map. SetTask and SetPostTaskActions must run before
 * CollectDiagnosticInfo for the task sections to appear, and EmailSubject reads the same task
 * state. Registry helpers read the FIPS policy, trying the 64-bit registry view before the 32-bit
 * one.
 */
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;
using Clarity.SysUtils;
using ClarityTaskService;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ClarityTaskService
{
    /// <summary>
    /// State set before collection is not reset between calls, so a task set once appears in every
    /// later report until SetTask replaces it.
    /// </summary>
    internal class CollectDiagnostics
    {
        private TaskConfiguration _config;
        /// <summary>
        /// Looked up by host name in getHostControllerProperties; a host missing from this map gets
        /// no Registered or Valid Connection lines in the report.
        /// </summary>
        private IDictionary<string, HostProperties> _hostToProperties;
        private Task _task;
        private TaskPostAction _postTaskAction;

        public string EmailSubject
        {
            // The subject names the task id once SetTask has supplied a task, e.g. task 42 gives
            // "Task 42: Diagnostic information"; otherwise a generic subject is used.
            get => _task != null
                ? $"Task {_task.Id}: Diagnostic information"
                : "General Diagnostic information";
        }

        public string RequestingUser { get; set; }

        /// <summary>
        /// Default recipient; CollectDiagnosticInfo overwrites it on each call, appending the
        /// requesting user after a semicolon when one is set.
        /// </summary>
        public string DeliverToEmail = "support@diagnostics.example";

        private IList<Task> _childTasks;

        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE and the value name that GetFipsEnabled reads
        /// through GetRegistryValue.
        /// </summary>
        private const string _fIPSRegSubKey = @"System\CurrentControlSet\Control\Lsa\FIPSAlgorithmPolicy";
        private const string _fIPSValue = "Enabled";

        /// <summary>
        /// Stores the references only; the config must be non-null before CollectDiagnosticInfo
        /// runs, since nearly every step of the report dereferences it.
        /// </summary>
        public CollectDiagnostics(TaskConfiguration config, IDictionary<string, HostProperties> hostProperties)
        {
            _config = config;
            _hostToProperties = hostProperties;
        }

        /// <summary>
        /// config receives one string entry per setting, keyed by a display name, and details
        /// receives the free-text report. Each key is added once per call, so Dictionary.Add never
        /// meets a duplicate; StartTime and EndTime appear only when Is24Hour is false.
        /// </summary>
        internal void CollectDiagnosticInfo(out Dictionary<string, string> config, out string details)
        {
            config = new Dictionary<string, string>();
            StringBuilder sb = new StringBuilder();
            if (config == null)
            {
                details = "No Config Yet!";
                return;
            }

            if (RequestingUser == null)
            {
                RequestingUser = string.Empty;
            }

            // With a user set, the recipient list becomes the support address followed by a
            // semicolon and that user; with none it is reset to the support address alone, so a
            // user from an earlier call does not linger.
            if (!string.IsNullOrEmpty(RequestingUser))
            {
                DeliverToEmail = "support@diagnostics.example;" + RequestingUser;
            }
            else
            {
                DeliverToEmail = "support@diagnostics.example";
            }

            // The version text comes from UpdateVersion.txt beside the running assembly; when that
            // file is absent the entry reads "(unknown)".
            string myLocation = Assembly.GetExecutingAssembly().Location;
            string versionFile = Path.Combine(Path.GetDirectoryName(myLocation), "UpdateVersion.txt");
            string updateVersion = "(unknown)";
            if (File.Exists(versionFile))
            {
                updateVersion = File.ReadAllText(versionFile);
            }

            // Non-string settings are turned into text with ToString; string settings are added as
            // they are and may be null, which the dictionary accepts as a value.
            config.Add("UpdateVersion", updateVersion);
            config.Add("AllowMultipleHostAppSessions", _config.AllowMultipleHostAppSessions.ToString());
            config.Add("AllowMultipleRevitInstances", _config.AllowMultipleRevitInstances.ToString());
            config.Add("MaxInstancesOfRevit", _config.MaxInstancesOfRevit.ToString());
            config.Add("MaxMemPercent", _config.MaxRevitMemoryConsumptionPercentage.ToString());
            config.Add("PDFDefault", _config.PDFDefault);
            config.Add("UseOtherPDFDrivers", _config.UseOtherPDFDrivers.ToString());
            config.Add("ArtifactFileLocation", _config.ArtifactFileLocation);
            config.Add("OverrideArchiveWithHost", _config.OverrideArchiveWithHost.ToString());
            config.Add("EnableTasksWithUpgrades", _config.EnableTasksWithUpgrades.ToString());
            config.Add("FinishApparentlyDeadTasks", _config.FinishApparentlyDeadTasks.ToString());
            config.Add("SuppressRevitDlgs", _config.SuppressRevitDlgs.ToString());
            config.Add("UpdateAsAService", _config.UpdateAsAService.ToString());
            config.Add("HostAppShutdown", _config.HostAppShutdown.ToString());

            // Working hours are listed only for a server that is not running around the clock,
            // e.g. Is24Hour false adds StartTime and EndTime in short time format.
            config.Add("Is24Hour", _config.Is24Hour.ToString());
            if (!_config.Is24Hour)
            {
                config.Add("StartTime", _config.StartingTime.ToShortTimeString());
                config.Add("EndTime", _config.EndTime.ToShortTimeString());
            }

            config.Add("PeriodicCleanupRevitTemp", _config.PeriodicCleanupRevitTemp.ToString());
            config.Add("RevitTempDaysToKeep", _config.RevitTempDaysToKeep.ToString());
            config.Add("PeriodicCleanupArtifacts", _config.PeriodicCleanupArtifacts.ToString());
            config.Add("ArtifactsDaysToKeep", _config.ArtifactsDaysToKeep.ToString());
            config.Add("PeriodicCleanupTEMP", _config.PeriodicCleanupTemp.ToString());
            config.Add("PeriodicCleanupBIM360Cache", _config.PeriodicCleanupBIM360Cache.ToString());
            config.Add("BIM360CacheDaysToKeep", _config.BIM360CacheDaysToKeep.ToString());

            config.Add("PingTestFileTasks", _config.PingTestFileTasks.ToString());
            config.Add("MaxPingTime", _config.MaxPingTime.ToString());
            config.Add("PollingInterval", _config.PollingInterval.ToString());
            config.Add("ReleaseInterval", _config.ReleaseInterval.ToString());
            config.Add("RevitStatus", _config.RevitStatus);
            config.Add("RunHidden", _config.RunHidden.ToString());
            config.Add("SendFileOpenTimesToHost", _config.SendFileOpenTimesToHost.ToString());

            config.Add("TempFileLocation", _config.TempFileLocation);
            config.Add("UseViewer", _config.UseViewer.ToString());

            config.Add("Script Path", _config.ScriptFolder);
            config.Add("ValidatePathsAccessible", _config.ValidatePathsAccessible.ToString());
            config.Add("ValidateBIM360Login", _config.ValidateBIM360Login.ToString());

            config.Add("CADLanguage", _config.CADLanguage);
            config.Add("RevitErrorHandleOptions", _config.RevitErrorHandleOptions);
            config.Add("SpecifiedRevitErrorsToHandle", _config.SpecifiedRevitErrorsToHandle);
            config.Add("DialogOverrideOptions", _config.DialogOverrideOptions);
            // The key differs from the property it reports, PoachPostTaskActions, so anything
            // reading the dictionary must use this key name.
            config.Add("ProcessPostTaskActionsOnTheTaskServer", _config.PoachPostTaskActions.ToString());
            config.Add("ResetTaskWhenOpenFails", _config.ResetTaskWhenOpenFails.ToString());

            // Each host gets its user, disabled task lists ("(none)" when a list is null),
            // centralized settings flag and preferred project count, followed by its registration
            // state from the host map and the FIPS setting from that host's server manifest.
            if (_config.HostConfigs != null)
            {
                sb.AppendLine("Host Configs: " + _config.HostConfigs.Count);
                foreach (HostConfig hostConfig in _config.HostConfigs)
                {
                    sb.AppendLine("   Host: " + hostConfig.HostName + "; User: " + hostConfig.UserName + "; Disabled Tasks: " +
                        (hostConfig.DisabledTasks != null ? string.Join(", ", hostConfig.DisabledTasks) : "(none)"));
                    sb.AppendLine("   Disabled Windows Tasks: " + (hostConfig.DisabledWindowsTasks != null ? string.Join(", ", hostConfig.DisabledWindowsTasks) : "(none)"));
                    sb.AppendLine("   Disabled Cloud Tasks: " + (hostConfig.DisabledCloudTasks != null ? string.Join(", ", hostConfig.DisabledCloudTasks) : "(none)"));
                    sb.AppendLine("   Using Global Settings: " + hostConfig.UseCentralizedSettings);
                    sb.AppendLine("   Tasks limited to " + hostConfig.PreferredProjects.Count + " specific projects");
                    // Null means the host is absent from the map passed to the constructor, so the
                    // two registration lines are skipped for it.
                    HostProperties hostCtlrProps = getHostControllerProperties(hostConfig.HostName);
                    if (hostCtlrProps != null)
                    {
                        sb.AppendLine("      ==> Registered: " + hostCtlrProps.AlreadyRegistered);
                        sb.AppendLine("      ==> Valid Connection: " + hostCtlrProps.ValidConnection);
                    }
                    // The null-conditional call leaves the FIPS line with an empty value when no
                    // security manager is returned for the host.
                    var mgr = DistributedTasksFactory.GetSecurityManager(hostConfig.HostName, hostConfig.Secure, TaskManagerConsts.TaskServerProcessingTypes.None);
                    sb.AppendLine("      ==> FIPS Setting From Server: " + mgr?.SetupFIPSFromServerManifest(hostConfig.HostName, hostConfig.UserName, hostConfig.Secure));
                }
            }

            sb.AppendLine("-------");
            sb.AppendLine("This HostName: " + Environment.MachineName);
            sb.AppendLine("Windows Info:  " + Environment.OSVersion?.ToString());

            // Each machine probe runs in its own try block, so a failure writes an "Unable to ..."
            // line and the rest of the report is still built.
            try
            {
                sb.AppendLine("Is VM: " + MachineInfoCollector.IsVM());
            }
            catch (Exception e0)
            {
                sb.AppendLine("Unable to check if machine is VM: " + e0.GetType().Name);
            }

            try
            {
                sb.AppendLine("Graphic Cards: " + MachineInfoCollector.GetGraphicCard());
            }
            catch (Exception e1)
            {
                sb.AppendLine("Unable to retrieve graphic cards: " + e1.GetType().Name);
            }

            try
            {
                //Take the memory used & divide by the total memory to get the memory used percentage
                double usedMemory = MachineInfoCollector.GetMemoryUsed();
                double totalMemory = MachineInfoCollector.GetTotalMemory();
                // A total of zero or less skips all three memory lines, which also keeps the
                // percentage from dividing by zero; e.g. 4000 used of 16000 total gives 25%.
                if (totalMemory > 0)
                {
                    sb.AppendLine("Total Memory Available - " + (totalMemory / 954d).ToString("0.##") + "gb");
                    sb.AppendLine("Memory Used - " + (usedMemory / 954d).ToString("0.##") + "gb");
                    double percentUsed = (usedMemory / totalMemory) * 100.0;
                    sb.AppendLine("Memory Used %: " + percentUsed.ToString("0.##") + "%");
                }
            }
            catch (Exception e2)
            {

                // Unlike the VM, graphics and drive probes, this one reports the exception message
                // rather than the exception type name.
                sb.AppendLine("Unable to retrieve memory usage: " + e2.Message);
            }

            try
            {
                string[] drives = Environment.GetLogicalDrives();
                if (drives != null)
                {
                    sb.AppendLine("Drives: " + String.Join(",", drives));
                }
            }
            catch (Exception e3)
            {
                sb.AppendLine("Unable to retrieve drives: " + e3.GetType().Name);
            }

            // Each configured version is listed with its configured value, plus the build found in
            // the registry when the lookup returned one for that key; e.g. a key with a build
            // prints as "  key: value: build".
            sb.AppendLine("Revit Versions: " + _config.WhichRevit.Count);
            var builds = TaskManager.LookupRevitBuildsFromRegistry(_config.WhichRevit.Keys.ToArray());
            foreach (KeyValuePair<string, string> kv in _config.WhichRevit)
            {
                string line = "  " + kv.Key + ": " + kv.Value;
                if (builds.ContainsKey(kv.Key))
                {
                    line = line + ": " + builds[kv.Key];
                }
                sb.AppendLine(line);
            }


            sb.AppendLine("-------");
            sb.AppendLine("BIM360 Token Info:");
            // Token details are printed only after the shared login token instance has been
            // initialized; an unset time until expiration prints "n/a" instead of a formatted
            // span.
            if (!AutodeskLoginToken.Instance.Initialized)
            {
                sb.AppendLine("(Never Been Initialized... (no LoginState file?)");
            }
            else
            {
                sb.AppendLine("Token Status: " + AutodeskLoginToken.Instance.IsValid);
                sb.AppendLine("Token Expiration: " + AutodeskLoginToken.Instance.CurrentTokenExpiration + 
                    " (" + (AutodeskLoginToken.Instance.TimeUntilExpiration == null ? "n/a" : TimeSpanForHumans.ToNiceString(AutodeskLoginToken.Instance.TimeUntilExpiration.Value)) + ")");
                sb.AppendLine("Watching For The Last: " + TimeSpanForHumans.ToNiceString(AutodeskLoginToken.Instance.TimeWeHaveWatched));
                sb.AppendLine("In this status for: " + TimeSpanForHumans.ToNiceString(AutodeskLoginToken.Instance.TimeSinceLastChange));
                sb.AppendLine("App that may have changed it last: " + AutodeskLoginToken.Instance.AppLastChanged);
                sb.AppendLine("Refresh Count: " + AutodeskLoginToken.Instance.RefreshCount);
                sb.AppendLine("Desktop Connector Version: " + AutodeskLoginToken.Instance.DesktopConnectorVersion);
                sb.AppendLine("AdSSO Version: " + AutodeskLoginToken.Instance.AdSSOVersion);
            }

            sb.AppendLine("-------");
            // Reads this machine's own registry policy, separate from the per-host server FIPS
            // settings listed above.
            sb.AppendLine("Task Server FIPS Enabled: " + GetFipsEnabled());

            // Every section below depends on SetTask having supplied a task; without one the
            // report ends after the FIPS line.
            if (_task != null)
            {
                sb.AppendLine("-------");
                sb.AppendLine("Task : " + _task.Id + " information: ");
                sb.AppendLine("Task Type: " + _task.TypeName);
                sb.AppendLine("Task Scope: " + _task.Scope);
                sb.AppendLine("Task Target: " + _task.Target);
                // The task's user name is shown only when the task runs under specific
                // credentials.
                if (_task.SpecificUserCredentials)
                {
                    sb.AppendLine("Task running as: " + _task.Username);
                }

                sb.AppendLine("Task Project/System: " + _task.ProjectSystem);
                sb.AppendLine("Task Status " + _task.Status);
                if (!string.IsNullOrEmpty(_task.ErrorMessage))
                {
                    sb.AppendLine("Task Error " + _task.ErrorMessage);
                }
                sb.AppendLine("Task Date Created: " + _task.DateCreate);
                sb.AppendLine("Task Date Started " + _task.DateStarted);
                sb.AppendLine("Create By User (Timed) " + _task.RevitUserId);

                if (_task.Parameters != null && _task.Parameters.Count > 0)
                {
                    sb.AppendLine("------");
                    sb.AppendLine("Task Configuration:");
                    foreach (TaskParameter param in _task.Parameters)
                    {
                        string pValue = param.Value;
                        // A parameter whose name contains PASSWORD in any letter case has its
                        // value replaced by asterisks, e.g. "DbPassword" prints masked; every
                        // other value is printed in full.
                        if (param.Name.ToUpper().Contains("PASSWORD"))
                        {
                            pValue = "*******";
                        }
                        sb.AppendLine("  " + param.Name + ": " + pValue);
                    }
                }

                if (_postTaskAction != null)
                {
                    sb.AppendLine("Post Task Actions: ");
                    // A MULTIPLE action packs several actions into its parameters: the text before
                    // the first underscore of each parameter name is printed as the action type,
                    // e.g. "Email_1" prints "Email", and the parameter value is parsed by
                    // TaskPostAction.GetParameters into key/value pairs.
                    if (_postTaskAction.TypeName.ToUpper() == "MULTIPLE")
                    {
                        foreach (TaskParameter param in _postTaskAction.Parameters)
                        {
                            string[] typeNameSplit = param.Name.Split('_');
                            sb.AppendLine("   " + typeNameSplit[0]);

                            var dict = TaskPostAction.GetParameters(param.Value);
                            foreach (string key in dict.Keys)
                            {
                                // Post-task action keys containing PASSWORD, USER or TOKEN are
                                // left out entirely rather than masked, a wider filter than the
                                // task parameters above use.
                                if (!key.ToUpper().Contains("PASSWORD") && !key.ToUpper().Contains("USER") && !key.ToUpper().Contains("TOKEN"))
                                {
                                    sb.AppendLine("      " + key + ": " + dict[key]);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A single action prints its type name once, then its parameters through
                        // the same exclusion filter as the MULTIPLE case.
                        sb.AppendLine("   " + _postTaskAction.TypeName);
                        foreach (TaskParameter param in _postTaskAction.Parameters)
                        {
                            if (!param.Name.ToUpper().Contains("PASSWORD") && !param.Name.ToUpper().Contains("USER") && !param.Name.ToUpper().Contains("TOKEN"))
                            {
                                sb.AppendLine("      " + param.Name + ": " + param.Value);
                            }
                        }
                    }
                }

                if (_task.LogEntries != null && _task.LogEntries.Count > 0)
                {
                    sb.AppendLine("-----");
                    sb.AppendLine("Logs: ");
                    foreach (TaskEventLogEntry entry in _task.LogEntries)
                    {
                        sb.AppendLine(" " + entry.TimeStamp + " " + entry.Message);
                    }
                }

                // Child tasks are written twice: a one-line summary each, then after the ======
                // divider a full section per child with error, start date, masked parameters and
                // logs.
                if (_childTasks != null && _childTasks.Count > 0)
                {
                    sb.AppendLine("Child Task(s): " + _childTasks.Count);
                    foreach (Task t in _childTasks)
                    {
                        sb.AppendLine("  - " + t.Id + ": " + t.TypeName + ": " + t.Status);
                    }
                    sb.AppendLine("======");
                    foreach (Task t in _childTasks)
                    {
                        sb.AppendLine("CHILD TASK: " + t.Id + ": " + t.TypeName + ": " + t.Status);
                        if (!string.IsNullOrEmpty(t.ErrorMessage))
                        {
                            sb.AppendLine("ERROR: " + t.ErrorMessage);
                        }
                        sb.AppendLine("Date Started: " + t.DateStarted);
                        sb.AppendLine("Child Task Configuration: ");
                        if (t.Parameters != null)
                        {
                            foreach (TaskParameter param in t.Parameters)
                            {
                                string pValue = param.Value;
                                if (param.Name.ToUpper().Contains("PASSWORD"))
                                {
                                    pValue = "*******";
                                }
                                sb.AppendLine("  " + param.Name + ": " + pValue);
                            }
                        }
                        sb.AppendLine(" ");
                        if (t.LogEntries != null && t.LogEntries.Count > 0)
                        {
                            sb.AppendLine("-----");
                            sb.AppendLine("Child Task Logs:");
                            foreach (TaskEventLogEntry entry in t.LogEntries)
                            {
                                sb.AppendLine(" " + entry.TimeStamp + " " + entry.Message);
                            }
                        }
                    }
                }
            }

            // The report text is assigned only once all sections have been appended, so details
            // always holds the complete report on a normal exit.
            details = sb.ToString();
        }

        /// <summary>
        /// TryGetValue reports absence without throwing, so an unknown host name yields null
        /// instead of an exception.
        /// </summary>
        private HostProperties getHostControllerProperties(string hostName)
        {
            HostProperties hp = null;
            if (_hostToProperties.TryGetValue(hostName, out hp))
            {
                return hp;
            }
            return null;
        }

        /// <summary>
        /// Replaces the task and its children together; omitting childTasks clears any children
        /// left from a previous call.
        /// </summary>
        internal void SetTask(Task taskFromServer, IList<Task> childTasks = null)
        {
            _task = taskFromServer;
            _childTasks = childTasks;
        }

        /// <summary>
        /// The post-task action is reported only when a task is also set, since its section sits
        /// inside the task block of the report.
        /// </summary>
        internal void SetPostTaskActions(TaskPostAction postTaskAction)
        {
            _postTaskAction = postTaskAction;
        }

        /// <summary>
        /// Parses the registry text as an integer and treats any non-zero value as enabled; empty
        /// text, a missing value or unparsable text all give false, e.g. "1" gives true while "0"
        /// or "abc" gives false.
        /// </summary>
        private static bool GetFipsEnabled()
        {
            string fipsString = GetRegistryValue(_fIPSRegSubKey, _fIPSValue);
            bool fips;

            if (!string.IsNullOrEmpty(fipsString))
            {
                try
                {
                    fips = (int.Parse(fipsString) != 0);
                }
                catch (Exception)
                {
                    fips = false;
                }
            }
            else
            {
                return false;
            }

            return fips;
        }

        /// <summary>
        /// Opens HKEY_LOCAL_MACHINE in the 64-bit view first and falls back to the 32-bit view only
        /// when the subkey is absent there; returns the value as text, or an empty string when the
        /// subkey or value is missing.
        /// </summary>
        public static string GetRegistryValue(string subkey, string name)
        {

            var hlm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
            var key = hlm.OpenSubKey(subkey);
            if (key == null)
            {
                // try 32 bit
                hlm.Dispose();
                // The first base key is disposed before the variable is reassigned, so the using
                // block below owns only the handle that is still open.
                hlm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
                key = hlm.OpenSubKey(subkey);
            }

            // Both handles are released on every return path; a using statement accepts a null key
            // without error.
            using (hlm)
            using (key)
            {
                if (key != null)
                {
                    String[] names = key.GetValueNames();
                    foreach (String n in names)
                    {
                        // Value names are compared case-insensitively against the requested name;
                        // a match whose data is null falls through to the empty-string result.
                        if (n.Trim().ToLower() == name.Trim().ToLower())
                        {
                            object o = key.GetValue(name);
                            if (o != null)
                            {
                                return o.ToString();
                            }
                        }
                    }
                    // not found, blank...
                    return String.Empty;
                }
                else
                {
                    return String.Empty;
                }
            }
        }

    }
}
