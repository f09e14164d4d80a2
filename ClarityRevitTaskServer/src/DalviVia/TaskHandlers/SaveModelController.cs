using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;

namespace DalviVia.TaskHandlers
{
    /// <summary>
    /// After tasks that change a model that is not workshared: saves it when it was changed, and notes that in
    /// the tasks' logs.
    /// </summary>
    internal class SaveModelController
    {
        private readonly Document _doc;
        private readonly ITaskManager _taskManager;
        private readonly Action<string, bool> _log;

        public SaveModelController(Document doc, ITaskManager taskManager, Action<string, bool> log)
        {
            _doc = doc;
            _taskManager = taskManager;
            _log = log;
        }

        public void Save(List<Clarity.DistributedTasks.Task> tasks)
        {
            if (_doc == null || !_doc.IsValidObject || !_doc.IsModified)
            {
                _log("The model was not changed; nothing to save.", false);
                return;
            }

            _doc.Save();
            _log("Saved: " + _doc.PathName, true);
            foreach (var t in tasks)
            {
                _taskManager?.SendTaskLog(t.Id, new TaskEventLogEntry { Message = "Saved the model " + _doc.PathName, TimeStamp = DateTime.Now }, true);
            }
        }
    }
}
