// Stand-in for the central server's cloud service: task server registrations, taskservers/<externalId>.json.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ClarityCloudServer
{
    public static class TaskServerRoutes
    {
        private static readonly string[] _serverTypes = { "Windows", "Revit" };
        private static readonly string[] _categories = { "Collaboration", "Custom", "Data", "Management", "PrintExport", "Synchronization", "ModelHealthMetrics" };
        private static readonly string[] _platforms = { "Cloud", "Hybrid", "Revit", "Windows" };
        private static readonly string[] _extensions = { "Dst", "Dwg", "Empty", "Rvt" };

        // Every registration.
        [CloudRoute("GET", "TaskServer")]
        internal static void List(CloudRequest r)
        {
            var folder = r.Local("taskservers");
            var all = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Select(f => JObject.Parse(File.ReadAllText(f))) : Enumerable.Empty<JObject>();
            r.Json(200, all.Select(listed));
        }

        [CloudRoute("GET", "TaskServer/{externalId}")]
        internal static void One(CloudRequest r)
        {
            r.Json(200, new[] { listed(JObject.Parse(File.ReadAllText(r.Local("taskservers/" + r.Arg("externalId") + ".json")))) });
        }

        [CloudRoute("POST", "TaskServer")]
        internal static void Add(CloudRequest r)
        {
            r.Json(200, save(r, Guid.NewGuid().ToString()));
        }

        [CloudRoute("PUT", "TaskServer/{externalId}")]
        internal static void Change(CloudRequest r)
        {
            r.Json(200, save(r, r.Arg("externalId")));
        }

        // The registration as sent (its server type the enum's number), with its id and its server type by name.
        private static JObject save(CloudRequest r, string externalId)
        {
            var registration = r.JsonBody;
            registration["externalId"] = externalId;
            registration["serverType"] = _serverTypes[(int)registration["serverType"]];
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(r.Local("taskservers")).FullName, externalId + ".json"), registration.ToString());
            return registration;
        }

        // A registration as the cloud lists it: as registered, with its task definitions under TaskServerData.
        private static JObject listed(JObject registration)
        {
            var definitions = (CloudRequest.Get(registration, "TaskDefinitions") as JArray ?? new JArray()).OfType<JObject>().Select(d => new JObject
            {
                ["TaskType"] = CloudRequest.Get(d, "taskType"),
                ["TaskDisplayName"] = CloudRequest.Get(d, "taskDisplayName"),
                ["ConfigHeader"] = CloudRequest.Get(d, "configHeader"),
                ["Category"] = pick(CloudRequest.Get(d, "category"), _categories, "Custom"),
                ["Platforms"] = pick(CloudRequest.Get(d, "platforms"), _platforms, "Windows"),
                ["Extensions"] = pick(CloudRequest.Get(d, "extensions"), _extensions, "Empty"),
            });
            var result = (JObject)registration.DeepClone();
            result["TaskServerData"] = new JObject { ["TaskDefinitions"] = new JArray(definitions) };
            return result;
        }

        // The first of the values (one, or a list; e.g. "HYBRID") that names one of the names, spelled as the name.
        private static string pick(JToken values, string[] names, string none)
        {
            var given = values == null ? new string[0] : values.Type == JTokenType.Array ? values.Values<string>().ToArray() : new[] { (string)values };
            return given.Select(v => names.FirstOrDefault(n => string.Equals(n, v?.Trim(), StringComparison.OrdinalIgnoreCase))).FirstOrDefault(n => n != null) ?? none;
        }
    }
}
