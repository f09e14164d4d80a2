using System;
using System.IO;

namespace Clarity.SysUtils
{
    public static class PathExtension
    {
        /// <summary>
        ///     Combines a path with its parts; a part that Path.Combine refuses (characters it takes as
        ///     invalid) is joined with a plain separator instead.
        /// </summary>
        public static string CombinePathWithCatch(this string path, params string[] parts)
        {
            var result = path;
            foreach (var part in parts)
            {
                try
                {
                    result = Path.Combine(result, part);
                }
                catch (ArgumentException)
                {
                    result = result.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + part.TrimStart('\\', '/');
                }
            }

            return result;
        }

        /// <summary>
        ///     True when the file exists and this user can see it.
        /// </summary>
        public static bool IsReachableFile(this string file)
        {
            return File.Exists(file);
        }

        /// <summary>
        ///     True when the folder exists and this user can see it.
        /// </summary>
        public static bool IsReachableDirectory(this string folder)
        {
            return Directory.Exists(folder);
        }

        /// <summary>
        ///     Joins a folder and a relative path that are not on the local disk (a ProjectWise folder) with '\',
        ///     the alternate separator '/' of the part becoming '\' too; no check of the characters, so nothing to catch.
        /// </summary>
        public static string CombinePathWithCatchAndAlternate(this string path, string part)
        {
            return path.TrimEnd('\\', '/') + "\\" + part.Replace('/', '\\').TrimStart('\\');
        }
    }
}
