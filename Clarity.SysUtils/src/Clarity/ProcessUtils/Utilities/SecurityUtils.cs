/*
 * Converts between SecureString and plain string, passing null through unchanged in both
 * directions.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Clarity.ProcessUtils.Utilities
{
    public static class SecurityUtils
    {
        public static string SecureStringToString(SecureString value)
        {
            if (value == null)
            {
                return null;
            }

            // The plain text sits briefly in unmanaged memory; ZeroFreeGlobalAllocUnicode wipes it
            // before freeing it, even if PtrToStringUni throws.
            var unmanaged = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }

        /// <summary>
        /// Declared as an extension method, so it can be called as text.StringToSecureString().
        /// </summary>
        public static SecureString StringToSecureString(this string value)
        {
            if (value == null)
            {
                return null;
            }

            var secure = new SecureString();
            foreach (var c in value)
            {
                secure.AppendChar(c);
            }
            // After MakeReadOnly, any change to the SecureString throws InvalidOperationException.
            secure.MakeReadOnly();
            return secure;
        }
    }
}
