/*
 * Reads a project's folder tree from the data service, creates folders in it, and turns the
 * JSON:API answers into SkyScraperApiFolder objects and file models. Lookups start from the
 * project's top folders and go down one level at a time through folder contents. Path lookups and
 * single-folder reads are cached for the life of the instance in two concurrent dictionaries, so a
 * repeat call sends no request. File listings either walk the contents folder by folder, or use
 * the store's search and then give each hit a folder path by walking up parent links.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Clarity.SkyScraperApiProxy
{
    public class SkyScraperApiFolder
    {
        internal string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Path below the folder the listing started from, beginning with '/'.
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// Filled only by GetFolder when withNamingStandards is set and the answer carries an id
        /// array; otherwise it stays empty.
        /// </summary>
        public IList<string> NamingStandardIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Folder lookups, listings and creation in a project.
    /// </summary>
    public class BIM360Folders
    {
        private readonly BIM360Api _api;
        /// <summary>
        /// Folders read by GetFolder, keyed by folder id alone and not by project; an entry is
        /// replaced only when a forced refresh reads the folder again.
        /// </summary>
        private readonly ConcurrentDictionary<string, SkyScraperApiFolder> _folders = new ConcurrentDictionary<string, SkyScraperApiFolder>();
        /// <summary>
        /// Folder ids resolved by FolderExists, keyed by project id, '|' and the upper-cased path
        /// joined with '/'; paths that resolved to nothing are not stored.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _paths = new ConcurrentDictionary<string, string>();

        internal BIM360Folders(BIM360Api api)
        {
            _api = api;
        }

        public IList<SkyScraperApiFolder> GetTopFolders(SkyScraperApiProject project)
        {
            // The topFolders route is addressed under the hub, so a project without a hub cannot
            // be listed.
            string hubId = _api.GetHubIdOfProject(project);
            if (string.IsNullOrEmpty(hubId))
                throw new ApplicationException($"No hub found for project {project}!");
            // Top folders get the empty base path, so each RelativePath is '/' plus the folder's
            // name.
            return _api.GetPages($"project/v1/hubs/{hubId}/projects/{project.Id}/topFolders")
                .SelectMany(p => p.data).Select(f => toFolder(f, "")).ToList();
        }

        public IList<SkyScraperApiFolder> GetSubfolders(string projectId, string folderId, string relativePath, bool recurse)
        {
            var found = new List<SkyScraperApiFolder>();
            // Only entries of type "folders" are kept. Each child goes in before its own
            // subfolders, so the list is depth-first with parents ahead of children, and every
            // folder visited costs one contents listing.
            foreach (var folder in contents(projectId, folderId).Where(c => (string)c["type"] == "folders").Select(f => toFolder(f, relativePath)))
            {
                found.Add(folder);
                if (recurse)
                    found.AddRange(GetSubfolders(projectId, folder.Id, folder.RelativePath, true));
            }
            return found;
        }

        /// <summary>
        /// The folder with its naming standards; read once unless <paramref name="forceRefresh"/>.
        /// </summary>
        public SkyScraperApiFolder GetFolder(string projectId, string folderId, bool forceRefresh, bool withNamingStandards)
        {
            // A cached folder is returned as it was stored, whatever withNamingStandards asks for
            // on this call.
            if (!forceRefresh && _folders.TryGetValue(folderId, out var known))
                return known;

            var data = _api.GetJson($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}")?.One;
            if (data == null)
                throw new ApplicationException($"Folder {folderId} not found in project {projectId}!");
            var folder = toFolder(data, "");
            // Naming standards are taken only when attributes.extension.data.namingStandardIds is
            // an array; any other shape leaves the list empty.
            if (withNamingStandards && data["attributes"]?["extension"]?["data"]?["namingStandardIds"] is JArray ids)
                folder.NamingStandardIds = ids.Select(i => (string)i).ToList();
            // Stored under the folder id, replacing any earlier entry, so the next call without
            // forceRefresh sends no request.
            return _folders[folderId] = folder;
        }

        /// <summary>
        /// Id of the folder at <paramref name="folderPath"/> (top folder first, '/' or '\' between names), created
        /// with its missing parents when <paramref name="createIfNotExists"/>; "" when there is none.
        /// </summary>
        public string FolderExists(SkyScraperApiProject project, string folderPath, bool createIfNotExists)
        {
            // Empty names from doubled, leading or trailing separators are dropped, so
            // "/Plans//A/" and "Plans\A" both give the names Plans and A.
            var names = (folderPath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // With no names, a Teams project answers with its root folder ("" when it has none),
            // and any other project answers with "".
            if (names.Length == 0)
                return project.IsTeams ? project.RootFolder ?? "" : "";

            // Case is ignored in the key, so "plans/a" and "Plans\A" in the same project share one
            // cache entry.
            string key = project.Id + "|" + string.Join("/", names).ToUpper();
            if (_paths.TryGetValue(key, out var id))
                return id;

            var level = GetTopFolders(project);
            string parentId = null;
            for (int i = 0; i < names.Length; i++)
            {
                var folder = level.FirstOrDefault(f => string.Equals(f.Name, names[i], StringComparison.OrdinalIgnoreCase));
                // Creation needs a parent, so a missing top folder is never created; only a
                // missing folder below an existing or just-created one is.
                if (folder == null && createIfNotExists && parentId != null)
                    folder = createFolder(project, parentId, names[i]);
                // A missing name at any level ends the walk with "", and that result is not
                // cached.
                if (folder == null)
                    return "";
                parentId = folder.Id;
                // Children are listed only when another name follows, which saves one request at
                // the last level.
                if (i < names.Length - 1)
                    level = GetSubfolders(project.Id, parentId, "", false);
            }
            return _paths[key] = parentId;
        }

        /// <summary>
        /// Full path of the folder, from its top folder down.
        /// </summary>
        internal string GetFolderPath(string projectId, string folderId)
        {
            var names = new List<string>();
            // Walks up from the folder through its parent links until the service returns no
            // further parent.
            for (var data = _api.GetJson($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}")?.One;
                 data != null;
                 data = _api.GetJson($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString((string)data["id"])}/parent")?.One)
            {
                // Each parent's name is put in front. For example, a folder A under "Project
                // Files" under the root collects [root, Project Files, A] and returns "Project
                // Files\A".
                names.Insert(0, (string)data["attributes"]?["name"]);
            }
            // The last parent is the project's hidden root folder.
            return string.Join("\\", names.Skip(1));
        }

        internal IEnumerable<SkyScraperApiModel> GetContents(string projectId, string folderId, string folderPath, bool recurse)
        {
            // All pages are read first so that a tip version can be found in the included list of
            // any page, not only its own.
            var pages = _api.GetPages($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}/contents").ToList();
            // Included versions are keyed by their version id and then matched to items through
            // relationships.tip.
            var versions = pages.SelectMany(p => p.included).ToDictionary(v => (string)v["id"]);
            foreach (JObject item in pages.SelectMany(p => p.data))
            {
                if ((string)item["type"] == "folders")
                {
                    // A subfolder's path is this path and its name joined with '\'; with recurse
                    // off, folders are skipped and yield nothing.
                    if (recurse)
                        foreach (var m in GetContents(projectId, (string)item["id"], combine(folderPath, (string)item["attributes"]?["name"]), true))
                            yield return m;
                    continue;
                }
                // An item whose tip is not among the included versions passes a null tip to
                // FromJson.
                versions.TryGetValue((string)item["relationships"]?["tip"]?["data"]?["id"] ?? "", out var tip);
                var model = SkyScraperApiModel.FromJson(projectId, item, tip as JObject, folderId, folderPath);
                // FromJson may return null for an item, and such items are left out.
                if (model != null)
                    yield return model;
            }
        }

        /// <summary>
        /// Files of the given types anywhere below the folder, found by the store's own search.
        /// </summary>
        internal IEnumerable<SkyScraperApiModel> Search(string projectId, string folderId, string folderPath, string[] fileTypes)
        {
            // Seeds the path map with the starting folder, so pathBelow stops climbing once it
            // reaches it.
            var pathOf = new Dictionary<string, string> { [folderId] = folderPath };
            // All file types go into one comma-separated filter, so one search answers every type
            // at once.
            var pages = _api.GetPages($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}/search?filter[fileType]={string.Join(",", fileTypes)}").ToList();
            // The search returns versions as data and their items under included; only included
            // entries of type "items" are indexed.
            var items = pages.SelectMany(p => p.included).Where(i => (string)i["type"] == "items").ToDictionary(i => (string)i["id"]);
            foreach (JObject version in pages.SelectMany(p => p.data))
            {
                // A version whose item is missing from the included list is skipped.
                if (!items.TryGetValue((string)version["relationships"]?["item"]?["data"]?["id"] ?? "", out var item))
                    continue;
                string parentId = (string)item["relationships"]?["parent"]?["data"]?["id"];
                var model = SkyScraperApiModel.FromJson(projectId, (JObject)item, version, parentId, pathBelow(projectId, parentId, pathOf));
                if (model != null)
                    yield return model;
            }
        }

        /// <summary>
        /// Builds the path of a folder below the search root by climbing parent links and caching
        /// every path it builds in pathOf. For example, with the root F mapped to "Plans" and a hit
        /// in G whose parent is F, the result is "Plans\G". Siblings of G then need no request.
        /// </summary>
        private string pathBelow(string projectId, string folderId, Dictionary<string, string> pathOf)
        {
            // A hit without a parent id gets the empty path.
            if (folderId == null)
                return "";
            if (pathOf.TryGetValue(folderId, out var path))
                return path;
            // When no parent comes back, the walk is at the top and the folder's name alone
            // becomes its path.
            var parent = _api.GetJson($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}/parent")?.One;
            // The name is read through GetFolder without refresh, so a folder already cached costs
            // no request.
            var folder = GetFolder(projectId, folderId, false, false);
            return pathOf[folderId] = combine(parent == null ? "" : pathBelow(projectId, (string)parent["id"], pathOf), folder.Name);
        }

        /// <summary>
        /// Creates the folder with the Teams or docs folder type, depending on the project. The
        /// answer becomes a folder whose RelativePath is '/' plus its name.
        /// </summary>
        private SkyScraperApiFolder createFolder(SkyScraperApiProject project, string parentId, string name)
        {
            var body = new JObject
            {
                ["jsonapi"] = new JObject { ["version"] = "1.0" },
                ["data"] = new JObject
                {
                    ["type"] = "folders",
                    ["attributes"] = new JObject
                    {
                        ["name"] = name,
                        ["extension"] = BIM360Api.Extension(project.IsTeams ? "folders:autodesk.core:Folder" : "folders:autodesk.bim360:Folder")
                    },
                    ["relationships"] = new JObject { ["parent"] = BIM360Api.Ref("folders", parentId) }
                }
            };
            var response = _api.Send(Method.Post, $"data/v1/projects/{project.Id}/folders", body);
            BIM360Api.ThrowIfFailed(response, $"Create folder '{name}'");
            _api.log($"Created folder '{name}' in project {project}.", false);
            return toFolder(BIM360Api.ToPage(response.Content).One, "");
        }

        private IEnumerable<JObject> contents(string projectId, string folderId)
        {
            return _api.GetPages($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}/contents").SelectMany(p => p.data).Cast<JObject>();
        }

        private static SkyScraperApiFolder toFolder(JToken data, string relativePath)
        {
            // Items and folders name themselves in different attributes, so "name" is tried first
            // and "displayName" second.
            string name = (string)data["attributes"]?["name"] ?? (string)data["attributes"]?["displayName"];
            return new SkyScraperApiFolder { Id = (string)data["id"], Name = name, RelativePath = relativePath + "/" + name };
        }

        private static string combine(string path, string name)
        {
            // An empty base gives the name alone, so combine("", "A") is "A" and combine("Plans",
            // "A") is "Plans\A".
            return string.IsNullOrEmpty(path) ? name : path + "\\" + name;
        }
    }
}
