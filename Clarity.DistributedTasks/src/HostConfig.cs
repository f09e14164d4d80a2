using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// One central server (or the cloud tenant) that this task server works for, as stored in
    /// ClarityTaskService.config.
    /// </summary>
    [Serializable]
    public class HostConfig
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool Secure { get; set; }
        public bool IsClarityCloud { get; set; }
        public string Tenant { get; set; }
        public bool UseCentralizedSettings { get; set; }
        public List<string> DisabledTasks { get; set; } = new List<string>();
        public List<string> DisabledWindowsTasks { get; set; } = new List<string>();
        public List<string> DisabledCloudTasks { get; set; } = new List<string>();
        public List<string> PreferredProjects { get; set; } = new List<string>();

        public string HostDisplayName => IsClarityCloud && !string.IsNullOrEmpty(Tenant) ? $"{HostName} ({Tenant})" : HostName;

        public HostConfig Copy()
        {
            var hc = (HostConfig)MemberwiseClone();
            hc.DisabledTasks = DisabledTasks?.ToList();
            hc.DisabledWindowsTasks = DisabledWindowsTasks?.ToList();
            hc.DisabledCloudTasks = DisabledCloudTasks?.ToList();
            hc.PreferredProjects = PreferredProjects?.ToList();
            return hc;
        }

        /// <summary>
        /// True when hostName names this host. With matchShortName, a bare machine name matches its
        /// fully qualified name (server matches server.example.com); addresses and two full names
        /// must match whole.
        /// </summary>
        public bool IsSameMachine(string hostName, bool matchShortName)
        {
            if (string.IsNullOrEmpty(hostName) || string.IsNullOrEmpty(HostName))
                return false;
            if (string.Equals(HostName.Trim(), hostName.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (!matchShortName || IPAddress.TryParse(HostName.Trim(), out _) || IPAddress.TryParse(hostName.Trim(), out _))
                return false;
            // Two full names that differ are different machines
            if (HostName.Contains(".") && hostName.Contains("."))
                return false;
            return string.Equals(shortName(HostName), shortName(hostName), StringComparison.OrdinalIgnoreCase);
        }

        public bool IsCurrentMachine()
        {
            var name = HostName?.Trim();
            if (string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase) || name == "127.0.0.1")
                return true;
            return IsSameMachine(Environment.MachineName, true);
        }

        public static HostConfig GetHostConfig(string hostName, Action<string> loggingMethod)
        {
            // The file's entry, else the one of the tray's configuration (a host added, not saved yet)
            var config = TaskConfiguration.Read();
            var hc = find(config) ?? find(TaskConfiguration.Held);
            if (hc == null && config == null)
                loggingMethod?.Invoke($"No task server configuration at {TaskConfiguration.DefaultFile}: no host configuration for '{hostName}'.");
            else if (hc == null)
                loggingMethod?.Invoke($"No host configuration for '{hostName}' in {TaskConfiguration.DefaultFile}.");
            return hc;

            HostConfig find(TaskConfiguration c) => c?.HostConfigs?.FirstOrDefault(h => h.IsSameMachine(hostName, true));
        }

        private static string shortName(string hostName)
        {
            var name = hostName.Trim();
            var dot = name.IndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }
    }
}
