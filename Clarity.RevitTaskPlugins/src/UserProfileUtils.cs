/*
 * Chooses where per-user registry keys are read from: under HKEY_USERS\<sid> when a SID other than
 * the current process user's is given, otherwise HKEY_CURRENT_USER. It also reads typed values
 * from HKEY_LOCAL_MACHINE.
 */
using Microsoft.Win32;
using Clarity.ProcessUtils.Utilities;

namespace Telsavia.RevitTaskPlugins
{
    public class UserSidRegistryUtils
    {
        string _windowsCurrentUser;

        public string WindowsUserSid { get; set; }

        public UserSidRegistryUtils(string userSid)
        {
            this.WindowsUserSid = userSid;
            this._windowsCurrentUser = SidUtils.getCurrentWindowsUserSid();
        }

        public static object ReadKeyDefault(UserSidRegistryUtils userSidRegUtils, string subKey)
        {
            try
            {
                // GetValue(null) reads the key's default value. A missing key makes OpenSubKey
                // return null, and the resulting exception is swallowed so the method returns
                // null.
                using (RegistryKey openedKey = userSidRegUtils.GetBaseKey().OpenSubKey(userSidRegUtils.GetSubKey(subKey)))
                    return openedKey.GetValue(null);
            }
            catch { }
            return null;
        }

        public RegistryKey GetBaseKey()
        {
            if( useWindowsUserRegistry())
                return Registry.Users;

            return Registry.CurrentUser;
        }

        public string GetSubKey(string subKey)
        {
            if (this.useWindowsUserRegistry())
                return this.WindowsUserSid + @"\" + subKey;

            return subKey;
        }

        /// <summary>
        /// An empty SID, or one equal to the current Windows user's SID, keeps reads on
        /// CurrentUser.
        /// </summary>
        private bool useWindowsUserRegistry()
        {
            if (string.IsNullOrEmpty(this.WindowsUserSid))
                return false;

            return this.WindowsUserSid != this._windowsCurrentUser;
        }
    }

    public static class WindowsUtilities
    {
        public static T GetPDFRegistry<T>(string key, string valueName, T defaultValue)
        {
            try
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key, false))
                {
                    if(subKey!=null)
                        return (T)subKey.GetValue(valueName, defaultValue);
                }
            }
            catch { }
            return defaultValue;
        }
    }
}
