/*
 * Releases every element and workset the current user holds in a workshared Revit document and
 * logs each released item. On failure it either marks the given tasks as errored or only notes the
 * failure in their logs. Both public entry points lead into one private routine. One uses the
 * document held since construction; the other replaces it first, so later calls reuse the last
 * document given. Failures never reach the caller: they are caught and reported through the log
 * delegate and the task manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

using Document = Autodesk.Revit.DB.Document;
using Clarity.DistributedTasks.Proxies;
using Workset = Autodesk.Revit.DB.Workset;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;

namespace DalviVia
{
    class RelinquishController
    {
        /// <summary>
        /// Target document; stays null until it is set by the three-argument constructor or by the
        /// overload of RelinquishAll that takes a document.
        /// </summary>
        private Document _doc;
        private ITaskManager _taskManager;
        /// <summary>
        /// Log sink taking a message and a flag; every call in this class passes false for the
        /// flag.
        /// </summary>
        private Action<string, bool> _log;

        public RelinquishController()
        {
            _doc = null;    
            _taskManager = null;
            _log = null;
        }
        public RelinquishController(Document doc, ITaskManager mgr, Action<string, bool> log)
        {
            _doc = doc;
            _taskManager = mgr;
            _log = log;
        }

        /// <summary>
        /// Uses the stored document; if none has been set it returns at once, so no task is touched
        /// and nothing is logged.
        /// </summary>
        internal void RelinquishAll(IList<Task> tasksAffected = null, bool tasksFailIfRelinquishFail = false)
        {
            if (!HasDoc())
                return;
            relinquishAll(tasksAffected, tasksFailIfRelinquishFail);
        }

        /// <summary>
        /// Replaces the stored document before relinquishing, so later calls without a document act
        /// on this one; a null document leaves the stored one unchanged and does nothing.
        /// </summary>
        internal void RelinquishAll(Document doc, IList<Task> tasksAffected, bool tasksFailIfRelinquishFail = false)
        {
            if (doc == null)
                return;
            _doc = doc;
            relinquishAll(tasksAffected, tasksFailIfRelinquishFail);
        }

        internal bool HasDoc()
        {
            return _doc != null;
        }

        private void relinquishAll(IList<Task> tasks, bool tasksFailIfRelinquishFails)
        {
            try
            {
                // A document that is no longer valid exits quietly without reaching the catch, so
                // the tasks get no log entry.
                if (!_doc.IsValidObject)
                    return;

                if (!_doc.IsWorkshared)
                    return;     // Nothing to do, certainly not write to the file when there is no going to be worksharing in tasks that use this method 

                _log("Attempting to relinquish all on " + _doc.PathName, false);

                // Relinquish all:
                TransactWithCentralOptions t = new TransactWithCentralOptions();
                t.SetLockCallback(new SynchLockCallback(delegate(string msg)
                {
                    _log(msg, false);
                }));

                // RelinquishOptions(true) asks Revit to release everything the user owns, not
                // chosen categories; this central-model call is the step whose exception drives
                // the task handling in the catch below.
                RelinquishedItems ri = WorksharingUtils.RelinquishOwnership(_doc,
                    new RelinquishOptions(true),
                    t);

                if (ri != null)
                {
                    _log("Relinquished: " + ri.GetRelinquishedElements().Count + " element(s).", false);
                    int cnt = 0;
                    // The counter runs 1..N, so lines read like "Relinquished 2/5 - Wall 1
                    // (12345)"; an id no longer found in the document logs as UNKNOWN ELEMENT.
                    foreach (ElementId eId in ri.GetRelinquishedElements())
                    {
                        Element e = _doc.GetElement(eId);

                        _log(string.Format("Relinquished {0}/{1} - {2}", ++cnt, ri.GetRelinquishedElements().Count,
                            e != null ? e.Name + " (" + e.Id + ")" : "UNKNOWN ELEMENT"), false);

                    }

                    _log("Relinquished: " + ri.GetRelinquishedWorksets().Count + " workset(s).", false);
                    cnt = 0;
                    foreach (WorksetId wsId in ri.GetRelinquishedWorksets())
                    {
                        Workset ws = _doc.GetWorksetTable().GetWorkset(wsId);

                        _log(string.Format("Relinquished {0}/{1} - {2}", ++cnt, ri.GetRelinquishedWorksets().Count,
                            ws != null ? ws.Name : "UNKNOWN WORKSET"), false);
                    }

                }
            }
            catch (Exception e)
            {
                _log("Failed to relinquish all on " + _doc.PathName + ": " + e.GetType().Name + ":" + e.Message, false);

                // For example, an InvalidOperationException with message "x" gives "Relinquish
                // Failed! InvalidOperationException: x".
                string error = "Relinquish Failed! " + e.GetType().Name + ": " + e.Message;

                if (tasks != null)
                {
                    // With the flag set, each task gets the error appended to its ErrorMessage and
                    // a log entry before it is set errored, so the text is already on the task
                    // when the manager receives it; without the flag, tasks only get a NOTE entry
                    // and carry on.
                    if (tasksFailIfRelinquishFails)
                    {
                        // Fail these tasks...
                        foreach (Task t in tasks)
                        {
                            t.ErrorMessage = t.ErrorMessage + " " + error;
                            _taskManager.SendTaskLog(t.Id, new TaskEventLogEntry()
                            {
                                Message = error,
                                TimeStamp = DateTime.Now
                            }, true); //verboseLoggingEnabled 
                            _taskManager.SetTaskInErrored(t);
                        }
                    }
                    else
                    {
                        foreach (Task t in tasks)
                        {
                            _taskManager.SendTaskLog(t.Id, new TaskEventLogEntry()
                            {
                                Message = "NOTE: " + error + " - CONTINUING",
                                TimeStamp = DateTime.Now
                            }, true); //verboseLoggingEnabled
                        } // foreach
                    } // if else
                }
            }
        }
    }
}
