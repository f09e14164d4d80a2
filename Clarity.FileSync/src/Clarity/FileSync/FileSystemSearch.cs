/*
 * Enumerates the files or folders under a base directory through System.IO and wraps each one as a
 * sync item. Its relative path is whatever follows the base directory's full path. Search turns
 * files into DiskFile items, and SearchFolders builds BaseSyncFolder records with a write time and
 * a child count. Both resolve the base directory once, so relativeTo can cut that same prefix off
 * every result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.FileAccessor;
using Clarity.FileSync.SyncModels;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    /// <summary>
    /// Lists the files and folders of a local or network folder, with paths relative to that folder.
    /// </summary>
    public static class FileSystemSearch
    {
        public static IList<IFileSync> Search(string baseDirectory, bool recurse, string searchPattern = null)
        {
            var root = Path.GetFullPath(baseDirectory);
            // A null or empty pattern means every file.
            return Directory.EnumerateFiles(root, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => (IFileSync)new DiskFile(f, relativeTo(root, f)))
                .ToList();
        }

        public static IList<IFolderSync> SearchFolders(string baseDirectory, bool includeSubfolders)
        {
            var root = Path.GetFullPath(baseDirectory);
            return Directory.EnumerateDirectories(root, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(d => (IFolderSync)new BaseSyncFolder
                {
                    // childCount counts the files and folders directly inside each folder, not
                    // deeper ones.
                    name = Path.GetFileName(d),
                    fullPath = d,
                    folderRelativePath = new FileSyncRelativeDirectoryPath(relativeTo(root, d)),
                    modified_at = Directory.GetLastWriteTimeUtc(d),
                    childCount = Directory.EnumerateFileSystemEntries(d).Count()
                })
                .ToList();
        }

        private static string relativeTo(string root, string path)
        {
            // Example: root C:\Data and path C:\Data\a\b.txt give \a\b.txt, then a\b.txt once the
            // leading separator is trimmed. Enumeration returns paths that start with the root
            // exactly as it was passed in, so the prefix length always matches.
            return path.Substring(root.Length).TrimStart('/', '\\');
        }
    }
}
