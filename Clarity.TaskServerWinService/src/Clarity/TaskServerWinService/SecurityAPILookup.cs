using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using log4net;
using System.Reflection;
using SecurityManifest = Telsavia.PluginAPI.SecurityManifest;

namespace Clarity.TaskServerWinService
{
    /// <summary>
    /// Finds the security rules (the user to run as, trusted paths) that the host sets for a task's project.
    /// </summary>
    internal class SecurityAPILookup
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ISecurityManager _securityManager;

        internal SecurityAPILookup(ISecurityManager securityManager)
        {
            _securityManager = securityManager;
        }

        /// <summary>
        /// The rules are looked up by the task's Clarity project, so a task without one has none to find.
        /// </summary>
        internal bool CanGetSecurityAPI(Task t)
        {
            return _securityManager == null || !string.IsNullOrEmpty(t.ClarityProjectId);
        }

        /// <returns>The rules of the task's project, or null when none apply.</returns>
        internal SecurityManifest getSecurityAPI(Task t, bool logRules)
        {
            if (_securityManager == null || !CanGetSecurityAPI(t))
                return null;

            var manifest = _securityManager.GetSecurityManifest("Task", t.ClarityProjectId);
            if (manifest == null || string.IsNullOrEmpty(manifest.Name))
                return null;

            if (logRules)
                log.Info("Security Rules: " + manifest.Name + " applies on task " + t);
            return new SecurityManifest(manifest);
        }
    }
}
