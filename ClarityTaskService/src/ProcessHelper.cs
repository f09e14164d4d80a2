using System;
using System.Diagnostics;

namespace ClarityTaskService
{
    internal static class ProcessHelper
    {
        /// <summary>True when no process has that id any more, or it has ended.</summary>
        internal static bool HasExited(int processId)
        {
            try
            {
                using (var p = Process.GetProcessById(processId))
                {
                    return p.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
    }
}
