// Stand-in for BIMTrack's REST API (v3: hubs, projects, models and revisions, sheets, issues, users, file downloads): <data>/bimtrack/<hub>/<project>/.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// Answers GET requests from the store folder on disk and gives no reply to any other method or
    /// unmatched route. A files/ route returns a file's bytes. v3/hubs lists hub folders by folder
    /// name, while projects, models, sheets and revisions below a hub are found by the number that
    /// number() makes from each folder's relative path. Revisions are subfolders with integer
    /// names, sorted numerically. Each file entry from file() carries a Url back to this server's
    /// files route under the request's Host, and an expiry an hour ahead. Issues come from JSON
    /// files, and a viewpoint's image becomes a file entry when that file lies beside them.
    /// </summary>
    public sealed class BimTrackStore : IStore
    {
        public string Name => "bimtrack";

        public void Handle(StoreRequest request)
        {
            var parts = request.Route.Split('/');
            if (parts[0] == "files" && parts.Length > 1 && request.Method == "GET")
            {
                var local = request.Local(string.Join("/", parts.Skip(1)));
                if (File.Exists(local))
                    request.Bytes(200, File.ReadAllBytes(local));
                return;
            }
            if (parts.Length < 2 || parts[0] != "v3" || parts[1] != "hubs" || request.Method != "GET")
                return;
            if (parts.Length == 2)
            {
                request.Json(200, Directory.GetDirectories(request.StoreFolder).OrderBy(d => d, StringComparer.Ordinal)
                    .Select(d => new { Id = Path.GetFileName(d), Name = Path.GetFileName(d), CreationDate = Directory.GetCreationTimeUtc(d) }));
                return;
            }
            var hub = request.Local(parts[2]);
            if (parts.Length == 4 && parts[3] == "projects" && Directory.Exists(hub))
            {
                request.Json(200, Directory.GetDirectories(hub).OrderBy(d => d, StringComparer.Ordinal).Select(d => project(request, d)));
                return;
            }
            var found = parts.Length > 4 && parts[3] == "projects" ? child(request, hub, parts[4]) : null;
            if (found == null)
                return;
            var route = string.Join("/", parts.Skip(5));
            if (route == "")
                request.Json(200, project(request, found));
            else if (route == "users")
                request.Json(200, File.Exists(Path.Combine(found, "users.json")) ? File.ReadAllText(Path.Combine(found, "users.json")) : "[]");
            else if (route == "issues")
                request.Json(200, issues(request, Path.Combine(found, "issues")));
            else if (route == "models")
                request.Json(200, children(Path.Combine(found, "models")).Select(m => model(request, m)));
            else if (route == "sheets")
                request.Json(200, children(Path.Combine(found, "sheets")).Select(s => sheet(request, s)));
            else if (parts.Length == 7 && parts[5] == "sheets" && child(request, Path.Combine(found, "sheets"), parts[6]) is string s)
                request.Json(200, sheet(request, s));
            else if (parts.Length >= 8 && parts[5] == "models" && parts[7] == "revisions" && child(request, Path.Combine(found, "models"), parts[6]) is string m)
            {
                if (parts.Length == 8)
                    request.Json(200, revisions(m).Select(r => revision(request, r)));
                else if (parts.Length == 9 && child(request, m, parts[8]) is string r)
                    request.Json(200, revision(request, r));
            }
        }

        /// <summary>A stable number for a store path (BIMTrack's ids are numbers).</summary>
        private static int number(StoreRequest request, string local) => (int)(StoreRequest.NumberOf(request.Relative(local)) & int.MaxValue);

        private static string[] children(string folder) =>
            Directory.Exists(folder) ? Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal).ToArray() : new string[0];

        /// <summary>The subfolder whose number is id.</summary>
        private static string child(StoreRequest request, string folder, string id) =>
            children(folder).FirstOrDefault(d => number(request, d).ToString() == id);

        /// <summary>A model's revisions: its subfolders named by their revision numbers.</summary>
        private static string[] revisions(string model) =>
            children(model).Where(r => int.TryParse(Path.GetFileName(r), out _)).OrderBy(r => int.Parse(Path.GetFileName(r))).ToArray();

        private static JObject file(StoreRequest request, string local)
        {
            if (local == null)
                return null;
            var info = new FileInfo(local);
            var url = $"http://{request.Header("Host")}/bimtrack/files/" + string.Join("/", request.Relative(local).Split('/').Select(Uri.EscapeDataString));
            return JObject.FromObject(new { Id = number(request, local), Name = info.Name, Size = info.Length, Date = info.LastWriteTimeUtc, Url = url, UrlExpiration = DateTime.UtcNow.AddHours(1) });
        }

        /// <summary>A project; its image is a file "image.*" in its folder.</summary>
        private static object project(StoreRequest request, string folder) => new
        {
            Id = number(request, folder), Name = Path.GetFileName(folder), CreationDate = Directory.GetCreationTimeUtc(folder),
            Image = file(request, Directory.GetFiles(folder, "image.*").FirstOrDefault())
        };

        private static object model(StoreRequest request, string folder) => new
        {
            Id = number(request, folder), Name = Path.GetFileName(folder), LastModificationDate = Directory.GetLastWriteTimeUtc(folder),
            CurrentRevisionNumber = revisions(folder).Select(r => int.Parse(Path.GetFileName(r))).DefaultIfEmpty(0).Max()
        };

        /// <summary>A model revision's folder: its .ifc file, its .wexbim file, and any other file as its properties.</summary>
        private static object revision(StoreRequest request, string folder)
        {
            var files = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            Func<string, bool> ifc = f => f.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase), wexbim = f => f.EndsWith(".wexbim", StringComparison.OrdinalIgnoreCase);
            return new
            {
                Id = number(request, folder), Number = int.Parse(Path.GetFileName(folder)), Name = Path.GetFileName(Path.GetDirectoryName(folder)),
                IfcFile = file(request, files.FirstOrDefault(ifc)), WexBimFile = file(request, files.FirstOrDefault(wexbim)),
                PropertiesFile = file(request, files.FirstOrDefault(f => !ifc(f) && !wexbim(f)))
            };
        }

        /// <summary>A sheet: its revisions are its subfolders named by number, each holding the sheet's file.</summary>
        private static object sheet(StoreRequest request, string folder) => new
        {
            Id = number(request, folder), Name = Path.GetFileName(folder), UniqueId = number(request, folder).ToString(),
            Revisions = revisions(folder).Select(r => new
            {
                Id = number(request, r), Number = int.Parse(Path.GetFileName(r)), CreationDate = Directory.GetCreationTimeUtc(r),
                FileInfo = file(request, Directory.GetFiles(r).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault())
            })
        };

        /// <summary>The issues: one JSON file each; a viewpoint's image is the file of its image's name beside them.</summary>
        private static JArray issues(StoreRequest request, string folder)
        {
            var all = new JArray();
            foreach (var json in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>())
            {
                var issue = JObject.Parse(File.ReadAllText(json));
                foreach (var viewpoint in (issue["Viewpoints"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var image = (string)viewpoint["Image"]?["Name"];
                    if (image != null && File.Exists(Path.Combine(folder, image)))
                        viewpoint["Image"] = file(request, Path.Combine(folder, image));
                }
                all.Add(issue);
            }
            return all;
        }
    }
}
