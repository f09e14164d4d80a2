// Stand-in for Box's content API (api.box.com/2.0 and upload.box.com/api/2.0): the account's folders and files are those of <data>/box.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// Serves Box folder and file calls from the store folder, with the root as "0" and every other
    /// id made from the item's path, so each handler works on paths. Routes with an api/ prefix
    /// count as uploads. A download answers 302 toward the dl/ route on the same Host, and an
    /// unmatched route gets no reply.
    /// </summary>
    public sealed class BoxStore : IStore
    {
        public string Name => "box";

        public void Handle(StoreRequest request)
        {
            var parts = request.Route.Split('/');
            var upload = parts[0] == "api";
            if (upload)
                parts = parts.Skip(1).ToArray();
            if (parts[0] == "dl" && parts.Length == 2 && request.Method == "GET")
            {
                var file = request.Local(pathOf(parts[1]));
                if (File.Exists(file))
                    request.Bytes(200, File.ReadAllBytes(file));
                return;
            }
            if (parts[0] != "2.0" || parts.Length < 2)
                return;

            if (parts[1] == "search" && request.Method == "GET")
                search(request);
            else if (parts[1] == "folders" && parts.Length == 2 && request.Method == "POST")
                createFolder(request);
            else if (parts[1] == "folders" && parts.Length == 4 && parts[3] == "items" && request.Method == "GET")
                items(request, pathOf(parts[2]));
            else if (parts[1] == "folders" && parts.Length == 3 && request.Method == "DELETE")
            {
                var folder = request.Local(pathOf(parts[2]));
                if (!Directory.Exists(folder))
                    notFound(request);
                else
                {
                    // Without recursive=true, Box refuses a non-empty folder with an error reply;
                    // here Directory.Delete throws for it instead.
                    Directory.Delete(folder, request.Query("recursive") == "true");
                    request.Bytes(204, new byte[0]);
                }
            }
            else if (parts[1] == "files" && parts.Length == 3 && parts[2] == "content" && upload && request.Method == "POST")
                uploadNew(request);
            else if (parts[1] == "files" && parts.Length == 4 && parts[3] == "content" && upload && request.Method == "POST")
                uploadVersion(request, pathOf(parts[2]));
            else if (parts[1] == "files" && parts.Length == 4 && parts[3] == "content" && request.Method == "GET")
            {
                // Box answers a download with a redirect to the file's download address.
                if (!File.Exists(request.Local(pathOf(parts[2]))))
                    notFound(request);
                else
                {
                    request.ReplyHeader("Location", $"http://{request.Header("Host")}/{Name}/dl/{parts[2]}");
                    request.Bytes(302, new byte[0]);
                }
            }
            else if (parts[1] == "files" && parts.Length == 3 && request.Method == "DELETE")
            {
                var file = request.Local(pathOf(parts[2]));
                if (!File.Exists(file))
                    notFound(request);
                else
                {
                    File.Delete(file);
                    request.Bytes(204, new byte[0]);
                }
            }
        }

        // The items of a folder, folders first, by name; "marker" is the index to go on from.
        private void items(StoreRequest request, string path)
        {
            var folder = request.Local(path);
            if (!Directory.Exists(folder))
            {
                notFound(request);
                return;
            }
            var all = Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal)
                .Concat(Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal)).ToList();
            // marker is read as a plain index into the folders-then-files list, and offset is not
            // read. For example, 250 items with marker 100 give entries 100 to 199 and next_marker
            // 200.
            int.TryParse(request.Query("marker"), out var start);
            var limit = int.TryParse(request.Query("limit"), out var l) ? l : 100;
            var page = all.Skip(start).Take(limit).Select(p => item(request, request.Relative(p), false)).ToList();
            request.Json(200, new { total_count = all.Count, entries = page, limit, next_marker = start + limit < all.Count ? (start + limit).ToString() : null });
        }

        // Folders whose name is the query (any case), below the ancestor folder when one is given, nearest first.
        private void search(StoreRequest request)
        {
            var ancestor = request.Query("ancestor_folder_ids");
            var under = request.Local(string.IsNullOrEmpty(ancestor) ? "" : pathOf(ancestor));
            var query = request.Query("query") ?? "";
            // Box matches the query against more than names; this stub returns only folders whose
            // whole name equals it, and nothing for type=file.
            var found = request.Query("type") == "file" || !Directory.Exists(under) ? new List<Dictionary<string, object>>() : Directory.GetDirectories(under, "*", SearchOption.AllDirectories)
                .Where(d => string.Equals(Path.GetFileName(d), query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.Count(c => c == Path.DirectorySeparatorChar)).ThenBy(d => d, StringComparer.Ordinal)
                .Select(d => item(request, request.Relative(d), true)).ToList();
            // limit 30 and offset 0 are fixed here; the request's own limit and offset are not
            // read.
            request.Json(200, new { total_count = found.Count, entries = found, limit = 30, offset = 0 });
        }

        private void createFolder(StoreRequest request)
        {
            var body = request.JsonBody;
            var parent = pathOf((string)body["parent"]?["id"]);
            if (!Directory.Exists(request.Local(parent)))
            {
                notFound(request);
                return;
            }
            var path = join(parent, (string)body["name"]);
            if (Directory.Exists(request.Local(path)) || File.Exists(request.Local(path)))
            {
                request.Json(409, conflict(new[] { item(request, path, false) }));
                return;
            }
            Directory.CreateDirectory(request.Local(path));
            request.Json(201, item(request, path, true));
        }

        private void uploadNew(StoreRequest request)
        {
            var content = request.FormFile();
            var parent = pathOf(request.FormField("parent_id"));
            if (content == null || !Directory.Exists(request.Local(parent)))
            {
                request.Json(content == null ? 400 : 404, new { type = "error", status = content == null ? 400 : 404, code = content == null ? "bad_request" : "not_found" });
                return;
            }
            var path = join(parent, request.FormField("name") ?? content.Item1);
            if (File.Exists(request.Local(path)) || Directory.Exists(request.Local(path)))
            {
                request.Json(409, conflict(item(request, path, false)));
                return;
            }
            write(request, path, content.Item2);
        }

        private void uploadVersion(StoreRequest request, string path)
        {
            var content = request.FormFile();
            if (!File.Exists(request.Local(path)) || content == null)
                notFound(request);
            else
                write(request, path, content.Item2);
        }

        // Writes the content, dated by content_modified_at when given, and answers the file in a one-entry list.
        private void write(StoreRequest request, string path, byte[] content)
        {
            var local = request.Local(path);
            File.WriteAllBytes(local, content);
            if (DateTimeOffset.TryParse(request.FormField("content_modified_at"), out var modified))
                File.SetLastWriteTimeUtc(local, modified.UtcDateTime);
            request.Json(201, new { total_count = 1, entries = new[] { item(request, path, true) } });
        }

        private Dictionary<string, object> item(StoreRequest request, string path, bool withPathCollection)
        {
            var local = request.Local(path);
            var isFile = File.Exists(local);
            var modified = isFile ? File.GetLastWriteTimeUtc(local) : Directory.GetLastWriteTimeUtc(local);
            var item = new Dictionary<string, object>
            {
                ["type"] = isFile ? "file" : "folder",
                ["id"] = idOf(path),
                // the version: the seconds of the last change, so a newer content has a higher one
                ["etag"] = ((long)(modified - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(),
                ["name"] = path == "" ? "All Files" : Path.GetFileName(local),
                ["size"] = isFile ? new FileInfo(local).Length : 0L,
                ["modified_at"] = modified.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            };
            if (isFile)
            {
                item["sha1"] = StoreRequest.Sha1(local);
                item["content_modified_at"] = item["modified_at"];
            }
            if (withPathCollection)
            {
                var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var ancestors = Enumerable.Range(0, segments.Length)
                    .Select(i => string.Join("/", segments.Take(i)))
                    .Select(a => new { type = "folder", id = idOf(a), name = a == "" ? "All Files" : a.Split('/').Last() }).ToList();
                item["path_collection"] = new { total_count = ancestors.Count, entries = ancestors };
            }
            return item;
        }

        private static object conflict(object conflicts) =>
            new { type = "error", status = 409, code = "item_name_in_use", message = "Item with the same name already exists", context_info = new { conflicts } };

        private static void notFound(StoreRequest request) => request.Json(404, new { type = "error", status = 404, code = "not_found" });

        private static string join(string parent, string name) => parent == "" ? name : parent + "/" + name;

        // The root folder is "0"; every other item's id is made from its path.
        private static string idOf(string path) => path == "" ? "0" : StoreRequest.IdOf(path);

        private static string pathOf(string id) => id == "0" ? "" : StoreRequest.PathOf(id);
    }
}
