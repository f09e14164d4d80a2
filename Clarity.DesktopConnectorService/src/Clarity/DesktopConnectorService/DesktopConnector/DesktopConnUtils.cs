using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Clarity.ProcessUtils.Utilities;

namespace Clarity.DesktopConnectorService.DesktopConnector
{
    public static class DesktopConnUtils
    {
        // The desktop connector lets a user select at most 80 projects.
        private const int DesktopConnectorMaximumProjectCount = 80;

        public static int GetDesktopConnectorMaximumProjectCount()
        {
            return DesktopConnectorMaximumProjectCount;
        }

        /// <summary>
        ///     A user runs the desktop connector in their own session; a service (not interactive) looks in all sessions.
        /// </summary>
        public static bool IsDesktopConnectorRunning(bool userInteractive)
        {
            if (userInteractive)
            {
                return ProcessFinder.FindRunningProcessAsCurrentSession(DesktopConnectorConsts.DESKTOP_CONNECTOR_EXE).Any();
            }

            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(DesktopConnectorConsts.DESKTOP_CONNECTOR_EXE)).Any();
        }

        /// <summary>
        ///     The desktop connector runs in this session as this process's user.
        /// </summary>
        public static bool IsMyDesktopConnectorRunning()
        {
            return ProcessFinder.FindRunningProcessAsUserInCurrentSession(DesktopConnectorConsts.DESKTOP_CONNECTOR_EXE, Environment.UserDomainName + @"\" + Environment.UserName);
        }
    }
}
