/*
 * Wraps a JSON:API REST store of hubs, projects, folders, items and versions behind one client
 * that lazily fetches and caches an OAuth token, the hub list and a folder helper. Every request
 * goes through Send and then Execute. Execute stamps the current token, records the call in
 * Requests, renews the token once on a 401 and retries busy replies. GetJson and GetPages turn
 * replies into Page objects and treat a 404 as "absent". Hub lookups try the id first and then the
 * name, and model searches resolve a start folder before listing or searching it. The task helpers
 * get this instance, so they share its token, client and log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading;
using Clarity.OAuth;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// REST client of the cloud document store (hubs, projects, folders, items and versions).
    /// The base address comes from the appSettings key "BIM360ApiBaseUrl".
    /// </summary>
    public class BIM360Api
    {
        internal const string JsonApiType = "application/vnd.api+json";
        private const string DefaultBaseUrl = "https://developer.api.autodesk.com";

        /// <summary>
        /// Source of the token: asked for one on first use and for a refresh when a request is
        /// refused.
        /// </summary>
        private readonly ITokenDataAccess _tokenAccess;
        /// <summary>
        /// Null until Token is first read; Execute replaces it after a refresh.
        /// </summary>
        private IToken _token;
        private RestClient _client;
        /// <summary>
        /// Filled once by GetHubs and never reloaded for the lifetime of this instance.
        /// </summary>
        private IList<SkyScraperApiHub> _hubs;
        /// <summary>
        /// The one folder helper handed out by GetFolderUtil; the other helpers are created new on
        /// each call.
        /// </summary>
        private BIM360Folders _folders;

        public BIM360Api(ITokenDataAccess tokenAccess)
        {
            _tokenAccess = tokenAccess;
        }

        /// <summary>
        /// Gets each message with a flag saying whether it should be shown to the user; when null,
        /// log drops messages.
        /// </summary>
        public Action<string, bool> DefaultLogFunction { get; set; }

        /// <summary>
        /// When true, Execute logs every attempt, retries included, with method, resource and
        /// status.
        /// </summary>
        public bool EnableVerboseLoggingOfRequestApis { get; set; }

        /// <summary>
        /// Execute adds one entry per attempt, so busy retries and the replay after a token refresh
        /// each count.
        /// </summary>
        public BIM360RequestLog Requests { get; } = new BIM360RequestLog();

        internal static string BaseUrl
        {
            // Read from configuration on every access, but client() reads it only once, when it
            // creates the RestClient.
            get { return ConfigurationManager.AppSettings["BIM360ApiBaseUrl"] ?? DefaultBaseUrl; }
        }

        public IToken Token
        {
            get
            {
                // On failure _token stays null, so the next read asks the token source again
                // instead of caching the failure.
                if (_token == null)
                {
                    var result = _tokenAccess.GetAuthToken();
                    if (result == null || !result.Success || result.Token == null)
                        throw new AccessTokenException("Unable to get the BIM360 OAuth token (" + _tokenAccess.PrintableInfo + ")!");
                    _token = result.Token;
                }
                return _token;
            }
        }

        public BIM360Folders GetFolderUtil()
        {
            return _folders ?? (_folders = new BIM360Folders(this));
        }

        public BIM360Models GetModelUtil()
        {
            return new BIM360Models(this);
        }

        public BIM360Download GetDownloadUtil()
        {
            return new BIM360Download(this);
        }

        public BIM360Upload GetUploadUtil()
        {
            return new BIM360Upload(this);
        }

        public BIM360MetadataHelper GetMetadataUtil()
        {
            return new BIM360MetadataHelper(this);
        }

        public BIM360Publish GetPublishUtil()
        {
            return new BIM360Publish(this);
        }

        #region Hubs and projects

        public IList<SkyScraperApiHub> GetHubs()
        {
            if (_hubs == null)
                _hubs = GetPages("project/v1/hubs").SelectMany(p => p.data).Select(SkyScraperApiHub.FromJson).ToList();
            return _hubs;
        }

        public SkyScraperApiHub GetHubByName(string hubName)
        {
            // Case-insensitive match; when several hubs share a name the first listed wins; null
            // when none matches.
            return GetHubs().FirstOrDefault(h => string.Equals(h.Name, hubName, StringComparison.OrdinalIgnoreCase));
        }

        public string GetHubRegion(string hubName, string hubId)
        {
            var hub = findHub(hubId, hubName);
            // Falls back to "US" both when the hub isn't found and when it reports no region.
            return string.IsNullOrEmpty(hub?.Region) ? "US" : hub.Region;
        }

        public IList<SkyScraperApiProject> GetProjectsInHub(string hubId, string hubName, string region)
        {
            var hub = findHub(hubId, hubName);
            if (hub == null)
            {
                // The log entry is not visible, and an empty list is returned instead of an error,
                // so a missing hub looks like a hub with no projects.
                log($"Hub '{hubName}' ({hubId}) is not visible to the OAuth user.", false);
                return new List<SkyScraperApiProject>();
            }

            // Uses the resolved hub.Id, so a hub found by name works too. The hub's own region
            // wins, and the region argument fills in only when the hub has none.
            return GetPages($"project/v1/hubs/{hub.Id}/projects").SelectMany(p => p.data)
                .Select(p => SkyScraperApiProject.FromJson(p, hub, string.IsNullOrEmpty(hub.Region) ? region : hub.Region)).ToList();
        }

        public SkyScraperApiProject GetOneProjectInHub(string hubId, string hubName, string region, string projectName, string projectId)
        {
            var hub = findHub(hubId, hubName);
            if (hub == null)
                return null;

            // The direct lookup by id costs one request. A 404 falls through to the name search
            // below; other failures throw.
            if (!string.IsNullOrEmpty(projectId))
            {
                var data = GetJson($"project/v1/hubs/{hub.Id}/projects/{projectId}")?.One;
                if (data != null)
                    return SkyScraperApiProject.FromJson(data, hub, string.IsNullOrEmpty(hub.Region) ? region : hub.Region);
            }

            if (string.IsNullOrEmpty(projectName))
                return null;
            // This fallback lists every project of the hub with full paging and compares names
            // case-insensitively.
            return GetProjectsInHub(hub.Id, hub.Name, region).FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds the projects of every hub to <paramref name="projects"/>; with <paramref name="docsHubsOnly"/> the personal (team) hubs are left out.
        /// </summary>
        public bool GetAllProjects(IList<SkyScraperApiProject> projects, bool docsHubsOnly)
        {
            // Teams hubs are skipped only when docsHubsOnly is true.
            foreach (var hub in GetHubs().Where(h => !docsHubsOnly || !h.IsTeams))
            {
                foreach (var p in GetProjectsInHub(hub.Id, hub.Name, hub.Region))
                    projects.Add(p);
            }
            // Also counts entries the caller's list held before, so a non-empty list gives true
            // even when no hub had projects.
            return projects.Count > 0;
        }

        /// <summary>
        /// The access scopes of the project, comma separated.
        /// </summary>
        public string GetProjectScopes(string projectId, string hubId)
        {
            // Without hubId, each cached hub is probed in order until one knows the project. A
            // non-404 failure on any probe throws out of the loop.
            foreach (var hub in string.IsNullOrEmpty(hubId) ? GetHubs().Select(h => h.Id) : new[] { hubId })
            {
                var data = GetJson($"project/v1/hubs/{hub}/projects/{projectId}")?.One;
                if (data != null)
                    return string.Join(",", (data["attributes"]?["scopes"] as JArray ?? new JArray()).Select(s => (string)s));
            }
            return "";
        }

        private SkyScraperApiHub findHub(string hubId, string hubName)
        {
            // A given id wins and the name is ignored, so an unknown id gives null even when the
            // name would match. Null when both are empty.
            if (!string.IsNullOrEmpty(hubId))
                return GetHubs().FirstOrDefault(h => h.Id == hubId);
            return string.IsNullOrEmpty(hubName) ? null : GetHubByName(hubName);
        }

        internal string GetHubIdOfProject(SkyScraperApiProject project)
        {
            if (!string.IsNullOrEmpty(project.HubId))
                return project.HubId;
            // One GET per hub until one doesn't return 404; null when every hub returns 404.
            return GetHubs().Select(h => h.Id).FirstOrDefault(h => GetJson($"project/v1/hubs/{h}/projects/{project.Id}") != null);
        }

        #endregion

        #region Models

        /// <summary>
        /// Adds the files that match <paramref name="search"/> to <paramref name="models"/>. Returns true when an error stopped the search.
        /// </summary>
        public bool GetModelsInProject(IList<SkyScraperApiModel> models, SkyScraperApiProject project, CurrentSkyscraperModels currentModels, ISearchParameters search)
        {
            return searchModels(models, project, currentModels, search, null);
        }

        /// <summary>
        /// As <see cref="GetModelsInProject"/>, starting from the folder at <paramref name="folderPath"/>.
        /// </summary>
        public bool GetModelsInProjectWithPath(IList<SkyScraperApiModel> models, SkyScraperApiProject project, ISearchParameters search, string[] folderPath, CurrentSkyscraperModels currentModels)
        {
            // E.g. {"Project Files","Models"} becomes "Project Files\Models"; with a null array
            // searchModels picks the start folder itself.
            return searchModels(models, project, currentModels, search, folderPath == null ? null : string.Join("\\", folderPath));
        }

        public bool GetModelsInProjects(IList<SkyScraperApiModel> models, List<SkyScraperApiProject> projects)
        {
            // Shared by all projects, so a URN the collection has already accepted is not added
            // again from a later project.
            var currentModels = new CurrentSkyscraperModels();
            bool error = false;
            foreach (var project in projects.Where(p => p != null))
                error |= GetModelsInProject(models, project, currentModels, SearchParameters.getBIM360Search());
            return error;
        }

        public bool DeleteItem(SkyScraperApiModel model)
        {
            // Deletion posts a new version of the item, keeping its name, whose extension type
            // marks it deleted.
            var body = new JObject
            {
                ["jsonapi"] = new JObject { ["version"] = "1.0" },
                ["data"] = new JObject
                {
                    ["type"] = "versions",
                    ["attributes"] = new JObject { ["name"] = model.Name, ["extension"] = Extension("versions:autodesk.core:Deleted") },
                    ["relationships"] = new JObject { ["item"] = Ref("items", model.Urn) }
                }
            };
            var response = Send(Method.Post, $"data/v1/projects/{model.ProjectId}/versions", body);
            // Send doesn't throw on HTTP errors, so a failure shows up as a visible log entry and
            // a false result; token failures from Execute still throw.
            if (!response.IsSuccessful)
                log($"Unable to delete {model.FullName}: {(int)response.StatusCode} {response.Content}", true);
            return response.IsSuccessful;
        }

        private bool searchModels(IList<SkyScraperApiModel> models, SkyScraperApiProject project, CurrentSkyscraperModels currentModels, ISearchParameters search, string folderPath)
        {
            try
            {
                // With null, a fresh collection removes duplicates only within this call.
                currentModels = currentModels ?? new CurrentSkyscraperModels();
                var folders = GetFolderUtil();
                string folderId = !string.IsNullOrEmpty(search.FolderId) ? search.FolderId : search.Folder?.Id;
                // Path precedence: the folderPath argument, then the Folder's name, then the
                // project's FolderPath (only when no folder id is known), else "".
                string path = folderPath ?? search.Folder?.Name ?? (string.IsNullOrEmpty(folderId) ? project.FolderPath : null) ?? "";
                // A path made only of slashes counts as no path, so the search starts from the top
                // folders.
                if (string.IsNullOrEmpty(folderId) && !string.IsNullOrEmpty(path.Trim('\\', '/')))
                {
                    folderId = folders.FolderExists(project, path, false);
                    if (string.IsNullOrEmpty(folderId))
                        throw new ApplicationException($"Folder '{path}' not found in project {project}!");
                }

                var starts = new List<SkyScraperApiFolder>();
                if (string.IsNullOrEmpty(folderId))
                    starts.AddRange(folders.GetTopFolders(project));
                else
                {
                    // With an id but no path, FullFolderPathScanning fetches the folder's path so
                    // found models get full prefixes; otherwise the prefix stays "".
                    if (string.IsNullOrEmpty(path) && search.FullFolderPathScanning)
                        path = folders.GetFolderPath(project.Id, folderId);
                    starts.Add(new SkyScraperApiFolder { Id = folderId, Name = path });
                }

                foreach (var start in starts)
                {
                    // E.g. "/Project Files/Models/" gives "Project Files\Models".
                    string prefix = start.Name.Replace('/', '\\').Trim('\\');
                    // The contents walk runs when forced, when subfolders are excluded or when no
                    // file types are set; only a recursive search with file types uses the search
                    // call.
                    var found = search.ForceContentsSearch || !search.IncludeSubfolders || search.FileTypes.Length == 0
                        ? folders.GetContents(project.Id, start.Id, prefix, search.IncludeSubfolders)
                        : folders.Search(project.Id, start.Id, prefix, search.FileTypes);
                    // Adds a model only when its name matches and currentModels.Add accepts its
                    // URN.
                    foreach (var model in found.Where(m => search.Matches(m.Name) && currentModels.Add(m.Urn)))
                        models.Add(model);
                }
                return false;
            }
            catch (AccessTokenException)
            {
                // Token failures pass through, so callers can stop instead of counting them as one
                // project's failure.
                throw;
            }
            catch (Exception ex)
            {
                // Models added before the failure stay in the list, and the true result marks the
                // list as possibly partial.
                log($"Unable to get the files of project {project}: {ex.GetType().Name}: {ex.Message}", true);
                return true;
            }
        }

        #endregion

        #region Models of the Revit links and publishing

        public Models.JobResultModel GetItemPublishStatus(string projectId, string modelUrn)
        {
            var response = Send(Method.Post, $"data/v1/projects/{projectId}/commands", Command("commands:autodesk.bim360:C4RModelGetPublishJob", modelUrn));
            // Any unsuccessful reply gives null rather than an exception.
            return response.IsSuccessful ? Newtonsoft.Json.JsonConvert.DeserializeObject<Models.JobResultModel>(response.Content) : null;
        }

        public Models.ItemTipModel GetItemTip(string projectId, string modelUrn)
        {
            // The URN is escaped so its colons stay inside one path segment. Null on any
            // unsuccessful reply, 404 included.
            var response = Send(Method.Get, $"data/v1/projects/{projectId}/items/{Uri.EscapeDataString(modelUrn)}/tip");
            return response.IsSuccessful ? Newtonsoft.Json.JsonConvert.DeserializeObject<Models.ItemTipModel>(response.Content) : null;
        }

        /// <summary>
        /// The models the version links to, each with a signed address to download it.
        /// </summary>
        public Models.RevitLinkData GetAccRevitLinks(string projectId, string versionId)
        {
            // Asks for the versions this version references outward. Only this one reply is read,
            // without paging. A 404 gives null and other failures throw.
            var page = GetJson($"data/v1/projects/{projectId}/versions/{Uri.EscapeDataString(versionId)}/relationships/refs?filter[type]=versions&filter[direction]=from");
            if (page == null)
                return null;

            var download = GetDownloadUtil();
            var links = new Models.RevitLinkData { LinkedModels = new List<Models.RevitModelData>() };
            foreach (JObject version in page.included.Where(v => (string)v["type"] == "versions"))
            {
                links.LinkedModels.Add(new Models.RevitModelData
                {
                    versionId = (string)version["id"],
                    modelName = (string)version["attributes"]?["name"],
                    size = (long?)version["attributes"]?["storageSize"] ?? 0,
                    publishStatus = (string)version["attributes"]?["extension"]?["data"]?["processState"] ?? "",
                    signedUrl = download.GetSignedUrl((string)version["relationships"]?["storage"]?["data"]?["id"])
                });
            }
            return links;
        }

        /// <summary>
        /// JSON:API body of a command of the given type acting on one item.
        /// </summary>
        internal static JObject Command(string type, string itemUrn)
        {
            return new JObject
            {
                ["jsonapi"] = new JObject { ["version"] = "1.0" },
                ["data"] = new JObject
                {
                    ["type"] = "commands",
                    ["attributes"] = new JObject { ["extension"] = new JObject { ["type"] = type, ["version"] = "1.0.0" } },
                    ["relationships"] = new JObject { ["resources"] = new JObject { ["data"] = new JArray(new JObject { ["type"] = "items", ["id"] = itemUrn }) } }
                }
            };
        }

        #endregion

        #region Requests

        /// <summary>
        /// One parsed reply. data is never null, included is never null, and root keeps the whole
        /// document for links and single-object reads.
        /// </summary>
        internal class Page
        {
            public JArray data;
            public JArray included;
            public JObject root;

            public JObject One
            {
                // Null when the reply's data was an array.
                get { return root["data"] as JObject; }
            }
        }

        internal static JObject Extension(string type)
        {
            return new JObject { ["type"] = type, ["version"] = "1.0" };
        }

        internal static JObject Ref(string type, string id)
        {
            return new JObject { ["data"] = new JObject { ["type"] = type, ["id"] = id } };
        }

        /// <summary>
        /// Reads one resource; null when it doesn't exist.
        /// </summary>
        internal Page GetJson(string resource)
        {
            var response = Send(Method.Get, resource);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            ThrowIfFailed(response, resource);
            return ToPage(response.Content);
        }

        internal IEnumerable<Page> GetPages(string resource)
        {
            // Pages start at 0, and the sequence is lazy, so each page is fetched only when
            // enumeration reaches it.
            for (int number = 0; ; number++)
            {
                // E.g. "project/v1/hubs" becomes "project/v1/hubs?page[number]=0"; a resource that
                // already has a query gets "&" instead of "?".
                var page = GetJson(resource + (resource.Contains("?") ? "&" : "?") + "page[number]=" + number);
                if (page == null)
                    yield break;
                yield return page;
                // Stops on a missing next link or on an empty page, even when a next link is
                // present.
                if (page.root["links"]?["next"] == null || page.data.Count == 0)
                    yield break;
            }
        }

        internal static Page ToPage(string content)
        {
            var root = JObject.Parse(content);
            var data = root["data"];
            return new Page
            {
                root = root,
                data = data as JArray ?? (data is JObject ? new JArray(data) : new JArray()),
                included = root["included"] as JArray ?? new JArray()
            };
        }

        internal RestResponse Send(Method method, string resource, JToken body = null, string contentType = JsonApiType)
        {
            var request = new RestRequest(resource, method);
            if (body != null)
                request.AddStringBody(body.ToString(Newtonsoft.Json.Formatting.None), contentType);
            return Execute(request);
        }

        /// <summary>
        /// Sends the request with the OAuth token; renews the token once when it is refused and retries
        /// with growing waits while the store is busy.
        /// </summary>
        internal RestResponse Execute(RestRequest request)
        {
            var backoff = ExponentialBackoff.GetDefaultExponentalBackoff();
            bool renewed = false;
            for (int attempt = 0; ; attempt++)
            {
                // Set again on each attempt, replacing the earlier header, so the replay after a
                // refresh carries the new token.
                request.AddOrUpdateHeader("Authorization", "Bearer " + Token.AccessToken);
                var response = client().Execute(request);
                Requests.Add(request.Method, request.Resource);
                if (EnableVerboseLoggingOfRequestApis)
                    log($"{request.Method} {request.Resource}: {(int)response.StatusCode} {response.StatusDescription}", false);

                // Only the first 401 triggers a refresh. A second 401 is returned as is, and
                // ThrowIfFailed turns it into AccessTokenException.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !renewed)
                {
                    renewed = true;
                    var result = _tokenAccess.RefreshAuthToken(_token);
                    if (result == null || !result.Success || result.Token == null)
                        throw new AccessTokenException("The BIM360 OAuth token was refused and could not be refreshed (" + _tokenAccess.PrintableInfo + ")!");
                    _token = result.Token;
                    // The replay also advances attempt, so it uses up one backoff slot.
                    continue;
                }

                // Busy means 429, any 5xx, or status 0, as when no reply was received.
                bool busy = response.StatusCode == (HttpStatusCode)429 || (int)response.StatusCode >= 500 || response.StatusCode == 0;
                // E.g. with MaxRetries 3, busy attempts 0 to 2 sleep and retry, and attempt 3
                // returns its busy response.
                if (busy && attempt < backoff.MaxRetries)
                {
                    Thread.Sleep(backoff.GetDelay(attempt));
                    continue;
                }
                return response;
            }
        }

        internal static void ThrowIfFailed(RestResponse response, string what)
        {
            if (response.IsSuccessful)
                return;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new AccessTokenException($"{what}: the BIM360 OAuth token was refused.");
            // TrimEnd drops the trailing spaces left when the later parts are empty.
            throw new ApplicationException($"{what}: {(int)response.StatusCode} {response.StatusDescription} {response.Content} {response.ErrorMessage}".TrimEnd());
        }

        private RestClient client()
        {
            // One client per instance, created on the first request.
            return _client ?? (_client = new RestClient(BaseUrl));
        }

        internal void log(string msg, bool visible)
        {
            DefaultLogFunction?.Invoke(msg, visible);
        }

        #endregion
    }
}
