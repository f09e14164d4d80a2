using System.Runtime.InteropServices;

namespace Clarity.TaskPlugInUtility
{
    /// <summary>
    /// This class suppresses stack walks for unmanaged code permission.
    /// (System.Security.SuppressUnmanagedCodeSecurityAttribute is applied to this class.)
    /// This class is for methods that are safe for anyone to call.
    /// Callers of these methods are not required to perform a full security review to make sure that the
    /// usage is secure because the methods are harmless for any caller.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static class SafeNativeMethods
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrCmpLogicalW(string psz1, string psz2);
    }
}
