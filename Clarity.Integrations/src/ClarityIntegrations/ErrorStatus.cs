/*
 * Turns a count of succeeded files and a total into a pass or fail result for a task, and writes a
 * message onto the task's ErrorMessage in every failing case.
 */
using Telsavia.PluginAPI;
using static Clarity.ClarityIntegrations.ErrorStatus;

namespace Clarity.ClarityIntegrations
{
    public static class ErrorStatus
    {
        public static bool isErrorStatus(this Task t, int filesSucceeded, int totalFiles)
        {
            // Zero successes is tested first, so 0 of 0 fails rather than passes, and this branch
            // appends to any existing message instead of replacing it.
            if (filesSucceeded == 0)
            {
                t.ErrorMessage += "All files were failed";
                return false;
            }
            else if (filesSucceeded == totalFiles)
            {
                return true;
            }
            else if (filesSucceeded < totalFiles)
            {
                t.ErrorMessage = $"{totalFiles - filesSucceeded}/{totalFiles} files failed";
                return false;
            }
            // Reached only when filesSucceeded exceeds totalFiles, for example 5 of 3.
            t.ErrorMessage = $"Unexpected number of files succeeded: {filesSucceeded}/{totalFiles}";
            return false;
        }
    }
}
