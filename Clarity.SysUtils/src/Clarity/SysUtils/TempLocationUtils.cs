using System;
using System.IO;

namespace Clarity.SysUtils
{
    public static class TempLocationUtils
    {
        /// <summary>
        ///     Creates an empty folder of that name (a new unique name when none is given) in the temp folder.
        /// </summary>
        public static string CreateTempLocation(string name = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? "Clarity_" + Guid.NewGuid().ToString("N") : name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        ///     Deletes a temp folder made by CreateTempLocation with all it holds.
        /// </summary>
        public static void CleanupTemp(string folder)
        {
            folder.DeleteDirectory();
        }
    }
}
