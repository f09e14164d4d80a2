using System;
using System.IO;
using System.IO.Compression;

namespace Clarity.TaskServerCommon
{
    public static class ZipArchiveCreator
    {
        /// <summary>
        /// Zips everything in the folder (with its sub-folders) into the zip file, which is replaced when it exists.
        /// </summary>
        public static void ZipFolder(this string folder, string zipFile, Action<string, bool> log)
        {
            if (File.Exists(zipFile))
            {
                File.Delete(zipFile);
            }

            log?.Invoke($"Zipping {Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length} file(s) of {folder} into {zipFile}", false);
            ZipFile.CreateFromDirectory(folder, zipFile);
        }
    }
}
