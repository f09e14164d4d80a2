// Stand-in for the BIM 360/ACC document store: its cloud models' commands (publish, publish job), an item's tip
// version, and the copy of an item's version into a folder.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// A cloud model is an .rvt item. Its publish makes what was last saved to it the version others see: the store
    /// records, in .published.json at its root, the SHA-1 of each item as it was published; the publish job of an item
    /// is complete while the item is as published, and has not run (no job) otherwise.
    /// </summary>
    public partial class Bim360Store
    {
        private const string Published = ".published.json";

        /// <summary>Answers the routes of cloud models; false when the request is none of them.</summary>
        private bool handleModels(StoreRequest request, string[] s)
        {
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
