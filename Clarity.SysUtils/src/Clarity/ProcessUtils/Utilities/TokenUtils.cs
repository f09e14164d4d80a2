using Clarity.ProcessUtils.Native;

namespace Clarity.ProcessUtils.Utilities
{
    public static class TokenUtils
    {
        /// <summary>
        ///     True when Windows logs the user on with this password.
        /// </summary>
        public static bool IsValidUser(string user, string password, string domain)
        {
            if (!Windows32API.LogonUser(user, domain, password, Windows32API.LOGON32_LOGON_INTERACTIVE, Windows32API.LOGON32_PROVIDER_DEFAULT, out var token))
            {
                return false;
            }

            token.Dispose();
            return true;
        }
    }
}
