/*
 * Scans every top-level window and closes the unwanted ones by posting a close message. When
 * processes are given, a window is chosen if it belongs to one of them and has the dialog window
 * class; without processes, any window whose title contains "Sign In" is chosen. Titles on the
 * ignore list are skipped. If credentials were set beforehand, a chosen dialog whose title names
 * the credential's service is first answered automatically and, on success, counted without being
 * closed. Each handled window adds one to DialogsKilled and is reported to log4net and to every
 * supplied log function.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using log4net;

namespace ClarityTaskService
{
    /// <summary>
    /// Finds the Win32 dialogs (window class #32770) of the given processes - or, without processes, the sign-in
    /// windows of any process - and closes them. A ProjectWise sign-in dialog is answered with the host's ProjectWise
    /// credentials when they are set.
    /// </summary>
    internal class FindRevitWindowWin32
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string DialogClass = "#32770";
        private readonly Process[] _procs;
        private readonly string _procName;
        private readonly List<Action<string>> _logFunctions;
        private ProjectwiseCreds _projectWiseCreds;

        public int DialogsKilled { get; private set; }

        public FindRevitWindowWin32(List<Action<string>> logFuncs)
        {
            _procs = null;
            // This name appears only in report texts; the title filter in closeWindow uses its own
            // literal.
            _procName = "Sign In";
            _logFunctions = logFuncs;
        }

        public FindRevitWindowWin32(Process[] procs, string procName, List<Action<string>> logFuncs)
        {
            _procs = procs;
            _procName = procName;
            _logFunctions = logFuncs;
        }

        public void SetProjectWiseDefaultCredentials(ProjectwiseCreds creds)
        {
            _projectWiseCreds = creds;
        }

        public void closeWindow()
        {
            // This is null when no processes were given, which makes the test below match by title
            // instead of by process and class.
            var ids = _procs?.Select(p => p.Id).ToList();
            foreach (var hWnd in NativeWindows.TopLevelWindows())
            {
                NativeWindows.GetWindowThreadProcessId(hWnd, out var pid);
                var title = NativeWindows.Text(hWnd);
                var isOurs = ids != null
                    ? ids.Contains(pid) && NativeWindows.ClassName(hWnd) == DialogClass
                    : title.IndexOf("Sign In", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isOurs) continue;
                if (ListOfIgnoredNames.Instance.IgnoreName(title))
                {
                    _log.Info("Dialog in ignored list and will not be suppressed: " + title);
                    continue;
                }
                if (_projectWiseCreds != null && title.IndexOf("ProjectWise", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var login = new ProjectWiseAutomaticLogin(_projectWiseCreds.User, _projectWiseCreds.Pass,
                        _projectWiseCreds.Server + ":" + _projectWiseCreds.DataSource, hWnd);
                    if (login.RunStages())
                    {
                        report($"Signed in to ProjectWise dialog '{title}' of {_procName} process {pid}");
                        DialogsKilled++;
                        // A successful sign-in skips the close. If the sign-in fails, the dialog
                        // falls through and is closed like any other.
                        continue;
                    }
                }
                report($"Closing Dialog. Title : {title} Process : [{_procName} - {pid}]");
                NativeWindows.PostMessage(hWnd, NativeWindows.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                DialogsKilled++;
            }
        }

        private void report(string msg)
        {
            _log.Info(msg);
            _logFunctions?.ForEach(f => f(msg));
        }
    }
}
