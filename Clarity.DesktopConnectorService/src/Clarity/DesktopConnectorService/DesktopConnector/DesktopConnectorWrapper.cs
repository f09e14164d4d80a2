/*
 * Finds a hub's project in a user's desktop connector drive and reads its files so they become
 * local. EnsureFolderIsSynced takes a named mutex and runs a LockedCodeSection.
 * EnsureFolderIsSyncedInt resolves the folder through GetDesktopConnectorPath, userProfileFolder
 * and combineTarget, lists the matching files and reads each one fully in makeLocal. The only
 * instance state is the log callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Clarity.ProcessUtils;
using Clarity.SysUtils;

namespace Clarity.DesktopConnectorService.DesktopConnector
{
    /// <summary>
    ///     The desktop connector's drive in the user's profile: where a hub's project lies on disk and making its
    ///     files local. A file of the drive is only a placeholder until something reads it; reading it makes the
    ///     desktop connector download it.
    /// </summary>
    public class DesktopConnectorWrapper
    {
        public enum DriveType
        {
            BIM360
        }

        // The drive's folders under the user's profile, newest desktop connector first.
        private static readonly string[] DriveFolders = { Path.Combine("DC", "ACCDocs"), "ACCDocs", "BIM 360" };

        private readonly Action<string> _log;

        public DesktopConnectorWrapper(Action<string> log)
        {
            _log = log;
        }

        public static bool IsDesktopConnectorInstalled()
        {
            if (!string.IsNullOrEmpty(DesktopConnectorVersion.GetDesktopConnectorVersionFromRegistry()))
            {
                return true;
            }

            // When the registry gives no version, this looks for the executable in the program
            // files folder and all its subfolders; a missing folder gives false without searching.
            return Directory.Exists(DesktopConnectorConsts.AUTODESK_PROGRAM_FILES)
                && Directory.GetFiles(DesktopConnectorConsts.AUTODESK_PROGRAM_FILES, DesktopConnectorConsts.DESKTOP_CONNECTOR_EXE, SearchOption.AllDirectories).Any();
        }

        /// <summary>
        ///     Makes the files of a project folder local (those ending with endsWithExtension, all when it is empty)
        ///     and gives their paths. Runs while no other process selects projects or syncs.
        /// </summary>
        public IList<string> EnsureFolderIsSynced(DriveType drive, string hub, string project, string relativePath, bool recursive, string endsWithExtension)
        {
            var section = new LockedCodeSection(this, drive, hub, project, relativePath, recursive, endsWithExtension, _log);
            using (var mutex = MutexUtilities.GetMutexByName(DesktopConnectorConsts.TASKSERVERMUTEX_SELECT_PROJECTSUI_BLOCK, _log))
            {
                // owned records whether this thread holds the mutex, because calling ReleaseMutex
                // without owning it throws.
                var owned = false;
                try
                {
                    try
                    {
                        owned = mutex.WaitOne(TimeSpan.FromMinutes(DesktopConnectorConsts.MUTEX_WAIT_TIMEOUT_IN_MINUTES));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex was left by a holder that ended without releasing it.
                        // The wait still hands ownership to this thread, so the sync goes ahead
                        // and the finally block must release it.
                        owned = true;
                    }

                    if (!owned)
                    {
                        // When the wait times out, nothing is synced and the caller gets a
                        // TimeoutException naming the hub and project.
                        throw new TimeoutException(ThreadMessage.GetMessageWithThreadId($"Timeout occurred waiting {DesktopConnectorConsts.MUTEX_WAIT_TIMEOUT_IN_MINUTES} minutes to sync {hub}\\{project} with the desktop connector."));
                    }

                    return (IList<string>)section.Execute();
                }
                finally
                {
                    if (owned)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        internal IList<string> EnsureFolderIsSyncedInt(DriveType drive, string hub, string project, string relativePath, bool recursive, string endsWithExtension)
        {
            // The folder is looked up in the drive of the user running this process; a null
            // relativePath means the project folder itself.
            var folder = GetDesktopConnectorPath(drive, Environment.UserName, hub, project, relativePath ?? "");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                _log?.Invoke($"No desktop connector folder to sync for {hub}\\{project}\\{relativePath}.");
                return new List<string>();
            }

            // The extension test ignores case, so ".dwg" matches "A.DWG"; an empty or null
            // endsWithExtension keeps every file.
            var files = Directory.GetFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => string.IsNullOrEmpty(endsWithExtension) || f.EndsWith(endsWithExtension, StringComparison.OrdinalIgnoreCase));

            var synced = new List<string>();
            foreach (var file in files)
            {
                // Only files read to the end are returned. A file that fails with an I/O or access
                // error is logged and skipped, and the loop goes on.
                if (makeLocal(file))
                {
                    synced.Add(file);
                }
            }

            _log?.Invoke($"Synced {synced.Count} files of {folder}.");
            return synced;
        }

        /// <summary>
        ///     The path of target (relative to the project) in the user's desktop connector drive that holds the
        ///     project; "" when no drive holds it.
        /// </summary>
        public string GetDesktopConnectorPath(DriveType drive, string user, string hub, string project, string target)
        {
            var profile = userProfileFolder(user);
            foreach (var driveFolder in DriveFolders)
            {
                // For a profile folder, hub H and project P, the candidates are DC\ACCDocs\H\P,
                // then ACCDocs\H\P, then H\P under the third drive folder, each under the profile;
                // the first that exists wins.
                var projectFolder = Path.Combine(profile, driveFolder, hub, project);
                if (Directory.Exists(projectFolder))
                {
                    return combineTarget(projectFolder, target);
                }
            }

            _log?.Invoke($"No desktop connector drive of {user} holds {hub}\\{project}.");
            return "";
        }

        /// <summary>
        ///     The path of target in the default drive folder of the user, whether it exists or not.
        /// </summary>
        public static string GetDesktopConnectorPathFromUserLocation(string user, string hub, string project, string target, Action<string, bool> log)
        {
            // Unlike GetDesktopConnectorPath, this checks no folder and always uses the first
            // drive folder, DC\ACCDocs.
            var path = combineTarget(Path.Combine(userProfileFolder(user), DriveFolders[0], hub, project), target);
            log?.Invoke($"Desktop connector path of {user} for {hub}\\{project}\\{target}: {path}", false);
            return path;
        }

        private bool makeLocal(string file)
        {
            try
            {
                using (var stream = File.OpenRead(file))
                {
                    // The bytes are discarded; reading the stream to its end in 80 KB chunks is
                    // what makes the placeholder download.
                    var buffer = new byte[81920];
                    while (stream.Read(buffer, 0, buffer.Length) > 0)
                    {
                    }
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Other exception types are not caught here, so they end the loop in
                // EnsureFolderIsSyncedInt.
                _log?.Invoke($"Unable to sync {file}: {ex.Message}");
                return false;
            }
        }

        private static string userProfileFolder(string user)
        {
            var myProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only the part after the last backslash counts, so "DOMAIN\other" becomes "other";
            // null or empty means the current user.
            var userName = (user ?? "").Split('\\').Last();
            if (string.IsNullOrEmpty(userName) || string.Equals(userName, Environment.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return myProfile;
            }

            // Another user's profile is taken to sit beside the current one: C:\Users\me with user
            // "other" gives C:\Users\other.
            return Path.Combine(Path.GetDirectoryName(myProfile) ?? "", userName);
        }

        private static string combineTarget(string projectFolder, string target)
        {
            // Both slash kinds become the platform separator and leading separators are dropped,
            // so "/Models/A" becomes Models\A on Windows. Without the trim, Path.Combine would
            // treat the target as rooted and drop the project folder.
            var relative = (target ?? "").Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            return relative.Length == 0 ? projectFolder : Path.Combine(projectFolder, relative);
        }
    }
}
