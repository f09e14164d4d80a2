// Stand-in for Dynamo: the scheduler that queues Dynamo's work, and the thread (given by the host) that processes it.
using System;
using System.Collections.Generic;

namespace Dynamo.Scheduler
{
    public interface ISchedulerThread
    {
        void Initialize(IScheduler owningScheduler);

        void Shutdown();
    }

    public interface IScheduler
    {
        // Runs the next queued task; false when none is queued.
        bool ProcessNextTask(bool waitIfTaskQueueIsEmpty);
    }

    internal class DynamoScheduler : IScheduler
    {
        private readonly Queue<Action> _tasks = new Queue<Action>();
        private readonly ISchedulerThread _thread;

        internal DynamoScheduler(ISchedulerThread thread)
        {
            _thread = thread;
            _thread.Initialize(this);
        }

        internal void ScheduleForExecution(Action task)
        {
            lock (_tasks)
            {
                _tasks.Enqueue(task);
            }
        }

        public bool ProcessNextTask(bool waitIfTaskQueueIsEmpty)
        {
            Action task;
            lock (_tasks)
            {
                if (_tasks.Count == 0)
                {
                    return false;
                }
                task = _tasks.Dequeue();
            }
            task();
            return true;
        }

        internal void Shutdown() => _thread.Shutdown();
    }
}
