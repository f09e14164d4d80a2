using System;
using System.Runtime.InteropServices;
using System.Security;
using Clarity.ProcessUtils.Native;
using Microsoft.Win32.SafeHandles;

namespace Clarity.ProcessUtils.Utilities
{
    public static class TokenUtilsSafe
    {
        /// <summary>
        ///     The logon token of the user; an invalid handle when the logon fails.
        /// </summary>
        public static SafeAccessTokenHandle GetUserTokenSafe(string user, SecureString password, string domain)
        {
            var unmanagedPassword = password == null ? IntPtr.Zero : Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                Windows32API.LogonUser(user, domain, unmanagedPassword, Windows32API.LOGON32_LOGON_INTERACTIVE, Windows32API.LOGON32_PROVIDER_DEFAULT, out var token);
                return token;
            }
            finally
            {
                if (unmanagedPassword != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPassword);
                }
            }
        }
    }
}
