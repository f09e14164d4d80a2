using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using Clarity.ProcessUtils;
using Clarity.ProcessUtils.Utilities;
using System.IO;
using System.ComponentModel;

namespace Clarity.DesktopConnectorService.DesktopConnector
{
    public static class DesktopConnectorVersion
    {
        public static String GetDesktopConnectorVersion()
        {
            // put any logic on determining the version in here, outside of registry logic
            // determining version based on registry works well when dc is installed using msi approach.
            // if they install it manually, it does not work.
            var version = GetDesktopConnectorVersionFromRegistry();

            if (!string.IsNullOrEmpty(version))
                return version;

            var versionFromFile = getDesktopConnectorVersionFromFile();
            if (!string.IsNullOrEmpty(versionFromFile))
                return versionFromFile;

            // When neither source gives a version but the 16-or-later check passes, this fixed
            // value is returned. SupportsHomeScreenButtons reads it as major 16, minor 5 and
            // returns false.
            if (Is16PlusDesktopConnectorInstalled()) return "16.5.0.0";

            return string.Empty;
        }

        /// <summary>
        /// Returns the DisplayVersion of the first uninstall subkey, in enumeration order, whose
        /// DisplayName starts with the connector's product name. Matching entries without a
        /// DisplayVersion are skipped.
        /// </summary>
        public static String GetDesktopConnectorVersionFromRegistry()
        {
            using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\"))
            {
                if (uninstallKey == null)
                {
                    return string.Empty;
                }

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using (RegistryKey key = uninstallKey.OpenSubKey(subKeyName))
                    {
                        object displayName = key.GetValue("DisplayName");
                        if ((displayName != null) && displayName.ToString().StartsWith("Autodesk Desktop Connector"))
                        {
                            object version = key.GetValue("DisplayVersion");
                            if (version != null)
                            {
                                return version.ToString();
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        public static Boolean SupportsHomeScreenButtons()
        {
            // version is 16.7 or 17.1 etc.
            var version = GetDesktopConnectorVersion();

            if (string.IsNullOrEmpty(version))
                return true;

            var versionSplit = version.Split('.');
            if (versionSplit.Length < 2)
                return true;

            int major = 0;
            int minor = 0;
            if (!int.TryParse(versionSplit[0], out major) || !int.TryParse(versionSplit[1], out minor))
                return true;

            // 17.1 and greater no problem
            if (major >= 17)
                return true;

            // 16 but no more than or equal to 11 no problem.
            if (major >= 16 && minor >= 11)
                return true;

            return false;
        }

        // For newer desktop connector builds.
        public static List<String> NameOfWindowsForDocSelection()
        {
            // A new list is built on each call, so a caller may change it without affecting
            // others.
            return new List<String>()
            {
                "Autodesk Docs",
                "Autodesk Fusion",
                "Autodesk Forma"
            };
        }

        // check if version is matching the desktop connector with an updated / patche GUID.
        public static Boolean Is16PlusDesktopConnectorInstalled()
        {
            // Either of two fixed uninstall product keys counts as version 16 or later. Each
            // opened key is disposed before returning.
            var uninstallKeyFor16_11 = Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{902F452E-36D0-4D90-9F6A-777C8A1621C0}");
            if (uninstallKeyFor16_11 != null)
            {
                uninstallKeyFor16_11.Dispose();
                return true;
            }

            var uninstallKeyFirst16 = Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6F0FA931-6F78-4F76-B948-24AB67D0D371}");
            if (uninstallKeyFirst16 != null)
            {
                uninstallKeyFirst16.Dispose();
                return true;
            }

            // check new version on file named DesktopConnector.Applications.Tray.exe - can check version of file!
            if (uninstallKeyFirst16 == null)
            {
                // Errors from the recursive directory search are not caught here and reach the
                // caller. Per-file version errors are caught, and that file is skipped.
                var filesFound = Directory.GetFiles(@"c:\Program Files\Autodesk\", "DesktopConnector.Applications.Tray.exe", SearchOption.AllDirectories);
                foreach (var f in filesFound)
                {
                    try // sometimes unable to access file with processes running!
                    {
                        var fileVersion = new Version(FileVersionInfo.GetVersionInfo(f).FileVersion);
                        if (fileVersion.Major >= 16) return true;
                    }
                    catch
                    {

                    }
                }
            }

            return false;
        }

        public static String getDesktopConnectorVersionFromFile()
        {
            var filesFound = Directory.GetFiles(@"c:\Program Files\Autodesk\", "DesktopConnector.Applications.Tray.exe", SearchOption.AllDirectories);
            foreach (var f in filesFound)
            {
                try // sometimes unable to access file with processes running!
                {
                    var fileVersion = new Version(FileVersionInfo.GetVersionInfo(f).FileVersion);
                    return fileVersion.ToString();
                }
                catch
                {
                    continue;
                }
            }

            return string.Empty;
        }
    }
}
