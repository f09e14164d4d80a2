/*
 * Uploads file contents into a project folder, either as a new item or as a new version of an
 * existing item, and copies an item's tip version into another folder. UploadingDocumentDetails
 * says which file to send and whether its item is already known. The upload path then resolves the
 * item, creates a storage object, sends the bytes through a signed upload url, and posts the item
 * or version that points at that storage. That order is required, because the final post refers to
 * a storage object whose upload has already been completed. The answer is read into a TipVersion.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// The version a file got in the store.
    /// </summary>
    public class TipVersion
    {
        /// <summary>
        /// Item (lineage) urn.
        /// </summary>
        public string Id { get; set; }

        public string VersionUrn { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public long VersionL { get; set; }

        public long SizeL { get; set; }

        public DateTime ModificationDate { get; set; }

        /// <summary>
        /// Version and VersionL both come from versionNumber, the second as a number that is 0 when
        /// absent. A missing size is 0, and a missing modification time becomes the current UTC
        /// time.
        /// </summary>
        internal static TipVersion FromJson(JToken version)
        {
            var attributes = version["attributes"];
            return new TipVersion
            {
                Id = (string)version["relationships"]?["item"]?["data"]?["id"],
                VersionUrn = (string)version["id"],
                Name = (string)attributes?["name"],
                Version = (string)attributes?["versionNumber"],
                VersionL = (long?)attributes?["versionNumber"] ?? 0,
                SizeL = (long?)attributes?["storageSize"] ?? 0,
                ModificationDate = (DateTime?)attributes?["lastModifiedTime"] ?? DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// A file to upload and whether the store already holds it.
    /// </summary>
    public class UploadingDocumentDetails
    {
        /// <summary>
        /// Appended to the name of a file of a type the store refuses, so that it can be stored.
        /// </summary>
        public const string UnsupportedExtension = ".unsupported";

        /// <summary>
        /// Compared with the lower-cased result of Path.GetExtension, so "Setup.EXE" matches as
        /// well.
        /// </summary>
        private static readonly string[] UnsupportedTypes = { ".exe", ".dll", ".bat", ".cmd", ".msi", ".lnk", ".tmp" };

        private UploadingDocumentDetails()
        {
        }

        /// <summary>
        /// Local file, or the file's name when the contents are given as bytes.
        /// </summary>
        internal string FilePath { get; private set; }

        internal string Name
        {
            get
            {
                string name = Path.GetFileName(FilePath);
                // The name sent to the store, while FilePath stays the path that is read. For
                // example, "setup.exe" is stored as "setup.exe.unsupported".
                return IsUnsupportedUpload(name) ? name + UnsupportedExtension : name;
            }
        }

        /// <summary>
        /// Used by upload: scopes containing "b360project" select the docs item and version types.
        /// </summary>
        internal string Scopes { get; private set; }

        /// <summary>
        /// Urn of the item to add a version to; empty for a new item.
        /// </summary>
        internal string ExistingUrn { get; private set; }

        /// <summary>
        /// False when the folder must be searched for an item of the same name first.
        /// </summary>
        internal bool IsStatusKnown { get; private set; }

        public static bool IsUnsupportedUpload(string fileName)
        {
            // A null name counts as empty, and a name without an extension is never unsupported.
            return UnsupportedTypes.Contains(Path.GetExtension(fileName ?? "").ToLower());
        }

        public static UploadingDocumentDetails GetDocumentWithKnownStatus(string fileName, string scopes, string existingUrn)
        {
            // A null urn becomes "", so upload creates a new item instead of a version.
            return new UploadingDocumentDetails { FilePath = fileName, Scopes = scopes, ExistingUrn = existingUrn ?? "", IsStatusKnown = true };
        }

        public static UploadingDocumentDetails GetDocumentWithUnknownStatus(string filePath, string scopes)
        {
            // Status stays unknown, so upload first looks for an item of the same name in the
            // target folder.
            return new UploadingDocumentDetails { FilePath = filePath, Scopes = scopes, ExistingUrn = "", IsStatusKnown = false };
        }
    }

    public class BIM360Upload
    {
        private readonly BIM360Api _api;

        internal BIM360Upload(BIM360Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Uploads the local file as a new item, or a new version of the item it is known as. Null on failure.
        /// </summary>
        public TipVersion UploadFile(string projectId, string folderId, UploadingDocumentDetails document)
        {
            // The file is read only when the bytes are sent, after the storage object exists; a
            // read error is caught in upload and gives null.
            return upload(projectId, folderId, document, () => File.ReadAllBytes(document.FilePath));
        }

        public TipVersion UploadBytes(string projectId, byte[] data, string folderId, UploadingDocumentDetails document)
        {
            return upload(projectId, folderId, document, () => data);
        }

        /// <summary>
        /// Copies the tip version of the model into the folder as a new item.
        /// </summary>
        public bool CopyFile(string projectId, string modelUrn, string folderId)
        {
            var tip = _api.GetItemTip(projectId, modelUrn);
            // Without a tip version there is nothing to copy, so the call logs and returns false
            // before sending anything.
            if (tip?.data == null)
            {
                _api.log("No tip version found to copy for " + modelUrn, true);
                return false;
            }

            // "1" is an id local to this request: it ties the item's tip relationship to the
            // included version, which keeps the source tip's name.
            var body = new JObject
            {
                ["jsonapi"] = new JObject { ["version"] = "1.0" },
                ["data"] = new JObject
                {
                    ["type"] = "items",
                    ["relationships"] = new JObject { ["tip"] = BIM360Api.Ref("versions", "1"), ["parent"] = BIM360Api.Ref("folders", folderId) }
                },
                ["included"] = new JArray(new JObject { ["type"] = "versions", ["id"] = "1", ["attributes"] = new JObject { ["name"] = tip.data.attributes?.name } })
            };
            // The tip version's id is passed as copyFrom, so the service copies the contents; the
            // body only names the target folder.
            var response = _api.Send(Method.Post, $"data/v1/projects/{projectId}/items?copyFrom={Uri.EscapeDataString(tip.data.id)}", body);
            if (!response.IsSuccessful)
                _api.log($"Unable to copy {modelUrn}: {(int)response.StatusCode} {response.Content}", true);
            // A refused copy is logged with its status and body and reported as false, with no
            // exception.
            return response.IsSuccessful;
        }

        private TipVersion upload(string projectId, string folderId, UploadingDocumentDetails document, Func<byte[]> contents)
        {
            try
            {
                string name = document.Name;
                // A known status takes ExistingUrn as given ("" for new); an unknown one searches
                // the folder for the name.
                string itemId = document.IsStatusKnown ? document.ExistingUrn : existingItem(projectId, folderId, name);
                string storage = createStorage(projectId, folderId, name);
                putContents(storage, contents());

                // A docs project's scopes name it; its items take the docs types.
                bool docs = projectId.StartsWith("b.") || (document.Scopes ?? "").Contains("b360project");
                // One version object serves both branches: it is included in a new item, or posted
                // alone with a link to the existing item.
                var version = new JObject
                {
                    ["type"] = "versions",
                    ["attributes"] = new JObject { ["name"] = name, ["extension"] = BIM360Api.Extension(docs ? "versions:autodesk.bim360:File" : "versions:autodesk.core:File") },
                    ["relationships"] = new JObject { ["storage"] = BIM360Api.Ref("objects", storage) }
                };

                RestResponse response;
                // No item id means a new item, whose tip points at the version included under the
                // local id "1".
                if (string.IsNullOrEmpty(itemId))
                {
                    version["id"] = "1";
                    response = _api.Send(Method.Post, $"data/v1/projects/{projectId}/items", new JObject
                    {
                        ["jsonapi"] = new JObject { ["version"] = "1.0" },
                        ["data"] = new JObject
                        {
                            ["type"] = "items",
                            ["attributes"] = new JObject { ["displayName"] = name, ["extension"] = BIM360Api.Extension(docs ? "items:autodesk.bim360:File" : "items:autodesk.core:File") },
                            ["relationships"] = new JObject { ["tip"] = BIM360Api.Ref("versions", "1"), ["parent"] = BIM360Api.Ref("folders", folderId) }
                        },
                        ["included"] = new JArray(version)
                    });
                }
                else
                {
                    ((JObject)version["relationships"])["item"] = BIM360Api.Ref("items", itemId);
                    // Adding to an existing item posts only the version, linked to the item
                    // through relationships.item.
                    response = _api.Send(Method.Post, $"data/v1/projects/{projectId}/versions", new JObject { ["jsonapi"] = new JObject { ["version"] = "1.0" }, ["data"] = version });
                }
                BIM360Api.ThrowIfFailed(response, "Upload of " + name);

                var page = BIM360Api.ToPage(response.Content);
                // A new item's answer puts the created version under included; a version post
                // returns it as the main data.
                var created = string.IsNullOrEmpty(itemId) ? page.included.First(v => (string)v["type"] == "versions") : page.One;
                var tip = TipVersion.FromJson(created);
                // When the version names no item, the known item id is used, and then the main
                // data's id.
                tip.Id = tip.Id ?? itemId ?? (string)page.One["id"];
                return tip;
            }
            catch (AccessTokenException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _api.log($"Unable to upload {document.FilePath}: {ex.Message}", true);
                return null;
            }
        }

        private string existingItem(string projectId, string folderId, string name)
        {
            // Matches item display names without regard to case and takes the first match; "" when
            // none matches, which makes a new item.
            return _api.GetPages($"data/v1/projects/{projectId}/folders/{Uri.EscapeDataString(folderId)}/contents")
                .SelectMany(p => p.data)
                .Where(c => (string)c["type"] == "items" && string.Equals((string)c["attributes"]?["displayName"], name, StringComparison.OrdinalIgnoreCase))
                .Select(c => (string)c["id"]).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Asks for a storage object in the target folder and returns its id, which the signed
        /// upload and the final version post both use.
        /// </summary>
        private string createStorage(string projectId, string folderId, string name)
        {
            var response = _api.Send(Method.Post, $"data/v1/projects/{projectId}/storage", new JObject
            {
                ["jsonapi"] = new JObject { ["version"] = "1.0" },
                ["data"] = new JObject
                {
                    ["type"] = "objects",
                    ["attributes"] = new JObject { ["name"] = name },
                    ["relationships"] = new JObject { ["target"] = BIM360Api.Ref("folders", folderId) }
                }
            });
            BIM360Api.ThrowIfFailed(response, "Storage for " + name);
            return (string)BIM360Api.ToPage(response.Content).One["id"];
        }

        private void putContents(string storage, byte[] data)
        {
            // The GET on this resource returns the signed urls and the uploadKey that the
            // completing POST must send back.
            string resource = BIM360Download.ObjectResource(storage) + "/signeds3upload";
            var response = _api.Send(Method.Get, resource);
            BIM360Api.ThrowIfFailed(response, "Signed upload of " + storage);
            var signed = JObject.Parse(response.Content);

            // Only the first signed url is used, so all the data goes in a single PUT.
            var put = new RestRequest((string)signed["urls"]?[0], Method.Put);
            put.AddParameter(new BodyParameter("", data, "application/octet-stream", DataFormat.Binary));
            // The PUT goes straight to the signed url through its own RestClient, not through
            // _api.Send.
            BIM360Api.ThrowIfFailed(new RestClient().Execute(put), "Upload of the contents of " + storage);

            // The upload becomes usable only after this POST returns the uploadKey from the signed
            // answer.
            response = _api.Send(Method.Post, resource, new JObject { ["uploadKey"] = signed["uploadKey"] }, "application/json");
            BIM360Api.ThrowIfFailed(response, "Completing the upload of " + storage);
        }
    }
}
