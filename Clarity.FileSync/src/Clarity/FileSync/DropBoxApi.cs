/*
 * Wraps the Dropbox .NET SDK behind the sync provider interfaces so callers can list, download,
 * upload and delete files and create folders by path. The synchronous members block on the async
 * ones. The async members normalize paths with DropboxFormatting, page through listings with a
 * cursor, and choose either a single-request upload or a session-based chunked upload by size. Two
 * SDK clients are built lazily and cached for the object's lifetime: a plain client for listing,
 * downloading and deleting, and an upload client on a shared long-timeout HttpClient for uploads
 * and folder creation. Rate-limit errors on uploads and folder creation are retried, up to three
 * attempts in all, after waiting the server's RetryAfter.
 */
using System;
using System.Linq;
using Dropbox.Api;
using Dropbox.Api.Files;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Web;
using Clarity.OAuth;
using Clarity.FileSync.SyncModels;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Clarity.FileAccessor;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    /// <summary>
    /// Instances come only from GetDropBoxAPI, because the constructor is private.
    /// </summary>
    public class DropBoxApi : IFileSyncProviderApi, IFileSyncProviderByteTransferApi
    {
        // This class is a wrapper around the Dropbox API.
        // It's goals are to hide the complexity of the Dropbox API and expose it as something more similar to File IO.

        ITokenDataAccess _access;
        /// <summary>
        /// Optional callback that takes a message and a prominence flag; log() invokes it only when
        /// it is not null.
        /// </summary>
        Action<string, bool> _LogFunc;
        /// <summary>
        /// Client for listing, downloading and deleting; getClient builds it on first use and
        /// reuses it afterwards.
        /// </summary>
        DropboxClient _client;
        /// <summary>
        /// Client for uploads and folder creation, built by getClientUpload on the HttpClient from
        /// getHttpClient with up to 4 retries on error.
        /// </summary>
        DropboxClient _clientUpload;
        /// <summary>
        /// Created once by getHttpClient and shared by the upload client.
        /// </summary>
        HttpClient _httpClient;

        /// <summary>
        /// Read buffer size for downloads, 100 MiB (100 × 1024 × 1024); each download call
        /// allocates one buffer of this size.
        /// </summary>
        const int _bufferSize = 104857600;
        /// <summary>
        /// Chunk size for session uploads, 50 MiB; files above the 150 MiB threshold in
        /// UploadFileAsync are sent in pieces of this size.
        /// </summary>
        const int MAX_CHUNK = 52428800;

        private DropBoxApi(ITokenDataAccess access, Action<string, bool> log = null)
        {
            _access = access;
            _LogFunc = log;
        }

        public static DropBoxApi GetDropBoxAPI(ITokenDataAccess oAuthTokenAccess, Action<string, bool> logF)
        {
            return new DropBoxApi(oAuthTokenAccess, logF);
        }


        /// <summary>
        /// Blocks on DownloadFileAsync and returns true only when the number of bytes written
        /// matches the size Dropbox reported; exceptions from the task surface wrapped in an
        /// AggregateException.
        /// </summary>
        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            var result = DownloadFileAsync(file, targetFilename);
            return result.Result;
        }

        /// <summary>
        /// Blocks on DownloadFileAsyncBytes and returns the whole file held in memory.
        /// </summary>
        public byte[] DownloadFileBytes(IFileSync file)
        {
            var result = DownloadFileAsyncBytes(file);
            return result.Result;
        }


        /// <summary>
        /// Creates destinationFolderParent/relativePath in up to three attempts. A conflict error
        /// saying a folder already exists counts as success, so repeating the call for the same
        /// path is harmless. A rate-limit error sleeps the thread for RetryAfter and tries again,
        /// and if all three attempts are rate limited the result is false. Any other exception is
        /// logged and rethrown.
        /// </summary>
        public bool CheckAndCreateFolder(string destinationFolderParent, string relativePath)
        {
            int iteration = 0;
            bool success = false;
            
            do
            {
                iteration++;
                try
                {
                    // Example: parent "Backups" and relative "Reports\\Q1" give
                    // "/Backups/Reports/Q1".
                    string fullPath = DropboxFormatting.formatFolderPath(destinationFolderParent + "/" + relativePath);
                    var mdFolder = getClientUpload().Files.CreateFolderV2Async(fullPath, false).GetAwaiter().GetResult();                    

                    // Success needs non-null metadata that is a folder and carries a lower-case
                    // path.
                    success = (mdFolder != null && mdFolder.Metadata.IsFolder && !String.IsNullOrEmpty(mdFolder.Metadata.PathLower));
                }
                catch(RateLimitException ex)
                {
                    log($"Rate limited on upload: {ex.GetType()} : {ex.Message}, waiting {ex.RetryAfter}", false);
                    System.Threading.Thread.Sleep(ex.RetryAfter);
                }
                catch (ApiException<CreateFolderError> ex) when (ex.ErrorResponse.IsPath && ex.ErrorResponse.AsPath.Value.IsConflict && ex.ErrorResponse.AsPath.Value.AsConflict.Value.IsFolder)
                {
                    success = true;
                }
                catch (Exception ex)
                {
                    ApiExceptionHandling.LogExceptionAndSimpleVisible($"Unexpected exception on upload: {relativePath}", ex, log);
                    throw;
                }
            }
            while (iteration < 3 && !success);

            return success;
        }

        /// <summary>
        /// Treats FolderOrId as a path, normalizes it, and blocks until every page of the listing
        /// has been read.
        /// </summary>
        public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
        {            
            var result = GetFilesAsync(DropboxFormatting.formatFolderPath(searchParameters.FolderOrId), searchParameters.Recurse);
            return result.Result.ToList();
        }

        /// <summary>
        /// Same blocking pattern as GetFiles, returning the folders below the given one but not the
        /// folder itself.
        /// </summary>
        public List<IFolderSync> GetFolders(string folder, bool includeSubfolders)
        {                  
            var result = GetFoldersAsync(DropboxFormatting.formatFolderPath(folder), includeSubfolders);
            return result.Result.ToList();
        }

        /// <summary>
        /// Explicit interface member that blocks on the async overload, passing the details object
        /// on as an UploadFileDetails.
        /// </summary>
        IFileSync IFileSyncProviderApi.UploadNewFile(string baseFolder, UploadNewFileDetails uploadFileDetails, FileSyncRelativeFilePath uploadRelativePath)
        {   
            return this.UploadNewFile(baseFolder, uploadFileDetails, uploadRelativePath).Result;
        }

        /// <summary>
        /// Uploads under baseFolder at the relative path and returns null if the upload failed,
        /// because UploadFileAsync logs and swallows exceptions.
        /// </summary>
        public async Task<IFileSync> UploadNewFile(string baseFolder, UploadFileDetails uploadFileDetails, FileSyncRelativeFilePath toUploadRelativePath)
        {
            return await UploadFileAsync(baseFolder, uploadFileDetails, toUploadRelativePath.Path);
        }

        public IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails)
        {
            var folder = BaseSyncItem.GetDirectoryFromSyncItem(uploadFileDetails.ExistingfileSync); // the Dropbox file (originalFile may be the one that replaces it)

            // Targets the existing Dropbox file's folder and name, so an upload that takes the
            // SimpleUpload path (overwrite mode) replaces that file in place.
            Task<IFileSync> t = UploadFileAsync(DropboxFormatting.formatFolderPath(folder), uploadFileDetails, uploadFileDetails.ExistingfileSync.name);
            IFileSync result;
            result = t.Result;
            return result;
        }

        /// <summary>
        /// Blocks on DeleteFileAsync; false means Dropbox did not report a deletion or an error was
        /// logged.
        /// </summary>
        public bool DeleteFile(IFileSync file)
        {
            var deleteFileResult = DeleteFileAsync(file);

            return deleteFileResult.Result;
        }

        /// <summary>
        /// Deletes the item at the normalized path with the plain client; for a folder, the Dropbox
        /// delete call also removes everything beneath it.
        /// </summary>
        internal async Task<bool> DeleteFolder(string fullPath)
        {
            bool deleted;
            try
            {
                var result = await getClient().Files.DeleteAsync(DropboxFormatting.formatFolderPath(fullPath));
                deleted = result.IsDeleted;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error deleting folder: {fullPath}", ex, log);
                deleted = true;
            }
            return deleted;
        }

        /// <summary>
        /// Lists the folders under folder, which is expected already normalized, and follows
        /// cursors until HasMore is false. Each relative path comes from stripping the folder
        /// prefix from the entry's lower-case path.
        /// </summary>
        internal async Task<IList<IFolderSync>> GetFoldersAsync(string folder, bool recurse)
        {
            var client = getClient();

            IList<DropboxFolder> folders = new List<DropboxFolder>();
            bool hasMore = true;
            int pageNo = 0;
            string cursor = "";
            ListFolderResult result = null;
            while (hasMore)
            {
                pageNo += 1;
                if (pageNo > 1)
                {
                    log($"Dropbox: More Entries, page {pageNo}", false);
                }
                // The first page comes from ListFolderAsync, and each later page continues from
                // the cursor returned by the page before it.
                if (string.IsNullOrEmpty(cursor))
                {
                    result = await client.Files.ListFolderAsync(folder, recurse);
                }
                else
                {
                    result = await client.Files.ListFolderContinueAsync(cursor);
                }
                hasMore = result.HasMore;
                cursor = result.Cursor;
                foreach (var item in result.Entries.Where(i => i.IsFolder))
                {
                    var metadata = item.AsFolder;
                    string strDifference = metadata.PathLower;
                    // The prefix is compared against the lowered folder because PathLower is
                    // lower-case, while the cut length uses folder.Length. Example: folder "/Docs"
                    // and PathLower "/docs/sub" give "/sub".
                    if (strDifference.StartsWith(folder.ToLower()))
                    {
                        strDifference = strDifference.Substring(folder.Length);
                    }
                    // An entry whose path equals the listed folder leaves an empty remainder and
                    // is skipped.
                    if (!String.IsNullOrEmpty(strDifference))
                    {
                        var folderSync = new DropboxFolder
                        {
                            id = metadata.Id,
                            name = item.Name,
                            fullPath = metadata.PathLower,
                            folderRelativePath = new FileSyncRelativeDirectoryPath(strDifference)
                        };
                        folders.Add(folderSync);
                    } // else ignore, we're at root
                }
            }
            return folders.Cast<IFolderSync>().ToList();
        }

        /// <summary>
        /// Pages through the listing like GetFoldersAsync but keeps only file entries. modified_at
        /// is the client-side modification time, and size is cast from Dropbox's unsigned size.
        /// </summary>
        public async Task<IList<IFileSync>> GetFilesAsync(string folder, bool recurse)
        {
            var client = getClient();            

            List<BaseSyncItem> files = new List<BaseSyncItem>();
            bool hasMore = true;
            int pageNo = 0;
            string cursor = "";
            ListFolderResult result = null;
            while (hasMore)
            {
                pageNo += 1;
                if (pageNo > 1)
                {
                    log($"Dropbox: More Entries, page {pageNo}", false);
                }

                if (string.IsNullOrEmpty(cursor))
                {
                    result = await client.Files.ListFolderAsync(folder, recurse);
                }
                else
                {
                    result = await client.Files.ListFolderContinueAsync(cursor);
                }

                hasMore = result.HasMore;
                cursor = result.Cursor;

                foreach (var item in result.Entries.Where(i => i.IsFile))
                {
                    var metadata = item.AsFile;


                    string strDifference = metadata.PathLower;
                    // Example: folder "/Docs" and PathLower "/docs/a/b.txt" give the relative path
                    // "/a/b.txt"; when the prefix does not match, the full lower-case path is
                    // used.
                    if (strDifference.StartsWith(folder.ToLower()))
                    {
                        strDifference = strDifference.Substring(folder.Length, strDifference.Length - folder.Length);
                    }

                    var file = new BaseSyncItem
                    {
                        id = metadata.Id,                        
                        modified_at = metadata.ClientModified,
                        name = item.Name,                                                
                        size = (long)metadata.Size,
                        fullPath = metadata.PathLower,
                        fileRelativePath = new FileSyncRelativeFilePath(strDifference)
                    };
                    files.Add(file);
                }
            }
            return files.Cast<IFileSync>().ToList();
        }

        /// <summary>
        /// Path normalizer applied before the calls in this class that take a folder or file path.
        /// </summary>
        internal class DropboxFormatting
        {
            /// <summary>
            /// Converts backslashes to slashes, forces a leading slash and drops trailing slashes.
            /// Example: "Docs\\Sub\\" becomes "/Docs/Sub", while "/" and "" both become "", the
            /// form the Dropbox API takes for the root folder. A null path throws
            /// NullReferenceException.
            /// </summary>
            internal static string formatFolderPath(string folderPath)
            {
                string formattedPath = folderPath.Replace("\\", "/");
                if (!formattedPath.StartsWith("/"))
                {
                    formattedPath = "/" + formattedPath;
                }
                return formattedPath.TrimEnd('/');
            }
        }

        /// <summary>
        /// Logs any error and returns false instead of throwing, so callers must check the result.
        /// </summary>
        internal async Task<bool> DeleteFileAsync(IFileSync file)
        {
            bool deleted = false;
            try
            {
                var result = await getClient().Files.DeleteAsync(DropboxFormatting.formatFolderPath(file.fullPath));
                deleted = result.IsDeleted;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error deleting file: {file.name}", ex, log);
            }
            return deleted;
        }

        /// <summary>
        /// Streams the download to targetPath, creating or truncating the file, through one 100 MiB
        /// buffer. f.fullPath is passed as-is, without formatFolderPath. The result is true only
        /// when the byte count equals the size in the response metadata.
        /// </summary>
        public async Task<bool> DownloadFileAsync(IFileSync f, string targetPath)
        {
            var response = await getClient().Files.DownloadAsync(f.fullPath);
            byte[] fileAsBytes = new byte[_bufferSize];
            ulong fileSize = response.Response.Size;
            int bytesRead = 0;
            long downloadedBytes = 0;
            using (Stream webStream = await response.GetContentAsStreamAsync())
            {
                using (FileStream fs = new FileStream(targetPath, FileMode.Create))
                {
                    bytesRead = webStream.Read(fileAsBytes, 0, _bufferSize);
                    while (bytesRead > 0)
                    {
                        downloadedBytes += bytesRead;
                        fs.Write(fileAsBytes, 0, bytesRead);
                        // The percentage is bytes written so far over the reported size, and a log
                        // line appears only when the integer result is a multiple of 10. Example:
                        // 300 of 1000 bytes gives 30 and logs, while 350 gives 35 and does not. An
                        // empty file never reaches this division, because its first Read returns
                        // 0.
                        var localFsPercent = (100 * (ulong)fs.Length) / fileSize;
                        if (localFsPercent % 10 == 0)
                        {
                            log($"Downloading {f.name} Progress: {localFsPercent}%", false);
                        }
                        bytesRead = webStream.Read(fileAsBytes, 0, _bufferSize);
                    }
                }
            }
            return downloadedBytes == (long)fileSize;
        }

        /// <summary>
        /// Same download loop as DownloadFileAsync, but the bytes are collected in a MemoryStream
        /// and a progress line is logged after every read. ToArray copies the collected bytes into
        /// the returned array.
        /// </summary>
        public async Task<byte[]> DownloadFileAsyncBytes(IFileSync f)
        {
            var response = await getClient().Files.DownloadAsync(f.fullPath);
            byte[] fileAsBytes = new byte[_bufferSize];
            ulong fileSize = response.Response.Size;
            long downloadedBytes = 0;
            using (Stream webStream = await response.GetContentAsStreamAsync())
            using (var content = new MemoryStream())
            {                
                var bytesRead = webStream.Read(fileAsBytes, 0, _bufferSize);
                    while (bytesRead > 0)
                    {
                        downloadedBytes += bytesRead;
                        content.Write(fileAsBytes, 0, bytesRead);
                        log($"Downloading {f.name}. Progress: {(int)downloadedBytes}/{fileSize} bytes", false);
                        bytesRead = webStream.Read(fileAsBytes, 0, _bufferSize);
                    }
                return content.ToArray();
            }
        }

        /// <summary>
        /// Chooses the upload route by size: above 157286400 bytes (150 MiB) it uses a chunked
        /// session, otherwise a single request. Any exception, including the failure exceptions
        /// thrown by either helper, is logged and turned into a null result.
        /// </summary>
        internal async Task<IFileSync> UploadFileAsync(string folder, UploadFileDetails uploadFileDetails, string relativeFilePath, bool createSubFolder = true)
        {
            try
            {
                if (uploadFileDetails.Length > 157286400)
                {
                    return await ChunkedUpload(folder, relativeFilePath, uploadFileDetails);
                }
                else
                {
                    return await SimpleUpload(folder, relativeFilePath, uploadFileDetails);
                }                
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible($"Error Uploading file: {uploadFileDetails.FileName}", ex, log);
                return null;
            }
        }

        /// <summary>
        /// Runs a session upload from in-memory bytes or from the local file. A rate-limit error
        /// waits RetryAfter and retries, up to three attempts in all; any other exception is logged
        /// and rethrown. Metadata is checked before the success flag, so three rate-limited
        /// attempts end with the invalid-metadata exception.
        /// </summary>
        private async Task<IFileSync> ChunkedUpload(string folder, string path, UploadFileDetails uploadFileDetails)
        {
            FileMetadata metadata = null;
            bool success = false;
            int iteration = 0;
            do
            {
                iteration++;
                try
                {
                    if (uploadFileDetails.HasBytes)
                    {
                        metadata = await chunkUpload(DropboxFormatting.formatFolderPath(folder + "/" + path), uploadFileDetails.FileInBytes, MAX_CHUNK);
                        success = true;
                    }
                    else
                    {
                        FileInfo fileInfo = new FileInfo(uploadFileDetails.FullFilenameToUpload);
                        // The "N" format prints the size with group separators and two decimals.
                        log($"Uploading to Dropbox: {uploadFileDetails.FileName} size: {fileInfo.Length.ToString("N")}", false);

                        using (FileStream fs = System.IO.File.Open(uploadFileDetails.FullFilenameToUpload, FileMode.Open))
                        {
                            metadata = await chunkUpload(DropboxFormatting.formatFolderPath(folder + "/" + path), fs, MAX_CHUNK);
                            success = true;
                        }
                    }
                }
                catch (RateLimitException ex)
                {
                    log($"Rate limited on upload: {ex.GetType()} : {ex.Message}, waiting {ex.RetryAfter}", false);
                    await Task.Delay(ex.RetryAfter);
                }
                catch (Exception ex)
                {
                    ApiExceptionHandling.LogExceptionAndSimpleVisible($"Unexpected exception on upload:", ex, log);
                    throw;
                }
            }
            while (iteration < 3 && !success);

            if (metadata == null || string.IsNullOrEmpty(metadata.Id))
            {
                throw new FileSyncApiException($"File upload returned invalid metadata for the file", FileSyncLocationConsts.LocationType.DropBox);
            }

            if (!success)
            {
                throw new FileSyncApiException($"File upload failed", FileSyncLocationConsts.LocationType.DropBox);
            }

            log($"Upload Response: {metadata.Name} uploaded, rev: {metadata.Rev}", false);

            // The returned item uses the server modification time and the display-case path,
            // unlike listings, which use the client time and the lower-case path; name is the
            // file-name part of FileName.
            var syncFile = new BaseSyncItem
            {
                id = metadata.Id,
                size = (long)metadata.Size,
                modified_at = metadata.ServerModified,
                name = Path.GetFileName(uploadFileDetails.FileName),
                fullPath = metadata.PathDisplay,
                fileRelativePath = new FileSyncRelativeFilePath(path)
            };
            return syncFile;
        }

        /// <summary>
        /// Single-request upload in overwrite mode, taking the bytes from memory or reading the
        /// whole local file into memory. Retries and exceptions follow the same rules as
        /// ChunkedUpload, but only null metadata is rejected here; an empty Id passes.
        /// </summary>
        private async Task<IFileSync> SimpleUpload(string folder, string path, UploadFileDetails uploadFileDetails)
        {
            FileMetadata metadata = null;
            bool success = false;
            int iteration = 0;
            do
            {            
                iteration++;
                try
                {
                    if(uploadFileDetails.HasBytes)
                    {
                        using(var buffer = new MemoryStream(uploadFileDetails.FileInBytes))
                        {
                            // Sends ModificationDate as the client-modified time of the stored
                            // file.
                            metadata = await getClientUpload().Files.UploadAsync(DropboxFormatting.formatFolderPath(folder + "/" + path), WriteMode.Overwrite.Instance, clientModified: uploadFileDetails?.ModificationDate, body: buffer);            
                            success = true;
                        }
                    }
                    else
                    {
                        using (var buffer = new MemoryStream(System.IO.File.ReadAllBytes(uploadFileDetails.FullFilenameToUpload)))
                        {
                            metadata = await getClientUpload().Files.UploadAsync(DropboxFormatting.formatFolderPath(folder + "/" + path), WriteMode.Overwrite.Instance, clientModified: uploadFileDetails?.ModificationDate, body: buffer);            
                            success = true;
                        }
                    }
                }
                catch(RateLimitException ex)
                {
                    log($"Rate limited on upload: {ex.GetType()} : {ex.Message}, waiting {ex.RetryAfter}", false);
                    await Task.Delay(ex.RetryAfter);
                }
                catch(Exception ex)
                {
                    ApiExceptionHandling.LogExceptionAndSimpleVisible($"Unexpected exception on upload:", ex, log);
                    throw;
                }
            }
            while (iteration < 3 && !success);

            if (metadata == null)
            {
                throw new FileSyncApiException($"File upload returned a null file", FileSyncLocationConsts.LocationType.DropBox);
            }

            if (!success)
            {
                throw new FileSyncApiException($"File upload failed", FileSyncLocationConsts.LocationType.DropBox);
            }

            log($"Upload Response: {metadata.Name} uploaded, rev: {metadata.Rev}", false);

            var syncFile = new BaseSyncItem
            {
                id = metadata.Id,
                size = (long)metadata.Size,
                modified_at = metadata.ServerModified,
                name = Path.GetFileName(uploadFileDetails.FileName),
                fullPath = metadata.PathDisplay,
                fileRelativePath = new FileSyncRelativeFilePath(path)
            };
            return syncFile;
        }

        /// <summary>
        /// Splits the array into chunkSize pieces: the first starts a session, the middle ones are
        /// appended, and the last finishes the session and commits the file to path. Example: 160
        /// MiB with 50 MiB chunks gives 4 chunks of 50, 50, 50 and 10 MiB at offsets 0, 50, 100 and
        /// 150 MiB. With the size check in UploadFileAsync there are at least four chunks, so a
        /// finish call runs.
        /// </summary>
        private async Task<FileMetadata> chunkUpload(string path, byte[] bytesToProcess, int chunkSize)
        {
            var client = getClientUpload();
            FileMetadata fileMeta = null;
            int numChunks = (int)Math.Ceiling((double)bytesToProcess.Length / chunkSize);
            // Start a session and upload the first many bytes.
            string sessionId = null;
            int offset = 0;

            log($"Uploading in {numChunks} chunks", false);

            for (var i = 0; i < numChunks; ++i)
            {
                // The last chunk takes whatever remains, such as the 10 MiB in the example above.
                var byteCount = Math.Min(chunkSize, bytesToProcess.Length - (i * chunkSize));
                log($"Uploading {i}/{numChunks} - {byteCount} bytes", false);

                using (var memStream = new MemoryStream(bytesToProcess, offset, byteCount))
                {
                    if (i == 0)
                    {
                        var result = await client.Files.UploadSessionStartAsync(body: memStream);
                        sessionId = result.SessionId;
                    }
                    else
                    {
                        // The cursor offset chunkSize*i equals the bytes already sent, because
                        // every earlier chunk was a full chunk.
                        var cursor = new UploadSessionCursor(sessionId, (ulong)(chunkSize * i));

                        if (i == numChunks - 1)
                        {
                            fileMeta = await client.Files.UploadSessionFinishAsync(cursor, new CommitInfo(path), memStream);
                            log("Uploading in chunks: " + fileMeta.PathDisplay, false);
                        }
                        else
                        {
                            await client.Files.UploadSessionAppendV2Async(cursor, false, memStream);
                        }
                    }
                }

                offset += byteCount;
            }
            return fileMeta;
        }

        /// <summary>
        /// Stream version of chunkUpload that reads each chunk into one reused buffer. The chunk
        /// count comes from the stream length at the start. The cursor offset chunkSize*idx matches
        /// the bytes sent only when every earlier Read filled the buffer.
        /// </summary>
        private async Task<FileMetadata> chunkUpload(string path, FileStream stream, int chunkSize)
        {
            var client = getClientUpload();

            int numChunks = (int)Math.Ceiling((double)stream.Length / chunkSize);

            byte[] buffer = new byte[chunkSize];
            string sessionId = null;

            FileMetadata fileMeta = null;

            log($"Uploading in {numChunks} chunks", false);

            for (var idx = 0; idx < numChunks; idx++)
            {
                var byteCount = stream.Read(buffer, 0, chunkSize);
                log(String.Format("Uploading {0}/{1} - {2} bytes", idx, numChunks, byteCount), false);

                // Wraps only the bytes just read, and is disposed before the next Read overwrites
                // the shared buffer.
                using (MemoryStream memStream = new MemoryStream(buffer, 0, byteCount))
                {
                    if (idx == 0)
                    {
                        var result = await client.Files.UploadSessionStartAsync(body: memStream);
                        sessionId = result.SessionId;
                    }
                    else
                    {
                        var cursor = new UploadSessionCursor(sessionId, (ulong)chunkSize * (ulong)idx);
                        if (idx == numChunks - 1)
                        {
                            fileMeta = await client.Files.UploadSessionFinishAsync(cursor, new CommitInfo(path), memStream);
                            log("Uploading in chunks: " + fileMeta.PathDisplay, false);
                        }
                        else
                        {
                            await client.Files.UploadSessionAppendV2Async(cursor, false, memStream);
                        }
                    }
                }
            }
            return fileMeta;
        }

        /// <summary>
        /// Returns the cached upload client. On the first call it fetches the stored token,
        /// refreshes it if expired, and builds the client on the shared HttpClient; a failed fetch
        /// or refresh throws ApplicationException. Once built, the client keeps the token it was
        /// built with for the life of this object.
        /// </summary>
        private DropboxClient getClientUpload()
        {
            if (_clientUpload != null)
            {
                // we already have a valid, non-expired access token
                return _clientUpload;
            }

            var resul = _access.GetAuthToken();

            if (!resul.Success)
            {
                throw new ApplicationException("Unable to get authorization token for DropBox - please check Server/Settings/OAuth");
            }
            var token = resul.Token;

            bool checkFurther = false;
            if (token.IsExpired)
            {
                var result = _access.RefreshAuthToken(token);
                if (!result.Success)
                {
                    throw new ApplicationException("Unable to refresh authorization token for Dropbox - please check Server/Settings/OAuth");
                }
                token = result.Token;
                checkFurther = true;
            }

            if (_clientUpload == null || checkFurther)
            {
                var httpClient = getHttpClient();
                _clientUpload = new DropboxClient(token.AccessToken, new DropboxClientConfig() { HttpClient = httpClient, MaxRetriesOnError = 4 });
            }
            return _clientUpload;
        }

        /// <summary>
        /// Follows the same token steps as getClientUpload but builds a client with the default
        /// configuration.
        /// </summary>
        private DropboxClient getClient()
        {
            if (_client != null)
            {
                // we already have a valid, non-expired access token
                return _client;
            }

            var resul = _access.GetAuthToken();

            if (!resul.Success)
            {
                throw new ApplicationException("Unable to get authorization token for DropBox - please check Server/Settings/OAuth");
            }
            var token = resul.Token;

            bool checkFurther = false;
            if (token.IsExpired)
            {
                var result = _access.RefreshAuthToken(token);
                if (!result.Success)
                {
                    throw new ApplicationException("Unable to refresh authorization token for Dropbox - please check Server/Settings/OAuth");
                }
                token = result.Token;
                checkFurther = true;
            }


            if (_client == null || checkFurther)
            {
                _client = new DropboxClient(token.AccessToken);
            }
            return _client;
        }

        /// <summary>
        /// Lazily creates one HttpClient with a 15-second read/write timeout per operation and a
        /// 20-minute timeout per request, so long uploads can finish while a stalled read still
        /// fails.
        /// </summary>
        private HttpClient getHttpClient()
        {
            if (_httpClient != null)
            {
                return _httpClient;
            }

            _httpClient = new HttpClient(new System.Net.Http.WebRequestHandler { ReadWriteTimeout = 15 * 1000 })
            {
                Timeout = TimeSpan.FromMinutes(20)
            };

            return _httpClient;
        }

        private void log(string msg, bool isProminent)
        {
            _LogFunc?.Invoke(msg, isProminent);
        }

        /// <summary>
        /// Turns a user-entered folder into a Dropbox path. It converts backslashes to slashes and
        /// strips the web-view home or work prefix. It rejects any other https link, such as a
        /// shared link, with ClarityException, then URL-decodes the result and ensures a leading
        /// slash. Example: a home-view link ending "/My%20Files" gives "/My Files". Unlike
        /// formatFolderPath, it keeps trailing slashes.
        /// </summary>
        public static string ValidateFolder(string baseFolder)
        {
            string newBaseFolder = baseFolder.Replace('\\', '/');
            if (newBaseFolder.StartsWith("https://www.dropbox.com"))
            {
                newBaseFolder = newBaseFolder.Replace("https://www.dropbox.com/home", "");
                newBaseFolder = newBaseFolder.Replace("https://www.dropbox.com/work", "");                
                if (newBaseFolder.StartsWith("https:"))
                {
                    throw new Telsavia.PluginAPI.ClarityException($"Dropbox folder must be a URL not a shared link URL: {newBaseFolder}", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.UnableToUploadFileToCloud);
                }
            }
            newBaseFolder = HttpUtility.UrlDecode(newBaseFolder);
            if (!newBaseFolder.StartsWith("/"))
            {
                newBaseFolder = "/" + newBaseFolder;
            }
            return newBaseFolder;
        }
    }
}
