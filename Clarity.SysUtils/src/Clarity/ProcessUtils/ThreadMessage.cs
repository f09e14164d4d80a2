/*
 * Prefixes a message with the calling thread's managed id, as in "[Thread 7] done".
 */
using System.Threading;

namespace Clarity.ProcessUtils
{
    public static class ThreadMessage
    {
        public static string GetMessageWithThreadId(string message)
        {
            return $"[Thread {Thread.CurrentThread.ManagedThreadId}] {message}";
        }
    }
}
