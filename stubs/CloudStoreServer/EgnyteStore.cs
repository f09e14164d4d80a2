// Stand-in for Egnyte's public file-system API (pubapi/v1): the domain's folders and files are those of <data>/egnyte.
using System;
using System.IO;
using System.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// Serves Egnyte fs and fs-content calls on paths under the store folder, and fs/ids/folder
    /// calls by an id made from the path. GETs return listings, metadata or bytes; POSTs write
    /// uploads or create folders; DELETE removes a file or a whole folder.
    /// </summary>
    public sealed class EgnyteStore : IStore
    {
        public string Name => "egnyte";

        public void Handle(StoreRequest request)
        {
            var route = request.Route;
            if (route.StartsWith("pubapi/v1/fs/ids/folder/", StringComparison.Ordinal))
            {
                var rest = route.Substring("pubapi/v1/fs/ids/folder/".Length).Split('/');
                var path = StoreRequest.PathOf(rest[0]);
                if (!Directory.Exists(request.Local(path)))
                    request.Json(404, new { errorMessage = "Folder not found" });
                else if (rest.Length > 1 && rest[1] == "stats")
                    request.Json(200, new { filesCount = Directory.GetFiles(request.Local(path)).Length, foldersCount = Directory.GetDirectories(request.Local(path)).Length });
                else if (request.Method == "GET")
                    request.Json(200, folder(request, path));
                return;
            }
            var content = route == "pubapi/v1/fs-content" || route.StartsWith("pubapi/v1/fs-content/", StringComparison.Ordinal);
            if (!content && !(route == "pubapi/v1/fs" || route.StartsWith("pubapi/v1/fs/", StringComparison.Ordinal)))
                return;
            var relative = route.Substring(content ? "pubapi/v1/fs-content".Length : "pubapi/v1/fs".Length).Trim('/');
            var local = request.Local(relative);

            if (request.Method == "GET" && content)
            {
                if (File.Exists(local))
                    request.Bytes(200, File.ReadAllBytes(local));
            }
            else if (request.Method == "GET")
            {
                if (Directory.Exists(local))
                    request.Json(200, folder(request, relative));
                else if (File.Exists(local))
                    request.Json(200, file(request, relative));
                else
                    request.Json(404, new { errorMessage = "Path not found: /" + relative });
            }
            else if (request.Method == "POST" && content)
            {
                var upload = request.FormFile();
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllBytes(local, upload != null ? upload.Item2 : request.Body);
                if (DateTime.TryParse(request.Header("Last-Modified"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var modified))
                    File.SetLastWriteTimeUtc(local, modified);
                // entry_id and group_id are the same path-based id here, and num_versions is fixed
                // at 1. Egnyte keeps each upload as a version with its own entry_id.
                request.Json(200, new { entry_id = StoreRequest.IdOf(relative), group_id = StoreRequest.IdOf(relative) });
            }
            else if (request.Method == "POST" && (string)request.JsonBody["action"] == "add_folder")
            {
                Directory.CreateDirectory(local);
                request.Json(201, new { path = "/" + relative, folder_id = StoreRequest.IdOf(relative) });
            }
            else if (request.Method == "DELETE" && relative.Length > 0)
            {
                if (Directory.Exists(local))
                    Directory.Delete(local, true);
                else if (File.Exists(local))
                    File.Delete(local);
                else
                {
                    request.Json(404, new { errorMessage = "Path not found: /" + relative });
                    return;
                }
                request.Json(200, new { });
            }
        }

        private static object folder(StoreRequest request, string relative)
        {
            var local = request.Local(relative);
            return new
            {
                is_folder = true,
                name = relative.Length == 0 ? "/" : Path.GetFileName(local),
                path = "/" + relative,
                folder_id = StoreRequest.IdOf(relative),
                parent_id = relative.Length == 0 ? null : StoreRequest.IdOf(parentOf(relative)),
                lastModified = new DateTimeOffset(Directory.GetLastWriteTimeUtc(local)).ToUnixTimeMilliseconds(),
                folders = Directory.GetDirectories(local).OrderBy(d => d, StringComparer.Ordinal).Select(d => request.Relative(d)).Select(d => new
                {
                    is_folder = true,
                    name = Path.GetFileName(d),
                    path = "/" + d,
                    folder_id = StoreRequest.IdOf(d),
                    parent_id = StoreRequest.IdOf(relative),
                    lastModified = new DateTimeOffset(Directory.GetLastWriteTimeUtc(request.Local(d))).ToUnixTimeMilliseconds(),
                }),
                files = Directory.GetFiles(local).OrderBy(f => f, StringComparer.Ordinal).Select(f => file(request, request.Relative(f))),
            };
        }

        private static object file(StoreRequest request, string relative)
        {
            var info = new FileInfo(request.Local(relative));
            return new
            {
                is_folder = false,
                name = info.Name,
                path = "/" + relative,
                entry_id = StoreRequest.IdOf(relative),
                group_id = StoreRequest.IdOf(relative),
                parent_id = StoreRequest.IdOf(parentOf(relative)),
                size = info.Length,
                num_versions = 1,
                last_modified = info.LastWriteTimeUtc.ToString("R"),
            };
        }

        private static string parentOf(string relative) => relative.Contains('/') ? relative.Substring(0, relative.LastIndexOf('/')) : "";
    }
}
