// Stand-in for the central server's on-premise services: its REST address, /CentralServerWebServices/REST/: the
// artifact uploads (artifacts/<location> or backups/<location>), the system alerts (alerts/<id>.json) and the
// projects' security manifests, plug-in settings and models' worksets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ClarityOnPremServer
{
    public static class RestRoutes
    {
        private static readonly object _lock = new object();

        // A file in one request: the body, to the location that the EncodedLocation header gives (base64 of its UTF-8 path).
        [RestRoute("POST", "CentralServerWebServices/REST/Artifact")]
        internal static void Upload(RestRequest r)
        {
            var file = destination(r);
            var bytes = content(r);
            File.WriteAllBytes(file, bytes);
            r.Json(200, new { Location = location(r), Length = bytes.Length });
        }

        // A chunked upload's session.
        [RestRoute("POST", "CentralServerWebServices/REST/Artifact/start")]
        internal static void Start(RestRequest r)
        {
            r.Json(200, new { SessionId = Guid.NewGuid().ToString() });
        }

        // One chunk of a file: written at the offset that its ContentRange header gives ("bytes first-last/total").
        [RestRoute("POST", "CentralServerWebServices/REST/Artifact/resumable")]
        internal static void Chunk(RestRequest r)
        {
            var range = r.Header("ContentRange").Replace("bytes", "").Trim().Split('-', '/');
            var file = destination(r);
            var bytes = content(r);
            lock (_lock)
                using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    stream.Position = long.Parse(range[0]);
                    stream.Write(bytes, 0, bytes.Length);
                }
            r.Json(200, new { Location = location(r), Received = new FileInfo(file).Length, Total = long.Parse(range[2]) });
        }

        // An alert raised: alerts/<new id>.json, as sent.
        [RestRoute("POST", "CentralServerWebServices/REST/SystemAlert")]
        internal static void AddAlert(RestRequest r)
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(r.Local("alerts")).FullName, Guid.NewGuid().ToString("N") + ".json"), r.JsonBody.ToString());
            r.Json(200, true);
        }

        // Clears the alerts of the category, type and context sent, their names in any case (their files go to alerts/cleared,
        // with who cleared them).
        [RestRoute("POST", "CentralServerWebServices/REST/SystemAlert/Clear")]
        internal static void ClearAlerts(RestRequest r)
        {
            var cleared = r.JsonBody;
            var folder = r.Local("alerts");
            var count = 0;
            foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : new string[0])
            {
                var alert = JObject.Parse(File.ReadAllText(file));
                if (!new[] { "CategoryId", "TypeId", "Context" }.All(k => JToken.DeepEquals(alert.GetValue(k, StringComparison.OrdinalIgnoreCase), cleared.GetValue(k, StringComparison.OrdinalIgnoreCase))))
                    continue;
                alert["ClearedBy"] = cleared.GetValue("ClearedBy", StringComparison.OrdinalIgnoreCase);
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "cleared")).FullName, Path.GetFileName(file)), alert.ToString());
                File.Delete(file);
                count++;
            }
            r.Json(200, count);
        }

        // projects/<id>/securitymanifest.json: the security rules of the project's tasks; null when it has none.
        [RestRoute("GET", "CentralServerWebServices/REST/SecurityManifest")]
        internal static void SecurityManifest(RestRequest r)
        {
            var file = r.Local("projects/" + r.Query("projectId") + "/securitymanifest.json");
            r.Json(200, File.Exists(file) ? File.ReadAllText(file) : "null");
        }

        // projects/<id>/worksets/<model name>.json: a model's worksets ([{ "Id": "1", "Name": ... }], as the cloud stand-in keeps them); none when it is missing.
        [RestRoute("GET", "CentralServerWebServices/REST/Workset")]
        internal static void Worksets(RestRequest r)
        {
            var file = r.Local("projects/" + r.Query("projectExternalId") + "/worksets/" + r.Query("modelName") + ".json");
            r.Json(200, File.Exists(file) ? File.ReadAllText(file) : "[]");
        }

        // projects/<id>/settings/<projectType>.txt: the project's settings of a source plug-in (e.g. PROJECTWISE), as the server
        // keeps them (a password encrypted); none when it has none.
        [RestRoute("GET", "CentralServerWebServices/REST/ProjectPluginSettings")]
        internal static void ProjectPluginSettings(RestRequest r)
        {
            r.Json(200, AdminService.Settings(r.Local("projects/" + r.Query("projectId") + "/settings/" + r.Query("projectType") + ".txt")));
        }

        // The file's bytes: the body, or, when the client sends a form (the bytes beside other parameters, under a content
        // type that names no boundary: the body's first line names it), its part "requestBody".
        private static byte[] content(RestRequest r)
        {
            var firstLine = Encoding.ASCII.GetString(r.Body, 0, Math.Min(r.Body.Length, 200)).Split('\r', '\n')[0];
            if (!firstLine.StartsWith("--") || firstLine.Length < 3)
                return r.Body;
            var body = new ByteArrayContent(r.Body);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=\"" + firstLine.Substring(2) + "\"");
            var part = body.ReadAsMultipartAsync().Result.Contents.First(p => p.Headers.ContentDisposition?.Name?.Trim('"') == "requestBody");
            return part.ReadAsByteArrayAsync().Result;
        }

        private static string location(RestRequest r) => Encoding.UTF8.GetString(Convert.FromBase64String(r.Header("EncodedLocation")));

        private static string destination(RestRequest r)
        {
            var root = r.Header("FileUploadDestination") == "Backups" ? "backups" : "artifacts";
            var file = r.Local(root + "/" + location(r).Replace('\\', '/').TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }
    }
}
