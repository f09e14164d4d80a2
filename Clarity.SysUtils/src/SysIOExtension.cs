using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

        /// <summary>
        ///     Creates the folder when it does not exist yet; throws when it cannot be created.
        /// </summary>
        public static void ExistsOrCreateFolderThrow(this string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        ///     Throws when no file can be written in the folder.
        /// </summary>
        public static void TestWritable(this string folder)
        {
            var probe = Path.Combine(folder, "~write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }

        /// <summary>
        ///     Sets the last write time of a file or folder, trying again while it is held by someone else.
        /// </summary>
        public static void SetLastWriteTimeUtcWithRetry(this string path, DateTime lastWriteTimeUtc, int retries = 3)
        {
            for (var i = 0; ; i++)
            {
                try
                {
                    if (Directory.Exists(path))
                        Directory.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
                    else
                        File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
                    return;
                }
                catch (IOException) when (i < retries)
                {
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        ///     Deletes a folder and all it holds, when it exists.
        /// </summary>
        public static void DeleteDirectory(this string folder)
        {
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        ///     Deletes a file, or a folder with all it holds, when it exists; false when it could not be deleted.
        /// </summary>
        public static bool DeleteIfExists(this string path, Action<string> log = null)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                else if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Unable to delete {path}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        ///     Creates the folder when it does not exist yet; false when it cannot be created.
        /// </summary>
        public static bool ExistsOrCreateFolder(this string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///     Clears the read-only mark of a file; false when the file is missing or cannot be changed.
        /// </summary>
        public static bool RemoveReadOnly(this string file)
        {
            try
            {
                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///     True for a network path: \\server\share\... (or //server/share/...).
        /// </summary>
        public static bool IsUnc(this string path)
        {
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\") || path.StartsWith("//"));
        }

        /// <summary>
        ///     Copies a file over the destination, trying again after a pause while the copy fails.
        /// </summary>
        public static void CopyFileWithRetry(this string source, string destination, int retries, int waitMilliseconds, Action<string> log = null)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(source, destination, true);
                    return;
                }
                catch (IOException ex) when (attempt < retries)
                {
                    log?.Invoke($"Copy of {source} to {destination} failed (attempt {attempt} of {retries}): {ex.Message}");
                    System.Threading.Thread.Sleep(waitMilliseconds);
                }
            }
        }

        /// <summary>
        ///     The folder part of a path (as Path.GetDirectoryName), also for paths past the 260-character limit.
        /// </summary>
        public static string PathGetDirectoryNameLongPath(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var i = path.LastIndexOfAny(new[] { '\\', '/' });
            if (i < 0)
            {
                return string.Empty;
            }

            var folder = path.Substring(0, i);
            return folder.EndsWith(":") ? folder + path[i] : folder;
        }

        /// <summary>
        ///     The files that share their name (case ignored) with another file of the list: the ones that
        ///     would land on the same entry of a zip file.
        /// </summary>
        public static IEnumerable<string> GetDuplicates(this IEnumerable<string> files)
        {
            var seen = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                if (!seen.TryGetValue(name, out var same))
                {
                    seen[name] = same = new List<string>();
                }
                same.Add(file);
            }

            foreach (var same in seen.Values)
            {
                if (same.Count > 1)
                {
                    foreach (var file in same)
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>
        ///     True when a file of that name (case ignored) lies in the folder or any folder below it.
        /// </summary>
        public static bool FileExistsRecursive(string folder, string fileName)
        {
            return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Any(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
