using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.TaskServerWinService;
using log4net.Appender;
using log4net.Config;
using Moq;
using Telsavia.PluginAPI;
using Xunit;
using Task = Clarity.DistributedTasks.Task;

namespace Clarity.TaskServerWinService.Tests
{
    public class WindowsTaskServiceTests
    {
        public WindowsTaskServiceTests()
        {
            // the service reads its settings from its program's .config (here: the test assembly's)
            Telsavia.DllConfig.SetFile(typeof(WindowsTaskServiceTests).Assembly.Location + ".config");
        }

        // The service starts, checks the licence, is refused by the licence manager and takes no tasks:
        // the service ends its start with the exit code of a failed start.
        [Fact]
        public void WithoutALicenceTheServiceTakesNoTasks()
        {
            var logged = new MemoryAppender();
            BasicConfigurator.Configure(logged);

            Assert.Equal(1065, new StartedService().Start());
            Assert.Contains(logged.GetEvents(), e => e.RenderedMessage.Contains("No licence for the Clarity Windows Task Server"));
        }

        // Behind the licence check: the consumer takes tasks while fewer than its capacity (5) run; at capacity it
        // takes more only once the host no longer lists its running tasks, and then drops them all, a task sequence's
        // child too, from its running list.
        [Fact]
        public void AtCapacityTheConsumerTakesNoMoreTasksUntilTheHostListsThemFinished()
        {
            var running = Enumerable.Range(1, 5).Select(i => task(i, TaskManagerConsts.TaskStatusEnum.InProgress)).ToList();
            var manager = taskManager();
            manager.Setup(m => m.RetrieveMyTasks(false)).Returns(() => running);
            var release = new ManualResetEventSlim();
            var consumer = consumerOf(manager);
            foreach (var t in running)
                consumer.QueueForProcessing(container(t, new WindowsPlugin(_ => release.Wait(60000)), t.Id == 5 ? task(50) : null));

            new Thread(consumer.StartProcessing) { IsBackground = true }.Start();
            SpinWait.SpinUntil(() => consumer.InProcessQueueCount == 5, 20000);

            Assert.False(consumer.CanClaim());
            running = new List<Task>();
            Assert.True(consumer.CanClaim());
            Assert.Equal(0, consumer.InProcessQueueCount);
            release.Set();
        }

        // A task killed before its turn comes is not run: the host is told it was skipped.
        [Fact]
        public void ATaskCancelledBeforeItStartsIsSkipped()
        {
            var skipped = new ManualResetEventSlim();
            var manager = taskManager();
            manager.Setup(m => m.SetTaskSkipped(It.IsAny<Task>())).Callback(() => skipped.Set());
            var plugin = new WindowsPlugin(_ => true);
            var consumer = consumerOf(manager);
            var cancelled = container(task(8), plugin);
            cancelled.TaskData[0].TokenSource.Cancel();
            consumer.QueueForProcessing(cancelled);

            new Thread(consumer.StartProcessing) { IsBackground = true }.Start();

            Assert.True(skipped.Wait(20000));
            manager.Verify(m => m.SetTaskSkipped(cancelled.Task));
            Assert.Equal(0, plugin.Runs);
        }

        // A task that its plug-in finishes is reported completed to the host.
        [Fact]
        public void ATaskItsPluginFinishesIsReportedCompleted()
        {
            var t = task(7);
            var manager = taskManager();

            Assert.True(consumerOf(manager).runOneTask(container(t, new WindowsPlugin(_ => true)).TaskData[0]));

            manager.Verify(m => m.SetTaskInProgress(t));
            manager.Verify(m => m.SetTaskCompleted(t));
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Completed, t.Status);
        }

