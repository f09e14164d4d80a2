using System;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.DesktopConnectorService.SelectSyncProjects;

namespace Clarity.BIM360Utils.DesktopConnector.SelectSyncProjects
{
    /// <summary>
    /// Keeps the cloud project a task needs among the projects selected in the desktop connector. The projects
    /// selected are kept most recently used first (LastTouchedLiteDb), within the connector's limit; selecting
    /// a project that is not yet among them may push out the least recently used one.
    /// </summary>
    public class AutodeskSelectProjectManager
    {
        private readonly LastTouchedLiteDb _touched;
        private readonly Action<string, bool> _log;

        private AutodeskSelectProjectManager(Action<string, bool> log)
        {
            _log = log;
            _touched = new LastTouchedLiteDb(log);
        }

        public static class Factory
        {
            /// <summary>
            /// The manager used while tasks run on a task server.
            /// </summary>
            public static AutodeskSelectProjectManager getTaskExecuteSelectProjectMgr(bool fromTaskServer, Action<string, bool> log)
            {
                log?.Invoke("Desktop connector project selection" + (fromTaskServer ? " for the task server" : ""), false);
                return new AutodeskSelectProjectManager(log);
            }
        }

        /// <summary>
        /// Projects can be selected only while the desktop connector runs for this user.
        /// </summary>
        public static bool CanSelectProjects(Action<string> log)
        {
            var running = DesktopConnUtils.IsMyDesktopConnectorRunning();
            if (!running)
            {
                log?.Invoke("The desktop connector is not running for " + Environment.UserName + "; projects cannot be selected.");
            }
            return running;
        }

        /// <summary>
        /// True when the project is not yet among the selected projects.
        /// </summary>
        public bool NeedsUISelectionChanges(string hubName, string projectName)
        {
            return _touched.GetTouchChanges(new AutodeskProjectSubscriptionModel(hubName, projectName)).HasDialogChanges();
        }

        /// <summary>
        /// Makes the project the most recently used of the selected projects, adding it when it is not there.
        /// </summary>
        public bool SelectProject(string hubName, string projectName, bool showUI)
        {
            var project = new AutodeskProjectSubscriptionModel(hubName, projectName);
            var changes = _touched.GetTouchChanges(project);
            foreach (var removed in changes.RemovedItems)
            {
                _log?.Invoke($"Unselecting the least recently used project {removed} to make room for {project}", false);
            }
            return _touched.SaveTouch(project);
        }
    }
}
