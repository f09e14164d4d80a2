using System;
using System.Diagnostics;
using System.Linq;
using Clarity.ProcessUtils.Native;

namespace Clarity.ProcessUtils
{
    /// <summary>
    ///     A pipe server runs in one Windows session; its pipe name carries that session's id, so that the servers of
    ///     several logged on users don't collide.
    /// </summary>
    public static class PipeName
    {
        public enum PipeNameSessionType
        {
            /// <summary>the session at the machine's console</summary>
            Active,
            /// <summary>the session where the server process runs as this process's user</summary>
            User,
            /// <summary>the session of this process</summary>
            CurrentSession
        }

        /// <param name="pipeName">the pipe's base name</param>
        /// <param name="serverProcessName">the process that serves the pipe</param>
        public static string GetPipeName(string pipeName, string serverProcessName, PipeNameSessionType sessionType = PipeNameSessionType.CurrentSession)
        {
            return $"{pipeName}_{getSessionId(serverProcessName, sessionType)}";
        }

        private static int getSessionId(string serverProcessName, PipeNameSessionType sessionType)
        {
            switch (sessionType)
            {
                case PipeNameSessionType.Active:
                    return activeSessionId();
                case PipeNameSessionType.User:
                    var myUser = Environment.UserDomainName + @"\" + Environment.UserName;
                    var server = Process.GetProcessesByName(serverProcessName).FirstOrDefault(p => isOwnedBy(p, myUser));
                    return server?.SessionId ?? activeSessionId();
                default:
                    return Process.GetCurrentProcess().SessionId;
            }
        }

        private static int activeSessionId()
        {
            try
            {
                return (int)Windows32API.WTSGetActiveConsoleSessionId();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return Process.GetCurrentProcess().SessionId;
            }
        }

        private static bool isOwnedBy(Process process, string user)
        {
            try
            {
                return Utilities.UserUtils.IsSame(Utilities.ProcessUtils.GetProcessOwner(process.Id), user);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
