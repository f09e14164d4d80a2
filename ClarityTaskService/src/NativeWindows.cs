/*
 * Wraps the user32 calls that find, inspect and message windows: enumerating visible top-level
 * windows, reading a window's title and class name, finding child windows by class, and sending or
 * posting messages. The StringBuilder-based readers return plain strings, and EnumWindows stays
 * private behind TopLevelWindows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ClarityTaskService
{
    /// <summary>
    /// The window functions of user32 that the dialog and tray clean-ups use.
    /// </summary>
    internal static class NativeWindows
    {
        internal const uint WM_CLOSE = 0x0010;
        internal const uint WM_MOUSEMOVE = 0x0200;

        /// <summary>
        /// Returning true from the callback keeps EnumWindows going, while returning false stops it
        /// early.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Sequential layout matches the native RECT so GetClientRect can fill it directly; for a
        /// client rectangle Left and Top are 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int count);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// PostMessage queues the message and returns at once, while SendMessage waits until the
        /// target window has handled it.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A zero parent searches the top-level windows, and a null class or name matches any
        /// window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll")]
        internal static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        /// <summary>The visible top-level windows.</summary>
        internal static List<IntPtr> TopLevelWindows()
        {
            var windows = new List<IntPtr>();
            // Invisible windows are skipped; the lambda always returns true, so every top-level
            // window is visited.
            EnumWindows((h, l) => { if (IsWindowVisible(h)) windows.Add(h); return true; }, IntPtr.Zero);
            return windows;
        }

        internal static string Text(IntPtr hWnd)
        {
            // Titles longer than the 512-character buffer come back cut short, and an untitled
            // window gives an empty string.
            var sb = new StringBuilder(512);
            GetWindowText(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        internal static string ClassName(IntPtr hWnd)
        {
            var sb = new StringBuilder(256);
            GetClassName(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
