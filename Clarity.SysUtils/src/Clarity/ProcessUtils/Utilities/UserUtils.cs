using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Clarity.ProcessUtils.Native;

namespace Clarity.ProcessUtils.Utilities
{
    public static class UserUtils
    {
        /// <summary>
        ///     The user logged on to the Windows session, as DOMAIN\user when withDomain is set.
        /// </summary>
        public static string GetWindowsSessionUserName(int sessionId, bool withDomain)
        {
            var user = querySession(sessionId, Windows32API.WTS_INFO_CLASS.WTSUserName);
            if (!withDomain || string.IsNullOrEmpty(user))
            {
                return user;
            }

            var domain = querySession(sessionId, Windows32API.WTS_INFO_CLASS.WTSDomainName);
            return string.IsNullOrEmpty(domain) ? user : domain + @"\" + user;
        }

        /// <summary>
        ///     Two account names or two SIDs are the same, whatever their case; an empty one matches nothing.
        /// </summary>
        public static bool IsSame(string first, string second)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
            {
                return false;
            }

            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCurrentUserElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static bool IsThisUserTheCurrentEnvironmentSid(string sid)
        {
            return IsSame(sid, SidUtils.getCurrentWindowsUserSid());
        }

        /// <param name="user">user, DOMAIN\user or user@domain</param>
        public static bool IsThisUserTheCurrentEnvironmentUser(string user)
        {
            if (string.IsNullOrEmpty(user))
            {
                return false;
            }

            string userName = "";
            string domain = "";
            SplitUserAndDomain(user, ref userName, ref domain);
            return IsSame(userName, Environment.UserName) && IsSame(domain, Environment.UserDomainName);
        }

        /// <summary>
        ///     Splits DOMAIN\user or user@domain; a bare user name gets the domain of this process's user.
        /// </summary>
        public static void SplitUserAndDomain(string account, ref string user, ref string domain)
        {
            var slash = account.IndexOf('\\');
            var at = account.LastIndexOf('@');
            if (slash >= 0)
            {
                domain = account.Substring(0, slash);
                user = account.Substring(slash + 1);
            }
            else if (at >= 0)
            {
                user = account.Substring(0, at);
                domain = account.Substring(at + 1);
            }
            else
            {
                user = account;
                domain = Environment.UserDomainName;
            }
        }

        private static string querySession(int sessionId, Windows32API.WTS_INFO_CLASS infoClass)
        {
            if (!Windows32API.WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            {
                throw new InvalidOperationException($"Unable to query Windows session {sessionId} (error {Marshal.GetLastWin32Error()}).");
            }

            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                Windows32API.WTSFreeMemory(buffer);
            }
        }
    }
}
