using System.IO;

namespace Clarity.SysUtils
{
    public static class FileSystemUtils
    {
        /// <summary>
        ///     The folder path ending in a directory separator, as programs that take a folder argument expect.
        /// </summary>
        public static string AppendDirectorySeparatorChar(this string folder)
        {
            if (string.IsNullOrEmpty(folder) || folder.EndsWith(Path.DirectorySeparatorChar.ToString()) || folder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                return folder;
            return folder + Path.DirectorySeparatorChar;
        }

        /// <summary>
        ///     The file path with its extension in lower case (a.SCR gives a.scr).
        /// </summary>
        public static string GetFileWithLowerCaseExtension(this string file)
        {
            if (string.IsNullOrEmpty(file))
                return file;
            return Path.ChangeExtension(file, Path.GetExtension(file).ToLowerInvariant());
        }
    }
}
