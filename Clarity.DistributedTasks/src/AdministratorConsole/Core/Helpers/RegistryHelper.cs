/*
 * Reads values from the local machine registry hive. GetRegistryValue tries the 64-bit view and
 * then the 32-bit view, and returns an empty string when the key or value is absent.
 * GetRegistryKey opens the view that matches the operating system, and GetRegistryValueNew reads
 * through it, returning null for a value that is not there.
 */
using System;
using Microsoft.Win32;
using log4net;

namespace AdministratorConsole.Core.Helpers
{
    public class RegistryHelper
    {
        private static ILog _Log =
          LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetRegistryValue(string subkey, string name)
        {
            RegistryKey myKey = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(subkey);
            // The 32-bit view is used only when the subkey is missing from the 64-bit view, so a
            // key present in both is read from the 64-bit one.
            if (myKey == null)
            {
                myKey = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(subkey);
            }
            if (myKey != null)
            {
                using (myKey)
                {
                    foreach (string valueName in myKey.GetValueNames())
                    {
                        if (valueName.Trim().ToLower() == name.Trim().ToLower())
                        {
                            return myKey.GetValue(valueName).ToString();
                        }
                    }
                    return string.Empty;
                }
            }
            else
            {
                return string.Empty;
            }

        }

        public static RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }

        public static RegistryKey GetRegistryKey(string keyPath)
        {
            // The view follows the operating system's bitness rather than the process's, so a
            // 32-bit process on 64-bit Windows still reads the 64-bit view.
            RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                System.Environment.Is64BitOperatingSystem ?
                    RegistryView.Registry64 : RegistryView.Registry32
            );

            if (!string.IsNullOrEmpty(keyPath))
            {
                return rKey.OpenSubKey(keyPath);
            }
            else
            {
                return rKey;
            }
        }

        public static object GetRegistryValueNew(string keyPath, string keyName)
        {
            using (RegistryKey rKey = GetRegistryKey(keyPath))
            {
                return rKey == null ? null : rKey.GetValue(keyName);
            }
        }




    }
}
