// Stand-in for Microsoft Graph's drives (OneDrive, SharePoint libraries): each folder of <data>/graph is a drive, "me" the user's.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    public sealed partial class GraphStore : IStore
    {
        private const string MyDrive = "me";

        public string Name => "graph";

        public void Handle(StoreRequest request)
        {
            var route = request.Route;
            if (route.StartsWith("uploads/", StringComparison.Ordinal) && request.Method == "PUT")
            {
                uploadChunk(request, StoreRequest.PathOf(route.Substring("uploads/".Length)));
                return;
            }
            if (!route.StartsWith("v1.0/", StringComparison.Ordinal))
                return;
            route = route.Substring("v1.0/".Length);
            if (route.StartsWith("sites/", StringComparison.Ordinal)) // a drive's list (GraphStore.Lists.cs)
            {
                handleList(request, route.Split('/'));
                return;
            }
            string path, rest;
            if (route.StartsWith("shares/", StringComparison.Ordinal))
            {
                path = sharedPath(route.Split('/')[1]);
                rest = "";
            }
            else
            {
                if (!split(route, out path, out rest))
                    return;
                if (rest.StartsWith(":", StringComparison.Ordinal)) // a path below the item: ":/a/b" or ":/a/b:/children"
                {
                    var end = rest.IndexOf(':', 1);
                    path = (path + "/" + (end < 0 ? rest.Substring(1) : rest.Substring(1, end - 1)).Trim('/')).TrimEnd('/');
                    rest = end < 0 ? "" : rest.Substring(end + 1);
                }
                rest = rest.Trim('/');
            }

            var local = request.Local(path);
            var exists = File.Exists(local) || Directory.Exists(local);
            var parentExists = Directory.Exists(Path.GetDirectoryName(local));
            var withIds = (request.Query("expand") ?? "").Contains("sharepointIds");
            if (request.Method == "GET" && rest == "" && exists)
            {
                var reply = item(request, path, withIds);
                if ((request.Query("$expand") ?? "").Contains("children"))
                    reply["children"] = children(request, path);
                request.Json(200, reply);
            }
            else if (request.Method == "GET" && rest == "children" && Directory.Exists(local))
                request.Json(200, new JObject { ["value"] = children(request, path) });
            else if (request.Method == "GET" && rest == "content" && File.Exists(local))
                request.Bytes(200, File.ReadAllBytes(local));
            else if (request.Method == "PUT" && rest == "content" && parentExists)
            {
                File.WriteAllBytes(local, request.Body);
                request.Json(exists ? 200 : 201, item(request, path, false));
            }
            else if (request.Method == "POST" && rest == "children" && Directory.Exists(local))
            {
                var folder = path + "/" + (string)request.JsonBody["name"];
                if (File.Exists(request.Local(folder)) || Directory.Exists(request.Local(folder)))
                    request.Json(409, new { error = new { code = "nameAlreadyExists", message = "An item with this name already exists: " + folder } });
                else
                {
                    Directory.CreateDirectory(request.Local(folder));
                    request.Json(201, item(request, folder, false));
                }
            }
            else if (request.Method == "POST" && rest == "createUploadSession" && parentExists)
                request.Json(200, new JObject
                {
                    ["uploadUrl"] = $"http://{request.Header("Host")}/{Name}/uploads/{StoreRequest.IdOf(path)}",
                    ["expirationDateTime"] = DateTime.UtcNow.AddDays(1).ToString("o"),
                    ["nextExpectedRanges"] = new JArray("0-")
                });
            else if (request.Method == "DELETE" && rest == "" && exists)
            {
                // Removes the item, and for a folder everything below it, at once, where Graph
                // moves a deleted item to the recycle bin.
                if (Directory.Exists(local))
                    Directory.Delete(local, true);
                else
                    File.Delete(local);
                request.Bytes(204, new byte[0]);
            }
            else
                request.Json(404, new { error = new { code = "itemNotFound", message = "The resource could not be found: " + path } });
        }

        /// <summary>"me/drive/...", "drive/..." or "drives/{id}/..." then "root..." or "items/{id}...": the item's store path and what follows it.</summary>
        private static bool split(string route, out string path, out string rest)
        {
            path = rest = null;
            string drive;
            if (route.StartsWith("me/drive/", StringComparison.Ordinal) || route.StartsWith("drive/", StringComparison.Ordinal))
            {
                drive = MyDrive;
                rest = route.Substring(route.IndexOf("drive/", StringComparison.Ordinal) + "drive/".Length);
            }
            else if (route.StartsWith("drives/", StringComparison.Ordinal) && route.IndexOf('/', 7) > 0)
            {
                drive = route.Substring(7, route.IndexOf('/', 7) - 7);
                rest = route.Substring(route.IndexOf('/', 7) + 1);
            }
            else
                return false;

            if (rest.StartsWith("root", StringComparison.Ordinal))
            {
                path = drive;
                rest = rest.Substring(4);
                return true;
            }
            if (!rest.StartsWith("items/", StringComparison.Ordinal))
                return false;
            rest = rest.Substring(6);
            var end = rest.IndexOfAny(new[] { '/', ':' });
            path = StoreRequest.PathOf(end < 0 ? rest : rest.Substring(0, end));
            rest = end < 0 ? "" : rest.Substring(end);
            return true;
        }

        /// <summary>The store path of a sharing link ("u!" + unpadded base64url of the URL): the path of its URL, drive first.</summary>
        private static string sharedPath(string shareId)
        {
            // The link's address is used directly as a store path, with no sharing permission
            // looked up, unlike Graph, which resolves the link to the item it shares.
            var base64 = shareId.Substring(2).Replace('_', '/').Replace('-', '+');
            var url = new Uri(Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='))));
            return Uri.UnescapeDataString(url.AbsolutePath).Trim('/');
        }

        private JArray children(StoreRequest request, string path)
        {
            var local = request.Local(path);
            // Answers every child in one reply, without the @odata.nextLink paging Graph uses for
            // long child lists.
            return new JArray(Directory.GetFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal)
                .Select(e => item(request, path + "/" + Path.GetFileName(e), false)));
        }

        /// <summary>A driveItem: ids are made from the store path; the web address is https://store.sharepoint.com/{drive}/{path}.</summary>
        private static JObject item(StoreRequest request, string path, bool withSharepointIds)
        {
            var local = request.Local(path);
            var parts = path.Split('/');
            var drive = parts[0];
            var parent = string.Join("/", parts.Take(parts.Length - 1));
            var reply = new JObject
            {
                ["id"] = StoreRequest.IdOf(path),
                ["name"] = parts.Length == 1 ? "root" : parts.Last(),
                ["webUrl"] = "https://store.sharepoint.com/" + string.Join("/", parts.Select(Uri.EscapeDataString)),
                ["lastModifiedDateTime"] = (Directory.Exists(local) ? Directory.GetLastWriteTimeUtc(local) : File.GetLastWriteTimeUtc(local)).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["parentReference"] = parts.Length == 1
                    ? new JObject { ["driveId"] = drive }
                    : new JObject { ["driveId"] = drive, ["id"] = StoreRequest.IdOf(parent), ["path"] = $"/drives/{drive}/root:" + parent.Substring(drive.Length) }
            };
            if (Directory.Exists(local))
                reply["folder"] = new JObject { ["childCount"] = Directory.GetFileSystemEntries(local).Length };
            else
            {
                reply["size"] = new FileInfo(local).Length;
                // Every drive gets an upper-case sha1Hash here, whereas Graph gives SharePoint and
                // OneDrive for Business items a quickXorHash instead.
                reply["file"] = new JObject { ["hashes"] = new JObject { ["sha1Hash"] = StoreRequest.Sha1(local).ToUpperInvariant() } };
            }
            if (withSharepointIds)
                reply["sharepointIds"] = new JObject { ["siteId"] = drive, ["webId"] = drive, ["listId"] = drive, ["listItemId"] = StoreRequest.IdOf(path) };
            return reply;
        }

        /// <summary>One chunk of an upload session ("Content-Range: bytes first-last/total"); the last one answers the new item.</summary>
        private void uploadChunk(StoreRequest request, string path)
        {
            var range = request.Header("Content-Range").Substring("bytes ".Length).Split('-', '/').Select(long.Parse).ToArray();
            var local = request.Local(path);
            // Each chunk goes straight into the target file, so an unfinished upload leaves a
            // partial file in place; Graph shows the new item only once its last byte arrives.
            using (var file = new FileStream(local, range[0] == 0 ? FileMode.Create : FileMode.OpenOrCreate))
            {
                file.Position = range[0];
                file.Write(request.Body, 0, request.Body.Length);
            }
            // The closing chunk always answers 201, where Graph answers 200 when the upload
            // replaced an existing file.
            if (range[1] + 1 < range[2])
                request.Json(202, new JObject { ["nextExpectedRanges"] = new JArray($"{range[1] + 1}-") });
            else
                request.Json(201, item(request, path, false));
        }
    }
}
