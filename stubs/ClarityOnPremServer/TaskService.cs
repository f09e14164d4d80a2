// Stand-in for the central server's on-premise services: the task service (TaskService.asmx). A task is the file
// tasks/<id>.xml, a WebTask as the service sends it (its Id from the file name), e.g.
// <WebTask><TypeName>FileCopy</TypeName><Target></Target><TargetType>FILE</TargetType><Scope>Server</Scope><Status>New</Status><TaskParameters><WebTaskParameter><Name>Source Folder</Name><Value>/data/in</Value></WebTaskParameter></TaskParameters></WebTask>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ClarityOnPremServer
{
    public static class TaskService
    {
        private static readonly object _lock = new object();
        private static readonly string[] _unfinished = { "Claimed", "Queued", "InProgress", "Cancelling", "Skipped" };

        // The task server's registration: taskservers/<server>.<processor type>.xml, the call's arguments as sent.
        [SoapOperation("TaskService", "RegisterTaskServer")]
        internal static object Register(SoapRequest r)
        {
            var registration = new XElement("TaskServer", r.Body.Elements().Where(e => e.Name.LocalName != "token").Select(e => new XElement(e)));
            registration.Save(Path.Combine(Directory.CreateDirectory(r.Local("taskservers")).FullName, r.Arg("serverName") + "." + r.Arg("processorType") + ".xml"));
            return true;
        }

        [SoapOperation("TaskService", "LookupRegistration")]
        internal static object LookupRegistration(SoapRequest r)
        {
            return registration(r)?.Elements().FirstOrDefault(e => e.Name.LocalName == "plugins")?.Elements().ToList();
        }

        [SoapOperation("TaskService", "UpdateTaskServerStatus")]
        [SoapOperation("TaskService", "UpdateTaskServerVersion")]
        internal static object UpdateTaskServer(SoapRequest r)
        {
            foreach (var f in Directory.Exists(r.Local("taskservers")) ? Directory.GetFiles(r.Local("taskservers"), r.Arg("serverName") + ".*.xml") : new string[0])
            {
                var registration = XElement.Load(f);
                foreach (var name in new[] { "status", "clarityVersion", "updateVersion" }.Where(n => r.Arg(n) != null))
                    registration.SetElementValue(registration.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Name ?? name, r.Arg(name));
                registration.Save(f);
            }
            return null;
        }

        // The new, unclaimed tasks of the types that the task server registered (enabled; any type before it registers), by priority.
        [SoapOperation("TaskService", "RetrieveSuitableTasks")]
        internal static object Suitable(SoapRequest r)
        {
            var types = registration(r)?.Elements().FirstOrDefault(e => e.Name.LocalName == "plugins")?.Elements()
                .Where(p => value(p, "Disabled") != "true").Select(p => value(p, "Type")).ToList();
            return All(r).Where(t => value(t, "Status") == "New" && string.IsNullOrEmpty(value(t, "Processor")) && (types == null || types.Contains(value(t, "TypeName"))))
                .OrderBy(t => int.TryParse(value(t, "Priority"), out var p) ? p : 0).ThenBy(t => int.Parse(value(t, "Id"))).ToList();
        }

        // The unfinished tasks claimed by the task server's processor (by any of its processors when none is named).
        [SoapOperation("TaskService", "RetrieveMyTasks")]
        internal static object Mine(SoapRequest r)
        {
            var processor = r.Arg("serverName") + "\\" + r.Arg("processorType");
            return All(r).Where(t => _unfinished.Contains(value(t, "Status")) &&
                (string.IsNullOrEmpty(r.Arg("processorType")) ? (value(t, "Processor") ?? "").StartsWith(processor, StringComparison.OrdinalIgnoreCase)
                                                               : string.Equals(value(t, "Processor"), processor, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        // Claims the tasks that are still new and unclaimed for the task server's processor; answers the ids it got.
        [SoapOperation("TaskService", "ClaimTasks")]
        internal static object Claim(SoapRequest r)
        {
            var claimed = new List<int>();
            foreach (var id in r.ListArg("taskIds").Select(e => int.Parse(e.Value)))
            {
                Update(r, id, t =>
                {
                    if (value(t, "Status") != "New" || !string.IsNullOrEmpty(value(t, "Processor")))
                        return;
                    t.SetElementValue("Status", "Claimed");
                    t.SetElementValue("Processor", r.Arg("serverName") + "\\" + r.Arg("processorType"));
                    t.SetElementValue("TaskProcessId", r.Arg("processId"));
                    t.SetElementValue("LogFile", r.Arg("journalFile"));
                    claimed.Add(id);
                });
            }
            return claimed;
        }

        // The task as the task server sends it replaces the file, with the stored values that it doesn't carry (the claim's
        // Processor, TaskProcessId..., but for a task set back to New, whose claim goes); its state changes go into the task's log.
        [SoapOperation("TaskService", "UpdateTask")]
        internal static object UpdateTask(SoapRequest r)
        {
            var sent = r.ArgElement("task");
            var id = int.Parse(value(sent, "Id"));
            var before = Read(r, id);
            if (before == null)
                return false;
            var task = new XElement("WebTask", sent.Elements().Select(plain));
            if (value(task, "Status") != "New")
                task.Add(before.Elements().Where(e => task.Element(e.Name) == null));
            lock (_lock)
                save(task, file(r, id));
            if (value(before, "Status") != value(task, "Status"))
                Log(r, id, "Status " + value(task, "Status") + (value(task, "Status") == "Error" ? ": " + value(task, "ErrorMessage") : ""));
            return true;
        }

        [SoapOperation("TaskService", "GetTask")]
        internal static object GetTask(SoapRequest r) => Read(r, r.IntArg("taskId"));

        // tasks/<id>.postaction.xml: the task's post action (<WebTaskPostAction><TypeName/><Parameters><WebTaskParameter/>...), none when missing.
        [SoapOperation("TaskService", "GetTaskPostAction")]
        internal static object GetTaskPostAction(SoapRequest r)
        {
            var action = r.Local("tasks/" + r.IntArg("taskId") + ".postaction.xml");
            return File.Exists(action) ? XElement.Load(action) : null;
        }

        // The lines of disabledpostactions.txt.
        [SoapOperation("TaskService", "GetDisabledPostTaskActions")]
        internal static object GetDisabledPostTaskActions(SoapRequest r)
        {
            var file = r.Local("disabledpostactions.txt");
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList() : new List<string>();
        }

        [SoapOperation("TaskService", "SendTaskLogs")]
        internal static object SendTaskLogs(SoapRequest r)
        {
            foreach (var log in r.ListArg("logs"))
                Log(r, r.IntArg("taskId"), value(log, "LogEntry"));
            return null;
        }

        [SoapOperation("TaskService", "SendOutputFolderRoot")]
        internal static object SendOutputFolderRoot(SoapRequest r)
        {
            Log(r, r.IntArg("taskId"), "Output folder root: " + r.Arg("folderRoot"));
            return null;
        }

        // Empties the upload folder named, artifacts/<path> (backups/<path> for backups), before a task's new outputs go there.
        [SoapOperation("TaskService", "CleanUploadLocation")]
        internal static object CleanUploadLocation(SoapRequest r)
        {
            var folder = r.Local((r.Arg("destination") == "Backups" ? "backups/" : "artifacts/") + (r.Arg("path") ?? "").Replace('\\', '/').TrimStart('/'));
            foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0])
                File.Delete(file);
            foreach (var sub in Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
                Directory.Delete(sub, true);
            return null;
        }

        // A task server's alert: alerts/<new id>.xml, the WebTaskServerAlert as sent.
        [SoapOperation("TaskService", "SendTaskServerAlert")]
        internal static object SendTaskServerAlert(SoapRequest r)
        {
            new XElement("WebTaskServerAlert", r.ArgElement("alert").Elements().Select(plain))
                .Save(Path.Combine(Directory.CreateDirectory(r.Local("alerts")).FullName, Guid.NewGuid().ToString("N") + ".xml"));
            return null;
        }

        // papersizes.xml: the paper sizes that the server knows (<PaperSizes><WebPaperSize><Name/><Unit/><Width/><Height/></WebPaperSize>...), none when missing.
        [SoapOperation("TaskService", "GetAllPaperSizes")]
        internal static object GetAllPaperSizes(SoapRequest r)
        {
            var file = r.Local("papersizes.xml");
            return File.Exists(file) ? XElement.Load(file).Elements().ToList() : new List<XElement>();
        }

        // metadatamappings/<destination>.xml: the metadata mapping of a store as its sync provider names it (BIM360, Aconex,
        // Sharepoint, ProjectWise), an AttributeMapping whose maps a Project attribute keeps to one project; "" when none.
        [SoapOperation("TaskService", "GetMetadataMapping")]
        internal static object GetMetadataMapping(SoapRequest r)
        {
            var file = r.Local("metadatamappings/" + r.Arg("destination") + ".xml");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>Every task file, as the task servers get it (<see cref="Read"/>).</summary>
        public static IEnumerable<XElement> All(SoapRequest r)
        {
            var folder = r.Local("tasks");
            if (!Directory.Exists(folder))
                return Enumerable.Empty<XElement>();
            return Directory.GetFiles(folder, "*.xml").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var id) ? Read(r, id) : null).Where(t => t != null).ToList();
        }

        /// <summary>
        /// The task of tasks/&lt;id&gt;.xml (null when none): its Id that of its file name, its Server the host name the caller
        /// reached this server at when it names none, with its parameters (none when it has none).
        /// </summary>
        public static XElement Read(SoapRequest r, int id)
        {
            XElement task;
            lock (_lock)
                task = File.Exists(file(r, id)) ? XElement.Load(file(r, id)) : null;
            if (task == null)
                return null;
            task.SetElementValue("Id", id);
            if (string.IsNullOrEmpty(value(task, "Server")))
                task.SetElementValue("Server", r.Host);
            if (task.Element("TaskParameters") == null)
                task.Add(new XElement("TaskParameters"));
            return task;
        }

        /// <summary>Changes the task's file in place (nothing when there is no such task).</summary>
        public static void Update(SoapRequest r, int id, Action<XElement> change)
        {
            lock (_lock)
            {
                if (!File.Exists(file(r, id)))
                    return;
                var task = XElement.Load(file(r, id));
                change(task);
                save(task, file(r, id));
            }
        }

        /// <summary>Appends a line to tasks/&lt;id&gt;.log.</summary>
        public static void Log(SoapRequest r, int id, string line)
        {
            lock (_lock)
                File.AppendAllText(r.Local("tasks/" + id + ".log"), DateTime.UtcNow.ToString("u") + "\t" + line + Environment.NewLine);
        }

        /// <summary>The text of a child element named name (in any namespace), null when none.</summary>
        public static string value(XElement e, string name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value;

        private static XElement registration(SoapRequest r)
        {
            var f = r.Local("taskservers/" + r.Arg("serverName") + "." + r.Arg("processorType") + ".xml");
            return File.Exists(f) ? XElement.Load(f) : null;
        }

        // whole, for whoever reads the file meanwhile
        private static void save(XElement task, string file)
        {
            task.Save(file + ".new");
            File.Replace(file + ".new", file, null);
        }

        private static string file(SoapRequest r, int id) => r.Local("tasks/" + id + ".xml");

        // An element as sent, without its namespace (as a user writes the task files).
        private static XElement plain(XElement e)
        {
            return new XElement(e.Name.LocalName, e.Attributes().Where(a => !a.IsNamespaceDeclaration), e.Nodes().Select(n => n is XElement c ? plain(c) : n));
        }
    }
}
