// Stand-in for the BIM 360/ACC document store: new folders, uploads (storage objects, their signed upload, items and versions) and deletions.
using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// A storage object is named after the store path that it is made for (its folder's and its name); what is sent to its
    /// signed upload address waits here until an item (a new file) or a version (of the item's file) takes it. A version of
    /// the "Deleted" kind deletes the item's file.
    /// </summary>
    public partial class Bim360Store
    {
        private readonly ConcurrentDictionary<string, byte[]> _objects = new ConcurrentDictionary<string, byte[]>();

        private void handleUploads(StoreRequest request, string[] s)
        {
            var body = request.Method == "POST" ? request.JsonBody : null;
            var data = body?["data"];
            if (request.Method == "GET" && matches(s, "oss/v2/buckets/*/objects/*/signeds3upload"))
                request.Json(200, new JObject { ["uploadKey"] = s[5], ["urls"] = new JArray(baseUrl(request) + "oss/v2/uploads/" + s[5]) });
            else if (request.Method == "PUT" && matches(s, "oss/v2/uploads/*"))
            {
                _objects[s[3]] = request.Body;
                request.Json(200, new JObject());
            }
            else if (request.Method == "POST" && matches(s, "oss/v2/buckets/*/objects/*/signeds3upload") && _objects.ContainsKey(s[5]))
                request.Json(200, new JObject { ["bucketKey"] = s[3], ["objectKey"] = s[5], ["objectId"] = StorageUrn + s[5] });
            else if (request.Method == "POST" && matches(s, "data/v1/projects/*/folders") && Directory.Exists(local(request, (string)data["relationships"]["parent"]["data"]["id"])))
            {
                var folder = Path.Combine(local(request, (string)data["relationships"]["parent"]["data"]["id"]), (string)data["attributes"]["name"]);
                Directory.CreateDirectory(folder);
                request.Json(201, new JObject { ["data"] = Bim360Store.folder(request, folder) });
            }
            else if (request.Method == "POST" && matches(s, "data/v1/projects/*/storage") && Directory.Exists(local(request, (string)data["relationships"]["target"]["data"]["id"])))
            {
                var file = Path.Combine(local(request, (string)data["relationships"]["target"]["data"]["id"]), (string)data["attributes"]["name"]);
                request.Json(201, new JObject { ["data"] = new JObject { ["type"] = "objects", ["id"] = StorageUrn + StoreRequest.IdOf(request.Relative(file)) } });
            }
            else if (request.Method == "POST" && matches(s, "data/v1/projects/*/items"))
            {
                var storage = (string)body["included"][0]["relationships"]["storage"]["data"]["id"];
                var file = request.Local(pathOf(request, storage));
                if (take(storage, file))
                    request.Json(201, new JObject { ["data"] = item(request, file), ["included"] = new JArray(version(request, file)) });
            }
            else if (request.Method == "POST" && matches(s, "data/v1/projects/*/versions") && File.Exists(local(request, (string)data["relationships"]["item"]["data"]["id"])))
            {
                var file = local(request, (string)data["relationships"]["item"]["data"]["id"]);
                if (((string)data["attributes"]?["extension"]?["type"] ?? "").EndsWith(":Deleted"))
                {
                    var deleted = version(request, file);
                    File.Delete(file);
                    request.Json(201, new JObject { ["data"] = deleted });
                }
                else if (take((string)data["relationships"]["storage"]["data"]["id"], file))
                    request.Json(201, new JObject { ["data"] = version(request, file) });
            }
        }

        /// <summary>Writes what was uploaded to the storage object into the file; false when nothing was.</summary>
        private bool take(string storage, string file)
        {
            if (!_objects.TryRemove(storage.Substring(storage.LastIndexOf('/') + 1), out var content) || !Directory.Exists(Path.GetDirectoryName(file)))
                return false;
            File.WriteAllBytes(file, content);
            return true;
        }
    }
}
