/*
 * Deletes the contents of a cache folder while keeping the folder itself. It counts the entries
 * removed and the entries that could not be removed because they were locked or access was denied,
 * then logs both totals.
 */
using System;
using System.IO;

namespace DalviVia
{
    /// <summary>
    /// Empties caches the modeller leaves behind.
    /// </summary>
    internal static class Cleanup
    {
        /// <summary>
        /// Deletes what the folder holds, keeping the folder; what is in use stays.
        /// </summary>
        internal static void CleanFolder(string folder, string description, Action<string> log)
        {
            if (!Directory.Exists(folder))
            {
                log($"No {description} folder to clean: {folder}");
                return;
            }

            int deleted = 0, kept = 0;
            foreach (var entry in new DirectoryInfo(folder).GetFileSystemInfos())
            {
                try
                {
                    if (entry is DirectoryInfo dir)
                    {
                        // Directories are deleted with everything below them.
                        dir.Delete(true);
                    }
                    else
                    {
                        // Clearing the attributes first lets read-only files be deleted.
                        entry.Attributes = FileAttributes.Normal;
                        entry.Delete();
                    }
                    deleted++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only IO and access errors are counted as in use; any other exception leaves
                    // the method. A directory that fails partway counts as kept, even though some
                    // of its contents may already be gone.
                    kept++;
                }
            }
            log($"Cleaned {description} folder {folder}: {deleted} deleted, {kept} in use.");
        }
    }
}
