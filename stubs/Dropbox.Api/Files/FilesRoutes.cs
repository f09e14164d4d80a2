// Stand-in for the file routes of the Dropbox client (client.Files), on the local folder that holds the Dropbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public class FilesRoutes
    {
        private const int PageSize = 500;
        private readonly string _root;

        internal FilesRoutes(string root)
        {
            _root = Path.GetFullPath(root);
        }

        public Task<CreateFolderResult> CreateFolderV2Async(string path, bool autorename = false)
        {
            var local = toLocal(path);
            // Failures here are plain exceptions such as InvalidOperationException,
            // FileNotFoundException and DirectoryNotFoundException, thrown before a task is
            // returned. The library instead fails the task with ApiException of the route's error
            // type. An existing folder is the only case that gives an ApiException here, and
            // autorename is ignored.
            if (File.Exists(local))
                throw new InvalidOperationException($"path/conflict/file: {path}");
            if (Directory.Exists(local))
                return Task.FromException<CreateFolderResult>(new ApiException<CreateFolderError>(
                    new CreateFolderError.Path(new WriteError.Conflict(WriteConflictError.Folder.Instance)), $"path/conflict/folder: {path}"));
            Directory.CreateDirectory(local);
            return Task.FromResult(new CreateFolderResult { Metadata = (FolderMetadata)metadata(local) });
        }

        public Task<Metadata> DeleteAsync(string path)
        {
            var local = toLocal(path);
            if (File.Exists(local))
                File.Delete(local);
            else if (Directory.Exists(local))
                Directory.Delete(local, true);
            else
                throw new FileNotFoundException($"path_lookup/not_found: {path}");
            // Delete answers with an empty DeletedMetadata, where the library returns the metadata
            // of the file or folder that was deleted.
            return Task.FromResult<Metadata>(new DeletedMetadata());
        }

        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive = false)
        {
            var local = toLocal(path);
            if (!Directory.Exists(local))
                throw new DirectoryNotFoundException($"path/not_found: {path}");
            return Task.FromResult(page(local, recursive, 0));
        }

        /// <summary>The next page; the cursor holds the offset, the recursion flag and the folder.</summary>
        public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        {
            var parts = cursor.Split(new[] { '|' }, 3);
            return Task.FromResult(page(parts[2], bool.Parse(parts[1]), int.Parse(parts[0])));
        }

        public Task<DownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            var local = toLocal(path);
            if (!File.Exists(local))
                throw new FileNotFoundException($"path/not_found: {path}");
            return Task.FromResult(new DownloadResponse<FileMetadata>((FileMetadata)metadata(local), local));
        }

        public Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, bool autorename = false, DateTime? clientModified = null, bool mute = false, Stream body = null)
        {
            var local = toLocal(path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local));
            // An existing file is always overwritten, since mode and autorename are ignored;
            // Dropbox's default add mode instead fails with a conflict error.
            using (var file = File.Create(local))
                body?.CopyTo(file);
            if (clientModified.HasValue)
                File.SetLastWriteTimeUtc(local, clientModified.Value.ToUniversalTime());
            return Task.FromResult((FileMetadata)metadata(local));
        }

        public Task<UploadSessionStartResult> UploadSessionStartAsync(bool close = false, Stream body = null)
        {
            var sessionId = Guid.NewGuid().ToString("N");
            using (var part = File.Create(sessionFile(sessionId)))
                body?.CopyTo(part);
            return Task.FromResult(new UploadSessionStartResult { SessionId = sessionId });
        }

        public Task UploadSessionAppendV2Async(UploadSessionCursor cursor, bool close = false, Stream body = null)
        {
            append(cursor, body);
            return Task.FromResult(0);
        }

        public Task<FileMetadata> UploadSessionFinishAsync(UploadSessionCursor cursor, CommitInfo commit, Stream body = null)
        {
            append(cursor, body);
            var local = toLocal(commit.Path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local));
            if (File.Exists(local))
                File.Delete(local);
            File.Move(sessionFile(cursor.SessionId), local);
            return Task.FromResult((FileMetadata)metadata(local));
        }

        private void append(UploadSessionCursor cursor, Stream body)
        {
            var partFile = sessionFile(cursor.SessionId);
            if (!File.Exists(partFile))
                throw new InvalidOperationException($"lookup_failed/not_found: upload session {cursor.SessionId}");
            using (var part = new FileStream(partFile, FileMode.Append))
            {
                if ((ulong)part.Length != cursor.Offset)
                    throw new InvalidOperationException($"lookup_failed/incorrect_offset: {part.Length}");
                body?.CopyTo(part);
            }
        }

        private static string sessionFile(string sessionId)
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dropbox-upload-" + sessionId);
        }

        private ListFolderResult page(string localFolder, bool recursive, int offset)
        {
            var all = Directory.EnumerateFileSystemEntries(localFolder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(e => e, StringComparer.Ordinal).ToList();
            var hasMore = offset + PageSize < all.Count;
            return new ListFolderResult
            {
                Entries = all.Skip(offset).Take(PageSize).Select(metadata).ToList(),
                HasMore = hasMore,
                Cursor = hasMore ? $"{offset + PageSize}|{recursive}|{localFolder}" : ""
            };
        }

        private Metadata metadata(string local)
        {
            var display = "/" + local.Substring(_root.Length).Replace('\\', '/').Trim('/');
            var id = "id:" + hash(display.ToLowerInvariant());
            if (Directory.Exists(local))
                return new FolderMetadata { Id = id, Name = System.IO.Path.GetFileName(local), PathDisplay = display, PathLower = display.ToLowerInvariant() };
            var info = new FileInfo(local);
            // ServerModified is just the file's write time, which UploadAsync sets from
            // clientModified, where Dropbox gives the time the upload reached the server.
            return new FileMetadata
            {
                Id = id, Name = info.Name, PathDisplay = display, PathLower = display.ToLowerInvariant(), Size = (ulong)info.Length,
                ClientModified = info.LastWriteTimeUtc, ServerModified = info.LastWriteTimeUtc, Rev = info.LastWriteTimeUtc.Ticks.ToString("x")
            };
        }

        // Dropbox paths ignore case: each part of the path takes the case of the entry that is already there.
        private string toLocal(string path)
        {
            var local = _root;
            foreach (var part in (path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var existing = Directory.Exists(local)
                    ? Directory.EnumerateFileSystemEntries(local).FirstOrDefault(e => string.Equals(System.IO.Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase))
                    : null;
                local = existing ?? System.IO.Path.Combine(local, part);
            }
            return local;
        }

        private static string hash(string text)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }
    }
}
