/*
 * Turns the store's JSON for hubs and projects into plain objects. A hub is parsed first, and each
 * project built from JSON copies that hub's id, name and team flag, so the hub must exist before
 * its projects. A project can also be made from ids alone, with an empty root folder that is read
 * later. Its Guid is derived from its id on every read.
 */
using System.Linq;
using Clarity.BIM360Utils.Validator;
using Newtonsoft.Json.Linq;

namespace Clarity.SkyScraperApiProxy
{
    public class SkyScraperApiHub
    {
        public string Id { get; set; }

        public string Name { get; set; }

        internal string Region { get; set; }

        /// <summary>
        /// A personal (team) hub rather than a document management account.
        /// </summary>
        internal bool IsTeams { get; set; }

        internal static SkyScraperApiHub FromJson(JToken data)
        {
            // Missing attributes give a null name and region, and IsTeams is true only when the
            // extension type is exactly that string, case included.
            return new SkyScraperApiHub
            {
                Id = (string)data["id"],
                Name = (string)data["attributes"]?["name"],
                Region = (string)data["attributes"]?["region"],
                IsTeams = (string)data["attributes"]?["extension"]?["type"] == "hubs:autodesk.core:Hub"
            };
        }
    }

    public class SkyScraperApiProject
    {
        public const string DocsRootFolderName = "Project Files";

        // A team project keeps its files in its root folder.
        public const string TeamsRootFolderName = "";

        /// <summary>
        /// Every argument is stored as given, with no checks; callers pass "" for a root folder
        /// that is not yet known.
        /// </summary>
        public SkyScraperApiProject(string id, string hubId, string hubName, string region, string name, string rootFolder,
                                    string hubType, string folderPath, string scopes, bool isTeams)
        {
            Id = id;
            HubId = hubId;
            HubName = hubName;
            Region = region;
            Name = name;
            RootFolder = rootFolder;
            HubType = hubType;
            FolderPath = folderPath;
            Scopes = scopes;
            IsTeams = isTeams;
        }

        /// <summary>
        /// A project known by its ids alone; its root folder is read when needed.
        /// </summary>
        public static SkyScraperApiProject createBIM360ProjectNoRoot(string id, string hubId, string hubName, string region, string name,
                                                                  string hubType, string folderPath, bool isTeams)
        {
            // Scopes stays null and the root folder is empty, so code that needs the root folder
            // has to read it from the store.
            return new SkyScraperApiProject(id, hubId, hubName, region, name, "", hubType, folderPath, null, isTeams);
        }

        public string Id { get; private set; }

        /// <summary>
        /// Empty when Id is null or empty, so IdValidator is only asked about a non-empty id.
        /// </summary>
        public string Guid
        {
            get { return string.IsNullOrEmpty(Id) ? "" : IdValidator.GetProjectGuid(Id); }
        }

        public string HubId { get; private set; }

        public string HubName { get; private set; }

        /// <summary>
        /// Project type in the store, e.g. "projects:autodesk.bim360:Project".
        /// </summary>
        public string HubType { get; private set; }

        public string Region { get; private set; }

        public string Name { get; private set; }

        public string RootFolder { get; private set; }

        /// <summary>
        /// Folder the project's files are taken from when a search names none.
        /// </summary>
        internal string FolderPath { get; private set; }

        public string Scopes { get; set; }

        public bool IsTeams { get; private set; }

        public override string ToString()
        {
            // For example, a project named "Tower" with id "b.123" prints as "Tower (b.123)".
            return $"{Name} ({Id})";
        }

        internal static SkyScraperApiProject FromJson(JToken data, SkyScraperApiHub hub, string region)
        {
            var attributes = data["attributes"];
            var scopes = attributes?["scopes"] as JArray;
            // The root folder falls back to "" when the JSON has none, and the folder path always
            // starts empty. Scopes are joined with commas, so ["a","b"] becomes "a,b", or stay
            // null when there is no scopes array. The region comes from the caller, not from the
            // JSON.
            return new SkyScraperApiProject((string)data["id"], hub.Id, hub.Name, region, (string)attributes?["name"],
                (string)data["relationships"]?["rootFolder"]?["data"]?["id"] ?? "",
                (string)attributes?["extension"]?["type"], "",
                scopes == null ? null : string.Join(",", scopes.Select(s => (string)s)), hub.IsTeams);
        }
    }
}
