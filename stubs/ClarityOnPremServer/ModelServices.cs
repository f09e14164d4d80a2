// Stand-in for the central server's on-premise services: the corporate content index (ContentService.asmx), the
// change requests on the projects' models (ChangeRequests.asmx), the models' metrics, performance, exports and priorities and the projects'
// model lists (TaskService.asmx) and the modeller's warnings that the server rates (HealthServices.asmx).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ClarityOnPremServer
{
    public static class ModelServices
    {
        private static readonly object _lock = new object();

        // content.xml: the indexed families of the content library (<Contents><Content><Filename/><CategoryId/><DocumentVersion/></Content>...), none when missing.
        [SoapOperation("ContentService", "GetAllCorpContent")]
        internal static object GetAllCorpContent(SoapRequest r)
        {
            return elements(r.Local("content.xml"));
        }

        // A re-index asked for: noted in content.log.
        [SoapOperation("ContentService", "ReIndexContent")]
        internal static object ReIndexContent(SoapRequest r)
        {
            append(r.Local("content.log"), "ReIndexContent");
            return true;
        }

        // changerequests.xml: the change requests (<ChangeRequests><ChangeRequest><Id/><UniqueId/><ProjectId/><ModelId/>...<Status/></ChangeRequest>...);
        // the active ones of a project's model are those of its ProjectId and ModelId that are neither Committed nor Rejected.
        [SoapOperation("ChangeRequests", "GetActiveChangeRequests")]
        internal static object GetActiveChangeRequests(SoapRequest r)
        {
            var file = changeRequests(r);
            if (!File.Exists(file))
                return new List<XElement>();
            return XElement.Load(file).Elements().Where(c => TaskService.value(c, "ProjectId") == r.Arg("projectId") && TaskService.value(c, "ModelId") == r.Arg("modelId") &&
                !new[] { "COMMITTED", "REJECTED" }.Contains((TaskService.value(c, "Status") ?? "").ToUpperInvariant())).ToList();
        }

        // Sets the status (and the comment) of the change requests named by their Id or UniqueId.
        [SoapOperation("ChangeRequests", "UpdateChangeRequest")]
        internal static object UpdateChangeRequest(SoapRequest r)
        {
            var file = changeRequests(r);
            var ids = r.ListArg("changeRequestIds").Select(e => e.Value).ToList();
            lock (_lock)
            {
                var all = File.Exists(file) ? XElement.Load(file) : new XElement("ChangeRequests");
                var changed = all.Elements().Where(c => ids.Contains(TaskService.value(c, "Id")) || ids.Contains(TaskService.value(c, "UniqueId"))).ToList();
                foreach (var c in changed)
                {
                    c.SetElementValue("Status", r.Arg("status"));
                    c.SetElementValue("Comment", r.Arg("comment"));
                }
                all.Save(file);
                return changed.Count == ids.Count;
            }
        }

        // Each call's metrics: metrics/<application>.log, a line per metric (date, model, user, version, project, name, value).
        [SoapOperation("TaskService", "SendModelMetrics")]
        internal static object SendModelMetrics(SoapRequest r)
        {
            foreach (var metric in r.ListArg("metrics"))
                append(r.Local("metrics/" + r.Arg("application") + ".log"), string.Join("\t", r.Arg("date"), r.Arg("modelId"), r.Arg("user"), r.Arg("version"),
                    r.Arg("clarityProjectId"), TaskService.value(metric, "Name"), TaskService.value(metric, "Value")));
            return true;
        }

        // A model's classification: metrics/classifications.log.
        [SoapOperation("TaskService", "SendModelClassification")]
        internal static object SendModelClassification(SoapRequest r)
        {
            append(r.Local("metrics/classifications.log"), r.Arg("modelId") + "\t" + r.Arg("classification"));
            return true;
        }

        // Each model's performance reported (its open time, the memory it took): metrics/performance.log, a line per report (start, model,
        // user, release, project, metric, accelerator, value, file size).
        [SoapOperation("TaskService", "SendModelPerformance")]
        internal static object SendModelPerformance(SoapRequest r)
        {
            append(r.Local("metrics/performance.log"), string.Join("\t", r.Arg("start"), r.Arg("modelId"), r.Arg("user"), r.Arg("revitVersion"),
                r.Arg("clarityProjectId"), r.Arg("metric"), r.Arg("accelerator"), r.Arg("value"), r.Arg("fileSize")));
            return null;
        }

        // A model's export (its path, date, ids, project's name) and its priority: projects/<id>/models.log.
        [SoapOperation("TaskService", "UpdateModelExport")]
        internal static object UpdateModelExport(SoapRequest r)
        {
            append(r.Local("projects/" + r.Arg("projectId") + "/models.log"), string.Join("\t", "Export", r.Arg("fullPath"), r.Arg("exportedDate"), r.Arg("modelId"),
                r.Arg("modelExternalId"), r.Arg("projectName")));
            return null;
        }

        [SoapOperation("TaskService", "UpdateModelPriority")]
        internal static object UpdateModelPriority(SoapRequest r)
        {
            append(r.Local("projects/" + r.Arg("projectId") + "/models.log"), string.Join("\t", "Priority", r.Arg("path"), r.Arg("priority")));
            return null;
        }

        // projects/<id>/models.json: the project's models (a JSON list of model targets, as the cloud stand-in keeps them); none when it is missing.
        [SoapOperation("TaskService", "GetProjectModels")]
        internal static object GetProjectModels(SoapRequest r)
        {
            var file = models(r);
            return File.Exists(file) ? File.ReadAllText(file) : "[]";
        }

        // A model moved to the cloud: the models whose ExternalId ends in the old id get the new one (and the new Guid when one is sent).
        [SoapOperation("TaskService", "UpdateProjectModels")]
        internal static object UpdateProjectModels(SoapRequest r)
        {
            var oldUrn = r.Arg("oldUrn") ?? "";
            return changeModels(r, models =>
            {
                var moved = models.OfType<JObject>().Where(m => oldUrn.Length > 0 && ((string)m["ExternalId"] ?? "").Split('?')[0].Split(':').Last() == oldUrn).ToList();
                foreach (var m in moved)
                {
                    m["ExternalId"] = ((string)m["ExternalId"]).Replace(oldUrn, r.Arg("newUrn"));
                    if (!string.IsNullOrEmpty(r.Arg("newGuid")))
                        m["Guid"] = r.Arg("newGuid");
                }
                return moved.Count > 0;
            });
        }

        // Sets "ViewerURN" of the model named by the target (its name or file name); a model not listed is added.
        [SoapOperation("TaskService", "UpdateModelViewerURN")]
        internal static object UpdateModelViewerURN(SoapRequest r)
        {
            var target = r.Arg("target") ?? "";
            return changeModels(r, models =>
            {
                var model = models.OfType<JObject>().FirstOrDefault(m => string.Equals(Path.GetFileName((string)m["Name"] ?? ""), Path.GetFileName(target), StringComparison.OrdinalIgnoreCase));
                if (model == null)
                    models.Add(model = new JObject { ["Name"] = target });
                model["ViewerURN"] = r.Arg("objectId");
                return null;
            });
        }

        // revitwarnings.xml: the modeller's warnings that the server rates (<RevitWarnings><RevitWarning><Guid/><Name/><Description/><Type/>
        // <RevitSeverity/><ClaritySeverity/><Encountered/></RevitWarning>...), none when missing.
        [SoapOperation("HealthServices", "GetRevitWarnings")]
        internal static object GetRevitWarnings(SoapRequest r)
        {
            return elements(r.Local("revitwarnings.xml"));
        }

        // Adds to the Encountered of the warning of the Guid sent (none when the server doesn't rate it).
        [SoapOperation("HealthServices", "RevitWarningEncountered")]
        internal static object RevitWarningEncountered(SoapRequest r)
        {
            var file = r.Local("revitwarnings.xml");
            lock (_lock)
            {
                var all = File.Exists(file) ? XElement.Load(file) : new XElement("RevitWarnings");
                foreach (var w in all.Elements().Where(w => TaskService.value(w, "Guid") == TaskService.value(r.ArgElement("warning"), "Guid")))
                    w.SetElementValue("Encountered", (int.TryParse(TaskService.value(w, "Encountered"), out var n) ? n : 0) + r.IntArg("addEncountered"));
                all.Save(file);
            }
            return null;
        }

        private static string models(SoapRequest r) => r.Local("projects/" + r.Arg("projectId") + "/models.json");

        // Changes the project's model list in place and saves it; answers what the change gives.
        private static object changeModels(SoapRequest r, Func<JArray, object> change)
        {
            var file = models(r);
            lock (_lock)
            {
                var list = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
                var result = change(list);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, list.ToString());
                return result;
            }
        }

        private static string changeRequests(SoapRequest r) => r.Local("changerequests.xml");

        // The elements of a list file, none when it is missing.
        private static List<XElement> elements(string file) => File.Exists(file) ? XElement.Load(file).Elements().ToList() : new List<XElement>();

        private static void append(string file, string line)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, DateTime.UtcNow.ToString("u") + "\t" + line + Environment.NewLine);
            }
        }
    }
}
