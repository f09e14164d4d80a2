using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Clarity.ProcessUtils.Utilities
{
    public static class ProcessFinder
    {
        /// <summary>
        ///     The processes of the executable (name with or without .exe) in the Windows session of this process.
        /// </summary>
        public static Process[] FindRunningProcessAsCurrentSession(string executableName)
        {
            var sessionId = Process.GetCurrentProcess().SessionId;
            // Process.GetProcessesByName expects the bare name, so processName removes a trailing
            // ".exe".
            return Process.GetProcessesByName(processName(executableName))
                .Where(p => p.SessionId == sessionId)
                .ToArray();
        }

        public static bool FindRunningProcessAsUserSIDInCurrentSession(string executableName, string userSid)
        {
            // Without this check an empty SID would match every process whose owner could not be
            // read, because ownerOrEmpty returns "" for those processes.
            if (string.IsNullOrEmpty(userSid))
            {
                return false;
            }

            // SID strings are compared ordinally and ignoring case.
            return FindRunningProcessAsCurrentSession(executableName)
                .Any(p => string.Equals(ownerOrEmpty(p, ProcessUtils.GetProcessOwnerSid), userSid, StringComparison.OrdinalIgnoreCase));
        }

        /// <param name="user">DOMAIN\user</param>
        public static bool FindRunningProcessAsUserInCurrentSession(string executableName, string user)
        {
            return FindRunningProcessAsCurrentSession(executableName)
                .Any(p => UserUtils.IsSame(ownerOrEmpty(p, ProcessUtils.GetProcessOwner), user));
        }

        public static bool IsProcessRunningInMySession(string processName)
        {
            return FindRunningProcessAsCurrentSession(processName).Any();
        }

        private static string processName(string executableName)
        {
            // For example, "Notepad.EXE" becomes "Notepad", while "notepad" passes through
            // unchanged.
            return executableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(executableName)
                : executableName;
        }

        // A process of another user may refuse to show its owner; it then counts as nobody's.
        private static string ownerOrEmpty(Process process, Func<int, string> owner)
        {
            try
            {
                return owner(process.Id) ?? "";
            }
            catch (Exception)
            {
                // Catching every exception keeps one unreadable process from aborting the whole
                // Any scan.
                return "";
            }
        }
    }
}
