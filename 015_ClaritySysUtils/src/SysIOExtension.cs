using System;
using System.Collections.Generic;
using System.IO;

namespace Clarity.SysUtils
{
    public static class SysIOExtension
    {
        /// <summary>
        ///     Combines folder and subFolder and creates that folder when it does not exist yet.
        /// </summary>
        public static string CombineAndCreate(this string folder, string subFolder)
        {
            // ProgramDataUtils gives "" when its root folder is missing, and its callers test the result for "".
            if (string.IsNullOrEmpty(folder))
            {
                return "";
            }

            var d = Path.Combine(folder, subFolder);
            if (!Directory.Exists(d))
            {
                Directory.CreateDirectory(d);
            }

            return d;
        }

        /// <summary>
        ///     Returns the files that exist and are held open by someone else.
        /// </summary>
        public static IList<string> TestFilesLocked(this IList<string> files, Action<string> log = null)
        {
            var locked = new List<string>();
            foreach (var file in files)
            {
                if (!File.Exists(file))
                {
                    continue;
                }

                try
                {
                    using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                    }
                }
                catch (IOException ex)
                {
                    log?.Invoke($"File {file} is in use: {ex.Message}");
                    locked.Add(file);
                }
            }

            return locked;
        }

        /// <summary>
        ///     Deletes a file if it exists; false when it could not be deleted.
        ///     wasHavingIssues: the task runs in another Windows user's security context.
        /// </summary>
        public static bool DeleteFileImpersonating(this string file, string description, Action<string, bool> log, bool wasHavingIssues = false)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return true;
            }

            try
            {
                log?.Invoke($"Deleting {description}: {file}", false);
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Unable to delete {description} {file}. Details: {ex.Message}" +
                            (wasHavingIssues ? " The task is running in a user security context. Verify the user has access to the path." : ""), true);
                return false;
            }
        }
    }
}
