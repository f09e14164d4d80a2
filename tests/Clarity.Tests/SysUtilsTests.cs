/*
 * Checks the system utilities: the legacy string hash, the polling waits on a condition or on a
 * named mutex, log collection through added collectors, and the rule that blocks per-user folders.
 * xUnit makes a new instance for each test, so each test gets its own GUID-named temp folder, made
 * by the field initializer and removed recursively by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Clarity.SysUtils;
using Xunit;

namespace Clarity.Tests
{
    public class SysUtilsTests : IDisposable
    {
        readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SysUtilsTests-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(_temp, true);

        // The legacy hash keys artifact folders and database rows by name, so it must give the
        // values that .NET Framework's 64-bit string hash gave, on any runtime.
        [Fact]
        public void LegacyHashCodeGivesTheFrameworkValues()
        {
            Assert.Equal(371857150, StringMethods.GetLegacyHashCode(""));
            Assert.Equal(372029373, "a".GetLegacyHashCode());
            // Character order matters: swapping two characters gives a different hash.
            Assert.NotEqual(StringMethods.GetLegacyHashCode("ab"), StringMethods.GetLegacyHashCode("ba"));
        }

        [Fact]
        public void ProgressiveWaitEndsWhenTheTestSucceedsOrTheTimeIsUp()
        {
            var calls = 0;
            // The condition is polled until it returns true. It succeeds on the third call, long
            // before the 60 second limit.
            ProgressiveWait.Wait(60000, () => ++calls == 3, null, minWait: 10);
            Assert.Equal(3, calls);

            calls = 0;
            var log = new List<string>();
            // With a 25 ms limit and 10 ms waits, the condition is tried three times. Only the two
            // waits between the tries are logged, numbered from 1.
            ProgressiveWait.Wait(25, () => { calls++; return false; }, log.Add, minWait: 10);
            Assert.Equal(3, calls);
            Assert.Equal(new[]
            {
                "1 try progressive waiting for files to appear on disk (10 milliseconds)",
                "2 try progressive waiting for files to appear on disk (10 milliseconds)"
            }, log);
        }

        [Fact]
        public void WaitOnMutexWaitsWhileTheMutexExists()
        {
            // A GUID in the Global name keeps this mutex apart from any other run.
            var name = @"Global\{" + Guid.NewGuid() + "}";
            var log = new List<string>();
            using (MutexUtilities.GetMutexByName(name, null))
            {
                // While the mutex is held the wait runs out its 100 ms limit, logging twice, and
                // the mutex still exists afterwards.
                ProgressiveWait.WaitOnMutex(100, name, log.Add);
                Assert.True(MutexUtilities.DoesMutexExist(name));
                Assert.Equal(2, log.Count);
            }
            // Disposing the only handle ends the mutex.
            Assert.False(MutexUtilities.DoesMutexExist(name));

            log.Clear();
            var held = MutexUtilities.GetMutexByName(name, null);
            // Another thread releases the mutex after 200 ms. The wait, allowed 60 seconds,
            // returns once the mutex is gone, having logged two waits.
            new Thread(() => { Thread.Sleep(200); held.Dispose(); }).Start();
            ProgressiveWait.WaitOnMutex(60000, name, log.Add);
            Assert.Equal(2, log.Count);
        }

        /// <summary>
        /// Uses the base class's GetFiles and its _count field. As the last assertion shows, a
        /// count of 1 returns only the newest match.
        /// </summary>
        class FolderLogs : ProgramDataUtils.LogCollector, ProgramDataUtils.ILogCollector
        {
            readonly string _folder;
            public FolderLogs(string folder, int count) { _folder = folder; _count = count; }
            public IList<string> Collect(int taskId, Action<string> log) => GetFiles(_folder, false, true, _count);
        }

        /// <summary>
        /// Always throws, so CollectLogs must catch the exception, log its message and go on to the
        /// next collector.
        /// </summary>
        class FailingLogs : ProgramDataUtils.ILogCollector
        {
            public IList<string> Collect(int taskId, Action<string> log) => throw new IOException("gone");
        }

        [Fact]
        public void LogCollectorsTakeEachLogNameOnceAndSurviveAFailingCollector()
        {
            var older = Path.Combine(_temp.CombineAndCreate("a"), "task.log");
            var newer = Path.Combine(_temp.CombineAndCreate("b"), "TASK.LOG");
            var journal = Path.Combine(_temp, "journal.txt");
            var notes = Path.Combine(_temp, "notes.txt");
            foreach (var f in new[] { older, newer, journal, notes })
                File.WriteAllText(f, "");
            // The timestamps fix which task log is newer: older is two hours back and newer is
            // current.
            File.SetLastWriteTime(older, DateTime.Now.AddHours(-2));
            File.SetLastWriteTime(journal, DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(notes, DateTime.Now.AddHours(-1));

            var messages = new List<string>();
            var collector = new ProgramDataUtils.LogCollector((m, _) => messages.Add(m));
            // With no collectors added, nothing is collected.
            Assert.Empty(collector.CollectLogs(7));
            collector.AddCollector(new FailingLogs());
            collector.AddCollector(new FolderLogs(_temp, -1));
            collector.AddCollector(new ProgramDataUtils.CollectJournal(journal));

            var files = collector.CollectLogs(7);
            // Two files come back: one of the two task logs, whose names differ only in case, and
            // then the journal. notes.txt is not among them.
            Assert.Equal(2, files.Count);
            Assert.Contains(files[0], new[] { older, newer });
            Assert.Equal(journal, files[1]);
            Assert.Contains("Unable to collect diagnostic files. Details: gone", messages);
            Assert.Equal(new[] { newer }, new FolderLogs(_temp, 1).Collect(0, null));
        }

        // A per-user folder (start menu, cookies) is blocked for every user, not only the one running, the folder itself too.
        [Fact]
        public void RegexRuleBlocksTheSameFolderOfAnyUser()
        {
            var startMenu = $@"C:\Users\{Environment.UserName}\AppData\Roaming\Microsoft\Windows\Start Menu";
            Action<string> log = _ => { };
            // The rule is built from the running user's own start menu path, yet it blocks another
            // user's same folder and the folders below it, matching without regard to case. An
            // empty rule blocks nothing here.
            Assert.True(SecDefinition.regexBlocked(@"c:\users\someone\appdata\roaming\microsoft\windows\start menu\Programs", startMenu, log));
            Assert.True(SecDefinition.regexBlocked(@"C:\Users\someone\AppData\Roaming\Microsoft\Windows\Start Menu", startMenu, log));
            Assert.False(SecDefinition.regexBlocked(@"C:\Users\someone\Documents", "", log));
        }
    }
}
