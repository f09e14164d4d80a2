// Stand-in for the CAD drawing program's native command call (accore.dll's acedCommandS), which add-ins reach by
// P/Invoke: the program loads its native library (libaccore.so, Native/accore.c) and sets this handler there, which
// runs the command on the command line with the string that follows as the answer to its prompt.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AutoCADHost
{
    internal static class NativeCommands
    {
        private const int RTNONE = 5000;
        private const int RTSTR = 5005;
        private const int RTNORM = 5100;
        private const int RTERROR = -5001;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int CommandHandler(int type1, string str1, int type2, string str2, int end);

        [DllImport("accore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void acad_SetCommandHandler(CommandHandler handler);

        // kept while the program runs: the native library holds only its address
        private static readonly CommandHandler Handler = command;

        internal static void Register()
        {
            try
            {
                acad_SetCommandHandler(Handler);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Console.WriteLine("The native library (accore) is not beside the program: native command calls fail (" + ex.Message + ")");
            }
        }

        private static int command(int type1, string str1, int type2, string str2, int end)
        {
            if (type1 != RTSTR)
                return RTERROR;
            var tokens = new List<string> { str1 };
            if (type2 == RTSTR)
                tokens.Add(str2);
            else if (type2 != RTNONE)
                return RTERROR;
            return CommandLine.Current.RunNested(tokens) ? RTNORM : RTERROR;
        }
    }
}
