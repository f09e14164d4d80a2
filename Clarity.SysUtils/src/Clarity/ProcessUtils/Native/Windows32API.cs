/*
 * P/Invoke declarations for kernel32, user32, advapi32 and wtsapi32 calls used to keep the display
 * awake, bring a window forward, read the token of a process, read Terminal Services session data
 * and log a user on. The public members are callable from outside the assembly; the internal ones
 * serve helpers such as ProcessUtils.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Clarity.ProcessUtils.Native
{
    public static class Windows32API
    {
        /// <summary>
        /// Flags lets ES_CONTINUOUS be combined with ES_DISPLAY_REQUIRED, which keeps the display
        /// on until the state is set again with ES_CONTINUOUS alone.
        /// </summary>
        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_CONTINUOUS = 0x80000000
        }

        /// <summary>
        /// SetThreadExecutionState returns the previous state, or zero when the call fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// PROCESS_QUERY_LIMITED_INFORMATION is a right that OpenProcessToken accepts, and
        /// TOKEN_QUERY is enough for WindowsIdentity to read the owner.
        /// </summary>
        internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        internal const uint TOKEN_QUERY = 0x0008;
        internal const int LOGON32_LOGON_INTERACTIVE = 2;
        internal const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// These values must match the Win32 WTS_INFO_CLASS numbering, because the enum is passed
        /// straight to WTSQuerySessionInformation.
        /// </summary>
        internal enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns 0xFFFFFFFF when no session is attached to the console.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// A buffer returned by WTSQuerySessionInformation must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr pointer);

        /// <summary>
        /// This overload takes the password as an unmanaged pointer, such as one from
        /// Marshal.SecureStringToGlobalAllocUnicode, so the password never has to exist as a
        /// managed string.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LogonUser(string lpszUsername, string lpszDomain, IntPtr lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        /// <summary>
        /// This overload takes a plain string. In both overloads the returned SafeAccessTokenHandle
        /// closes the token when it is disposed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);
    }
}
