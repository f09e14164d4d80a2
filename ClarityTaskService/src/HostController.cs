/*
 * Wraps the connection to one Clarity host. It builds two task managers from a HostConfig, one for
 * Revit and one for Windows task servers, and sends polling, task-state, settings, project and
 * version calls to the Revit one through GetTaskManager. BIM360 token, disk-space and memory
 * problems are recorded as system alerts through an alert manager created on first use; the token
 * alert also goes out through the task manager. Connection flags live in a HostProperties object
 * that initialize resets, and initialize must run (from the constructor or UpdateConfig) before
 * any manager call. The Send methods catch and log their own errors, while PollForTasks rethrows
 * and the Clear and forwarding methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;
using System.Linq;
using Clarity.DistributedTasks.Interfaces;
using System.Reflection;
using Clarity.SysUtils;
using log4net;
using Clarity.DistributedTasks.AdminService;
using System.Security;
using Clarity.ProcessUtils.Utilities;
using System.ServiceModel;

namespace ClarityTaskService
{
    internal class HostController
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Manager for the Revit task server processing type; GetTaskManager returns it, so nearly
        /// every host call in this class goes through it.
        /// </summary>
        private ITaskManager _manager;
        /// <summary>
        /// Manager for the Windows task server processing type; only GetRegisteredPlugins reads it.
        /// </summary>
        private ITaskManager _managerWindows;

        /// <summary>
        /// Selects which manager GetRegisteredPlugins queries.
        /// </summary>
        public enum TaskServerType
        {
            Revit,
            Windows
        }

        internal HostConfig Config { get; private set; }

        internal string Name
        {
            get
            {
                return Config.HostName;
            }
        }

        /// <summary>
        /// Refreshed from the manager's RecentExceptions after each successful PollForTasks; if
        /// polling throws, it keeps its previous value.
        /// </summary>
        internal int RecentTaskErrors { get; private set; }

        /// <summary>
        /// Reads and writes go to _properties; initialize sets it back to false whenever the
        /// managers are rebuilt.
        /// </summary>
        internal bool ValidConnection
        {
            get
            {
                return _properties.ValidConnection;
            }
            set
            {
                this._properties.ValidConnection = value;
            }
        }

        internal bool AlreadyRegistered
        {
            get
            {
                return this._properties.AlreadyRegistered;
            }
            set
            {
                this._properties.AlreadyRegistered = value;
            }
        }

        /// <summary>
        /// Shared backing store for ValidConnection and AlreadyRegistered; Hosts.GetHostProperties
        /// copies these two flags into new objects rather than handing this one out.
        /// </summary>
        private readonly HostProperties _properties = new HostProperties();
        /// <summary>
        /// Cached answer of HasRegisteredPlugins, valid until ten minutes after
        /// _lastHasRegisteredCheck.
        /// </summary>
        private bool _lastHasRegistered;
        /// <summary>
        /// DateTime.MinValue means the host has never been asked, which forces the first lookup.
        /// </summary>
        private DateTime _lastHasRegisteredCheck = DateTime.MinValue;

        internal long NumberOfPulses { get; set; }


        /// <summary>
        /// Config is assigned before initialize because initialize reads Config to build the
        /// managers.
        /// </summary>
        internal HostController(HostConfig config)
        {
            log.Info("**********************************************");
            log.Info("Starting Up Host Controller for: " + config.HostName);
            Config = config;

            this.initialize();
            NumberOfPulses = 0;
        }

        /// <summary>
        /// Replaces the config and rebuilds both managers, so ValidConnection and AlreadyRegistered
        /// drop back to false until something sets them again.
        /// </summary>
        internal void UpdateConfig(HostConfig hc)
        {
            this.Config = hc;
            this.initialize();
        }

        /// <summary>
        /// Turns any exception from the registration lookup into false with a warning; because the
        /// lookup is cached, most calls don't contact the host at all.
        /// </summary>
        internal bool IsAvailable()
        {
            try
            {
                return this.HasRegisteredPlugins();
            }
            catch (Exception ex)
            {
                log.Warn("Web Service connection is unavailable: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        internal bool HasRegisteredPlugins()
        {
            // With a check at 09:00, a call at 09:05 returns the cached value, while a call at
            // 09:11 (11 minutes > 10) queries the host again.
            if (this._lastHasRegisteredCheck == DateTime.MinValue || (DateTime.Now - this._lastHasRegisteredCheck).TotalMinutes > 10.0)
            {
                // The timestamp moves before the lookup, so if LookupRegistration throws, the next
                // ten minutes return the previous cached answer (false if no lookup has ever
                // succeeded).
                this._lastHasRegisteredCheck = DateTime.Now;
                System.Collections.Generic.IList<Plugin> plugins = this.GetTaskManager().LookupRegistration();
                // A null or empty plugin list both count as nothing registered.
                this._lastHasRegistered = plugins != null && plugins.Count > 0;
            }
            return this._lastHasRegistered;
        }

        /// <summary>
        /// Not cached, unlike HasRegisteredPlugins; every call queries the host.
        /// </summary>
        internal IList<Plugin> GetRegisteredPlugins(TaskServerType type)
        {
            switch (type)
            {
                // The default branch handles Revit and any other value, so only Windows reaches
                // the second manager.
                default:
                    // Revit Server
                    return this._manager.LookupRegistration();
                case TaskServerType.Windows:
                    // Windows Server
                    return this._managerWindows.LookupRegistration();
            }
        }

        internal ITaskManager GetTaskManager()
        {
            return this._manager;
        }

        internal void SendStatus(string status)
        {
            try
            {
                // Only managers implementing ILocalStatusTaskManager take a status; for any other
                // manager the call does nothing.
                if (GetTaskManager() is ILocalStatusTaskManager)
                {
                    (GetTaskManager() as ILocalStatusTaskManager).UpdateTaskServerStatus(status);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error sending version info to Clarity Host.", ex);
            }
        }

        /// <summary>
        /// Builds an HTML message plus a token dictionary from the login token, sends it as a task
        /// server alert, then records a system alert; if SendTaskServerAlert throws, the catch
        /// skips the system alert.
        /// </summary>
        internal void SendBIM360TokenAlert(AutodeskLoginToken token)
        {
            try
            {
                var alert = new TaskServerAlert
                {
                    AlertType = "TokenAlert",
                    AlertHeadline = "BIM360 Token Gone Bad on " + Environment.MachineName,
                    TaskServerName = Environment.MachineName
                };

                // The full four-part assembly version is shown in the message and tokens, unlike
                // SendClarityVersion, which sends three parts.
                var ver = Assembly.GetExecutingAssembly().GetName().Version;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<h2>The Autodesk BIM360 Token on " + Environment.MachineName + " has recently gone bad!</h2>");
                sb.AppendLine("<p>This is the Revit/AutoCAD sign-in, which is used to keep Autodesk products running in a batch mode. Clarity tasks will attempt to continue, but will likely be impacted!</p>");
                sb.AppendLine("<ul>");
                sb.AppendLine("<li>Time Since the Last Change: " + token.TimeSinceLastChange.ToNiceString() + "</li>");
                sb.AppendLine(string.Format("<li># of times it successfully refreshed before failing: {0}</li>", token.RefreshCount));
                sb.AppendLine("<li>Application that (we believe) made the last change: " + token.AppLastChanged + "</li>");
                sb.AppendLine("<li>Desktop Connector Version: " + token.DesktopConnectorVersion + "</li>");
                sb.AppendLine("<li>Autodesk AdSSO Version: " + token.AdSSOVersion + "</li>");
                sb.AppendLine("</ul>");
                sb.AppendLine("<p><i>At this point, the best information we have indicates that the desktop connector and AdSSO components may get out of harmony. When you find a combination of versions " +
                    "that work for you, we recommend not upgrading them unless required to do so.</i></p>");
                sb.AppendLine(string.Format("<p>Clarity version {0}</p>", ver));

                alert.AlertMessage = sb.ToString();
                // The same facts are repeated as named tokens so the receiver can use them without
                // parsing the HTML body.
                alert.MessageTokens["TaskServer"] = Environment.MachineName;
                alert.MessageTokens["TimeSinceLastChange"] = token.TimeSinceLastChange.ToNiceString();
                alert.MessageTokens["NumberOfRefreshes"] = token.RefreshCount.ToString();
                alert.MessageTokens["AppLastChanged"] = token.AppLastChanged;
                alert.MessageTokens["DesktopConnectorVersion"] = token.DesktopConnectorVersion;
                alert.MessageTokens["AdSSOVersion"] = token.AdSSOVersion;
                alert.MessageTokens["ClarityVersion"] = ver.ToString();

                GetTaskManager().SendTaskServerAlert(alert);
                // This call has its own try/catch, so a failure here is logged separately and
                // doesn't reach the catch below.
                SendBIM360TokenSystemAlert();
                log.Info("Alerts were sent.");
            }
            catch (Exception ex)
            {
                log.Error("Error sending BIM360 Token Alert Info to host!", ex);
            }

        }

        internal void SendBIM360TokenSystemAlert()
        {
            try
            {
                log.Info("Adding system alert to database");
                // When getSystemAlertMgr returns null, nothing is added, yet "Alerts were sent."
                // is still logged.
                getSystemAlertMgr()?.AddSystemAlert(new SystemAlert
                {
                    CategoryId = SystemAlertConsts.AlertCategory.TaskServer,
                    Context = Environment.MachineName + "\\" + TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer,
                    CreatedBy = Environment.MachineName ?? "",
                    Message = "The Autodesk BIM360 Token on " + Environment.MachineName + " has recently gone bad!",
                    TypeId = SystemAlertConsts.AlertType.TaskServerLostToken
                });
                log.Info("Alerts were sent.");
            }
            catch (Exception ex)
            {
                log.Error("Error sending BIM360 Token Alert Info to host!", ex);
            }
        }

        /// <summary>
        /// Clears with the same category, context and type id that SendBIM360TokenSystemAlert uses,
        /// so those three values must stay in step between the two methods; there is no try/catch,
        /// so errors reach the caller.
        /// </summary>
        internal void ClearBIM360TokenSystemAlert(AutodeskLoginToken instance)
        {
            getSystemAlertMgr()?.ClearSystemAlert(new SystemAlertCleared
            {
                CategoryId = SystemAlertConsts.AlertCategory.TaskServer,
                Context = Environment.MachineName + "\\" + TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer,
                ClearedBy = Environment.MachineName ?? "",
                TypeId = SystemAlertConsts.AlertType.TaskServerLostToken
            });
        }

        /// <summary>
        /// Same pattern as the token system alert, using the low-space type id;
        /// ClearLowSpaceSystemAlert must use the same context and type id to match it.
        /// </summary>
        internal void SendLowSpaceSystemAlert()
        {
            try
            {
                log.Info("Adding low space system alert to database");
                getSystemAlertMgr()?.AddSystemAlert(new SystemAlert
                {
                    CategoryId = SystemAlertConsts.AlertCategory.TaskServer,
                    Context = Environment.MachineName + "\\" + TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer,
                    CreatedBy = Environment.MachineName ?? "",
                    Message = "The Task Server " + Environment.MachineName + " is running out of HD space!",
                    TypeId = SystemAlertConsts.AlertType.TaskServerLowSpace
                });
                log.Info("Alerts were sent.");
            }
            catch (Exception ex)
            {
                log.Error("Error sending Task Server Space Alert Info to host!", ex);
            }
        }

        /// <summary>
        /// No try/catch, unlike SendLowSpaceSystemAlert, so failures reach the caller.
        /// </summary>
        internal void ClearLowSpaceSystemAlert()
        {

            getSystemAlertMgr()?.ClearSystemAlert(new SystemAlertCleared
            {
                CategoryId = SystemAlertConsts.AlertCategory.TaskServer,
                Context = Environment.MachineName + "\\" + TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer,
                ClearedBy = Environment.MachineName ?? "",
                TypeId = SystemAlertConsts.AlertType.TaskServerLowSpace
            });
        }

        /// <summary>
        /// Same pattern as the low-space alert, using the low-RAM type id; the error log text is
        /// shared with the low-space method.
        /// </summary>
        internal void SendLowRAMSystemAlert()
        {
            try
            {
                log.Info("Adding low RAM system alert to database");
                getSystemAlertMgr()?.AddSystemAlert(new SystemAlert
                {
                    CategoryId = SystemAlertConsts.AlertCategory.TaskServer,
                    Context = Environment.MachineName + "\\" + TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer,
                    CreatedBy = Environment.MachineName ?? "",
                    Message = "The Task Server " + Environment.MachineName + " is running out of memory!",
                    TypeId = SystemAlertConsts.AlertType.TaskServerLowRAM
                });
                log.Info("Alerts were sent.");
            }
            catch (Exception ex)
            {
                log.Error("Error sending Task Server Space Alert Info to host!", ex);
            }
        }

        /// <summary>
        /// Matches SendLowRAMSystemAlert by category, context and type id; exceptions are not
        /// caught here.
        /// </summary>
        internal void ClearLowRAMSystemAlert()
        {
            getSystemAlertMgr()?.ClearSystemAlert(new SystemAlertCleared
            {
                CategoryId = SystemAlertConsts.AlertCategory.TaskServer,
                Context = Environment.MachineName + "\\" + TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer,
                ClearedBy = Environment.MachineName ?? "",
                TypeId = SystemAlertConsts.AlertType.TaskServerLowRAM
            });
        }

        /// <summary>
        /// Reports the running version and the contents of UpdateVersion.txt to the host; any
        /// failure is logged and swallowed.
        /// </summary>
        internal void SendClarityVersion()
        {
            try
            {
                var executingAssembly = Assembly.GetExecutingAssembly();
                var ver = executingAssembly.GetName().Version;

                var clarityVersion = ver.Major + "." + ver.Minor + "." + ver.Build;
                var updateVersionString = "";

                // The file is looked up beside the executing assembly; when it is absent, an empty
                // string is sent.
                var updateVersionFilePath = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), "UpdateVersion.txt");

                if (File.Exists(updateVersionFilePath))
                {
                    updateVersionString = File.ReadAllText(updateVersionFilePath);
                }

                GetTaskManager().UpdateTaskServerVersion(clarityVersion, updateVersionString);
            }
            catch (Exception ex)
            {
                log.Error("Error sending version info to Clarity Host.", ex);
            }

        }

        /// <summary>
        /// Fetches tasks this server may run, logging and rethrowing failures so the caller decides
        /// how to react.
        /// </summary>
        internal ICollection<Task> PollForTasks()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Polling for tasks...");
                }

                // Called with an empty string and false; RecentExceptions is read only after this
                // call succeeds.
                ICollection<Task> tasks = GetTaskManager().RetrieveSuitableTasks("", false);
                RecentTaskErrors = GetTaskManager().RecentExceptions;
                return tasks;
            }
            catch (Exception ex)
            {
                log.Warn("PollForTasks(): Exception retrieving suitable tasks " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Asks for this processor's own tasks only (false), and true means at least one came back;
        /// exceptions are not caught.
        /// </summary>
        internal bool IsCurrentlyProcessing()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Checking to see if I have tasks in progress on " + Config.HostName + "...");
            }
            IList<Task> tasks = GetTaskManager().RetrieveMyTasks(false);
            return (tasks != null && tasks.Count > 0);
        }

        /// <summary>
        /// Used as a check that the host's admin side answers: for non-cloud hosts it passes only
        /// when the "Project Artifact Path" setting is non-empty.
        /// </summary>
        internal bool TestAdminConnectionToHost()
        {
            // For Clarity Cloud, we really don't have an admin path, so just return true
            if (Config.IsClarityCloud == true)
            {
                return true;
            }

            // A missing settings manager makes GetSetting return an empty string, so this returns
            // false.
            return ((!string.IsNullOrEmpty(GetSetting("Project Artifact Path"))));
        }

        /// <summary>
        /// Returns an empty string rather than null when the manager has no settings manager.
        /// </summary>
        internal string GetSetting(string settingName)
        {
            log.Debug("Checking for server setting: " + settingName);
            IServerSettings sm = GetTaskManager().GetSettingsMgr();
            if (sm == null)
            {
                return String.Empty;
            }
            return sm.LookupServerSetting(settingName);
        }

        /// <summary>
        /// defaultValue is used both when there is no settings manager and as the fallback passed
        /// to the lookup.
        /// </summary>
        internal bool GetSettingBool(string settingName, bool defaultValue = false)
        {
            log.Debug("Checking for server setting: " + settingName);
            IServerSettings sm = GetTaskManager().GetSettingsMgr();
            if (sm == null)
            {
                return defaultValue;
            }
            return sm.LookupServerSettingBool(settingName, defaultValue);
        }

        internal IList<Task> RetrieveMyTasks(bool allProcessorsOnServer)
        {
            return GetTaskManager().RetrieveMyTasks(allProcessorsOnServer);
        }

        /// <summary>
        /// A non-positive id returns a new empty list without contacting the host; otherwise it
        /// filters this processor's tasks down to those with a matching TaskProcessId.
        /// </summary>
        internal IList<Task> RetrieveMyTasks(int processId)
        {
            if (processId <= 0)
            {
                return new List<Task>();
            }
            return GetTaskManager().RetrieveMyTasks(false).Where(t => t.TaskProcessId == processId).ToList();
        }

        internal string GetServerURI()
        {
            string protocol = "http:";
            if (Config.Secure)
            {
                protocol = "https:";
            }
            return string.Format("{0}//{1}/CentralAdministrator", protocol, GetTaskManager().CentralServer);
        }

        internal TaskPostAction GetTaskPostAction(int id)
        {
            return GetTaskManager().GetTaskPostAction(id);
        }

        internal string GetMachineName()
        {
            return GetTaskManager().ServerName;
        }

        internal string[] GetOffices()
        {
            return GetTaskManager().GetProjectOffices();
        }

        internal WebProject[] GetProjects()
        {
            return GetTaskManager().GetProjects();
        }

        /// <summary>
        /// Cloud hosts get managers from the factory by host name alone; other hosts pass the whole
        /// config to TaskManager. Both paths build one manager per processing type name.
        /// </summary>
        private void initialize()
        {
            ValidConnection = false;
            AlreadyRegistered = false;

            if (Config.IsClarityCloud)
            {
                _manager = DistributedTasksFactory.GetTaskManager(Config.HostName, "ClarityRevitTaskServer");
                _managerWindows = DistributedTasksFactory.GetTaskManager(Config.HostName, "ClarityWindowsTaskServer");
            }
            else
            {
#pragma warning disable CS0618 // Type or member is obsolete
                _manager = TaskManager.GetTaskManager(Config, "ClarityRevitTaskServer");
                _managerWindows = TaskManager.GetTaskManager(Config, "ClarityWindowsTaskServer");
#pragma warning restore CS0618 // Type or member is obsolete
            }
        }

        /// <summary>
        /// Created on first use by getSystemAlertMgr and kept afterwards.
        /// </summary>
        SystemAlertManager _systemAlertManager;
        internal SystemAlertManager getSystemAlertMgr()
        {
            if (this._systemAlertManager == null)
            {
                // If the factory returns null, the field stays null and the next call tries again;
                // callers use ?. for this case.
                this._systemAlertManager = DistributedTasksFactory.GetSystemAlertManager(Config.HostName);
            }
            return _systemAlertManager;
        }

        internal Task GetTaskStatusDetailed(int taskId)
        {
            return this.GetTaskManager().GetTaskStatusDetailed(taskId);
        }

        internal bool SetTaskKilled(Task t)
        {
            return this.GetTaskManager().SetTaskKilled(t);
        }

        internal bool ResetTaskToNew(Task t)
        {
            return this.GetTaskManager().ResetTaskToNew(t);
        }

        internal bool SetTaskInErrored(Task t)
        {
            return this.GetTaskManager().SetTaskInErrored(t);
        }

        /// <summary>
        /// Reads the PROJECTWISE plugin settings stored under the "*INTERNAL_CLARITY*" key and
        /// turns them into credentials, returning null when no settings exist, no username is
        /// found, or any step throws.
        /// </summary>
        internal ProjectwiseCreds GetProjectWiseInfo(ProjectwiseCreds projectwiseCreds)
        {
            try
            {
                var settingMgr = DistributedTasksFactory.GetProjectPluginSettingsManager(Config.HostName);
                var pwConfig = settingMgr?.GetProjectSettings("PROJECTWISE", "*INTERNAL_CLARITY*");
                if (pwConfig == null || pwConfig.Count == 0)
                {
                    log.Info("Unable to find ProjectWise settings for clarity host " + Config.HostName + "!");
                    return null;
                }
                // Keys are matched after upper-casing both sides, so "server", "Server" and
                // "SERVER" all match.
                var server = pwConfig.FirstOrDefault(x => x.Key.ToUpper() == "Server".ToUpper()).Value;
                var db = pwConfig.FirstOrDefault(x => x.Key.ToUpper() == "Database".ToUpper()).Value;
                var user = pwConfig.FirstOrDefault(x => x.Key.ToUpper() == "Username".ToUpper()).Value;
                var pass = pwConfig.FirstOrDefault(x => x.Key.ToUpper() == "Password".ToUpper()).Value;
                // The username alone decides whether credentials are returned; server, database
                // and password are not checked.
                return (!string.IsNullOrEmpty(user)) ? new ProjectwiseCreds() { User=user, Pass=pass.StringToSecureString(), Server=server, DataSource=db } : null;
            }
            catch (Exception e)
            {
                log.Warn("Error getting ProjectWise settings from host", e);
                return null;
            }
        }

        /// <summary>
        /// True for non-cloud hosts, and also when no config is set.
        /// </summary>
        internal bool SupportsSignalRCommunication()
        {
            return (this.Config == null || !this.Config.IsClarityCloud);
        }

        public enum TaskStatus
        {
            /// <summary>
            /// Indicates whether the task has been submitted but doesn't necessarily have to be picked up by a task server
            /// </summary>
            New,
            /// <summary>
            /// Tasks which didn't complete execution successfully
            /// </summary>
            Errored,
            /// <summary>
            /// Task marked to be terminated by the CH because it has to be killed from outside the process it was run into
            /// </summary>
            Killed
        }
    }
}
