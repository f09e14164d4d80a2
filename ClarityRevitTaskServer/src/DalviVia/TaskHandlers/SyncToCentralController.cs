/*
 * Synchronizes a workshared model with central after a batch of tasks, then posts a line to each
 * task's log through the task manager. A document that is null, no longer valid or not workshared
 * is only logged.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;

namespace DalviVia.TaskHandlers
{
    /// <summary>
    /// After tasks that change a workshared model: synchronizes the model with its central model, giving back
    /// what the session borrowed, and notes the outcome in the tasks' logs.
    /// </summary>
    internal class SyncToCentralController
    {
        private readonly Document _doc;
        private readonly ITaskManager _taskManager;
        private readonly Action<string, bool> _log;

        public SyncToCentralController(Document doc, ITaskManager taskManager, Action<string, bool> log)
        {
            _doc = doc;
            _taskManager = taskManager;
            _log = log;
        }

        public void Sync(List<Clarity.DistributedTasks.Task> tasks)
        {
            if (_doc == null || !_doc.IsValidObject || !_doc.IsWorkshared)
            {
                _log("No workshared model to synchronize with central.", false);
                return;
            }

            _log("Synchronizing with central: " + _doc.PathName, true);
            var transact = new TransactWithCentralOptions();
            // The lock callback always answers to keep waiting, so this call blocks until the
            // central model is free and logs each time it is asked.
            transact.SetLockCallback(new SynchLockCallback(m => _log(m, false)));
            // For tasks of types A and B, the synchronization comment reads "Clarity: A, B".
            var options = new SynchronizeWithCentralOptions { Comment = "Clarity: " + string.Join(", ", tasks.ConvertAll(t => t.TypeName)) };
            // Passing true relinquishes everything the local session holds, so others can edit it
            // after the sync.
            options.SetRelinquishOptions(new RelinquishOptions(true));
            _doc.SynchronizeWithCentral(transact, options);
            foreach (var t in tasks)
            {
                _taskManager?.SendTaskLog(t.Id, new TaskEventLogEntry { Message = "Synchronized with central.", TimeStamp = DateTime.Now }, true);
            }
        }
    }
}
