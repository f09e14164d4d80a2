// Stand-in for Dynamo in the BIM modeller: the started Dynamo session: opens a script and runs it on the
// scheduler thread the host starts it with.
using System;
using Dynamo.Engine;
using Dynamo.Graph.Workspaces;
using Dynamo.Scheduler;

namespace Dynamo.Applications.Models
{
    public class RevitDynamoModel
    {
        public class RevitStartConfiguration
        {
            public ISchedulerThread SchedulerThread { get; set; }
        }

        private readonly DynamoScheduler _scheduler;

        private RevitDynamoModel(RevitStartConfiguration configuration)
        {
            _scheduler = new DynamoScheduler(configuration.SchedulerThread);
        }

        public static RevitDynamoModel Start(RevitStartConfiguration configuration) => new RevitDynamoModel(configuration);

        internal EngineController EngineController { get; } = new EngineController();

        public HomeWorkspaceModel CurrentWorkspace { get; private set; }

        public event Action<HomeWorkspaceModel> EvaluationCompleted;

        public void OpenFileFromPath(string path)
        {
            CurrentWorkspace = HomeWorkspaceModel.Open(path);
        }

        // Queues a run of the open script; the scheduler thread runs it.
        public void Run()
        {
            var workspace = CurrentWorkspace ?? throw new InvalidOperationException("No script is open.");
            _scheduler.ScheduleForExecution(() =>
            {
                EngineController.Evaluate(workspace);
                EvaluationCompleted?.Invoke(workspace);
            });
        }

        public void ShutDown()
        {
            _scheduler.Shutdown();
            CurrentWorkspace = null;
        }
    }
}
