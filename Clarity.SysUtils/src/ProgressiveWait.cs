/*
 * Blocking retry helpers that poll a condition and sleep for growing intervals until it holds or a
 * time budget runs out. Each pass re-tests, logs the attempt, lengthens the interval, adds it to a
 * running total and sleeps. The total is checked before each sleep, so the real wait can exceed
 * the budget by one interval. The methods return without saying whether the condition was met.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Clarity.SysUtils
{
    public static class ProgressiveWait
    {
        public static void Wait(int waitTimeInMS, Func<bool> testSuccessful, Action<String> log, string testComment = "files to appear on disk", int minWait = 2000)
        {
            var waitTotalTimeMs = 0;
            var waitTime = minWait;
            var progressiveWaitTries = 1;


            while (!testSuccessful())
            {
                // A zero budget still allows one sleep, because the total starts at 0 and the test
                // is strictly greater-than.
                if (waitTotalTimeMs > waitTimeInMS)
                {
                    break;
                }

                log?.Invoke($"{progressiveWaitTries} try progressive waiting for " + (String.IsNullOrEmpty(testComment) ? "" : testComment) + " (" +
                        TimeSpan.FromMilliseconds(waitTime).ToNiceString() + ")");

                // Sleeps grow linearly and then level off: with minWait 2000 they are 2000, 4000,
                // 6000 and 8000 ms, then 10000 ms each.
                waitTime = (progressiveWaitTries < 5) ? waitTime = minWait * progressiveWaitTries : 10000;
                progressiveWaitTries = progressiveWaitTries + 1;
                waitTotalTimeMs = waitTotalTimeMs + waitTime;

                Thread.Sleep(waitTime);
            }
        }
        public static void WaitForFilesInUse(int waitTimeInMS, IList<string> totalFiles, Action<string> log)
        {
            log?.Invoke("Progressive wait for files to be unlocked.");
            var waitTotalTimeMs = 0;
            var waitTime = 2000;
            var progressiveWaitTries = 1;

            // Only files from the previous result are re-tested on later passes, so the list can
            // shrink but never widens again.
            var lockedFiles = totalFiles.TestFilesLocked();
            while (lockedFiles.Count > 0)
            {
                if (waitTotalTimeMs > waitTimeInMS)
                {
                    break;
                }

                log?.Invoke($"{progressiveWaitTries} try progressive waiting for {lockedFiles.Count} files to be unlocked: {string.Join(",", lockedFiles)}" +
                    " (" +
                                   TimeSpan.FromMilliseconds(waitTime).ToNiceString() + ")");

                waitTime = (progressiveWaitTries < 5) ? waitTime = 2000 * progressiveWaitTries : 10000;
                progressiveWaitTries = progressiveWaitTries + 1;
                waitTotalTimeMs = waitTotalTimeMs + waitTime;

                Thread.Sleep(waitTime);
                lockedFiles = lockedFiles.TestFilesLocked();
            }
        }
        public static void WaitOnMutex(int waitTimeInMS, string mutexName, Action<string> log)
        {
            log?.Invoke("Progressive wait for files to be unlocked.");
            var waitTotalTimeMs = 0;
            var waitTime = 500;
            var progressiveWaitTries = 1;

            while (MutexUtilities.DoesMutexExist(mutexName))
            {
                if (waitTotalTimeMs > waitTimeInMS)
                {
                    break;
                }
                log?.Invoke($"{progressiveWaitTries} try progressive waiting for {MutexUtilities.DoesMutexExist(mutexName)}" +
                    " (" +
                   TimeSpan.FromMilliseconds(waitTime).ToNiceString() + ")");

                // Mutex waits use shorter steps: 500, 1000, 1500 and 2000 ms, then 2000 ms each.
                waitTime = (progressiveWaitTries < 5) ? waitTime = 500 * progressiveWaitTries : 2000;
                progressiveWaitTries = progressiveWaitTries + 1;
                waitTotalTimeMs = waitTotalTimeMs + waitTime;

                Thread.Sleep(waitTime);
            }
        }
    }
}
