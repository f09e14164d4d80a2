using System;
using System.Linq;

namespace DalviVia
{
    /// <summary>
    /// Thrown when a model could not be opened for a reason that may pass (a file in use, a server that did not
    /// answer), so the claimed tasks go back to NEW for another try instead of failing.
    /// </summary>
    [Serializable]
    public class ResetTaskException : ApplicationException
    {
        private static readonly string[] RetryableOpenMessages =
        {
            "being used by another process",
            "is in use",
            "timed out",
            "timeout",
            "cannot be reached",
            "could not be reached",
            "unavailable",
            "network",
        };

        public ResetTaskException(string message) : base(message)
        {
        }

        /// <summary>
        /// True when the message of an open failure names a cause that may pass.
        /// </summary>
        public static bool IsRetryableOpenMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            var lower = message.ToLowerInvariant();
            return RetryableOpenMessages.Any(lower.Contains);
        }
    }
}
