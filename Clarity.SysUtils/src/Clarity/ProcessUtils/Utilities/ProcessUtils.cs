using System;
using System.Diagnostics;
using System.Security.Principal;
using Clarity.ProcessUtils.Native;

namespace Clarity.ProcessUtils.Utilities
{
    public static class ProcessUtils
    {
        public static int GetCurrentProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }

        /// <summary>
        ///     The account that runs the process, as DOMAIN\user.
        /// </summary>
        public static string GetProcessOwner(int processId)
        {
            return withProcessIdentity(processId, identity => identity.Name);
        }

        public static string GetProcessOwnerSid(int processId)
        {
            // Gives null when the identity has no user SID.
            return withProcessIdentity(processId, identity => identity.User?.Value);
        }

        private static string withProcessIdentity(int processId, Func<WindowsIdentity, string> read)
        {
            // OpenProcess returns a null handle on failure rather than throwing.
            var process = Windows32API.OpenProcess(Windows32API.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
            {
                // GetLastWin32Error returns the code only because the import sets SetLastError,
                // and it must be read before any other P/Invoke call.
                throw new InvalidOperationException($"Unable to open process {processId} (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
            }

            try
            {
                if (!Windows32API.OpenProcessToken(process, Windows32API.TOKEN_QUERY, out var token))
                {
                    throw new InvalidOperationException($"Unable to read the owner of process {processId} (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
                }

                try
                {
                    // WindowsIdentity duplicates the token, so the raw handle still has to be
                    // closed in the finally below.
                    using (var identity = new WindowsIdentity(token))
                    {
                        return read(identity);
                    }
                }
                finally
                {
                    Windows32API.CloseHandle(token);
                }
            }
            finally
            {
                // Both handles are closed in finally blocks, the token first, whether the selector
                // returns or throws.
                Windows32API.CloseHandle(process);
            }
        }
    }
}
