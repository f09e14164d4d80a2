// Stand-in for Procore's REST API (rest/v1.0: companies, projects, document folders and files, uploads): one company whose projects are the top folders of <data>/procore.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace CloudStoreServer
{
    public sealed class ProcoreStore : IStore
    {
        // uploads sent to the address handed out, until a file or file version takes them
        private readonly ConcurrentDictionary<string, byte[]> _uploads = new ConcurrentDictionary<string, byte[]>();

        public string Name => "procore";

        public void Handle(StoreRequest request)
        {
            var parts = request.Route.Split('/');
            var post = request.Method == "POST";
            if (parts[0] == "uploads" && parts.Length == 2 && post)
            {
                _uploads[parts[1]] = request.FormFile()?.Item2 ?? request.Body;
                request.Json(204, "");
                return;
            }
            if (parts[0] == "prostore" && parts.Length == 3)
            {
                var stored = find(request, parts[1], parts[2]);
                if (stored != null && File.Exists(request.Local(stored)))
                    request.Bytes(200, File.ReadAllBytes(request.Local(stored)));
                return;
            }
            if (parts.Length < 3 || parts[0] != "rest" || parts[1] != "v1.0")
                return;
            var project = request.Query("project_id");
            var route = string.Join("/", parts.Skip(2));
            var body = post ? request.JsonBody : null;

            // One fixed company with id 1 answers for every caller, and the projects list below
            // ignores any company_id, which Procore requires.
            if (route == "companies")
                request.Json(200, new[] { new { id = 1, is_active = true, name = "Procore" } });
            else if (route == "projects")
                request.Json(200, Directory.GetDirectories(request.StoreFolder).Select(request.Relative).OrderBy(p => p, StringComparer.Ordinal)
                    .Select(p => new { id = idOf(p), name = p, active = true }));
            else if (parts[2] == "projects" && parts.Length == 5 && parts[4] == "uploads" && post)
            {
                var uuid = Guid.NewGuid().ToString("N");
                // The fields hold only key, where Procore also hands out the storage service's
                // signed form fields to post along with the file.
                request.Json(201, new { uuid, url = $"http://{request.Header("Host")}/{Name}/uploads/{uuid}", fields = new { key = uuid } });
            }
            else if (route == "folders" && !post)
                reply(request, project, find(request, project, project), true);
            else if (parts[2] == "folders" && parts.Length == 4 && !post)
                reply(request, project, find(request, project, parts[3]), true);
            else if (route == "folders")
            {
                var parent = find(request, project, (string)body["folder"]["parent_id"]);
                var created = parent + "/" + (string)body["folder"]["name"];
                Directory.CreateDirectory(request.Local(created));
                reply(request, project, created, true);
            }
            else if (route == "files" && post && _uploads.TryRemove((string)body["file"]["upload_uuid"] ?? "", out var content))
            {
                var created = find(request, project, (string)body["file"]["parent_id"]) + "/" + (string)body["file"]["name"];
                File.WriteAllBytes(request.Local(created), content);
                reply(request, project, created, false);
            }
            else if (parts[2] == "files" && parts.Length == 5 && parts[4] == "file_versions" && post
                     && _uploads.TryRemove((string)body["file_version"]["upload_uuid"] ?? "", out content))
            {
                var existing = find(request, project, parts[3]);
                File.WriteAllBytes(request.Local(existing), content);
                var info = new FileInfo(request.Local(existing));
                // The new content overwrites the file and the version answered is always number 1,
                // where Procore keeps earlier versions and numbers each new one higher.
                request.Json(201, new { file_id = idOf(existing), id = idOf(existing), size = info.Length, number = 1, created_at = info.LastWriteTimeUtc });
            }
            else if (parts[2] == "files" && parts.Length == 4 && request.Method == "DELETE")
            {
                var existing = find(request, project, parts[3]);
                if (existing != null && File.Exists(request.Local(existing)))
                {
                    File.Delete(request.Local(existing));
                    request.Json(200, new { });
                }
            }
        }

        private void reply(StoreRequest request, string project, string path, bool folder)
        {
            if (path == null)
                request.Json(404, new { errors = "not found" });
            else
                request.Json(folder ? 200 : 201, folder ? this.folder(request, project, path, true) : file(request, project, path));
        }

        private object folder(StoreRequest request, string project, string path, bool contents)
        {
            var local = request.Local(path);
            var inProject = withinProject(path);
            return new
            {
                id = idOf(path),
                name = Path.GetFileName(local),
                name_with_path = inProject,
                parent_id = inProject.Length == 0 ? (long?)null : idOf(path.Substring(0, path.LastIndexOf('/'))),
                is_deleted = false,
                has_children = Directory.EnumerateFileSystemEntries(local).Any(),
                has_children_files = Directory.EnumerateFiles(local).Any(),
                has_children_folders = Directory.EnumerateDirectories(local).Any(),
                folders = contents ? Directory.GetDirectories(local).OrderBy(d => d, StringComparer.Ordinal).Select(d => folder(request, project, request.Relative(d), false)).ToList() : null,
                files = contents ? Directory.GetFiles(local).OrderBy(f => f, StringComparer.Ordinal).Select(f => file(request, project, request.Relative(f))).ToList() : null,
            };
        }

        private object file(StoreRequest request, string project, string path)
        {
            var info = new FileInfo(request.Local(path));
            var id = idOf(path);
            return new
            {
                id,
                name = info.Name,
                name_with_path = withinProject(path),
                parent_id = idOf(path.Substring(0, path.LastIndexOf('/'))),
                size = info.Length,
                is_deleted = false,
                created_at = info.CreationTimeUtc,
                updated_at = info.LastWriteTimeUtc,
                file_versions = new[]
                {
                    new { id, file_id = id, number = 1, size = info.Length, created_at = info.LastWriteTimeUtc, url = $"http://{request.Header("Host")}/{Name}/prostore/{project}/{id}" }
                },
            };
        }

        // The path below the project's folder ("" for its root folder).
        private static string withinProject(string path) => path.Contains('/') ? path.Substring(path.IndexOf('/') + 1) : "";

        // The store path (project folder first) of a project's folder or file by its id; the project's id is its root folder's.
        private static string find(StoreRequest request, string projectId, string id)
        {
            var project = Directory.GetDirectories(request.StoreFolder).Select(request.Relative).FirstOrDefault(p => idOf(p).ToString() == projectId);
            if (project == null)
                return null;
            return new[] { project }.Concat(Directory.EnumerateFileSystemEntries(request.Local(project), "*", SearchOption.AllDirectories).Select(request.Relative))
                .FirstOrDefault(p => idOf(p).ToString() == id);
        }

        private static long idOf(string path) => StoreRequest.NumberOf(path);
    }
}
