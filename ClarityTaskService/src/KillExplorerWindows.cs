using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace ClarityTaskService
{
    /// <summary>
    /// Closes the Windows Explorer that the tray opened (for the Autodesk sign-in), and ends it when it does not close.
    /// </summary>
    internal class KillExplorerWindows
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void Kill(int processId)
        {
            if (ProcessHelper.HasExited(processId)) return;
            try
            {
                using (var explorer = Process.GetProcessById(processId))
                {
                    explorer.CloseMainWindow();
                    if (!explorer.WaitForExit(2000))
                    {
                        explorer.Kill();
                    }
                    _log.Info("Closed the Windows Explorer " + processId);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Unable to close the Windows Explorer " + processId + ": " + ex.Message);
            }
        }
    }
}
