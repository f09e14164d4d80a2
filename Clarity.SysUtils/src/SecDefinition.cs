/*
 * Decides whether a directory path lies under a protected system or user-shell folder by testing
 * it against a fixed list of special folders. Machine-wide folders are matched by case-insensitive
 * prefix. Per-user folders become a regex so the same folder under any user profile matches. The
 * first hit logs the matching folder and returns true.
 */
using System;
using System.Text.RegularExpressions;

namespace Clarity.SysUtils
{
    /// <summary>
    ///     Check if a directory is in black list.
    /// </summary>
    public static class SecDefinition
    {
        /// <summary>
        /// dir must be non-null because it is lower-cased directly. Special folders that resolve to
        /// an empty string on this machine are skipped by the helpers. The inetpub check is a
        /// fixed-prefix test that writes no log line.
        /// </summary>
        public static bool IsBlockedDir(this string dir, Action<string> log)
        {
            if (startsWithBlocked(dir, Environment.SystemDirectory, log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.System), log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), log)) return true;
            if (regexBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.Startup), log)) return true;
            if (regexBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.CommonAdminTools), log)) return true;
            if (regexBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.AdminTools), log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.Resources), log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), log)) return true;
            if (startsWithBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), log)) return true;
            if (regexBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.InternetCache), log)) return true;
            if (regexBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.Cookies), log)) return true;
            if (dir.ToLower().StartsWith(@"c:\inetpub")) return true;
            if (regexBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.CDBurning), log)) return true;
            if (regexBlocked(dir, Environment.GetFolderPath(Environment.SpecialFolder.NetworkShortcuts), log)) return true;

            return false;
        }

        internal static bool startsWithBlocked(string dir, string systemDirectory, Action<string> log)
        {
            // This is a plain text prefix test after lower-casing both sides, so a path inside the
            // system directory's drivers subfolder matches the system directory.
            if (!String.IsNullOrEmpty(systemDirectory) && dir.ToLower().StartsWith(systemDirectory.ToLower()))
            {
                log($"Directory {dir} is in blocked area: {systemDirectory}");
                return true;
            }

            return false;
        }

        internal static bool regexBlocked(string dir, string systemDirectory, Action<string> log)
        {
            if (String.IsNullOrEmpty(systemDirectory))
            {
                return false;
            }
            // The current user's name becomes .+ and each backslash is doubled so it matches
            // literally. The pattern is unanchored, so the folder may appear anywhere within dir.
            var blocked = systemDirectory.Replace(Environment.UserName, ".+") + "(.*)";
            var regex = new Regex(Regex.Replace(blocked, @"\\", @"\\"), RegexOptions.IgnoreCase);

            if (regex.IsMatch(dir))
            {
                log($"Directory {dir} is in blocked area (regex): {blocked}");
                return true;
            }

            return false;
        }
    }
}
