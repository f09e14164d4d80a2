using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Clarity.ProcessUtils;
using log4net;

namespace ClarityTaskService
{
    /// <summary>
    /// Opens the folders and files that a Revit launched as another user (a security context) works in.
    /// Best effort: a path that can't be changed is logged and left as it is.
    /// </summary>
    internal static class PathPermissionsForTasks
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>The local users may change the folder and all below it.</summary>
        internal static void GiveLocalPathAccess(string path)
        {
            grant(path, WellKnownSidType.BuiltinUsersSid, FileSystemRights.Modify);
        }

        internal static void GiveEveryoneLocalFileAccess(string file)
        {
            grant(file, WellKnownSidType.WorldSid, FileSystemRights.Modify);
        }

        internal static void GiveMeFileAccess(string file)
        {
            try
            {
                grant(file, WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl);
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to give the current user access to " + file + ": " + ex.Message);
            }
        }

        /// <summary>The current user may read the Revit journals of the user that a launched Revit runs as.</summary>
        internal static void GiveMePathAccessToJournals(string account)
        {
            try
            {
                var user = account.Contains("\\") ? account.Substring(account.LastIndexOf('\\') + 1) : account;
                var profiles = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                var journals = Path.Combine(profiles, user, "AppData", "Local", "Autodesk", "Revit");
                grant(journals, WindowsIdentity.GetCurrent().User, FileSystemRights.ReadAndExecute);
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to give access to the journals of " + account + ": " + ex.Message);
            }
        }

        private static void grant(string path, WellKnownSidType sidType, FileSystemRights rights)
        {
            grant(path, new SecurityIdentifier(sidType, null), rights);
        }

        private static void grant(string path, SecurityIdentifier sid, FileSystemRights rights)
        {
            if (string.IsNullOrEmpty(path) || sid == null || !(File.Exists(path) || Directory.Exists(path))) return;
            try
            {
                GrantAccessToSecurableObjects.GrantSidAccessToFileObject(path, sid.Value, rights, AccessControlType.Allow);
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to change the permissions of " + path + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
