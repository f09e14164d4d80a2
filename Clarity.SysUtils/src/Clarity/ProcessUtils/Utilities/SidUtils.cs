using System;
using System.Security.Principal;

namespace Clarity.ProcessUtils.Utilities
{
    public static class SidUtils
    {
        /// <summary>
        ///     The SID of an account (user, DOMAIN\user) or of a SID string; null when Windows does not know it.
        /// </summary>
        public static string getUserSid(string account)
        {
            if (string.IsNullOrEmpty(account))
            {
                return null;
            }

            if (account.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            {
                return translate(() => new SecurityIdentifier(account));
            }

            return translate(() => new NTAccount(account));
        }

        public static string getUserSid(string domain, string user)
        {
            return translate(() => new NTAccount(domain, user));
        }

        /// <summary>
        ///     The SID of the user this process runs as; null where the user has none (Mono keeps no Windows SIDs:
        ///     its WindowsIdentity.User throws NotImplementedException).
        /// </summary>
        public static string getCurrentWindowsUserSid()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                try
                {
                    return identity.User?.Value;
                }
                catch (NotImplementedException)
                {
                    return null;
                }
            }
        }

        private static string translate(Func<IdentityReference> identity)
        {
            try
            {
                return identity().Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (SystemException)
            {
                return null;
            }
        }
    }
}
