// Stand-in for the Google Drive API (v3, and v2's modified-date patch): <data>/google is My Drive ("root"), folders are folders.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// Serves Drive v3 calls from the store folder, with "root" as the top and every other id made
    /// from the path; item() builds each file resource.
    /// </summary>
    public sealed class GoogleStore : IStore
    {
        private const string FolderType = "application/vnd.google-apps.folder";

        public string Name => "google";

        private static string idOf(string path) => path == "" ? "root" : StoreRequest.IdOf(path);

        private static string pathOf(string id) => id == "root" ? "" : StoreRequest.PathOf(id);

        public void Handle(StoreRequest request)
        {
            var parts = request.Route.Split('/');
            if (request.Route == "drive/v3/files" && request.Method == "GET")
                list(request);
            else if (request.Route == "drive/v3/files" && request.Method == "POST")
                create(request);
            else if (parts.Length == 4 && parts[0] == "drive" && parts[2] == "files")
                file(request, pathOf(parts[3]));
            else if (parts.Length == 5 && parts[0] == "upload" && parts[3] == "files")
                upload(request, pathOf(parts[4]));
        }

        /// <summary>files?q=parents='{id}' and trashed=false [and mimeType='...']: the folder's children (one page).</summary>
        private static void list(StoreRequest request)
        {
            var q = request.Query("q") ?? "";
            // Only the parents and mimeType terms of q are read; Drive also applies terms such as
            // name and trashed.
            var parent = pathOf(Regex.Match(q, "parents\\s*=\\s*'([^']*)'").Groups[1].Value);
            var type = Regex.Match(q, "mimeType\\s*=\\s*'([^']*)'");
            if (!Directory.Exists(request.Local(parent)))
            {
                request.Json(404, new { error = new { code = 404, message = "File not found: " + idOf(parent) } });
                return;
            }
            var files = Directory.GetFileSystemEntries(request.Local(parent)).OrderBy(e => e, StringComparer.Ordinal)
                .Select(e => item(request, (parent + "/" + Path.GetFileName(e)).TrimStart('/'), true))
                .Where(f => !type.Success || (string)f["mimeType"] == type.Groups[1].Value);
            request.Json(200, new JObject { ["kind"] = "drive#fileList", ["incompleteSearch"] = false, ["files"] = new JArray(files) });
        }

        /// <summary>POST files {name, parents, mimeType}: a folder, or an empty file whose content is uploaded next.</summary>
        private static void create(StoreRequest request)
        {
            var body = request.JsonBody;
            var parent = pathOf((string)body["parents"]?.First ?? "root");
            // Drive allows two files with one name in a folder; here a second create reuses the
            // path and empties an existing file.
            var path = (parent + "/" + (string)body["name"]).TrimStart('/');
            if (!Directory.Exists(request.Local(parent)))
                request.Json(404, new { error = new { code = 404, message = "File not found: " + idOf(parent) } });
            else
            {
                if ((string)body["mimeType"] == FolderType)
                    Directory.CreateDirectory(request.Local(path));
                else
                    File.WriteAllBytes(request.Local(path), new byte[0]);
                request.Json(200, item(request, path, false));
            }
        }

        /// <summary>files/{id}: metadata (GET), content (GET alt=media), delete (DELETE), modified date (v2 PATCH).</summary>
        private static void file(StoreRequest request, string path)
        {
            var local = request.Local(path);
            if (!File.Exists(local) && !Directory.Exists(local))
                request.Json(404, new { error = new { code = 404, message = "File not found: " + idOf(path) } });
            else if (request.Method == "GET" && request.Query("alt") == "media")
                request.Bytes(200, File.ReadAllBytes(local));
            else if (request.Method == "GET")
                request.Json(200, item(request, path, false));
            else if (request.Method == "DELETE")
            {
                if (Directory.Exists(local))
                    Directory.Delete(local, true);
                else
                    File.Delete(local);
                request.Bytes(204, new byte[0]);
            }
            else if (request.Method == "PATCH")
            {
                // Drive v2 changes modifiedDate only when setModifiedDate=true is given; this stub
                // sets it regardless.
                var modified = (DateTime)request.JsonBody["modifiedDate"];
                File.SetLastWriteTimeUtc(local, modified.ToUniversalTime());
                request.Json(200, item(request, path, false));
            }
        }

        /// <summary>upload/drive/v3/files/{id}: the content in one PATCH (uploadType=media), or a resumable session
        /// (PATCH answers its Location, relative to the API's address; PUTs with Content-Range send the chunks).</summary>
        private static void upload(StoreRequest request, string path)
        {
            var local = request.Local(path);
            if (!File.Exists(local))
                request.Json(404, new { error = new { code = 404, message = "File not found: " + idOf(path) } });
            else if (request.Method == "PATCH" && request.Query("uploadType") == "resumable")
            {
                request.ReplyHeader("Location", $"http://{request.Header("Host")}/upload/drive/v3/files/{idOf(path)}?uploadType=resumable&upload_id={idOf(path)}");
                request.Bytes(200, new byte[0]);
            }
            else if (request.Method == "PATCH")
            {
                File.WriteAllBytes(local, request.Body);
                request.Json(200, item(request, path, false));
            }
            else if (request.Method == "PUT")
            {
                var range = request.Header("Content-Range").Substring("bytes ".Length).Split('-', '/').Select(long.Parse).ToArray();
                using (var stream = new FileStream(local, range[0] == 0 ? FileMode.Create : FileMode.Open))
                {
                    stream.Position = range[0];
                    stream.Write(request.Body, 0, request.Body.Length);
                }
                if (range[1] + 1 < range[2])
                {
                    request.ReplyHeader("Range", $"bytes=0-{range[1]}");
                    request.Bytes(308, new byte[0]);
                }
                else
                    request.Json(200, item(request, path, false));
            }
        }

        /// <summary>A file resource; a listing also gives a file's size (a string, as Drive sends it) and SHA-1.</summary>
        private static JObject item(StoreRequest request, string path, bool listed)
        {
            var local = request.Local(path);
            var folder = Directory.Exists(local);
            var reply = new JObject
            {
                ["kind"] = "drive#file",
                ["id"] = idOf(path),
                ["name"] = path == "" ? "My Drive" : Path.GetFileName(local),
                ["mimeType"] = folder ? FolderType : "application/octet-stream",
                ["modifiedTime"] = (folder ? Directory.GetLastWriteTimeUtc(local) : File.GetLastWriteTimeUtc(local)).ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            if (path != "")
                reply["parents"] = new JArray(idOf(path.Contains("/") ? path.Substring(0, path.LastIndexOf('/')) : ""));
            if (listed && !folder)
            {
                reply["size"] = new FileInfo(local).Length.ToString();
                reply["sha1Checksum"] = StoreRequest.Sha1(local);
            }
            return reply;
        }
    }
}
