// Stand-in for Microsoft Graph's SharePoint lists: a drive is a document library, its list's columns and its items' field values.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// A drive's list has the drive's name as its id (as its items' sharepointIds give it) and is kept in &lt;drive&gt;.list.json
    /// beside the drive's folder: "columns", the list's column definitions as Graph gives them (name, displayName, readOnly,
    /// hidden, required; id, when missing, made from the name), and "items", each item's field values by its path below the
    /// drive's folder, e.g. { "columns": [ { "name": "DocNo", "displayName": "Document Number" } ], "items": { "Tower/a.pdf": { "DocNo": "A-101" } } }.
    /// A drive without that file has a list without columns.
    /// </summary>
    public sealed partial class GraphStore
    {
        private static readonly object _lists = new object();

        /// <summary>sites/{site}/lists/{list}/columns, sites/{site}/lists/{list}/items and PATCH sites/{site}/lists/{list}/items/{id}/fields.</summary>
        private static void handleList(StoreRequest request, string[] s)
        {
            var drive = s.Length > 4 && s[2] == "lists" ? s[3] : "";
            var path = s.Length == 7 ? StoreRequest.PathOf(s[5]) : "";
            lock (_lists)
            {
                var list = File.Exists(listFile(request, drive)) ? JObject.Parse(File.ReadAllText(listFile(request, drive))) : new JObject();
                var columns = (list["columns"] as JArray ?? new JArray()).Cast<JObject>().Select(c => new JObject(c) { ["id"] = c["id"] ?? StoreRequest.GuidOf((string)c["name"]) }).ToList();
                if (drive.Length == 0 || !Directory.Exists(request.Local(drive)))
                    request.Json(404, new { error = new { code = "itemNotFound", message = "No such list: " + drive } });
                else if (request.Method == "GET" && s.Length == 5 && s[4] == "columns")
                    request.Json(200, new JObject { ["value"] = new JArray(columns) });
                else if (request.Method == "GET" && s.Length == 5 && s[4] == "items")
                    request.Json(200, new JObject
                    {
                        ["value"] = new JArray(Directory.GetFileSystemEntries(request.Local(drive), "*", SearchOption.AllDirectories).OrderBy(e => e, StringComparer.Ordinal)
                            .Select(e => listItem(request, list, request.Relative(e), (request.Query("expand") ?? "").Contains("sharepointIds"))))
                    });
                else if (request.Method == "PATCH" && s.Length == 7 && s[4] == "items" && s[6] == "fields" && path.StartsWith(drive + "/") && File.Exists(request.Local(path)))
                {
                    var sent = request.JsonBody;
                    var refused = sent.Properties().Select(p => p.Name).Where(n => !columns.Any(c => (string)c["name"] == n && (bool?)c["readOnly"] != true)).ToList();
                    if (refused.Count > 0)
                        request.Json(400, new { error = new { code = "invalidRequest", message = "Field(s) not recognized or read-only: " + string.Join(", ", refused) } });
                    else
                    {
                        var items = (JObject)(list["items"] ?? (list["items"] = new JObject()));
                        var fields = (JObject)(items[path.Substring(drive.Length + 1)] ?? (items[path.Substring(drive.Length + 1)] = new JObject()));
                        fields.Merge(sent);
                        File.WriteAllText(listFile(request, drive), list.ToString());
                        request.Json(200, listItem(request, list, path, false)["fields"]);
                    }
                }
                else
                    request.Json(404, new { error = new { code = "itemNotFound", message = "The resource could not be found: " + string.Join("/", s) } });
            }
        }

        /// <summary>A listItem: the driveItem's id and webUrl, its content type (Document or Folder) and its fields (its name as FileLeafRef, then the values kept).</summary>
        private static JObject listItem(StoreRequest request, JObject list, string path, bool withSharepointIds)
        {
            var reply = item(request, path, withSharepointIds);
            var fields = new JObject { ["FileLeafRef"] = reply["name"] };
            fields.Merge(list["items"]?[path.Substring(path.IndexOf('/') + 1)] as JObject ?? new JObject());
            reply["contentType"] = new JObject { ["name"] = Directory.Exists(request.Local(path)) ? "Folder" : "Document" };
            reply["fields"] = fields;
            return reply;
        }

        private static string listFile(StoreRequest request, string drive) => request.Local(drive) + ".list.json";
    }
}
