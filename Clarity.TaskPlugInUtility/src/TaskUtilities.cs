using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Clarity.SysUtils;
using Telsavia.PluginAPI;

namespace Clarity.TaskPlugInUtility
{
    /// <summary>
    /// Folder, file name and output file helpers the task plug-ins share.
    /// </summary>
    public static class TaskUtilities
    {
        private static readonly Regex Tokens = new Regex(@"\[([^\[\]]+)\]");
        private static readonly char[] InvalidFileNameChars = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// Replaces [project], [date], [fulldate], custom dates such as [MM-dd-yyyy], [artifactfolder] and
        /// environment variables in a folder given as a task parameter.
        /// </summary>
        public static string ParseFolder(this string folder, Task t, string artifactFolder = "")
        {
            if (string.IsNullOrEmpty(folder))
                return folder;
            var s = folder.ReplaceKeyword("[project]", CleanFileName(t?.GetParameterValue("Clarity.Project", "Project") ?? "Project"));
            s = s.ReplaceKeyword("[date]", DateTime.Now.ToString("yyyy-MM-dd"));
            s = s.ReplaceKeyword("[fulldate]", DateTime.Now.ToString("yyyy-MM-dd-HH-mm"));
            s = s.ReplaceCustomDate(m => t?.AddToLog(m));
            if (!string.IsNullOrEmpty(artifactFolder))
                s = s.ReplaceKeyword("[artifactfolder]", artifactFolder);
            return Environment.ExpandEnvironmentVariables(s);
        }

        /// <summary>
        /// A sub folder of the artifact folder named by a task parameter; the folder itself when none is named.
        /// </summary>
        public static string getArtifactSubFolder(Task t, string folder, string subFolder, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(subFolder))
                return folder;
            var result = Path.Combine(folder, subFolder.ParseFolder(t).Trim().TrimStart('\\', '/'));
            log?.Invoke("Artifact sub folder: " + result);
            return result;
        }

        public static List<string> RetrieveFiles(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new List<string>();
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToList();
        }

        /// <summary>
        /// The files in the folder written or created since the given time.
        /// </summary>
        public static List<string> RetrieveFilesSince(string folder, DateTime since)
        {
            return RetrieveFiles(folder).Where(f => File.GetLastWriteTime(f) >= since || File.GetCreationTime(f) >= since).ToList();
        }

        /// <summary>
        /// Replaces the characters a Windows file name may not hold with '_'.
        /// </summary>
        public static string CleanFileName(this string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            return new string(name.Select(c => c < ' ' || InvalidFileNameChars.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// The names within brackets, e.g. "Sheet Number" for "[Sheet Number]".
        /// </summary>
        public static IList<string> FindTokens(string text)
        {
            return Tokens.Matches(text ?? "").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        }

        public static bool ContainsKeyword(string text, string keyword)
        {
            return text != null && keyword != null && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the folder still names a Clarity project setting, e.g. [ClarityProject:Root].
        /// </summary>
        public static bool ContainsProjectParameters(string folder)
        {
            return ContainsKeyword(folder, "[" + ParameterConsts.CLARITY_PROJECT_PREFIX);
        }

        /// <summary>
        /// Copies the files matching the patterns (';' between them) with their sub folders.
        /// </summary>
        public static void CopyFolderOnDisk(string source, string destination, string patterns)
        {
            var sourceRoot = Path.GetFullPath(source).TrimEnd('\\', '/');
            foreach (var pattern in patterns.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var file in Directory.GetFiles(sourceRoot, pattern.Trim(), SearchOption.AllDirectories))
                {
                    var target = Path.Combine(destination, file.Substring(sourceRoot.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
        }

        public static void CleanupFile(string file, string description)
        {
            file.DeleteFileImpersonating(description, null);
        }
    }
}
