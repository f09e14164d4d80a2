using System;
using System.Linq;
using Clarity.FileSync.Filtering;

namespace Clarity.FileSync
{
    public static class FileSyncFilter
    {
        /// <summary>
        /// Applies a task's file selection to a listed file. Returns false when the file is to be skipped:
        /// it lies in an excluded folder, its name matches none of the wildcards, or it is older than the age limit.
        /// </summary>
        public static bool postFilter(IFileSync file, FileSyncFilterSchema schema, Action<string> log = null)
        {
            if (schema == null)
                return true;

            var folder = file.fileRelativePath?.PathWithoutFileName;
            if (!String.IsNullOrEmpty(folder) && FolderSyncFilter.ShouldIgnoreFolders(folder, schema.ExcludedFolders))
            {
                log?.Invoke($"Ignoring file '{file.fileRelativePath}' because it is in an excluded folder.");
                return false;
            }

            if (schema.Wildcards.Count > 0 && !schema.Wildcards.Any(w => matchesWildcard(file.name, w)))
            {
                log?.Invoke($"Ignoring file '{file.fileRelativePath}' because it matches none of the wildcards.");
                return false;
            }

            if (schema.ModifiedInLastDays && file.modified_at.ToUniversalTime() < DateTime.UtcNow.AddDays(-schema.NumberOfDays))
            {
                log?.Invoke($"Ignoring file '{file.fileRelativePath}' because it was not modified in the last {schema.NumberOfDays} days.");
                return false;
            }

            return true;
        }

        // "*" and "*.*" take every file, as they do in a folder listing.
        private static bool matchesWildcard(string name, string wildcard)
        {
            return wildcard == "*" || wildcard == "*.*" || FolderSyncFilter.IsSegmentMatchingPattern(name, wildcard);
        }
    }
}
