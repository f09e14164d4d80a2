/*
 * Declares the native acedCommandS entry point from accore.dll, using Cdecl and Unicode strings,
 * to run a command with one string argument. It also has a helper that writes formatted text to
 * the active document's editor.
 */
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;

namespace Clarity.AutoCADTasks
{
    internal static class NativeCommand
    {
        [DllImport("accore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int acedCommandS(int type1, string str1, int type2, string str2, int end);

        public static void LogTrace(string format, params object[] args)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage(format, args);
        }
    }
}
