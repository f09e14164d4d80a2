// Stand-in for the BIM 360/ACC document store (hubs, projects, folders, items, storage objects) and its data-extraction API.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// The store's folder holds the hubs (accounts), in each its projects, in each project its top folders with their
    /// subfolders and files: &lt;hub&gt;/&lt;project&gt;/&lt;top folder&gt;/.../&lt;file&gt;, each file's version the seconds of its last change. Every id is
    /// made from a store path, behind the prefix of its kind: a hub's and a project's is "b." and a GUID
    /// (<see cref="StoreRequest.GuidOf"/>), as the store gives them; the others' the hex of the path (<see cref="StoreRequest.IdOf"/>).
    /// </summary>
    public partial class Bim360Store : IStore
    {
        private const string FolderUrn = "urn:adsk.wipprod:fs.folder:co.";
        private const string ItemUrn = "urn:adsk.wipprod:dm.lineage:";
        private const string VersionUrn = "urn:adsk.wipprod:fs.file:vf.";
        private const string StorageUrn = "urn:adsk.objects:os.object:wip.dm.prod/";

        public string Name => "bim360";

        public void Handle(StoreRequest request)
        {
            var s = request.Route.Split('/');
            try
            {
                if (request.Route.StartsWith("data-connector/v1/accounts/"))
                    handleDataConnector(request, s);
                else if (request.Route.StartsWith("bim360/docs/v1/projects/")) // document attributes (Bim360Store.Attributes.cs)
                    handleAttributes(request, s);
                else if (handleModels(request, s)) // cloud models (Bim360Store.Models.cs)
                {
                }
                else if (request.Method != "GET" || request.Route.EndsWith("/signeds3upload"))
                    handleUploads(request, s);
                else
                    handleDocuments(request, s);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                // an id that names no path of the store: not found
            }
        }

        private void handleDocuments(StoreRequest request, string[] s)
        {
            if (matches(s, "project/v1/hubs"))
                request.Json(200, page(Directory.GetDirectories(request.StoreFolder).OrderBy(d => d, StringComparer.Ordinal).Select(d => hub(request, d))));
            else if (matches(s, "project/v1/hubs/*/projects") && Directory.Exists(local(request, s[3])))
                request.Json(200, page(subfolders(local(request, s[3])).Select(d => project(request, d))));
            else if (matches(s, "project/v1/hubs/*/projects/*") && Directory.Exists(local(request, s[5])))
                request.Json(200, new JObject { ["data"] = project(request, local(request, s[5])) });
            else if (matches(s, "project/v1/hubs/*/projects/*/topFolders") && Directory.Exists(local(request, s[5])))
                request.Json(200, page(subfolders(local(request, s[5])).Select(d => folder(request, d))));
            else if (matches(s, "data/v1/projects/*/folders/*") && depth(request, s[5]) >= 2 && Directory.Exists(local(request, s[5])))
                request.Json(200, new JObject { ["data"] = folder(request, local(request, s[5])) });
            else if (matches(s, "data/v1/projects/*/folders/*/parent") && depth(request, s[5]) >= 3 && Directory.Exists(local(request, s[5])))
                request.Json(200, new JObject { ["data"] = folder(request, Path.GetDirectoryName(local(request, s[5]))) });
            else if (matches(s, "data/v1/projects/*/folders/*/contents") && Directory.Exists(local(request, s[5])))
            {
                var dir = local(request, s[5]);
                // Filter and page query parameters are ignored, unlike the real service, so every
                // subfolder and file comes back in one reply.
                var files = Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).ToList();
                request.Json(200, new JObject
                {
                    ["data"] = new JArray(subfolders(dir).Select(d => folder(request, d)).Concat(files.Select(f => item(request, f)))),
                    ["included"] = new JArray(files.Select(f => version(request, f)))
                });
            }
            else if (matches(s, "data/v1/projects/*/items/*") && File.Exists(local(request, s[5])))
                request.Json(200, new JObject { ["data"] = item(request, local(request, s[5])), ["included"] = new JArray(version(request, local(request, s[5]))) });
            else if (matches(s, "oss/v2/buckets/*/objects/*/signeds3download") && File.Exists(local(request, s[5])))
                request.Json(200, new JObject { ["status"] = "complete", ["url"] = baseUrl(request) + string.Join("/", s.Take(6)) });
            else if (matches(s, "oss/v2/buckets/*/objects/*") && File.Exists(local(request, s[5])))
                request.Bytes(200, File.ReadAllBytes(local(request, s[5])));
        }

        private static JObject hub(StoreRequest request, string dir)
        {
            // The region is fixed at US, where the real service reports each hub's own region.
            return new JObject
            {
                ["type"] = "hubs",
                ["id"] = "b." + StoreRequest.GuidOf(request.Relative(dir)),
                ["attributes"] = new JObject { ["name"] = Path.GetFileName(dir), ["region"] = "US", ["extension"] = extension("hubs:autodesk.bim360:Account") }
            };
        }

        private static JObject project(StoreRequest request, string dir)
        {
            string id = StoreRequest.IdOf(request.Relative(dir)), guid = StoreRequest.GuidOf(request.Relative(dir));
            return new JObject
            {
                ["type"] = "projects",
                ["id"] = "b." + guid,
                ["attributes"] = new JObject { ["name"] = Path.GetFileName(dir), ["scopes"] = new JArray("b360project." + guid), ["extension"] = extension("projects:autodesk.bim360:Project") },
                ["relationships"] = new JObject
                {
                    ["hub"] = reference("hubs", "b." + StoreRequest.GuidOf(request.Relative(Path.GetDirectoryName(dir)))),
                    ["rootFolder"] = reference("folders", FolderUrn + id)
                }
            };
        }

        private static JObject folder(StoreRequest request, string dir)
        {
            return new JObject
            {
                ["type"] = "folders",
                ["id"] = FolderUrn + StoreRequest.IdOf(request.Relative(dir)),
                ["attributes"] = new JObject
                {
                    ["name"] = Path.GetFileName(dir),
                    ["displayName"] = Path.GetFileName(dir),
                    ["lastModifiedTime"] = Directory.GetLastWriteTimeUtc(dir),
                    ["extension"] = extension("folders:autodesk.bim360:Folder")
                },
                ["relationships"] = new JObject { ["parent"] = reference("folders", FolderUrn + StoreRequest.IdOf(request.Relative(Path.GetDirectoryName(dir)))) }
            };
        }

        private static JObject item(StoreRequest request, string file)
        {
            string id = StoreRequest.IdOf(request.Relative(file));
            return new JObject
            {
                ["type"] = "items",
                ["id"] = ItemUrn + id,
                ["attributes"] = new JObject
                {
                    ["displayName"] = Path.GetFileName(file),
                    ["lastModifiedTime"] = File.GetLastWriteTimeUtc(file),
                    ["hidden"] = false,
                    ["extension"] = extension("items:autodesk.bim360:" + (isCloudModel(file) ? "C4RModel" : "File"))
                },
                ["relationships"] = new JObject
                {
                    ["tip"] = reference("versions", VersionUrn + id + "?version=" + StoreRequest.VersionOf(file)),
                    ["parent"] = reference("folders", FolderUrn + StoreRequest.IdOf(request.Relative(Path.GetDirectoryName(file))))
                }
            };
        }

        private static JObject version(StoreRequest request, string file)
        {
            string id = StoreRequest.IdOf(request.Relative(file));
            // versionNumber is the file's VersionOf value, where the real service counts a file's
            // versions up from 1.
            return new JObject
            {
                ["type"] = "versions",
                ["id"] = VersionUrn + id + "?version=" + StoreRequest.VersionOf(file),
                ["attributes"] = new JObject
                {
                    ["name"] = Path.GetFileName(file),
                    ["versionNumber"] = StoreRequest.VersionOf(file),
                    ["lastModifiedTime"] = File.GetLastWriteTimeUtc(file),
                    ["storageSize"] = new FileInfo(file).Length,
                    ["extension"] = versionExtension(request, file)
                },
                ["relationships"] = new JObject
                {
                    ["item"] = reference("items", ItemUrn + id),
                    ["storage"] = reference("objects", StorageUrn + id)
                }
            };
        }

        /// <summary>
        /// Unlike the real Data Management replies, a page here has no links or jsonapi member and
        /// holds every entry at once, with no paging.
        /// </summary>
        private static JObject page(System.Collections.Generic.IEnumerable<JObject> data) => new JObject { ["data"] = new JArray(data) };

        private static JObject extension(string type) => new JObject { ["type"] = type, ["version"] = "1.0" };

        private static JObject reference(string type, string id) => new JObject { ["data"] = new JObject { ["type"] = type, ["id"] = id } };

        private static string[] subfolders(string dir) => Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal).ToArray();

        /// <summary>The store path of any id of this store: the hex after its kind's prefix, before a "?version=", or the hub
        /// or project whose GUID it is.</summary>
        private static string pathOf(StoreRequest request, string id)
        {
            id = id.Split('?')[0];
            id = id.Substring(id.LastIndexOfAny(new[] { '.', '/', ':' }) + 1);
            if (!Guid.TryParseExact(id, "D", out _))
                return StoreRequest.PathOf(id);
            return subfolders(request.StoreFolder).SelectMany(h => new[] { h }.Concat(subfolders(h))).Select(request.Relative)
                .FirstOrDefault(p => StoreRequest.GuidOf(p) == id.ToLowerInvariant()) ?? throw new ArgumentException("no hub or project " + id);
        }

        private static string local(StoreRequest request, string id) => request.Local(pathOf(request, id));

        private static int depth(StoreRequest request, string id) => pathOf(request, id).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length;

        /// <summary>
        /// Addresses built on this point back at this server through the request's Host header,
        /// where the real service hands out signed storage addresses on other hosts.
        /// </summary>
        private string baseUrl(StoreRequest request) => "http://" + request.Header("Host") + "/" + Name + "/";

        /// <summary>The route's segments match the pattern's, '*' matching any one.</summary>
        private static bool matches(string[] segments, string pattern)
        {
            var p = pattern.Split('/');
            return p.Length == segments.Length && p.Select((x, i) => x == "*" || x == segments[i]).All(m => m);
        }
    }
}
