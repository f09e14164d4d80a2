/*
 * Chooses between on-premises and cloud implementations of task, key-value store, OAuth, security,
 * workset and task-creation services. A server counts as cloud when its host config says so or its
 * name is literally "claritycloud". Most factory methods first fetch the host config through a
 * locked, retrying lookup, then call IsClarityCloud, which reads the host config again. On-prem
 * paths go ahead whether or not that lookup succeeded, while cloud paths throw a detailed
 * ApplicationException when it failed. Security managers are cached in a shared dictionary guarded
 * by a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Clarity.DistributedTasks.ClarityCloud;
using Clarity.DistributedTasks.Interfaces;
using Clarity.Tasks.Helpers;
using log4net;

namespace Clarity.DistributedTasks
{
    public static class DistributedTasksFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DistributedTasksFactory));
        /// <summary>
        /// Shared by all threads; every read and write happens inside lock(Security) in
        /// GetSecurityManagerNewHost.
        /// </summary>
        private static readonly Dictionary<string, ISecurityManager> Security = new Dictionary<string, ISecurityManager>();
        private static readonly object _hostConfigLock = new object();
        private const int MaxRetryAttempts = 3;
        private const int RetryDelayMs = 500;

        /// <summary>
        /// Example: host "srv1" with type ClarityRevitTaskServer gives
        /// "SRV1_CLARITYREVITTASKSERVER" when it counts as cloud and "SRV1" otherwise, so one
        /// on-prem manager is shared across processing types.
        /// </summary>
        private static string GetSecurityLookup(string hostName, bool isNewHostConfig, TaskManagerConsts.TaskServerProcessingTypes tsType)
        {
            return IsClarityCloud(hostName, isNewHostConfig) ? $"{hostName.ToUpper()}_{tsType.ToString().ToUpper()}" : $"{hostName.ToUpper()}";
        }

        /// <summary>
        /// Returns null instead of throwing when every attempt fails; exceptions from the lookup
        /// are logged and swallowed. A maxAttempts of zero or less makes no attempt and returns
        /// null.
        /// </summary>
        private static HostConfig GetHostConfigWithRetry(string server, Action<string> logF = null, int maxAttempts = MaxRetryAttempts)
        {
            Exception lastException = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Serialises config lookups across threads; the retry sleep happens outside
                    // the lock so other callers are not held up by it.
                    lock (_hostConfigLock)
                    {
                        var hostConfig = HostConfig.GetHostConfig(server, logF);

                        if (hostConfig != null)
                        {
                            Log.Debug($"[Attempt {attempt}] Successfully retrieved HostConfig for server '{server}'. " + $"IsClarityCloud={hostConfig.IsClarityCloud}, HostName={hostConfig.HostName}, Tenant={hostConfig.Tenant}");
                            return hostConfig;
                        }

                        // Log diagnostic information about what we're looking for vs what we have
                        var config = TaskConfiguration.Read();
                        var availableHosts = config?.HostConfigs?.Select(h => h.HostName) ?? Enumerable.Empty<string>();
                        Log.Warn($"[Attempt {attempt}/{maxAttempts}] HostConfig not found for server '{server}'. " + $"Available hosts ({config?.HostConfigs?.Count ?? 0}): [{string.Join(", ", availableHosts)}]");
                    }
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    Log.Error($"[Attempt {attempt}/{maxAttempts}] Error retrieving HostConfig for '{server}': {ex.Message}", ex);
                }

                // Wait before retry with a delay growing per attempt
                if (attempt < maxAttempts)
                {
                    // With the defaults this sleeps 500 ms after the first failure and 1000 ms
                    // after the second, so three failures cost about 1.5 s before null is
                    // returned.
                    Thread.Sleep(RetryDelayMs * attempt);
                }
            }

            Log.Error($"Failed to retrieve HostConfig for '{server}' after {maxAttempts} attempts. " + $"LastException: {lastException?.Message}");
            return null;
        }

        /// <summary>
        /// Builds, logs and returns the exception rather than throwing, so callers write throw
        /// CreateCloudConfigException(...). The report lists every configured host with its cloud
        /// flag and tenant.
        /// </summary>
        private static ApplicationException CreateCloudConfigException(string server, string operation, HostConfig hc = null)
        {
            var config = TaskConfiguration.Read();
            var details = new StringBuilder();

            details.AppendLine($"Unable to find Clarity Cloud Config for '{server}' during {operation}.");
            details.AppendLine($"Timestamp: {DateTime.UtcNow:O}");
            details.AppendLine($"Server requested: {server}");
            // IsClarityCloud does its own host config lookup here, so the logged value reflects
            // the configuration at the moment of the report.
            details.AppendLine($"IsClarityCloud check: {IsClarityCloud(server)}");

            if (config != null)
            {
                details.AppendLine($"Config file loaded: Yes");
                details.AppendLine($"Total HostConfigs: {config.HostConfigs?.Count ?? 0}");
                if (config.HostConfigs != null)
                {
                    foreach (var hostConfig in config.HostConfigs)
                    {
                        details.AppendLine($"  - Host: {hostConfig.HostName}, IsClarityCloud: {hostConfig.IsClarityCloud}, Tenant: {hostConfig.Tenant}");
                    }
                }
            }
            else
            {
                details.AppendLine($"Config file loaded: No (TaskConfiguration.Read() returned null)");
            }

            Log.Error(details.ToString());
            return new ApplicationException(details.ToString());
        }

        public static bool IsClarityCloud(string serverName, Action<string> logF = null)
        {
            return IsClarityCloud(serverName, false, logF);
        }
        
        /// <summary>
        /// Passing isNewHostConfig as true skips the config lookup, so only the literal name
        /// "claritycloud" (compared ignoring case) makes the result true.
        /// </summary>
        public static bool IsClarityCloud(string serverName, bool isNewHostConfig, Action<string> logF = null)
        {
            return (!isNewHostConfig && HostConfig.GetHostConfig(serverName, logF)?.IsClarityCloud == true) || serverName.ToLower() == "claritycloud";
        }

        public static ITaskManager GetTaskManager(TaskConfiguration taskConfig, string hostNameLookup, string processorName, Action<int> taskCancellationAction)
        {
            Log.Debug($"GetTaskManager called - hostNameLookup: {hostNameLookup}, processorName: {processorName}");

            // A null taskConfig also yields null here, which falls through to the server-name
            // overload with no log callback.
            var hostConfig = taskConfig?.HostConfigs.FirstOrDefault(h => h.IsSameMachine(hostNameLookup, true));
            if (hostConfig != null)
            {
                Log.Debug($"Found HostConfig in taskConfig - HostName: {hostConfig.HostName}, IsClarityCloud: {hostConfig.IsClarityCloud}");
            }
            
            return hostConfig == null 
                ? GetTaskManager(hostNameLookup, processorName, null, taskCancellationAction) 
                : hostConfig.IsClarityCloud 
                    ? CloudTaskManager.GetTaskManager(hostConfig, processorName, taskCancellationAction) 
                    : TaskManager.GetTaskManager(hostConfig, processorName);
        }

        public static IKeyValueStoreManager GetKeyValueStoreManager(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            Log.Debug($"GetKeyValueStoreManager called - server: {server}, serverType: {serverType}");

            // The lookup runs before the cloud check, so an on-prem server with no stored config
            // still waits through every retry before getting its on-prem manager.
            var hc = GetHostConfigWithRetry(server);

            if (!IsClarityCloud(server))
            {
                return KeyValueStoreManager.GetKeyValueStoreManager(server);
            }

            // Only the cloud path needs the resolved config, so its absence is fatal only there.
            if (hc == null)
            {
                throw CreateCloudConfigException(server, nameof(GetKeyValueStoreManager));
            }

            return CloudKeyValueStoreManager.GetCloudKeyValueStoreManager(server, serverType);
        }

        public static IOAuthManager GetOAuthManager(string server, TaskManagerConsts.TaskServerProcessingTypes serverType)
        {
            Log.Debug($"GetOAuthManager called - server: {server}, serverType: {serverType}");

            var hc = GetHostConfigWithRetry(server);

            if (!IsClarityCloud(server))
            {
                return OAuthManager.GetOAuthManager(server, serverType);
            }

            if (hc == null)
            {
                throw CreateCloudConfigException(server, nameof(GetOAuthManager));
            }

            return CloudOAuthManager.GetOAuthManager(server, serverType);
        }

        public static ITaskManager GetTaskManager(string server, string processorName = "ClarityRevitTaskServer", Action<string> logF = null, Action<int> taskCancellationAction = null)
        {
            Log.Debug($"GetTaskManager called - server: {server}, processorName: {processorName}");

            var hc = GetHostConfigWithRetry(server, logF);

            if (!IsClarityCloud(server))
            {
                return TaskManager.GetTaskManager(server, processorName, logF);
            }

            if (hc == null)
            {
                throw CreateCloudConfigException(server, nameof(GetTaskManager));
            }

            // The cloud manager is built from the resolved host config, not from the raw server
            // name.
            return CloudTaskManager.GetTaskManager(hc, processorName, taskCancellationAction);
        }

        public static ITaskManager GetTaskManager(string server, bool? useSSL, Action<string> logF = null, Action<int> taskCancellationAction = null)
        {
            Log.Debug($"GetTaskManager (SSL) called - server: {server}, useSSL: {useSSL}");

            // Unlike the other overloads, the host config is fetched only for cloud servers, so
            // on-prem calls skip the retry waits.
            if (IsClarityCloud(server))
            {
                var hc = GetHostConfigWithRetry(server, logF);
                if (hc == null)
                {
                    throw CreateCloudConfigException(server, "GetTaskManager(SSL)");
                }

                return CloudTaskManager.GetTaskManager(hc, "ClarityRevitTaskServer", taskCancellationAction);
            }

            // A null useSSL selects the TaskManager overload that takes no SSL choice.
            return useSSL == null 
                ? TaskManager.GetTaskManager(server, (Action<string>)null) 
                : TaskManager.GetTaskManager(server, (bool)useSSL, null);
        }

        

        public static SystemAlertManager GetSystemAlertManager(string hostName)
        {
            // Returns null for cloud servers, so callers must handle a null manager.
            return IsClarityCloud(hostName) ? null : SystemAlertManager.GetSystemAlertManager(hostName);
        }

        public static IProjectPluginSettings GetProjectPluginSettingsManager(string serverName)
        {
            // Also returns null for cloud servers.
            return IsClarityCloud(serverName) ? null : new ProjectPluginSettingsManager(serverName);
        }

        public static ISecurityManager GetSecurityManager(TaskConfiguration taskConfig, string hostNameLookup, TaskManagerConsts.TaskServerProcessingTypes tsType)
        {
            // Unlike the task-manager overload, taskConfig must not be null here. When no host
            // matches, the lookup name itself is used with SSL turned on.
            var hostConfig = taskConfig.HostConfigs.FirstOrDefault(h => h.IsSameMachine(hostNameLookup, true));
            return hostConfig == null ? GetSecurityManagerNewHost(hostNameLookup, true, false, tsType) : GetSecurityManagerNewHost(hostConfig.HostName, hostConfig.Secure, false, tsType);
        }

        public static ISecurityManager GetSecurityManagerNewHost(string server, bool? useSSL, TaskManagerConsts.TaskServerProcessingTypes tsType = TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer, Action<string> logF = null)
        {
            return GetSecurityManagerNewHost(server, useSSL, true, tsType, logF);
        }
        
        public static ISecurityManager GetSecurityManager(string server, bool? useSSL, TaskManagerConsts.TaskServerProcessingTypes tsType = TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer, Action<string> logF = null)
        {
            return GetSecurityManagerNewHost(server, useSSL, false, tsType, logF);
        }

        /// <summary>
        /// Returns the cached manager when one already exists for the lookup key, so useSSL only
        /// takes effect on the first call for a given key. A new cloud manager depends only on the
        /// processing type.
        /// </summary>
        public static ISecurityManager GetSecurityManagerNewHost(string server, bool? useSSL, bool isNewHost, TaskManagerConsts.TaskServerProcessingTypes tsType, Action<string> logF = null)
        {
            ISecurityManager mgr = null;
            var securityLookup = GetSecurityLookup(server, isNewHost, tsType);
            
            lock (Security)
            {
                var retval = Security.ContainsKey(securityLookup);
            
                if (retval) return Security[securityLookup];

                if (IsClarityCloud(server, isNewHost))
                {
                    securityLookup = GetSecurityLookup(server, isNewHost, tsType);
                    retval = Security.ContainsKey(securityLookup);
                    if (retval) return Security[securityLookup];
                    mgr = new CloudSecurityManager(tsType);
                }
                else
                {
                    // For on-prem servers a null useSSL means SSL on.
                    mgr = useSSL == null ? new SecurityManager(server, true) : new SecurityManager(server, (bool)useSSL);
                }

                if (mgr != null)
                {
                    Security[securityLookup] = mgr;
                }

                return mgr;
            }
        }

        public static IWorksetManager GetWorksetManager(string serverName, TaskManagerConsts.TaskServerProcessingTypes processorType = TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer)
        {
            // Cloud workset managers are constructed fresh on every call rather than fetched from
            // a factory.
            return IsClarityCloud(serverName) ? new CloudWorksetManager(serverName, processorType) as IWorksetManager : WorksetManager.GetWorksetManager(serverName);
        }

        public static TaskManagerConsts.TaskServerProcessingTypes ConvertProcessorName(string processorName)
        {
            // Example: "ClarityRevitTaskServer", "clarityrevittask-2", null and "" map to the
            // Revit type, while "WindowsWorker" maps to the Windows type.
            return string.IsNullOrEmpty(processorName) || processorName.ToUpper().StartsWith("CLARITYREVITTASK") ? TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer : TaskManagerConsts.TaskServerProcessingTypes.ClarityWindowsTaskServer;
        }

        public static ITaskApi GetTaskCreateApi(string server, string serverType, Action<string> log)
        {
            Log.Debug($"GetTaskCreateApi called - server: {server}, serverType: {serverType}");

            var hc = GetHostConfigWithRetry(server, log);

            if (!IsClarityCloud(server))
            {
                return TaskApi.GetTaskCreateApi(server, ConvertProcessorName(serverType), log);
            }

            if (hc == null)
            {
                throw CreateCloudConfigException(server, nameof(GetTaskCreateApi));
            }

            // The cloud path passes the resolved host name, while the on-prem path passes the
            // server argument as given.
            return TaskApi.GetTaskCreateApi(hc.HostName, ConvertProcessorName(serverType), log);
        }
    }
}
