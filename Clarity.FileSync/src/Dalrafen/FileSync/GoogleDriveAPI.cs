/*
 * Wraps the Google Drive REST API so the sync engine can list, create, upload, download and delete
 * files and folders. Every public operation first calls checkToken, which renews the shared OAuth
 * token when needed, and then sends a RestSharp request with that token as a Bearer header. Folder
 * paths are resolved one name at a time by listing child folders and matching names
 * case-insensitively. Uploads first create an empty file entry when no existing id is given, then
 * send the content in one request up to 50 MiB or through a resumable session above that.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Clarity.FileAccessor;
using System;
using System.Web;
using Clarity.FileSync;

namespace Dalrafen.FileSync
{
    public class GoogleDriveAPI : IFileSyncProviderApi, IFileSyncProviderByteTransferApi
    {
        /// <summary>
        /// Source of the OAuth token: read once at construction, and read again by checkToken after
        /// a failed fetch or a refresh.
        /// </summary>
        protected ITokenDataAccess _access;
        private readonly System.Action<string, bool> _logFunc;
        /// <summary>
        /// Base address comes from the GoogleDriveApiBaseUrl app setting when present, otherwise
        /// the public googleapis host; every request path below is relative to it.
        /// </summary>
        private RestClient _googleAPIClient = new RestClient(System.Configuration.ConfigurationManager.AppSettings["GoogleDriveApiBaseUrl"] ?? "https://www.googleapis.com");
        /// <summary>
        /// Token shared by every request in this instance; checkToken replaces it, so it must run
        /// before a request reads AccessToken.
        /// </summary>
        private ITokenResult _currentToken;

        /// <summary>
        /// The token is fetched here but not checked; a failed or expiring token is only handled on
        /// the first checkToken call.
        /// </summary>
        private GoogleDriveAPI(ITokenDataAccess access, System.Action<string, bool> logFunc)
        {
            _access = access;
            _logFunc = logFunc;
            _currentToken = access.GetAuthToken();
        }

        /// <summary>
        /// Creation goes through this factory because the constructor is private.
        /// </summary>
        public static GoogleDriveAPI GetGoogleDriveAPI(ITokenDataAccess oAuthTokenAccess, System.Action<string, bool> logF)
        {
            return new GoogleDriveAPI(oAuthTokenAccess, logF);
        }

        #region interface implementation
        public FileSyncLocationConsts.LocationType Type => FileSyncLocationConsts.LocationType.GoogleDrive;
        /// <summary>
        /// Gets the Google Drive Folders where the folderId is the ID of the folder
        /// </summary>
        /// <param name="folderId"></param>
        /// <param name="recurse"></param>
        /// <returns></returns>
        public List<IFolderSync> GetFolders(string folderId, bool recurse)
        {
            // Lists the folder's entries (recursively when asked) and keeps only those
            // IsActuallyAFolder reports as folders; GetFiles keeps the complement of the same
            // listing.
            var foldersToReturn = GetFilesByFolderId(folderId, recurse).Where(x=>x.IsActuallyAFolder()).ToList<IFolderSync>();

            return foldersToReturn;
        }
        #endregion interface implementation
        public bool DeleteFile(IFileSync f)
        {           
            checkToken();
            // An empty id would produce a request path with no file id, so it is rejected before
            // any request is sent.
            if (string.IsNullOrEmpty(f.id)) { throw new FileSyncIdException("No file id to use for google api : " + f.name + "!"); }
            
            // supportsAllDrives lets the delete reach items that live on shared drives as well as
            // in My Drive.
            var request = new RestRequest($"/drive/v3/files/{f.id}/?supportsAllDrives=true", Method.Delete)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

            var response = _googleAPIClient.Execute(request);

            RestHelper.CheckResponse(response);

            return true;            
        }
        /// <summary>
        /// Creates any missing folders under baseFolder, uploads the content as a new file, then
        /// tries to copy the source modification time; returns the new entry, or null when the
        /// upload gives no id or throws anything other than the daily call limit error.
        /// </summary>
        public IFileSync UploadNewFile(string baseFolder, UploadNewFileDetails uploadDetails, FileSyncRelativeFilePath uploadRelativePath)
        {            
            try
            {
                var destinationFolder = baseFolder;
                // The relative path without the file name is walked and created folder by folder,
                // so "a/b/f.txt" ends up inside b under a under baseFolder.
                destinationFolder = CheckAndCreateFolderInternal(baseFolder, uploadRelativePath.PathWithoutFileName);

                // Passing no existing id makes Upload create a fresh empty file in
                // destinationFolder before sending content.
                var serverFileID = Upload(destinationFolder, null, uploadDetails);
                               
                // Falls back to the current UTC time, which is what the returned entry reports if
                // the source date is missing or cannot be set.
                var modificationDate = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(serverFileID))
                {
                    try
                    {
                        if (uploadDetails.ModificationDate != null)
                        {
                            if (SetLastModified(serverFileID, uploadDetails.ModificationDate.Value))
                            { modificationDate = uploadDetails.ModificationDate.Value; }
                        }                        
                    }
                    catch (Exception upEx)
                    { _logFunc?.Invoke($"Unable to set google drive modification date for new file: {uploadRelativePath.Path}({serverFileID}) - {upEx.Message}", false); }


                    // The returned entry is built from local data, not read back from Drive, so
                    // size and time reflect what was sent.
                    return new GoogleDriveFileFolderData
                    {
                        name = uploadRelativePath.FileName,
                        fileRelativePath = uploadRelativePath,
						fullPath = uploadRelativePath.Path, 
						id = serverFileID, size = uploadDetails.Length, modifiedTime = modificationDate, modified_at=modificationDate
                    };
                }
            }
            catch (RESTTooManyDailyCallsException)
            { throw; }
            catch (Exception uploadEx)
            {
                // The daily call limit error is rethrown above, so only other failures reach here
                // and are logged before null is returned.
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + uploadDetails.FullFilenameToUpload, uploadEx, log);
                return null;
            }


            return null;
        }
        /// <summary>
        /// Success is judged only by whether the target file exists after the download call.
        /// </summary>
        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            DownloadFile(file.id, targetFilename);

            return File.Exists(targetFilename);
        }
        public byte[] DownloadFileBytes(IFileSync file)
        {
            return DownloadFileBytes(file.id);
        }
        /// <summary>
        /// True when the folder chain exists or was created, since CheckAndCreateFolderInternal
        /// returns an empty id only when a folder could not be created.
        /// </summary>
        public bool CheckAndCreateFolder(string destinationFolderParent, string relativePath)
        {
            return !string.IsNullOrEmpty(CheckAndCreateFolderInternal(destinationFolderParent, relativePath));            
        }
        public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
        {
            // Same listing as GetFolders with the folder test inverted, so only non-folder entries
            // come back.
            var filesToReturn = GetFilesByFolderId(searchParameters.FolderOrId, searchParameters.Recurse).Where(x => !x.IsActuallyAFolder()).ToList<IFileSync>();

            return filesToReturn;
        }
        public IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails)
        {
            // The id to overwrite is taken from ExistingfileSync, which must be a Drive entry;
            // originalFile is only used in the error text.
            if (!(uploadFileDetails.ExistingfileSync is GoogleDriveFileFolderData existingFileData)) // the Drive file (originalFile may be the one that replaces it)
            { throw new ApplicationException("Expected existing file to be a GoogleDrive File, but it is " + originalFile.GetType().Name); }

            // A null folder with an existing id makes Upload replace that file's content instead
            // of creating a new file.
            var serverFileID = Upload(null, existingFileData.id, uploadFileDetails);
            var modificationDate = DateTime.UtcNow;
            // On success the same date handling as UploadNewFile applies: a failed date update is
            // logged and the current UTC time is reported.
            if (serverFileID != null)
            {
                try
                {
                    if (uploadFileDetails.ModificationDate != null)
                    {
                        if (SetLastModified(serverFileID, uploadFileDetails.ModificationDate.Value))
                        { modificationDate = uploadFileDetails.ModificationDate.Value; }
                    }
                }
                catch (Exception upEx)
                { _logFunc?.Invoke($"Unable to set google drive modification date for new file: {uploadFileDetails.ExistingfileSync.fileRelativePath.Path}({serverFileID}) - {upEx.Message}", false); }

                return new GoogleDriveFileFolderData
                {
                    name = uploadFileDetails.ExistingfileSync.name,
                    fileRelativePath = uploadFileDetails.ExistingfileSync.fileRelativePath,
					fullPath = uploadFileDetails.ExistingfileSync.fullPath, 
					id = serverFileID, size = uploadFileDetails.Length, modifiedTime = modificationDate, modified_at=modificationDate
                };
            }

           return null; 
        }
        /// <summary>
        /// Sets a file's modification time through the v2 files endpoint; it returns true once the
        /// response has been checked, and a failure surfaces through RestHelper.CheckResponse or
        /// the request itself.
        /// </summary>
        private bool SetLastModified(string fileID, DateTime lastModified)
        {
            // Both the v3 field name and the v2 field name are sent with the same value; the
            // DateTime is formatted as given with a literal Z suffix and is not converted to UTC
            // here.
            var additionalData = new Dictionary<string, object>
            { {"modifiedTime", lastModified.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'")}, {"modifiedDate", lastModified.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'")} };

            // setModifiedDate=true asks the v2 API to apply the supplied date rather than stamping
            // the time of the patch.
            var request = new RestRequest("/drive/v2/files/" + fileID + "?setModifiedDate=true", Method.Patch)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken)
                .AddJsonBody(JsonConvert.SerializeObject(additionalData), "application/json");

            RestHelper.CheckResponse(_googleAPIClient.Execute(request));

            return true;
        }
        /// <summary>
        /// Turns a configured location into a Drive folder id, either by walking folder names from
        /// the root or by taking the id out of a folder URL.
        /// </summary>
        public string InitializeBaseLocation(string url, GoogleDriveFolderType targetType)
        {
            // Any value starting with http, in any case, is treated as a URL whatever targetType
            // was passed.
            if (url.ToUpper().StartsWith("HTTP"))
            {
                _logFunc?.Invoke("The Google Folder specified seems to be a URL. Switching to URL-based folder, instead of 'Relative to Home'", true);
                targetType = GoogleDriveFolderType.GoogleDriveFolderURL;
            }

            switch (targetType)
            {
                case GoogleDriveFolderType.RelativeToHome:
                    // Splitting then reversing then pushing leaves the first path name on top of
                    // the stack: "A/B" becomes [B, A], B is pushed first, so A is popped first.
                    var pieces = url.Split(new char[] { '/', '\\' }).Reverse().ToArray();
                    var tst = new Stack<string>();

                    foreach (var item in pieces) { tst.Push(item); }

                    // A null parent makes the walk start from the Drive root folder.
                    var folder = GetFolderByFullPath(null, tst);
                    if (folder == null) { throw new ApplicationException("Unable to get folder for " + url); }

                    return folder.id;
                case GoogleDriveFolderType.GoogleDriveFolderURL:
                    // The id is the last URL segment with any query string removed.
                    return RemoveUrlFromFolderId(url);
                default:
                    throw new FileSyncGeneralException($"Target type is not valid : {targetType}", FileSyncLocationConsts.LocationType.GoogleDrive);
            }
        }
        /// <summary>
        /// Deletes the folder found by walking relativePath from baseFolderId; the folder must
        /// already exist, since nothing is created here.
        /// </summary>
        internal void DeleteFolder(string baseFolderId, string relativePath)
        {
            checkToken();

            // Same stack building as InitializeBaseLocation, so the first path name is matched
            // first.
            var pieces = relativePath.Split(new char[] { '/', '\\' }).Reverse().ToArray();
            var tst = new Stack<string>();
            foreach (var item in pieces) { tst.Push(item); }

            // A name that is not found throws from the walk itself; the null check below covers a
            // lookup that returns no data.
            var folder = GetFolderRelativeToParentId(baseFolderId, tst);

            if (folder == null) { throw new FileSyncApiException("No folder id to use for google api : " + relativePath + "!", FileSyncLocationConsts.LocationType.GoogleDrive); }

            if (string.IsNullOrEmpty(folder.id)) { throw new FileSyncIdException("No folder id to use for google api : " + relativePath + "!"); }

            var request = new RestRequest($"/drive/v3/files/{folder.id}/?supportsAllDrives=true", Method.Delete)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

            var response = _googleAPIClient.Execute(request);

            RestHelper.CheckResponse(response);
        }
        /// <summary>
        /// "root" is the API's alias for the signed-in user's top folder, so no id needs to be
        /// known in advance.
        /// </summary>
        public GoogleDriveFolderSyncData GetRootFolder()
        {
            checkToken();

            var request = new RestRequest("/drive/v3/files/root?supportsAllDrives=true", Method.Get)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

            var resp = _googleAPIClient.Execute<GoogleDriveFolderSyncData>(request);

            RestHelper.CheckResponse(resp);

            return resp.Data;
        }
        public GoogleDriveFolderSyncData GetFolderById(string folderId)
        {
            checkToken();
            
            // Fetches metadata for a single id, including items on shared drives.
            var request = new RestRequest($"/drive/v3/files/{folderId}/?supportsAllDrives=true&includeItemsFromAllDrives=true&corpora=allDrives", Method.Get)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

            var resp = _googleAPIClient.Execute<GoogleDriveFolderSyncData>(request);

            RestHelper.CheckResponse(resp);

            return resp.Data;
        }
        /// <summary>
        /// Returns every non-trashed subfolder of folderId, following nextPageToken until the API
        /// stops returning one.
        /// </summary>
        public IList<GoogleDriveFolderSyncData> GetChildFolders(string folderId)
        {
            checkToken();

            var folders = new List<GoogleDriveFolderSyncData>();
            var nextPage = string.Empty;
            do
            {
                // Each query clause is URL-encoded on its own and joined with encoded " and "; the
                // first pass sends an empty pageToken, which asks for the first page.
                var request = new RestRequest($"/drive/v3/files?q={HttpUtility.UrlEncode($"parents='{folderId}'")}%20and%20{HttpUtility.UrlEncode("trashed=false")}%20and%20{HttpUtility.UrlEncode("mimeType='application/vnd.google-apps.folder'")}&supportsAllDrives=true&includeItemsFromAllDrives=true&corpora=allDrives&pageToken={HttpUtility.UrlEncode(nextPage)}", Method.Get)
                    .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

                var resp = _googleAPIClient.Execute<GoogleFolderSearch>(request);

                RestHelper.CheckResponse(resp);

                if (resp.Data.files != null) { folders.AddRange(resp.Data.files); }
                // The page token is read from the raw JSON rather than the typed result; a missing
                // token gives null, which ends the loop.
                nextPage = (string)JObject.Parse(resp.Content)["nextPageToken"];
            } while (!string.IsNullOrEmpty(nextPage));

            return folders;
        }

        /// <summary>
        /// Walks the stack one name per level, starting from parentIfKnown or the root, and
        /// consumes the stack as it goes. An empty stack returns the starting folder; a name with
        /// no match throws and lists the names found at that level.
        /// </summary>
        public GoogleDriveFolderSyncData GetFolderByFullPath(GoogleDriveFolderSyncData parentIfKnown, Stack<string> pieces)
        {
            var parentFolder = parentIfKnown ?? GetRootFolder();
            if (pieces.Count == 0) { return parentFolder; }

            var nextStep = pieces.Pop();
            var childFolders = GetChildFolders(parentFolder.id);

            foreach (var c in childFolders)
            {
                // Names are compared after ToUpper, so matching ignores case, and the first match
                // wins when several folders share a name.
                if (c.name.ToUpper() == nextStep.ToUpper())
                {

                    if (pieces.Count == 0) { return c; }
                    else { return GetFolderByFullPath(c, pieces); }
                }
            }

            throw new ApplicationException("Did not find the expected folder path element: " + nextStep + " Did find at this level the folder(s): " + string.Join(",", childFolders.Select(c => c.name)));
        }

        /// <summary>
        /// Same walk as GetFolderByFullPath but starting from a known id; after the first level it
        /// continues through GetFolderByFullPath with the matched folder as parent.
        /// </summary>
        public GoogleDriveFolderSyncData GetFolderRelativeToParentId(string parentFolderId, Stack<string> pieces)
        {
            if (string.IsNullOrEmpty(parentFolderId)) { throw new FileSyncIdException("No id parent passed into get folder!"); }

            // An empty stack means the parent itself is the target, so its metadata is fetched by
            // id.
            if (pieces.Count == 0) { return GetFolderById(parentFolderId); }

            var nextStep = pieces.Pop();

            var childFolders = GetChildFolders(parentFolderId);

            foreach (var c in childFolders)
            {
                if (c.name.ToUpper() == nextStep.ToUpper())
                {

                    if (pieces.Count == 0) { return c; }
                    else { return GetFolderByFullPath(c, pieces); }
                }
            }

            throw new ApplicationException("Did not find the expected folder path element: " + nextStep + " Did find at this level the folder(s): " + string.Join(",", childFolders.Select(c => c.name)));
        }
        /// <summary>
        /// Lists files and folders directly under folderId, 100 per page, and when recurse is set
        /// adds each subfolder's contents depth first. relativePathName is handed to each entry and
        /// grows by "/" plus the folder name per level, so a file two levels down under folders X
        /// and Y gets "/X/Y".
        /// </summary>
        public IList<GoogleDriveFileFolderData> GetFilesByFolderId(string folderId, bool recurse, string relativePathName = "")
        {
            checkToken();

            // Accepts either a bare id or a folder URL.
            folderId = RemoveUrlFromFolderId(folderId);
            var nextPage = string.Empty;
            var ret = new List<GoogleDriveFileFolderData>();

            var filesAndFolders = new List<GoogleDriveFileFolderData>();
            do
            {
                // The fields list limits the response to what the sync entries need; nextPageToken
                // must be requested here or paging would stop after the first page.
                var request = new RestRequest($"/drive/v3/files?q={HttpUtility.UrlEncode($"parents='{folderId}'")}%20and%20{HttpUtility.UrlEncode("trashed=false")}&fields=files/id,files/name,files/modifiedTime,files/size,files/sha1Checksum,files/mimeType,files/driveId,files/webContentLink,nextPageToken&supportsAllDrives=true&includeItemsFromAllDrives=true&corpora=allDrives&pageToken={nextPage}&pageSize=100", Method.Get)
                   .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

                var resp = _googleAPIClient.Execute<GoogleFileSearch>(request);

                RestHelper.CheckResponse(resp);

                // An empty or null token ends the paging loop.
                nextPage = resp.Data.nextPageToken;
                foreach (var t in resp.Data.files)
                {
                    GoogleDriveFileFolderData addIt = new GoogleDriveFileFolderData(t,relativePathName);
                    filesAndFolders.Add(addIt);
                }

            } while (!string.IsNullOrEmpty(nextPage));

            // Without recursion the flat list for this folder is returned as is.
            if (!recurse) { return filesAndFolders; }

            ret.AddRange(filesAndFolders);
            
            var childFolders = filesAndFolders.Where(f => f.IsActuallyAFolder()).ToList();
            if (childFolders.Count > 0)
            {
                log($"Retrieving {childFolders.Count} child files from folder", false);

                foreach (var childFolder in childFolders)
                {
                    // Results are ordered with this folder's entries first, then each subfolder's
                    // subtree in listing order.
                    var tt = GetFilesByFolderId(childFolder.id, true, relativePathName + "/" + childFolder.name);
                    if (tt.Count > 0) { ret.AddRange(tt); }
                }
            }

            return ret;
        }

        public string Upload(string folderId, string existingFileId, UploadFileDetails uploadFileInformation)
        {
            // 1024*1024*50 is 52,428,800 bytes; only lengths strictly above that take the chunked
            // path, so a file of exactly 50 MiB is sent in one request.
            if(uploadFileInformation.Length>1024 * 1024*50)
            { return UploadChunked(folderId, existingFileId, uploadFileInformation); }
            else
            { return UploadSimple(folderId, existingFileId, uploadFileInformation); }
        }

        public string UploadSimple(string folderId, string existingFileId, UploadFileDetails uploadFileInformation)
        {
            checkToken();
            // With no existing id, an empty file entry is created first in folderId and its new id
            // is the target of the content upload.
            var fileId = existingFileId ?? CreateFileInPlace(folderId, uploadFileInformation.FileName).id;

            if (uploadFileInformation.HasBytes)
            {

                // uploadType=media sends raw bytes that replace the content of fileId, with no
                // metadata in the body.
                var request = new RestRequest("/upload/drive/v3/files/" + fileId + "?supportsAllDrives=true&uploadType=media", Method.Patch)
                    .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken)
                    .AddHeader("Content-Length", uploadFileInformation.Length.ToString())
                    .AddParameter("application/octet-stream", uploadFileInformation.FileInBytes, ParameterType.RequestBody);
                
                RestHelper.CheckResponse(_googleAPIClient.Execute(request));
            }
            else
            {
                using (var stream = new FileStream(uploadFileInformation.FullFilenameToUpload, FileMode.Open, FileAccess.Read))
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        // The cast to Int32 holds because this path is only chosen for lengths up
                        // to 52,428,800 bytes.
                        var bytes = reader.ReadBytes((Int32)uploadFileInformation.Length);

                        var request = new RestRequest("/upload/drive/v3/files/" + fileId + "?supportsAllDrives=true&uploadType=media", Method.Patch)
                            .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken)
                            .AddHeader("Content-Length", bytes.Length.ToString())
                            .AddParameter("application/octet-stream", bytes, ParameterType.RequestBody);

                        RestHelper.CheckResponse(_googleAPIClient.Execute(request));
                    }
                }
            }

            return fileId;
        }

        /// <summary>
        /// Uploads large files through a resumable session: one PATCH opens the session, then the
        /// file is sent in PUT requests of up to 50 MiB, each resuming from the offset the server
        /// reports. Only file-based uploads are supported here; in-memory bytes throw.
        /// </summary>
        public string UploadChunked(string folderId, string existingFileId, UploadFileDetails uploadFileInformation)
        {
            checkToken();
            var fileId = existingFileId ?? CreateFileInPlace(folderId, uploadFileInformation.FileName).id;

            // Opening the session against an existing fileId means the chunks replace that file's
            // content.
            var request = new RestRequest($"/upload/drive/v3/files/{fileId}?supportsAllDrives=true&uploadType=resumable", Method.Patch)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

            request.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;


            var resp = _googleAPIClient.Execute(request);
            RestHelper.CheckResponse(resp);

            string uploadLink = null;
            // The session URL comes back in the Location header, matched without regard to case.
            foreach (var h in resp.Headers.AsEnumerable())
            {
                if (h.Name.Equals("Location", StringComparison.OrdinalIgnoreCase))
                {
                    uploadLink = (h.Value).ToString();
                    break;
                }
            }

            if (string.IsNullOrEmpty(uploadLink)) { throw new ApplicationException("The upload session for Google Drive API was null?"); }

            var uploadUrl = new Uri(uploadLink);

            var totalBytesToPost = uploadFileInformation.Length;

            log($"Calling UploadInChunks/Single File: " + uploadFileInformation.FileName + " Size: " + uploadFileInformation.Length.ToString("N0"), false);

            bool complete = false;
            int part = 0;
            // bytesToPost is what remains to send and byteIndex the next offset; both are
            // recomputed from the server's reply after each chunk.
            long bytesToPost = totalBytesToPost;
            long byteIndex = 0;
            if (uploadFileInformation.HasBytes) { throw new FileSyncApiException("Upload chunking with bytes is not supported yet!", FileSyncLocationConsts.LocationType.GoogleDrive); }

            {
                byte[] bytes = null;
                using (var stream = new FileStream(uploadFileInformation.FullFilenameToUpload, FileMode.Open, FileAccess.Read))
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        while (!complete)
                        {
                            part++;

                            // Chunks are capped at 52,428,800 bytes. For a 120,000,000 byte file:
                            // chunk 1 covers bytes 0-52428799, chunk 2 covers 52428800-104857599,
                            // and chunk 3 sends the last 15,142,400 bytes, 104857600-119999999.
                            int readBufferSize = (int)Math.Min(bytesToPost, 1024 * 1024 * 50);
                            bytes = reader.ReadBytes(readBufferSize);

                            log("  => " + uploadFileInformation.FileName + " Chunk #" + part, false);
                            // Content-Range tells the session where this chunk belongs, in the
                            // form "bytes start-end/total" with an inclusive end.
                            var chunkRequest = new RestRequest(uploadUrl.PathAndQuery, Method.Put)
                                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken)
                                .AddHeader("Content-Type", "application/zip")
                                .AddHeader("Content-Length", bytes.Length.ToString())
                                .AddHeader("Content-Range", "bytes " + byteIndex + "-" + (byteIndex + bytes.Length - 1) + "/" + totalBytesToPost)
                                .AddParameter("application/zip", bytes, ParameterType.RequestBody);

                            chunkRequest.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;

                            var chunkResp = _googleAPIClient.Execute(chunkRequest);

                            string rangeString = null;
                            // The Range header reports the last byte stored, e.g.
                            // "bytes=0-52428799", so the next offset is that end plus one,
                            // 52428800.
                            chunkResp.Headers.ToList().ForEach(h => { if (h.Name.Equals("Range", StringComparison.OrdinalIgnoreCase)) { rangeString = (h.Value).ToString(); } });
                            // If no Range header comes back, byteIndex keeps its old value and the
                            // same chunk is read and sent again.
                            if (!string.IsNullOrEmpty(rangeString)) { byteIndex = long.Parse(rangeString.Split(new char[] { '-' }).Last()) + 1; }

                            bytesToPost = totalBytesToPost - byteIndex;

                            // The reader is moved to the server's offset rather than trusting its
                            // own position, so a partly stored chunk is resent from the right
                            // byte.
                            reader.BaseStream.Position = byteIndex;

                            // 308 means the session expects more data; any other status ends the
                            // loop, where 200 means the file is complete and anything else throws
                            // with the response body.
                            if (chunkResp.StatusCode != (HttpStatusCode)308)
                            {
                                complete = true;

                                if (chunkResp.StatusCode == HttpStatusCode.OK)
                                {
                                    log("Upload of file complete", false);
                                    return fileId;
                                }
                                else
                                {
                                    log("Upload of file failed: (" + chunkResp.StatusCode.ToString() + ") " + chunkResp.Content, true);
                                    throw new ApplicationException("Upload of GoogleDrive file chunk failed: " + chunkResp.StatusCode.ToString() + ") " + chunkResp.Content);
                                }
                            }
                        }
                    }
                }
            }

            return "";
        }

        

		/// <summary>
		/// Walks relativeFolderPath from folderId, creating each folder that is missing, and
		/// returns the id of the last folder. An empty path returns the starting id; an empty
		/// string is returned when a folder could not be created.
		/// </summary>
		private string CheckAndCreateFolderInternal(string folderId, string relativeFolderPath)
        {
            checkToken();
            if (string.IsNullOrEmpty(relativeFolderPath)) { return RemoveUrlFromFolderId(folderId); }

            // RemoveEmptyEntries drops the empty pieces from leading, trailing or doubled
            // separators, so "/a//b/" is walked as a then b.
            var pieces = relativeFolderPath.Split(new char[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            var current = RemoveUrlFromFolderId(folderId);
            foreach (var piece in pieces)
            {
                // Existing folders are matched ignoring case, so "Docs" reuses an existing "docs"
                // instead of creating a second folder.
                var targetFolder = GetChildFolders(current).FirstOrDefault(f => f.name.ToUpper() == piece.ToUpper());
                // The new folder becomes the parent for the next piece, so a missing chain a/b/c
                // is created in order.
                if (targetFolder == null) { targetFolder = CreateFolder(current, piece); }

                if (targetFolder != null) { current = targetFolder.id; }
                else { return ""; }
            }

            return current;
        }
        
        /// <summary>
        /// Creates an empty file with only a name and a parent, giving an id that the upload
        /// methods then fill with content.
        /// </summary>
        public GoogleDriveFileFolderData CreateFileInPlace(string folderId, string filename)
        {
            checkToken();
            folderId = RemoveUrlFromFolderId(folderId);

            var content = new JObject
            {
                { "name", filename },
                { "parents", new JArray { folderId } }
            };

            var request = new RestRequest("/drive/v3/files?supportsAllDrives=true", Method.Post)
               .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken)
               .AddParameter("application/json", content.ToString(), ParameterType.RequestBody);

            var response = _googleAPIClient.Execute<GoogleDriveFileFolderData>(request);

            RestHelper.CheckResponse(response);

            return response.Data;
        }

        /// <summary>
        /// Returns a bare id unchanged; for a value starting with http (any case) it takes the text
        /// after the last '/' or ':' and drops any query, so a last segment of F1?x=y yields F1. A
        /// null id throws on ToLower.
        /// </summary>
        public static string RemoveUrlFromFolderId(string folderId)
        {
            if (folderId.ToLower().StartsWith("http"))
            {
                // Splitting on ':' too means a last segment containing a colon only keeps the part
                // after it.
                var pieces = folderId.Split(new char[] { '/', ':' });
                var last = pieces.Last();
                if (last.Contains("?"))
                {
                    pieces = last.Split(new Char[] { '?' });
                    return pieces.First();
                }
                else { return pieces.Last(); }
            }
            else { return folderId; }
        }
        /// <summary>
        /// Drive treats a file with the folder mime type as a folder, so this is the same create
        /// call as CreateFileInPlace plus that type.
        /// </summary>
        public GoogleDriveFolderSyncData CreateFolder(string parentFolderId, string folderName)
        {
            checkToken();

            var content = new JObject
            {
                { "name", folderName },
                { "mimeType", "application/vnd.google-apps.folder" },
                { "parents", new JArray { parentFolderId } }
            };

            var request = new RestRequest($"/drive/v3/files?supportsAllDrives=true", Method.Post)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken)
                .AddParameter("application/json", content.ToString(), ParameterType.RequestBody);

            var resp = _googleAPIClient.Execute<GoogleDriveFolderSyncData>(request);

            RestHelper.CheckResponse(resp);

            return resp.Data;
        }



        /// <summary>
        /// alt=media returns the file's content instead of its metadata; the whole body is held in
        /// memory and then written to targetFile, replacing any existing file.
        /// </summary>
        public void DownloadFile(string fileId, string targetFile)
        {
            checkToken();

            var request = new RestRequest($"/drive/v3/files/{fileId}?alt=media", Method.Get)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

            var resp = _googleAPIClient.Execute(request);

            RestHelper.CheckResponse(resp);

            File.WriteAllBytes(targetFile, resp.RawBytes);
        }



        /// <summary>
        /// Same request as DownloadFile, returning the body instead of writing it to disk.
        /// </summary>
        public byte[] DownloadFileBytes(string fileId)
        {
            checkToken();

            var request = new RestRequest($"/drive/v3/files/{fileId}?alt=media", Method.Get)
                .AddHeader("Authorization", "Bearer " + _currentToken.Token.AccessToken);

            var resp = _googleAPIClient.Execute(request);

            RestHelper.CheckResponse(resp);

            return resp.RawBytes;
        }

        #region Token

        /// <summary>
        /// The flag is passed through to the caller's log function unchanged, and nothing happens
        /// when no function was given.
        /// </summary>
        private void log(string msg, bool visible)
        {
            if (_logFunc != null) { _logFunc.Invoke(msg, visible); }
        }
        #endregion Token

        /// <summary>
        /// Ensures _currentToken is usable for at least five more minutes before a request. A
        /// failed token is fetched again; a good token expiring within five minutes is refreshed
        /// and re-read, and it throws if the new token failed or still expires within that window.
        /// </summary>
        private void checkToken()
        {
            if (!_currentToken.Success) { _currentToken = _access.GetAuthToken(); }

            if (_currentToken.Success)
            {
                // With the current time at 12:00 UTC, a token expiring at 12:04 is refreshed here,
                // while one expiring at 12:06 is used as is.
                if (_currentToken.Token.ExpireDate < DateTime.UtcNow.AddMinutes(5))
                {
                    _access.RefreshAuthToken(_currentToken.Token);
                    _currentToken = _access.GetAuthToken();
                    if (!_currentToken.Success) { throw new ApplicationException("Failed to get a new OAuth Token: " + _currentToken.FailureType.ToString()); }

                    if (_currentToken.Token.ExpireDate < DateTime.UtcNow.AddMinutes(5))
                    { throw new ApplicationException("Failed to update the oAuth Token? current token is still expired/expiring!"); }
                }
            }
            else if (!_currentToken.Success) { throw new ApplicationException("Failed to get a new OAuth Token: " + _currentToken.FailureType.ToString()); }
        }

        /// <summary>
        /// Selects how InitializeBaseLocation reads its input: a path of folder names from the
        /// Drive root, or a folder URL holding the id.
        /// </summary>
        public enum GoogleDriveFolderType
        {
            RelativeToHome = 0,
            GoogleDriveFolderURL = 1
        }
    }
}
