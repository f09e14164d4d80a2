using System;
using Clarity.FileAccessor;

namespace Clarity.FileSync
{
    public static class IFileSyncHelper
    {
        /// <summary>The relative path of the file this one was paired with or transferred from; its own when it has none.</summary>
        public static FileSyncRelativeFilePath GetCorrespondingRelativePath(this IFileSync file)
        {
            return file.CorrespondingFile?.fileRelativePath ?? file.fileRelativePath;
        }

        /// <summary>
        /// The folder that the file's relative path starts from: its full path without the relative path
        /// (without the file name when the full path does not end with the relative path).
        /// </summary>
        public static string ExtractParentPathFromFileSync(IFileSync file)
        {
            var full = file.fullPath.Replace('\\', '/');
            var relative = (file.fileRelativePath?.Path ?? file.name).Replace('\\', '/');
            var parent = full.EndsWith(relative, StringComparison.OrdinalIgnoreCase)
                ? full.Substring(0, full.Length - relative.Length)
                : full.Substring(0, Math.Max(0, full.LastIndexOf('/')));
            return parent.TrimEnd('/');
        }

        /// <summary>
        /// Brings a file that is not on disk (a ProjectWise document) into tmpFolder under its relative path and points
        /// the file at that copy; a file on disk stays where it is. Returns the file's path on disk.
        /// </summary>
        public static string GetFileToLocalDiskPath(this IFileSync file, string tmpFolder, bool includeMetadata = true)
        {
            var preOps = file as IFileSyncPreOps;
            if (preOps == null)
                return file.fullPath;

            var local = System.IO.Path.Combine(tmpFolder, (file.fileRelativePath?.Path ?? file.name).Replace('\\', '/').TrimStart('/'));
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local));
            file.fullPath = preOps.DownloadLocal(file, local, includeMetadata).Item2;
            return file.fullPath;
        }
    }
}
