using System;
using System.Diagnostics;

namespace DalviVia
{
    internal static class WindowUtils
    {
        /// <summary>
        /// The main window of the modeller (this process), or zero when it has none.
        /// </summary>
        internal static IntPtr GetMainWindowHandle()
        {
            return Process.GetCurrentProcess().MainWindowHandle;
        }
    }
}
