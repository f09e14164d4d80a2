// Stand-in for the BIM 360/ACC document service's attributes (bim360/docs/v1/projects/<project GUID>/...): the custom
// attributes that folders define, and the attributes of each file.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// The store keeps, in .attributes.json at its root, the custom attributes that folders define ("definitions": by a
    /// folder's store path, a list of { id, name, type, arrayValues }; a folder has those of the folders above it too) and
    /// each file's values ("values": by the file's store path, the value of each attribute by its name), e.g.
    /// { "definitions": { "Firm/Tower/Project Files": [ { "id": 1, "name": "Discipline", "type": "string" } ] }, "values": { "Firm/Tower/Project Files/a.pdf": { "Discipline": "Architectural" } } }.
    /// </summary>
    public partial class Bim360Store
    {
        private const string Attributes = ".attributes.json";
        private static readonly object _attributes = new object();

        private static void handleAttributes(StoreRequest request, string[] s)
        {
            lock (_attributes)
            {
                var kept = File.Exists(request.Local(Attributes)) ? JObject.Parse(File.ReadAllText(request.Local(Attributes))) : new JObject();
                if (request.Method == "POST" && matches(s, "bim360/docs/v1/projects/*/versions:batch-get"))
                {
                    var files = ((JArray)request.JsonBody["urns"] ?? new JArray()).Select(u => (urn: (string)u, file: localItem(request, (string)u))).ToList();
                    request.Json(200, new JObject
                    {
                        ["results"] = new JArray(files.Where(f => File.Exists(f.file)).Select(f => new JObject
                        {
                            ["itemUrn"] = f.urn,
                            ["name"] = Path.GetFileName(f.file),
                            ["title"] = Path.GetFileNameWithoutExtension(f.file),
                            ["number"] = "",
                            ["revisionNumber"] = StoreRequest.VersionOf(f.file),
                            ["customAttributes"] = new JArray(definitions(request, kept, Path.GetDirectoryName(f.file)).Where(d => kept["values"]?[request.Relative(f.file)]?[(string)d["name"]] != null)
                                .Select(d => new JObject { ["id"] = d["id"], ["name"] = d["name"], ["type"] = d["type"], ["value"] = kept["values"][request.Relative(f.file)][(string)d["name"]] }))
                        })),
                        ["errors"] = new JArray(files.Where(f => !File.Exists(f.file)).Select(f => new JObject { ["code"] = "NOT_FOUND", ["title"] = "No such version", ["detail"] = f.urn }))
                    });
                }
                else if (request.Method == "GET" && matches(s, "bim360/docs/v1/projects/*/folders/*/custom-attribute-definitions") && Directory.Exists(localItem(request, s[6])))
                {
                    var offset = int.TryParse(request.Query("offset"), out var o) ? o : 0;
                    var limit = int.TryParse(request.Query("limit"), out var l) ? l : 200;
                    request.Json(200, new JObject { ["results"] = new JArray(definitions(request, kept, localItem(request, s[6])).Skip(offset).Take(limit)) });
                }
                else if (request.Method == "POST" && matches(s, "bim360/docs/v1/projects/*/versions/*/custom-attributes:batch-update") && File.Exists(localItem(request, s[6])))
                {
                    var file = localItem(request, s[6]);
                    var defined = definitions(request, kept, Path.GetDirectoryName(file)).ToList();
                    var sent = (JArray)JToken.Parse(System.Text.Encoding.UTF8.GetString(request.Body));
                    var unknown = sent.Where(a => !defined.Any(d => (int)d["id"] == (int)a["id"])).Select(a => (string)a["id"]).ToList();
                    if (unknown.Count > 0)
                        request.Json(400, new { errors = new[] { new { detail = "No such attribute for this folder: " + string.Join(", ", unknown) } } });
                    else
                    {
                        var values = (JObject)(kept["values"] ?? (kept["values"] = new JObject()));
                        var ofFile = (JObject)(values[request.Relative(file)] ?? (values[request.Relative(file)] = new JObject()));
                        foreach (var a in sent)
                            ofFile[(string)defined.First(d => (int)d["id"] == (int)a["id"])["name"]] = a["value"];
                        File.WriteAllText(request.Local(Attributes), kept.ToString());
                        request.Json(200, new JObject { ["results"] = sent });
                    }
                }
            }
        }

        /// <summary>The custom attributes of a folder: those defined on it and on the folders above it.</summary>
        private static System.Collections.Generic.IEnumerable<JObject> definitions(StoreRequest request, JObject kept, string folder)
        {
            var path = request.Relative(folder);
            return (kept["definitions"] as JObject ?? new JObject()).Properties().Where(p => path == p.Name || path.StartsWith(p.Name + "/"))
                .SelectMany(p => p.Value.Cast<JObject>());
        }
    }
}
