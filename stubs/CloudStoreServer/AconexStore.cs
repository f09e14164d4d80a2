// Stand-in for Aconex's document register API (api/projects/{id}/register...): <data>/aconex/<project id>/<document number>/<file>,
// the document's fields as last uploaded in <project id>/<document number>.xml.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// Answers only routes under api/projects/&lt;numeric id&gt; whose project folder exists, and
    /// returns without writing a reply for anything else. A document's id is derived from its store
    /// path by StoreRequest.NumberOf, and lookups by id scan the project's folders for a match.
    /// Search filters the documents that hold a file, term by term, and then pages them. A new
    /// upload or a supersede deletes the document folder's earlier files before writing the new
    /// one. Job routes answer at once: a job's status is COMPLETED exactly when its id names a
    /// stored document, and FAILED otherwise.
    /// </summary>
    public sealed class AconexStore : IStore
    {
        public string Name => "aconex";

        public void Handle(StoreRequest request)
        {
            var parts = request.Route.Split('/');
            // a project that the store has no folder of is refused as a wrong one is
            if (parts.Length < 4 || parts[0] != "api" || parts[1] != "projects" || !int.TryParse(parts[2], out _) || !Directory.Exists(request.Local(parts[2])))
                return;
            var project = parts[2];
            var route = string.Join("/", parts.Skip(3));
            var get = request.Method == "GET";
            var document = parts.Length > 4 && long.TryParse(parts[4], out var id) ? find(request, project, id) : null;

            if (get && route == "register")
                search(request, project);
            else if (get && route == "register/schema")
                xml(request, new XElement("AconexDocumentSchema", new XElement("Fields", new[] { "DocumentNumber", "Title", "Revision", "Discipline", "HasFile" }.Select(f => new XElement("Field", f)))));
            else if (get && parts[3] == "jobs" && parts.Length == 5)
                xml(request, new XElement("AconexBackgroundJobStatus", new XElement("Status", document != null ? "COMPLETED" : "FAILED"),
                    new XElement("ErrorDetails", document != null ? "" : "no such document"), new XElement("EntityId", parts[4])));
            else if (get && document != null && parts.Length == 6 && parts[5] == "metadata")
                xml(request, documentXml(request, "RegisterDocument", document));
            else if (get && document != null && parts.Length == 6 && parts[5] == "file")
                request.Bytes(200, request.Query("zip") == "true" ? zipped(fileOf(request, document)) : File.ReadAllBytes(fileOf(request, document)));
            else if (request.Method == "POST" && (route == "register" || route == "register/jobs"))
            {
                var created = store(request, project, null);
                xml(request, route == "register"
                    ? new XElement("RegisterDocumentResult", new XElement("Success", created != null), new XElement("RegisterDocument", created != null ? idOf(created) : 0))
                    : new XElement("AconexChunkUploadResult", new XElement("Success", created != null), new XElement("JobId", created != null ? idOf(created) : 0)));
            }
            else if (request.Method == "POST" && document != null && parts.Length >= 6 && parts[5] == "supersede")
            {
                var replaced = store(request, project, document);
                xml(request, parts.Length == 6
                    ? new XElement("RegisterDocumentResult", new XElement("Success", replaced != null), new XElement("RegisterDocument", idOf(document)))
                    : new XElement("AconexChunkUploadResult", new XElement("Success", replaced != null), new XElement("JobId", idOf(document))));
            }
        }

        // One page of the register's documents that match the query ("field:value" terms joined by AND or NOT, '*' as
        // wildcard; the fields docno, title and filename, any other field matching any of them).
        private static void search(StoreRequest request, string project)
        {
            var folder = request.Local(project);
            var documents = (Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0]).Select(request.Relative).OrderBy(d => d, StringComparer.Ordinal)
                .Where(d => fileOf(request, d) != null).ToList();
            var negate = false;
            foreach (var term in (request.Query("search_query") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (term == "AND" || term == "NOT")
                {
                    negate = term == "NOT";
                    continue;
                }
                var field = term.Contains(':') ? term.Substring(0, term.IndexOf(':')).ToLowerInvariant() : "*";
                var value = new Regex("^" + Regex.Escape(term.Substring(term.IndexOf(':') + 1).Trim('"')).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
                documents = documents.Where(d => negate != new[] { ("docno", Path.GetFileName(d)), ("title", fieldOf(request, d, "Title", Path.GetFileNameWithoutExtension(fileOf(request, d)))), ("filename", Path.GetFileName(fileOf(request, d))) }
                    .Any(f => (field == f.Item1 || (field != "docno" && field != "title" && field != "filename")) && value.IsMatch(f.Item2))).ToList();
                negate = false;
            }
            var size = Math.Max(1, int.TryParse(request.Query("page_size"), out var s) ? s : 50);
            var page = Math.Max(1, int.TryParse(request.Query("page_number"), out var p) ? p : 1);
            var onPage = documents.Skip((page - 1) * size).Take(size).ToList();
            xml(request, new XElement("RegisterSearch",
                new XElement("TotalPages", Math.Max(1, (documents.Count + size - 1) / size)), new XElement("CurrentPage", page), new XElement("TotalResultsOnPage", onPage.Count),
                new XElement("SearchResults", onPage.Select(d => documentXml(request, "Document", d)))));
        }

        private static XElement documentXml(StoreRequest request, string name, string document)
        {
            var file = new FileInfo(fileOf(request, document));
            return new XElement(name, new XElement("DocumentId", idOf(document)), new XElement("DocumentNumber", Path.GetFileName(document)),
                new XElement("Title", fieldOf(request, document, "Title", Path.GetFileNameWithoutExtension(file.Name))), new XElement("Revision", fieldOf(request, document, "Revision", "")),
                new XElement("Discipline", fieldOf(request, document, "Discipline", "")),
                new XElement("Filename", file.Name), new XElement("FileSize", file.Length), new XElement("DateModified", file.LastWriteTimeUtc.ToString("o")),
                new XElement("VersionNumber", StoreRequest.VersionOf(file.FullName)));
        }

        // Registers the uploaded file as a new document (numbered by its metadata, else by its file name), or as the
        // document's new version, with the fields sent (the metadata's Document element, kept beside its folder); returns the document's store path.
        private static string store(StoreRequest request, string project, string document)
        {
            var upload = request.FormFile();
            if (upload == null)
                return null;
            if (document == null)
            {
                var text = request.FormField("metadata") ?? "";
                var number = Regex.Match(text, "<DocumentNumber>([^<]+)</DocumentNumber>");
                var autoNumber = Regex.IsMatch(text, "<AutoNumber>true</AutoNumber>");
                document = project + "/" + (number.Success && !autoNumber ? System.Net.WebUtility.HtmlDecode(number.Groups[1].Value) : Path.GetFileNameWithoutExtension(upload.Item1));
            }
            var folder = Directory.CreateDirectory(request.Local(document)).FullName;
            foreach (var old in Directory.GetFiles(folder))
                File.Delete(old);
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(upload.Item1)), upload.Item2);
            File.WriteAllText(request.Local(document) + ".xml", request.FormField("metadata") ?? "<Document />");
            return document;
        }

        // A field of the document as last uploaded (the register's own value when it has none).
        private static string fieldOf(StoreRequest request, string document, string name, string otherwise)
        {
            var fields = request.Local(document) + ".xml";
            var value = File.Exists(fields) ? (string)XElement.Load(fields).Element(name) : null;
            return string.IsNullOrEmpty(value) ? otherwise : value;
        }

        private static string fileOf(StoreRequest request, string document) => Directory.GetFiles(request.Local(document)).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();

        private static string find(StoreRequest request, string project, long id)
        {
            var folder = request.Local(project);
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(request.Relative).FirstOrDefault(d => idOf(d) == id) : null;
        }

        private static byte[] zipped(string file)
        {
            using (var zip = new MemoryStream())
            {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                using (var content = File.OpenRead(file))
                    content.CopyTo(entry);
                return zip.ToArray();
            }
        }

        private static void xml(StoreRequest request, XElement reply) => request.Bytes(200, Encoding.UTF8.GetBytes(reply.ToString()), "application/xml");

        private static long idOf(string path) => StoreRequest.NumberOf(path);
    }
}
