using System;
using System.IO;

namespace Clarity.SysUtils
{
    public static class Utilities
    {
        /// <summary>
        ///     The path of toPath relative to the folder of the file fromFile, e.g. ..\Links\site.rvt; empty when
        ///     the two share no root.
        /// </summary>
        public static string GetRelativePath(string fromFile, string toPath)
        {
            var from = new Uri(Path.GetFullPath(fromFile));
            var to = new Uri(Path.GetFullPath(toPath));
            if (from.Scheme != to.Scheme || !string.Equals(Path.GetPathRoot(from.LocalPath), Path.GetPathRoot(to.LocalPath), StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            var relative = Uri.UnescapeDataString(from.MakeRelativeUri(to).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