        // A plug-in that throws a Clarity error fails the task: the host is told, with the error's code and message.
        [Fact]
        public void ATaskItsPluginFailsIsReportedInErrorWithTheErrorCode()
        {
            var t = task(7);
            var manager = taskManager();
            var plugin = new WindowsPlugin(_ => throw new ClarityException("No sheets to print", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.TaskAssignment));

            Assert.False(consumerOf(manager).runOneTask(container(t, plugin).TaskData[0]));

            manager.Verify(m => m.SetTaskInErrored(t));
            manager.Verify(m => m.SetTaskCompleted(It.IsAny<Task>()), Times.Never);
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Error, t.Status);
            Assert.Equal((int)Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.TaskAssignment, t.ErrorNumber);
            Assert.Equal("No sheets to print", t.ErrorMessage);
        }

        // A task whose processor is no Windows plug-in is not run: the host has it in error.
        [Fact]
        public void ATaskWhoseProcessorIsNoWindowsPluginIsReportedInError()
        {
            var t = task(7);
            var manager = taskManager();

            Assert.False(consumerOf(manager).runOneTask(container(t, Mock.Of<ITaskProcessor>()).TaskData[0]));

            manager.Verify(m => m.SetTaskInErrored(t));
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.Error, t.Status);
        }

        // When the service stops, its running task is failed with the reason and its claimed, not yet started task
        // goes back to the host as new.
        [Fact]
        public void OnStopRunningTasksFailAndClaimedTasksGoBackToTheHost()
        {
            var running = task(1, TaskManagerConsts.TaskStatusEnum.InProgress);
            var claimed = task(2, TaskManagerConsts.TaskStatusEnum.Claimed);
            var manager = taskManager();

            new UpdateRunningTasks(manager.Object).ResetTasksOnHost(new List<Task> { running, claimed }, ServiceState.State.Stop);

            manager.Verify(m => m.SetTaskInErrored(running));
            Assert.Equal("This task was killed when the service was stopped.", running.ErrorMessage);
            manager.Verify(m => m.ResetTaskToNew(claimed));
            Assert.Equal(TaskManagerConsts.TaskStatusEnum.New, claimed.Status);
        }

        // A sync of the whole project (no folder) through the task tray's pipe waits longer than the wait time of a
        // folder's sync for the tray's answer.
        [Fact]
        public void AFullProjectSyncThroughTheTaskTrayWaitsLongerForItsAnswer()
        {
            var tray = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tray-" + Guid.NewGuid().ToString("N"), Utilities.Constants.TASKTRAY_NAME);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tray));
            System.IO.File.Copy("/bin/sleep", tray);
            var trayProcess = System.Diagnostics.Process.Start(tray, "60");
            var server = new ProcessUtils.PipeServer(ProcessUtils.PipeName.GetPipeName(Utilities.Constants.TASKTRAY_PIPE, Utilities.Constants.TASKTRAY_NAME), p => p.ReadStringAsync(), null);
            server.DataReceived += (s, e) => { Thread.Sleep(4000); server.WriteString("/sync/Tower.dwg"); };
            try
            {
                var client = new WindowsToTaskTrayPipeClient { WaitTimeInSeconds = 1 };

                Assert.True(client.DownloadFromDesktopConnector("Hub", "Tower", "", "Tower.dwg"));
                Assert.Equal("/sync/Tower.dwg", client.DownloadedFile);
            }
            finally
            {
                server.Stop();
                trayProcess.Kill();
                System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(tray), true);
            }
        }

        private static Mock<ITaskManager> taskManager()
        {
            var manager = new Mock<ITaskManager>();
            manager.Setup(m => m.GetSettingsMgr()).Returns(Mock.Of<IServerSettings>());
            return manager;
        }

        private static WindowsTaskConsumer consumerOf(Mock<ITaskManager> manager)
        {
            return new WindowsTaskConsumer(manager.Object, new Configuration(), AppDomain.CurrentDomain.BaseDirectory, new WindowsTaskKiller(), "central");
        }

        private static TaskDataContainer container(Task t, ITaskProcessor plugin, Task sequence = null)
        {
            var container = new TaskDataContainer { Task = t };
            if (sequence != null)   // t runs as the child of a task sequence, whose container goes by the sequence's id
            {
                var wrapper = typeof(TaskDataContainer).GetProperty("TaskWrapper");
                wrapper.SetValue(container, Activator.CreateInstance(wrapper.PropertyType, sequence, new List<Task> { t }, (Action<string>)(_ => { })));
            }
            container.TaskData.Add(new WindowsTaskConsumerData { Task = t, TaskId = t.Id, TaskProcessor = plugin, ArtifactPath = AppDomain.CurrentDomain.BaseDirectory });
            return container;
        }

        private static Task task(int id, TaskManagerConsts.TaskStatusEnum status = TaskManagerConsts.TaskStatusEnum.New)
        {
            var t = TaskSerializer.DeSerialize($@"{{ ""Id"": {id}, ""TypeName"": ""FileCopy"", ""Target"": """", ""TargetType"": ""FILE"", ""Scope"": ""Server"",
                ""Project"": ""Tower"", ""Server"": ""central"", ""OutputFiles"": [], ""TaskParameters"": [] }}");
            t.Status = status;
            return t;
        }

        private class StartedService : TaskWinService
        {
            internal int Start()
            {
                OnStart(new string[0]);
                return ExitCode;
            }
        }

        // A Windows task plug-in that runs the given work.
        private class WindowsPlugin : ITaskProcessor, IWindowsPlugIn
        {
            private readonly Func<Telsavia.PluginAPI.Task, bool> _work;
            internal int Runs;

            internal WindowsPlugin(Func<Telsavia.PluginAPI.Task, bool> work)
            {
                _work = work;
            }

            public void Initialize(ExecuteContext context, PluginExtraData pluginExtraData) { }
            public void GetPlugInOptions(PlugIn plugIn) { }
            public bool CanProcess(string taskType) => true;
            public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData) => true;

            public bool Execute(Telsavia.PluginAPI.Task t)
            {
                Runs++;
                return _work(t);
            }
        }
    }
}
