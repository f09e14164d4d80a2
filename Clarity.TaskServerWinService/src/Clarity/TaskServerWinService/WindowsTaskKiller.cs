using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Clarity.TaskServerWinService
{
    class WindowsTaskKiller
    {
        /// <summary>
        /// Contains Task Ids and cancellation tokens, if exists then a cancel was requested and should be honored.
        /// </summary>
        ConcurrentDictionary<int, CancellationTokenSource> _windowTasksThatCanBeKilled = new ConcurrentDictionary<int, CancellationTokenSource>();

        /// <summary>
        /// Tasks currently running, each holding the data of its child tasks.
        /// </summary>
        public ConcurrentDictionary<int, TaskDataContainer> CurrentTasks = new ConcurrentDictionary<int, TaskDataContainer>();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal void addTask(int key, CancellationTokenSource cancellation)
        {
            if (!_windowTasksThatCanBeKilled.TryAdd(key, cancellation))
            {
                log.Info($"Key {key} already exists in windows tasks to be killed!");
            }
        }

        #region Internal Methods

        /// <summary>
        /// Remove all entires to start clean
        /// </summary>
        internal void clearTasks()
        {
            _windowTasksThatCanBeKilled.Clear();
        }

        /// <summary>
        /// Internal method to check whether a cancel was requested for the task.
        /// </summary>
        internal bool WasTaskKilled(int taskId)
        {
            try
            {

                if (_windowTasksThatCanBeKilled.TryRemove(taskId, out CancellationTokenSource _source))
                {
                    return _source.IsCancellationRequested;
                }
                else
                {
                    log.Warn($"Recevied request to check if task {taskId} was killed, but couldn't find it?");
                }

            }
            catch (Exception ex)
            {
                log.Info("Unable to check if windows task was killed? " + taskId + ". Details: " + ex.Message);
            }
            return false;
        }

        

        /// <summary>
        /// Internal method to set the token to cancel.
        /// </summary>
        internal void KillTask(int taskId)
        {
            try
            {
                if (_windowTasksThatCanBeKilled.TryGetValue(taskId, out CancellationTokenSource _source))
                {
                    _source.Cancel();
                    log.Info($"Received request to kill task {taskId}");

                }
                //Always check for children as it may have already popped off for some reason.
                //This means it's currently a zombie task
                else if (CurrentTasks.TryGetValue(taskId, out TaskDataContainer tasksToKill))
                {
                    foreach (var task in tasksToKill.TaskData)
                    {
                        task.TokenSource.Cancel();
                        log.Info($"Received request to kill task {task.TaskId}");
                    }
                    
                    //There was at least 1 child task running, let it end gracefully
                    CurrentTasks.TryRemove(taskId, out TaskDataContainer outValue);
                }
                else
                {
                    log.Warn($"Received request to kill task {taskId} but did not have a cancellation token for it?");
                }
            }
            catch (Exception ex)
            {
                //Log it, but we are done with it at this point 
                log.Warn("Unable to kill windows task: " + taskId + ". Details: " + ex.Message);
            }
        }

        #endregion

    }
}
