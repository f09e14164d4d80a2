// Stand-in for the central server's cloud service: the tasks (tasks/<id>.json in CloudTask's JSON), their claims, states and logs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ClarityCloudServer
{
    public static class TaskRoutes
    {
        private static readonly object _lock = new object();

        // The states that the task servers send (PUT /Status/{state}/{id}) whose Status in the task's file is another; the others are kept as sent.
        private static readonly Dictionary<string, string> _states = new Dictionary<string, string>
        {
            { "Errored", "Error" }, { "Skipped", "Cancelled" },
            { "PostProcess", "Completed" }, // the stand-in has no post-processing of its own: the task ends there
            { "Cancelling", "Killed" }, // what a task server sends for a task it killed (a user's Cancelling is set in the file)
        };

        private static readonly string[] _unfinished = { "Claimed", "Queued", "InProgress", "Uploading", "Cancelling" };

        [CloudRoute("GET", "Task/Available")]
        internal static void Available(CloudRequest r)
        {
            var page = int.Parse(r.Query("pageNumber"));
            var size = int.Parse(r.Query("pageSize"));
            var available = All(r).Where(t => status(t) == "New" && t["AssignedTo"] == null)
                .OrderBy(t => (int?)CloudRequest.Get(t, "Priority") ?? 0).ThenBy(t => (int)t["Id"]).ToList();
            r.Json(200, new { Data = available.Skip((page - 1) * size).Take(size), PageNumber = page, PageSize = size, TotalRecords = available.Count });
        }

        // Claims the tasks that are still new and unclaimed for the server that signed in; answers the ids it got.
        [CloudRoute("PUT", "Task/Claim")]
        internal static void Claim(CloudRequest r)
        {
            var body = r.JsonBody;
            var claimed = new List<int>();
            foreach (var id in CloudRequest.Get(body, "TasksIds").Values<int>())
            {
                Update(r, id, t =>
                {
                    if (status(t) != "New" || t["AssignedTo"] != null)
                        return;
                    t["Status"] = "Claimed";
                    t["AssignedTo"] = r.Caller;
                    t["TaskProcessId"] = CloudRequest.Get(body, "ProcessId");
                    claimed.Add(id);
                });
            }
            r.Json(200, claimed);
        }

        // The unfinished tasks claimed by the server that calls (ToMyTaskServer) or by any server.
        [CloudRoute("GET", "Task/Assigned")]
        internal static void Assigned(CloudRequest r)
        {
            var mine = r.Query("queryType") == "ToMyTaskServer";
            r.Json(200, All(r).Where(t => _unfinished.Contains(status(t)) && t["AssignedTo"] != null && (!mine || (string)t["AssignedTo"] == r.Caller)));
        }

        [CloudRoute("PUT", "Status/{state}/{id}")]
        internal static void SetStatus(CloudRequest r)
        {
            var newStatus = _states.TryGetValue(r.Arg("state"), out var s) ? s : r.Arg("state");
            var body = r.JsonBody;
            var task = Update(r, int.Parse(r.Arg("id")), t =>
            {
                // a user's Cancelling stays against the task server's unfinished states until it hears it in a task log's answer (and sends Cancelled)
                if (status(t) != "Cancelling" || !_unfinished.Contains(newStatus))
                    t["Status"] = newStatus;
                if (newStatus == "New")
                    t.Remove("AssignedTo"); // back to the queue
                if (newStatus == "InProgress")
                    t["DateStarted"] = DateTime.UtcNow;
                if (newStatus == "Completed" || newStatus == "Error" || newStatus == "Cancelled")
                    t["DateCompleted"] = DateTime.UtcNow;
                if (newStatus == "Error")
                {
                    t["ErrorMessage"] = CloudRequest.Get(body, "ErrorMessage");
                    t["ErrorType"] = CloudRequest.Get(body, "ErrorType");
                }
            });
            Log(r, (int)task["Id"], "Status " + r.Arg("state") + (newStatus == "Error" ? ": " + task["ErrorMessage"] : ""));
            r.Json(200, task);
        }

        // A line of the task's log; the reply says whether the user has set the task to Cancelling in its file.
        [CloudRoute("POST", "Status/TaskLog")]
        internal static void TaskLog(CloudRequest r)
        {
            var body = r.JsonBody;
            var id = (int)CloudRequest.Get(body, "CurrentTaskId");
            var task = Read(r, id);
            Log(r, id, (string)CloudRequest.Get(body, "LogEntry"));
            r.Json(200, new { TaskId = id, IsCanceled = status(task) == "Cancelling" });
        }

        /// <summary>Every task file, as the task servers get it (<see cref="Read"/>).</summary>
        public static IEnumerable<JObject> All(CloudRequest r)
        {
            var folder = r.Local("tasks");
            if (!Directory.Exists(folder))
                return Enumerable.Empty<JObject>();
            return Directory.GetFiles(folder, "*.json").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var id) ? Read(r, id) : null).Where(t => t != null).ToList();
        }

        /// <summary>The task of tasks/&lt;id&gt;.json (null when none), its Id that of its file name, with no children when it names none.</summary>
        public static JObject Read(CloudRequest r, int id)
        {
            var file = r.Local("tasks/" + id + ".json");
            JObject task;
            lock (_lock)
                task = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
            if (task == null)
                return null;
            task["Id"] = id;
            if (CloudRequest.Get(task, "ChildTasks") == null)
                task["ChildTasks"] = new JArray();
            return task;
        }

        /// <summary>The Id of the task whose ExternalId is given (as the task servers name it in their uploads).</summary>
        public static int IdOf(CloudRequest r, string externalId)
        {
            return (int)All(r).First(t => string.Equals((string)CloudRequest.Get(t, "ExternalId"), externalId, StringComparison.OrdinalIgnoreCase))["Id"];
        }

        /// <summary>Changes the task's file in place; the changed task (null when there is no such task).</summary>
        public static JObject Update(CloudRequest r, int id, Action<JObject> change)
        {
            var file = r.Local("tasks/" + id + ".json");
            lock (_lock)
            {
                if (!File.Exists(file))
                    return null;
                var task = JObject.Parse(File.ReadAllText(file));
                change(task);
                File.WriteAllText(file + ".new", task.ToString());
                File.Replace(file + ".new", file, null); // whole, for whoever reads the file meanwhile
                return Read(r, id);
            }
        }

        /// <summary>Appends a line to tasks/&lt;id&gt;.log.</summary>
        public static void Log(CloudRequest r, int id, string line)
        {
            lock (_lock)
                File.AppendAllText(r.Local("tasks/" + id + ".log"), DateTime.UtcNow.ToString("u") + "\t" + line + Environment.NewLine);
        }

        private static string status(JObject task) => (string)CloudRequest.Get(task, "Status") ?? "New";
    }
}
