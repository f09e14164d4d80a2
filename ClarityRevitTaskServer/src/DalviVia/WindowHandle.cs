using System;
using System.Windows.Forms;

namespace DalviVia
{
    /// <summary>
    /// A native window handle as a Windows Forms owner.
    /// </summary>
    internal class WindowHandle : IWin32Window
    {
        public WindowHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
