/*
 * Wraps the Procore REST endpoints for companies, projects, folders and files in synchronous
 * RestSharp calls. Every call goes through send, which runs authorize to attach a bearer token and
 * the optional company header. send also retries once with a new token after a 401, throws on any
 * failure and deserializes the JSON body. The token is fetched lazily and refreshed when it
 * expires. The company id set by SetCurrentCompany is sent on every later request. Folder paths
 * are resolved one name at a time, and each step costs one request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Dalrafen.FileSync;
using Newtonsoft.Json;
using RestSharp;

namespace Clarity.FileSync
{
    /// <summary>
    /// REST client of Procore's companies, projects, document folders and files. Its base address is
    /// RestApiConsts.RA_PROCOREAPI (appSettings "ProcoreApiBaseUrl"). A file is uploaded in two steps: its content to the
    /// upload address that Procore hands out, then the file (or file version) that refers to that upload.
    /// </summary>
    public class ProcoreApi
    {
        private readonly ITokenDataAccess _access;
        private readonly Action<string, bool> _log;
        private readonly bool _verbose;
        /// <summary>
        /// Every authorized call shares this client and its base address. Only the content upload
        /// to the address Procore hands out uses a client of its own.
        /// </summary>
        private readonly RestClient _client = new RestClient(RestApiConsts.RA_PROCOREAPI);
        /// <summary>
        /// Cached OAuth token: null until the first request, replaced by authorize when expired,
        /// and cleared by send after a 401.
        /// </summary>
        private IToken _token;
        /// <summary>
        /// -1 means no company is set, so no Procore-Company-Id header is sent.
        /// </summary>
        private long _companyId = -1;

        /// <summary>
        /// Instances come only from GetProcoreAPI, and nothing is fetched until the first request.
        /// </summary>
        private ProcoreApi(ITokenDataAccess access, Action<string, bool> log, bool enableVerboseLogging)
        {
            _access = access;
            _log = log;
            _verbose = enableVerboseLogging;
        }

        public static ProcoreApi GetProcoreAPI(ITokenDataAccess oAuthTokenAccess, Action<string, bool> logF, bool enableVerboseLogging)
        {
            return new ProcoreApi(oAuthTokenAccess, logF, enableVerboseLogging);
        }

        public IList<ProcoreCompany> GetCompanies()
        {
            return send<List<ProcoreCompany>>(new RestRequest("/rest/v1.0/companies"));
        }

        /// <summary>The company that the following requests act for.</summary>
        public void SetCurrentCompany(long companyId)
        {
            _companyId = companyId;
        }

        public IList<ProcoreProject> GetProjects(long companyId)
        {
            return send<List<ProcoreProject>>(new RestRequest($"/rest/v1.0/projects?company_id={companyId}"));
        }

        /// <summary>A folder with its sub-folders and files.</summary>
        public ProcoreSyncFolder GetFolderWithContents(ProcoreProject project, long folderId)
        {
            return send<ProcoreSyncFolder>(new RestRequest($"/rest/v1.0/folders/{folderId}?project_id={project.id}"));
        }

        /// <summary>The folder at a path of folder names from the project's root ('/' or '\' between them); null when one is missing.</summary>
        public ProcoreSyncFolder GetFolderByPath(ProcoreProject project, string path)
        {
            // The folder list requested without an id is the project's root. Example: for
            // Drawings/Arch, the root's child Drawings is found (ignoring case) and fetched, then
            // its child Arch. An empty path returns the root itself.
            var folder = send<ProcoreSyncFolder>(new RestRequest($"/rest/v1.0/folders?project_id={project.id}"));
            foreach (var part in (path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var child = folder.folders?.FirstOrDefault(f => string.Equals(f.name, part, StringComparison.OrdinalIgnoreCase));
                if (child == null)
                    return null;
                folder = GetFolderWithContents(project, child.GetID());
            }
            return folder;
        }

        public ProcoreSyncFolder CreateFolder(ProcoreProject project, long parentId, string name)
        {
            var body = new ProcoreFolderCreate();
            body.folder.parent_id = parentId;
            body.folder.name = name;
            return send<ProcoreSyncFolder>(new RestRequest($"/rest/v1.0/folders?project_id={project.id}", Method.Post).AddJsonBody(body));
        }

        /// <summary>
        /// The folder at a path of folder names below parent ('/' or '\' between them), each missing folder created on the way.
        /// </summary>
        public ProcoreSyncFolder CheckAndCreateFolder(ProcoreProject project, ProcoreSyncFolder parent, string relativePath)
        {
            var folder = parent;
            // Each step fetches the current folder's contents and then either reuses a child of
            // the same name (ignoring case) or creates it. Calling this twice with the same path
            // therefore creates nothing the second time.
            foreach (var part in (relativePath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var contents = GetFolderWithContents(project, folder.GetID());
                var child = contents.folders?.FirstOrDefault(f => string.Equals(f.name, part, StringComparison.OrdinalIgnoreCase));
                folder = child ?? CreateFolder(project, folder.GetID(), part);
            }
            return folder;
        }

        /// <summary>The files under a folder (with their folder), in its sub-folders too when recursing; with the folders themselves when asked.</summary>
        public IEnumerable<ProcoreFolderFile> GetFiles(ProcoreProject project, ProcoreSyncFolder folder, bool recurse, bool includeFolders)
        {
            // The body runs only when the result is enumerated, and each enumeration sends all the
            // requests again.
            var contents = GetFolderWithContents(project, folder.GetID());
            // Order is depth-first: a folder entry, then its files, then each sub-folder in turn.
            // Sub-folders are always searched with recurse set to true.
            if (includeFolders)
                yield return new ProcoreFolderFile(contents);
            foreach (var file in contents.files ?? new List<ProcoreSyncFile>())
                yield return new ProcoreFolderFile(contents, file);
            if (!recurse)
                yield break;
            foreach (var sub in contents.folders ?? new List<ProcoreSyncFolder>())
                foreach (var item in GetFiles(project, sub, true, includeFolders))
                    yield return item;
        }

        public bool DeleteFile(ProcoreProject project, IFileSync file)
        {
            // send throws on failure, so reaching the return means the delete succeeded.
            send<object>(new RestRequest($"/rest/v1.0/files/{file.id}?project_id={project.id}", Method.Delete));
            return true;
        }

        public byte[] DownloadBytes(ProcoreFolderFile file)
        {
            // The whole file is held in memory before the array is returned.
            using (var content = new MemoryStream())
            {
                download(file, content);
                return content.ToArray();
            }
        }

        public bool DownloadFile(ProcoreFolderFile file, string destination)
        {
            // File.Create overwrites an existing file. The stream is closed before the existence
            // check runs.
            using (var target = File.Create(destination))
                download(file, target);
            return File.Exists(destination);
        }

        public IFileSync UploadNewFile(ProcoreProject project, ProcoreSyncFolder folder, IFileSync localFile)
        {
            var body = new ProcoreFileCreateRequest();
            body.file.parent_id = folder.GetID();
            body.file.name = localFile.name;
            // The content goes up first, and its upload id then ties the new file record to that
            // content.
            body.file.upload_uuid = upload(project, localFile);
            var created = send<ProcoreSyncFile>(new RestRequest($"/rest/v1.0/files?project_id={project.id}", Method.Post).AddJsonBody(body));
            // The caller's own localFile object is returned, after the created record's
            // PopulateUploadedDocument has been given it.
            created.PopulateUploadedDocument(localFile);
            return localFile;
        }

        public IFileSync UploadNewVersion(ProcoreProject project, ProcoreFolderFile existingFile, IFileSync localFile)
        {
            var body = new ProcoreFileVersionCreate();
            body.file_version.name = localFile.name;
            body.file_version.upload_uuid = upload(project, localFile);
            // Adds a version to the existing file rather than creating a second file with the same
            // name.
            var version = send<ProcoreSyncFileVersion>(new RestRequest($"/rest/v1.0/files/{existingFile.File.id}/file_versions?project_id={project.id}", Method.Post).AddJsonBody(body));
            version.PopulateUploadedDocument(localFile);
            return localFile;
        }

        // Sends the file's content to a new upload and returns the upload's id.
        private string upload(ProcoreProject project, IFileSync localFile)
        {
            // This request returns three things: the address to send the content to, the form
            // fields to send with it, and the id that later names the upload.
            var slot = send<ProcoreUploadRespose>(new RestRequest($"/rest/v1.0/projects/{project.id}/uploads", Method.Post)
                .AddJsonBody(new { response_filename = localFile.name }));
            var request = new RestRequest(slot.url, Method.Post).AddFile("file", localFile.fullPath);
            foreach (var field in slot.fields ?? new Dictionary<string, string>())
                request.AddParameter(field.Key, field.Value);
            // A separate client, without authorize, sends this multipart POST, so no bearer token
            // or company header goes to the upload address. The slot's fields travel as form
            // parameters beside the file.
            var response = new RestClient().Execute(request);
            if (!response.IsSuccessful)
                throw new ApplicationException($"Procore: upload of {localFile.name} failed ({response.StatusCode}): {response.Content}");
            return slot.uuid;
        }

        private void download(ProcoreFolderFile file, Stream target)
        {
            // A file without a download address fails before any request is made.
            var url = file.DownloadURL ?? throw new ApplicationException($"Procore: no version to download of {file.name}!");
            using (var content = _client.DownloadStream(authorize(new RestRequest(url))))
            {
                if (content == null)
                    throw new ApplicationException($"Procore: download of {file.name} failed!");
                content.CopyTo(target);
            }
        }

        private T send<T>(RestRequest request)
        {
            var response = _client.Execute(authorize(request));
            if (_verbose)
                _log?.Invoke($"Procore: {request.Method} {request.Resource} -> {(int)response.StatusCode}", false);
            // On a 401 the cached token is dropped, so authorize asks GetAuthToken for a new one
            // and the same request is sent once more. AddOrUpdateHeader replaces the old
            // Authorization header rather than adding a second one.
            if (response.StatusCode == HttpStatusCode.Unauthorized && _token != null)
            {
                _token = null;
                response = _client.Execute(authorize(request));
            }
            if (!response.IsSuccessful)
                throw new ApplicationException($"Procore: {request.Method} {request.Resource} failed ({response.StatusCode}): {RestHelper.TruncatedContent(response.Content)}");
            return JsonConvert.DeserializeObject<T>(response.Content ?? "");
        }

        private RestRequest authorize(RestRequest request)
        {
            // With no token yet, a new one comes from GetAuthToken; an expired one is exchanged
            // through RefreshAuthToken. A null or unsuccessful result throws.
            if (_token == null || _token.IsExpired)
            {
                var result = _token == null ? _access.GetAuthToken() : _access.RefreshAuthToken(_token);
                if (result == null || !result.Success)
                    throw new ApplicationException("Unable to get the Procore OAuth token! Check Server/Settings/OAuth.");
                _token = result.Token;
            }
            request.AddOrUpdateHeader("Authorization", "Bearer " + _token.AccessToken);
            if (_companyId >= 0)
                request.AddOrUpdateHeader("Procore-Company-Id", _companyId.ToString());
            return request;
        }
    }
}
