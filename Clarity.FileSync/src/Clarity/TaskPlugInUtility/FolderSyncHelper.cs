/*
 * Decides whether a synced folder should exist at the destination and creates it, either through a
 * provider's CheckAndCreateFolder or as a local directory. A folder is skipped when it has no
 * children and empty folders are not wanted, or when its status is not CopyFromThis. For the
 * provider variants, the shared foldersUpdated bag records relative paths already sent, so one
 * helper instance requests each path only once; the request and the record are taken under a
 * single lock.
 */
using Clarity.FileSync;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Dalrafen.FileSync;

namespace Clarity.TaskPlugInUtility
{
    /// <summary>
    /// Creates empty file folders at the destination
    /// </summary>
    public class FolderSyncHelper
    {

        bool _createEmptyFolders;


        /// <summary>
        /// Relative paths already passed to a provider by this instance, after trailing backslashes
        /// are trimmed.
        /// </summary>
        private ConcurrentBag<string> foldersUpdated = new ConcurrentBag<string>();
        private object _folderCreationLock = new object();
        public FolderSyncHelper(bool createEmptyFolders)
        {
            _createEmptyFolders = createEmptyFolders;

        }

        /// <summary>
        /// Creates the egnyte folder.
        /// </summary>
        public void CreateEgnyte(string basePath, IFileSyncApi api, IFolderSync folderToCreate)
        {
            // Empty folders are created only when the helper was built with createEmptyFolders
            // true.
            if (!_createEmptyFolders && folderToCreate.childCount ==0)  return;
            if (folderToCreate.Status != SyncEnums.SyncStatus.CopyFromThis) return;
            // Trailing backslashes are trimmed so "Docs\Specs\" and "Docs\Specs" are recorded as
            // one path; a path that trims to empty is the root and is skipped.
            string relPath = folderToCreate.folderRelativePath.Path.TrimEnd('\\');
            if (String.IsNullOrEmpty(relPath)) return;

            if (foldersUpdated.Contains(relPath)) return;
            // The lock lets only one thread call CheckAndCreateFolder at a time across both
            // provider methods.
            lock (_folderCreationLock)
            {
                api.CheckAndCreateFolder(basePath, relPath);
                foldersUpdated.Add(relPath);
            }
        }

        /// <summary>
        /// Creates the one drive folder.
        /// </summary>
        public void CreateOneDrive(string basePath, IFileSyncApi api, IFolderSync folderToCreate)
        {
            if (!_createEmptyFolders && folderToCreate.childCount == 0) return;
            if (folderToCreate.Status != SyncEnums.SyncStatus.CopyFromThis) return;
            // Same rules as the Egnyte variant: trailing backslashes trimmed, root skipped, each
            // path sent at most once per instance.
            string relPath = folderToCreate.folderRelativePath.Path.TrimEnd('\\');
            if (String.IsNullOrEmpty(relPath)) return;
            if (foldersUpdated.Contains(relPath)) return;
            lock (_folderCreationLock)
            {
                api.CheckAndCreateFolder(basePath, relPath);
                foldersUpdated.Add(relPath);
            }

        }

        public void CreateOnDisk(string basePath, IFolderSync f, string clarityWindowsUserSid)
        {
            if (!_createEmptyFolders && f.childCount == 0) return;
            if (f.Status != SyncEnums.SyncStatus.CopyFromThis) return;

            // Forward slashes become backslashes and leading ones are trimmed, e.g. "/Docs/Specs"
            // becomes "Docs\Specs"; a leading backslash would make Path.Combine ignore basePath.
            string rel = f.folderRelativePath.Path.Replace('/', '\\').TrimStart('\\');
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(basePath, rel)))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(basePath, rel));
                }
                catch (Exception exc)
                {
                    // A non-empty user SID marks a run under a user security context, so the error
                    // is rethrown with a hint about that user's access; otherwise the original
                    // exception is rethrown unchanged.
                    if (!String.IsNullOrEmpty(clarityWindowsUserSid))//running into permissions issues in the user context:
                    {
                        throw new ApplicationException("Error creating folder " + f.name + ": " + exc.GetType().Name + " : " + exc.Message + ". The task is running in a user security context. Verify the user has access to the path.");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
    }
}
