using System;
using System.Reflection;
using log4net;

namespace ClarityTaskService
{
    /// <summary>
    /// Removes the notification-area icons that ended processes left behind: the taskbar drops such an icon when the
    /// mouse passes over it, so a mouse move is sent across the notification area and its overflow window.
    /// </summary>
    internal class KillPhantomTaskTrayIcons
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Kill()
        {
            var tray = NativeWindows.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
            var notify = NativeWindows.FindWindowEx(tray, IntPtr.Zero, "TrayNotifyWnd", null);
            var pager = NativeWindows.FindWindowEx(notify, IntPtr.Zero, "SysPager", null);
            sweep(NativeWindows.FindWindowEx(pager, IntPtr.Zero, "ToolbarWindow32", null));
            var overflow = NativeWindows.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "NotifyIconOverflowWindow", null);
            sweep(NativeWindows.FindWindowEx(overflow, IntPtr.Zero, "ToolbarWindow32", null));
        }

        private static void sweep(IntPtr toolbar)
        {
            if (toolbar == IntPtr.Zero || !NativeWindows.GetClientRect(toolbar, out var rect)) return;
            var moves = 0;
            for (var y = 0; y < rect.Bottom; y += 5)
            {
                for (var x = 0; x < rect.Right; x += 5)
                {
                    NativeWindows.SendMessage(toolbar, NativeWindows.WM_MOUSEMOVE, IntPtr.Zero, (IntPtr)((y << 16) | x));
                    moves++;
                }
            }
            _log.Debug($"Swept the notification area toolbar {toolbar} ({moves} mouse moves)");
        }
    }
}
