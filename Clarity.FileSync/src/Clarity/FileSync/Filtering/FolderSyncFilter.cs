/*
 * Decides whether a folder path is skipped by splitting it into folder names and testing each
 * name. When the caller gives exclusion patterns, each name is tested against them, either exactly
 * or with * and ? wildcards, ignoring case. With no patterns, a built-in rule skips Revit_Temp and
 * any name ending in _backup. postFilter wraps this, returns false for a skipped path and logs the
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace Clarity.FileSync.Filtering
{
    public static class FolderSyncFilter
    {
        // Evaluate folder-level ignores centrally. Returns false when
        // the item should be skipped.
        internal static bool postFilter(
            string folder,
            IList<string> excludedFolders,
            Action<string> log = null)
        {
            // Fast path: no exclusions at all and no default ignore rule applies
            if ((excludedFolders == null || excludedFolders.Count == 0) && !ShouldIgnoreFoldersDefault(folder))
                return true;

            // With a non-empty list only the patterns count, so a Revit_Temp or _backup folder is
            // kept unless a pattern names it. With an empty list, this call falls back to the
            // default rule again.
            if (ShouldIgnoreFolders(folder, excludedFolders))
            {
                log?.Invoke($"Ignoring file '{folder}' because it is in an excluded folder.");
                return false;
            }

            // no ignore reason
            return true;
        }

        internal static bool ShouldIgnoreFolders(
            string pathedFolder,
            IList<string> excludedFolders)
        {
            if (excludedFolders == null || excludedFolders.Count == 0)
                return ShouldIgnoreFoldersDefault(pathedFolder);

            var filePath = GetFilePathForFolderCheck(pathedFolder);
            if (String.IsNullOrEmpty(filePath))
            {
                return false;
            }

            // Normalize separators and split into folder components
            var segments = filePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Every component is tested, ancestors included. For C:/Jobs/Old/Plans, the names C:,
            // Jobs, Old and Plans are each checked, so the pattern Old skips the whole subtree
            // below it.
            foreach (var segment in segments)
            {
                foreach (var pattern in excludedFolders)
                {
                    // Blank patterns are skipped, and each pattern is trimmed, so " Old " still
                    // matches Old.
                    if (String.IsNullOrWhiteSpace(pattern))
                        continue;

                    if (IsSegmentMatchingPattern(segment, pattern.Trim()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // default rule
        internal static bool ShouldIgnoreFoldersDefault(string file)
        {
            var filePath = GetFilePathForFolderCheck(file);
            if (String.IsNullOrEmpty(filePath))
            {
                return false;
            }

            var segments = filePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                if (String.Equals(segment, "Revit_Temp", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Matches Model_BACKUP too, since the comparison ignores case.
                if (segment.EndsWith("_backup", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsSegmentMatchingPattern(string segment, string pattern)
        {
            if (String.IsNullOrEmpty(segment) || String.IsNullOrEmpty(pattern))
                return false;

            // Fast short-circuit: without wildcards, compare segment and pattern directly (case-insensitive)
            if (!pattern.Contains("*") && !pattern.Contains("?"))
            {
                return String.Equals(segment, pattern, StringComparison.OrdinalIgnoreCase);
            }

            // Convert simple wildcard pattern to regex: escape regex specials then replace escaped \* and \? back
            try
            {
                // Example: obs*_? escapes to obs\*_\?, which becomes obs.*_. and, once anchored,
                // ^obs.*_.$. That matches Obsolete_1 but not Obsolete_12, because ? stands for
                // exactly one character.
                var regexPattern = Regex.Escape(pattern)
                    .Replace("\\*", ".*")
                    .Replace("\\?", ".");

                // Anchor match to full segment so both "Abc" and "Abc*" behave as expected.
                regexPattern = "^" + regexPattern + "$";

                return Regex.IsMatch(segment, regexPattern, RegexOptions.IgnoreCase);
            }
            catch (ArgumentException)
            {
                // If building or running the regex raises ArgumentException, the pattern is
                // compared as plain text, ignoring case.
                return String.Equals(segment, pattern, StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static string GetFilePathForFolderCheck(string folderPath)
        {
            if (folderPath is null || String.IsNullOrEmpty(folderPath))
                return String.Empty;

            // Example: \Jobs\Old\ becomes Jobs/Old. Null or empty input gives an empty string,
            // which both callers treat as not excluded.
            return folderPath.Replace('\\', '/').Trim('/');
        }
    }
}
