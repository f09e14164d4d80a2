// Stand-in for the BIM 360/ACC document store: its cloud models' commands (publish, publish job), an item's tip
// version, the copy of an item's version into a folder, and the cloud models that the modeller opens and saves.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// A cloud model is an .rvt item. Its publish makes what was last saved to it the version others see: the store
    /// records, in .published.json at its root, the SHA-1 of each item as it was published; the publish job of an item
    /// is complete while the item is as published, and has not run (no job) otherwise. An .rvt item is a cloud model when
    /// its model file says so (cloud="true" on its root); its version then names the GUIDs that the modeller opens it by,
    /// its project's and its own (<see cref="StoreRequest.GuidOf"/> of their paths).
    /// </summary>
    public partial class Bim360Store
    {
        private const string Published = ".published.json";

        /// <summary>Answers the routes of cloud models; false when the request is none of them.</summary>
        private bool handleModels(StoreRequest request, string[] s)
        {
            if (s[0] == "cloudmodels")
            {
                handleCloudModels(request, s);
                return true;
            }
            if (request.Method == "POST" && matches(s, "data/v1/projects/*/commands"))
            {
                var body = request.JsonBody;
                var type = (string)body.SelectToken("data.attributes.extension.type") ?? "";
                var itemId = (string)body.SelectToken("data.relationships.resources.data[0].id") ?? "";
                var file = localItem(request, itemId);
                if (!File.Exists(file) || !file.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                    request.Json(404, new { errors = new[] { new { detail = "No cloud model " + itemId } } });
                else if (type.EndsWith(":C4RModelGetPublishJob"))
                    request.Json(200, new JObject { ["data"] = publishedSha1(request, file) == StoreRequest.Sha1(file) ? command(type, "complete") : null });
                else if (type.EndsWith(":C4RModelPublish") || type.EndsWith(":C4RPublishWithoutLinks"))
                {
                    var records = File.Exists(request.Local(Published)) ? JObject.Parse(File.ReadAllText(request.Local(Published))) : new JObject();
                    records[request.Relative(file)] = StoreRequest.Sha1(file);
                    File.WriteAllText(request.Local(Published), records.ToString());
                    request.Json(200, new JObject { ["data"] = command(type, "committed") });
                }
                else
                    request.Json(400, new { errors = new[] { new { detail = "Unknown command " + type } } });
                return true;
            }
            if (request.Method == "GET" && matches(s, "data/v1/projects/*/items/*/tip") && File.Exists(localItem(request, s[5])))
            {
                request.Json(200, new JObject { ["data"] = version(request, localItem(request, s[5])) });
                return true;
            }
            if (request.Method == "POST" && matches(s, "data/v1/projects/*/items") && request.Query("copyFrom") != null)
            {
                var from = localItem(request, request.Query("copyFrom"));
                var folder = localItem(request, (string)request.JsonBody.SelectToken("data.relationships.parent.data.id") ?? "");
                if (!File.Exists(from) || !Directory.Exists(folder))
                    request.Json(404, new { errors = new[] { new { detail = "No such version or folder" } } });
                else
                {
                    var copy = Path.Combine(folder, Path.GetFileName(from));
                    File.Copy(from, copy, true);
                    request.Json(201, new JObject { ["data"] = item(request, copy), ["included"] = new JArray(version(request, copy)) });
                }
                return true;
            }
            return false;
        }

        /// <summary>The modeller's cloud-model service (the routes of the modeller stand-in, stubs/RevitAPI's CloudPath.Models.cs):
        /// cloudmodels/v1/projects/&lt;project GUID&gt;/models/&lt;model GUID&gt; (GET: the model; PUT: the model saved over it) and
        /// PUT cloudmodels/v1/accounts/&lt;hub GUID&gt;/projects/&lt;project GUID&gt;/folders/&lt;folder id&gt;/models/&lt;name&gt; (a new
        /// cloud model in a folder of the project); the reply's headers name the model's item, GUID and name.</summary>
        private static void handleCloudModels(StoreRequest request, string[] s)
        {
            if (matches(s, "cloudmodels/v1/projects/*/models/*"))
            {
                var file = Directory.GetFiles(local(request, s[3]), "*.rvt", SearchOption.AllDirectories)
                    .FirstOrDefault(f => isCloudModel(f) && StoreRequest.GuidOf(request.Relative(f)) == s[5].ToLowerInvariant());
                if (file == null)
                    request.Json(404, new { errors = new[] { new { detail = "No cloud model " + s[5] + " in project " + s[3] } } });
                else if (request.Method == "PUT")
                {
                    File.WriteAllBytes(file, request.Body);
                    modelHeaders(request, file);
                    request.Json(200, new JObject { ["data"] = item(request, file) });
                }
                else if (request.Method == "GET")
                {
                    modelHeaders(request, file);
                    request.Bytes(200, File.ReadAllBytes(file));
                }
            }
            else if (request.Method == "PUT" && matches(s, "cloudmodels/v1/accounts/*/projects/*/folders/*/models/*"))
            {
                var project = pathOf(request, s[5]);
                var folder = pathOf(request, s[7]);
                if (project.Split('/').Length != 2 || StoreRequest.GuidOf(project.Split('/')[0]) != s[3].ToLowerInvariant()
                    || !folder.StartsWith(project + "/") || !Directory.Exists(request.Local(folder)))
                    request.Json(404, new { errors = new[] { new { detail = $"No folder {s[7]} in project {s[5]} of account {s[3]}" } } });
                else
                {
                    var file = Path.Combine(request.Local(folder), s[9]);
                    File.WriteAllBytes(file, request.Body);
                    modelHeaders(request, file);
                    request.Json(201, new JObject { ["data"] = item(request, file) });
                }
            }
        }

        private static void modelHeaders(StoreRequest request, string file)
        {
            request.ReplyHeader("X-Model-Urn", ItemUrn + StoreRequest.IdOf(request.Relative(file)));
            request.ReplyHeader("X-Model-Guid", StoreRequest.GuidOf(request.Relative(file)));
            request.ReplyHeader("X-Model-Name", Uri.EscapeDataString(Path.GetFileName(file)));
        }

        /// <summary>A cloud model's version names its project's GUID and its own; any other version is a file's.</summary>
        private static JObject versionExtension(StoreRequest request, string file)
        {
            if (!isCloudModel(file))
                return extension("versions:autodesk.bim360:File");
            var path = request.Relative(file);
            var cloud = extension("versions:autodesk.bim360:C4RModel");
            cloud["data"] = new JObject { ["projectGuid"] = StoreRequest.GuidOf(string.Join("/", path.Split('/').Take(2))), ["modelGuid"] = StoreRequest.GuidOf(path) };
            return cloud;
        }

        /// <summary>An .rvt file whose model file says it is a cloud model.</summary>
        private static bool isCloudModel(string file)
        {
            if (!file.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                using (var reader = XmlReader.Create(file))
                    return reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "Model" && string.Equals(reader.GetAttribute("cloud"), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is XmlException || e is IOException)
            {
                return false;
            }
        }

        /// <summary>The local file or folder of an item, version or folder id (its hex path after the last '.', '/' or ':' of its prefix).</summary>
        private static string localItem(StoreRequest request, string id)
        {
            id = (id ?? "").Split('?')[0];
            return request.Local(StoreRequest.PathOf(id.Substring(id.LastIndexOfAny(new[] { '.', '/', ':' }) + 1)));
        }

        private static string publishedSha1(StoreRequest request, string file)
        {
            var records = request.Local(Published);
            return File.Exists(records) ? (string)JObject.Parse(File.ReadAllText(records))[request.Relative(file)] : null;
        }

        private static JObject command(string type, string status) => new JObject
        {
            ["type"] = "commands",
            ["id"] = Guid.NewGuid().ToString(),
            ["attributes"] = new JObject { ["status"] = status, ["extension"] = extension(type) }
        };
    }
}
