/*
 * Talks to the Box REST API for a sync engine: it lists files and folders, uploads new files or
 * new versions, downloads content and deletes items. Most public operations first renew the OAuth
 * token through the ITokenDataAccess when it expires within ten minutes. They then turn the
 * caller's folder argument into a Box folder id. An http link is read by its path components. Any
 * other path is resolved segment by segment through the search endpoint, and folders that are not
 * found are created, with the ids of created ones cached. Listings page through folders and
 * recurse, uploads and deletes retry a few times with short sleeps, and downloads follow Box's
 * redirect or wait on its Retry-After answer. Results come back as BoxFolderFile objects filled
 * from Box's JSON.
 */
using Clarity.OAuth;
using Clarity.FileSync.SyncModels;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using System.Net.Http;
using Dalrafen.FileSync;

namespace Clarity.FileSync
{
    /// <summary>
    /// One instance holds a single token, three HTTP clients and a folder-id cache for its whole
    /// lifetime. Its methods change Token and _createdFolderIds without any locking.
    /// </summary>
    public class BoxApi : IFileSyncProviderApi, IFileSyncProviderByteTransferApi
    {

        /// <summary>
        /// The kinds of folder argument that getTargetType recognises: a plain path, a link whose
        /// first path component is 'files', or a link whose first component is 'folder'.
        /// </summary>
        public enum BoxTargetType { Relative = 0, FreeURL = 1, SubscriptionURL = 2 };

        public int _REQ_COUNT { get { return _UNIQUE_REQ.Count; } }

        /// <summary>
        /// Per-request timeout applied to each folder-listing page in getFolderItems.
        /// </summary>
        private readonly int _requestTimeout = RestApiConsts.RA_REQUESTTIMEOUT;

        #region private members

        /// <summary>
        /// Source of the token. It is read again and refreshed whenever Token nears expiry.
        /// </summary>
        private ITokenDataAccess _access;
        /// <summary>
        /// Optional message sink, where the bool marks prominent messages. It may be null, and then
        /// log discards everything.
        /// </summary>
        private readonly Action<string, bool> _logFunc;
        private const int MAX_CHUNK = 50 * 1024 * 1024;

        /// <summary>
        /// Base client for listing, search, folder creation and delete calls.
        /// </summary>
        private RestClient _apiRestClient = new RestClient(new RestClientOptions(RestApiConsts.RA_BOXAPI) { FollowRedirects = false }); // a download answers 302: handled below

        /// <summary>
        /// Separate client for the upload endpoints used by UploadNewFile and the private
        /// UploadNewVersion.
        /// </summary>
        private RestClient _uploadRestClient = new RestClient(RestApiConsts.RA_BOXUPLOADAPI);

        /// <summary>
        /// Fetches the URL a download redirects to. No Authorization header is added to these
        /// requests.
        /// </summary>
        private HttpClient _downloadClient = new HttpClient();

        // pseudo-cache of folder ids to paths for better performance
        private Dictionary<string, string> _createdFolderIds = new Dictionary<string, string>();

        #endregion
        #region properties

        /// <summary>
        /// Current OAuth token. Each refresh check replaces it, so later requests in the same call
        /// send the new access token.
        /// </summary>
        public IToken Token { get; private set; }

        #endregion

        public Stack<string> _UNIQUE_REQ = new Stack<string>();

        /// <summary>
        /// Fetches a token while the object is built. Construction never completes without a
        /// successful token result, because a failed one throws ApplicationException.
        /// </summary>
        public BoxApi(ITokenDataAccess access, Action<string, bool> log = null)
        {
            _access = access;
            _logFunc = log;

            var result = access.GetAuthToken();
            if (!result.Success)
            {
                throw new ApplicationException("Unable to get Box Token! Check logs.");
            }
            Token = result.Token;
        }



        internal static BoxApi GetBoxAPI(ITokenDataAccess oAuthTokenAccess, Action<string, bool> logF)
        {
            return new BoxApi(oAuthTokenAccess, logF);
        }

        /// <summary>
        /// Returns the files under the resolved folder, each with a path relative to it. With
        /// Recurse set, subfolders are walked and their files get paths like 'sub/name'.
        /// </summary>
        public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
        {
            // Renews the token when it expires within ten minutes: a token that expires in 8
            // minutes is refreshed, one that expires in 15 is kept. A failed refresh throws
            // instead of going on with the old token.
            if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
            {
                var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                if (!tokenResult.Success)
                {
                    throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                }
                Token = tokenResult.Token;
            }

            // A plain path that does not exist yet is created by this lookup, so listing a missing
            // folder gives an empty list rather than an error.
            string parentId = getParentId(searchParameters.FolderOrId);
            List<BoxFolderFile> files = new List<BoxFolderFile>();
            // Starts with an empty relative folder, so top-level files get just their name as
            // their path.
            visitFilesFromFolder(parentId, "", searchParameters.Recurse, files);
            return files.ToList<IFileSync>();
        }

        /// <summary>
        /// Same walk as GetFiles but collects folders. Each level's folders are added before
        /// descending: a root holding A and B, with C inside A, gives A, B, A/C.
        /// </summary>
        public List<IFolderSync> GetFolders(string folder, bool includeSubfolders)
        {
            // Same ten-minute refresh rule as GetFiles.
            if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
            {
                var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                if (!tokenResult.Success)
                {
                    throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                }
                Token = tokenResult.Token;
            }

            string parentId = getParentId(folder);
            IList<BoxFolderFile> foldersFound = new List<BoxFolderFile>();
            visitFolders(parentId, "", includeSubfolders, foldersFound);
            return foldersFound.ToList<IFolderSync>();
        }

        /// <summary>
        /// Writes the content to targetFilename and reports success by whether that file now
        /// exists. Errors from the download propagate.
        /// </summary>
        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            downloadFileInternal(file, targetFilename);
            // A file already at targetFilename before the call also makes this true if the
            // download itself returned without throwing.
            return System.IO.File.Exists(targetFilename);
        }

        public byte[] DownloadFileBytes(IFileSync file)
        {
            return downloadFileInternalBytes(file);
        }

        /// <summary>
        /// Resolves boxFolder and then each segment of relativePath, creating missing folders on
        /// the way. The result is always true; failures surface as exceptions.
        /// </summary>
        public bool CheckAndCreateFolder(string boxFolder, string relativePath)
        {
            if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
            {
                var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                if (!tokenResult.Success)
                {
                    throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                }
                Token = tokenResult.Token;
            }

            getSubDirectoryId(boxFolder, relativePath);
            return true;
        }

        /// <summary>
        /// Uploads a file into folder plus the folders of its relative path, creating those folders
        /// as needed. On a name conflict, the content becomes a new version of the existing file.
        /// Any exception, including a failed token refresh, is logged and turns into a null result.
        /// </summary>
        public IFileSync UploadNewFile(string folder, UploadNewFileDetails uploadFileDetails, FileSyncRelativeFilePath toUploadRelativePath)
        {
            try
            {
                if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
                {
                    var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                    if (!tokenResult.Success)
                    {
                        throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                    }

                    Token = tokenResult.Token;
                }


                // A missing or empty relative path sends the file straight into folder.
                var uploadFileRelativePath = (toUploadRelativePath != null && !toUploadRelativePath.IsEmpty()) ? toUploadRelativePath.Path : "";
                // GetRelativeParentId stops at a segment equal to the file name, so a path that
                // ends with the file name does not create a folder named after the file.
                string parentId = GetRelativeParentId(folder, uploadFileRelativePath, toUploadRelativePath.FileName);

                string fileName = toUploadRelativePath.FileName;
                // Used only in log and error messages.
                string filePath = folder + "/" + fileName;

                // Result object. Populate fills its id, hash, dates, size, version and full path
                // from Box's answer.
                BoxFolderFile toUpload = new BoxFolderFile
                {
                    name = fileName,
                    fileRelativePath = toUploadRelativePath
                };


                // Form fields sent with the multipart upload alongside the file part.
                Dictionary<string, object> postParameters = new Dictionary<string, object>
                {
                    { "name", fileName },
                    { "parent_id", parentId }
                };

                //Incorrect Modify Time perceived on peer modification when the below parameter was not included.
                postParameters.Add("content_modified_at", uploadFileDetails.ModificationDate.Value.ToRFC3339Offset());



                log("Starting upload of " + filePath + " to folder ID " + parentId);
                // Up to three attempts, 500 ms apart. A successful request ends the loop whether
                // or not its body parses.
                const int retryAttemptsMax = 3;
                string response = string.Empty;
                JObject postFileResponse = null;
                RestRequest request = null; ;

                for (int retryAttempt = 0; retryAttempt < retryAttemptsMax; retryAttempt++)
                {
                    // In-memory content goes in a part named 'file'. Otherwise the file is read
                    // from disk into a part named after the file.
                    if (uploadFileDetails.HasBytes)
                    {
                        request = new RestRequest("/api/2.0/files/content", Method.Post)
                            .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                            .AddHeader("Content-Type", "multipart/form-data")
                            .AddFile("file", uploadFileDetails.FileInBytes, fileName);
                    }
                    else
                    {
                        request = new RestRequest("/api/2.0/files/content", Method.Post)
                            .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                            .AddHeader("Content-Type", "multipart/form-data")
                            .AddFile(fileName, uploadFileDetails.FullFilenameToUpload);
                    }
                    foreach (var parameter in postParameters)
                    {
                        // GetOrPost parameters on a POST with files become multipart form fields
                        // next to the file part.
                        request.AddParameter(parameter.Key, parameter.Value, ParameterType.GetOrPost);
                    }

                    // The response body is kept so it can appear in the error message of the throw
                    // below.
                    var isSuccess = RestHelper.ExecuteRequest(_uploadRestClient, request, out response);
                    if (isSuccess)
                    {
                        try
                        {
                            postFileResponse = JObject.Parse(response);
                            break;
                        }
                        catch (Exception)
                        {
                            log($"Failure {retryAttempt}: Unable to parse post file response for upload of {filePath}: {response}");
                            // A body that is not JSON also ends the loop. postFileResponse stays
                            // null, so the throw below fires.
                            break;
                        }
                    }
                    else
                        log($"Failure { retryAttempt}: Unable to upload file to box: " + uploadFileDetails.FileName, true);//fail the thread. we should never be here


                    // Reached only after a failed request. The last failed attempt also sleeps
                    // before the loop exits.
                    System.Threading.Thread.Sleep(500);
                }

                // Three failed requests or an unparsable body end here. The outer catch logs the
                // exception and returns null.
                if (postFileResponse == null)
                {
                    throw new Exception($"Unable to post file '{filePath}': {response}");
                }

                // Box reports a file of the same name in this folder with the code
                // item_name_in_use. The conflict's id then names the file that receives a new
                // version.
                if (postFileResponse["code"] != null && ((string)(postFileResponse["code"])).ToLower() == "item_name_in_use")
                {

                    string existingFileId = string.Empty;
                    try
                    {
                        // SelectToken returns null when the path is missing, and calling ToString
                        // on that throws. The catch below turns this into a generic error.
                        existingFileId = postFileResponse.SelectToken("context_info.conflicts.id").ToString();

                        if (!string.IsNullOrEmpty(existingFileId))
                        {
                            log($@"A existing file version found and so uploading a new version for file the file with ID {existingFileId}",true);

                            // Same three attempts as above, now posted to the existing file's
                            // content endpoint with the same form fields.
                            for (int retryAttempt = 0; retryAttempt < retryAttemptsMax; retryAttempt++)
                            {
                                if (uploadFileDetails.HasBytes)
                                {
                                    request = new RestRequest($"/api/2.0/files/{existingFileId}/content", Method.Post)
                                        .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                                        .AddHeader("Content-Type", "multipart/form-data")
                                        .AddFile("file", uploadFileDetails.FileInBytes, fileName);
                                }
                                else
                                {
                                    request = new RestRequest($"/api/2.0/files/{existingFileId}/content", Method.Post)
                                        .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                                        .AddHeader("Content-Type", "multipart/form-data")
                                        .AddFile(fileName, uploadFileDetails.FullFilenameToUpload);
                                }
                                foreach (var parameter in postParameters)
                                {
                                    request.AddParameter(parameter.Key, parameter.Value, ParameterType.GetOrPost);
                                }

                                var isSuccess = RestHelper.ExecuteRequest(_uploadRestClient, request, out response);
                                // Any successful request stops the retries after Populate has run.
                                if (isSuccess)
                                {
                                    try
                                    {
                                        postFileResponse = JObject.Parse(response);

                                    }
                                    catch (Exception)
                                    {
                                        log($"Failure {retryAttempt}: Unable to parse post file response for upload of {filePath}: {response}");
                                    }
                                    Populate(toUpload, postFileResponse);
                                    break;
                                }
                                else
                                    log($"Failure {retryAttempt}: Unable to overwrite file in box: " + filePath, true);//fail the thread. we should never be here

                                System.Threading.Thread.Sleep(500);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure in this block, including one thrown by Populate, becomes
                        // this message. The outer catch then logs it and returns null.
                        throw new Exception("Unable to parse file ID for uploaded file");
                    }

                    if (String.IsNullOrEmpty(existingFileId))
                    {
                        throw new Exception("Unable to find existing file ID for upload of " + filePath);
                    }
                }
                else
                {
                    // Normal case: the upload answer lists the new file under entries[0].
                    Populate(toUpload, postFileResponse);
                }

                return toUpload;
            }
            catch (Exception ex)
            {
                // Exceptions never leave this method; callers see null instead.
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + uploadFileDetails.FileName, ex, log);
                return null;
            }
        }

        /// <summary>
        /// Uploads new content for the file identified by uploadFileDetails.ExistingfileSync.id. It
        /// returns a BoxFolderFile filled from the response, or null on any failure.
        /// </summary>
        public IFileSync UploadNewVersion(IFileSync bff, UploadExistingFileDetails uploadFileDetails)
        {
            // Populate does not set the relative path, so it is copied from the existing file
            // here.
            BoxFolderFile toUpload = new BoxFolderFile
            {
                name = uploadFileDetails.FileName,
                fileRelativePath = uploadFileDetails.ExistingfileSync.fileRelativePath
            };

            try
            {
                if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
                {
                    var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                    if (!tokenResult.Success)
                    {
                        throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                    }

                    Token = tokenResult.Token;
                }

                JObject postFileResponse = null;
                // The helper returns the last response body, or null when it caught an exception.
                // Parsing null throws into the catch below.
                string response = UploadNewVersion(uploadFileDetails.ExistingfileSync.id, uploadFileDetails); // the Box file (bff is the file that replaces it)
                try
                {
                    postFileResponse = JObject.Parse(response);
                    Populate(toUpload, postFileResponse);
                }
                catch (Exception)
                {
                    log($"Failure: Unable to parse post file response for upload version of {toUpload.name} : {response}");
                }

                // Reached whenever parsing failed, including the case of a null response from the
                // helper.
                if (postFileResponse == null)
                {
                    throw new FileSyncApiException($"Unable to post file '{toUpload.name}' : {response}", FileSyncLocationConsts.LocationType.Box);
                }


                // Same item_name_in_use handling as UploadNewFile: one more upload, aimed at the
                // conflicting file's id.
                if (postFileResponse["code"] != null && ((string)(postFileResponse["code"])).ToLower() == "item_name_in_use")
                {
                    var version1Id = postFileResponse.SelectToken("context_info.conflicts.id").ToString();
                    if (!String.IsNullOrEmpty(version1Id))
                    {
                        response = UploadNewVersion(version1Id, uploadFileDetails);
                        try
                        {
                            postFileResponse = JObject.Parse(response);
                            Populate(toUpload, postFileResponse);
                        }
                        catch (Exception ex)
                        {
                            ApiExceptionHandling.LogException($"Failure: Unable to parse post file response for upload version of '{toUpload.name}' : {response}", ex, (m) => log(m,false));
                        }
                    }
                }

                // A result without an id is treated as a failure. It is logged by the outer catch
                // and null is returned.
                if (String.IsNullOrEmpty(toUpload.id))
                {
                    throw new FileSyncApiException($"Unable to find existing file ID for upload of '{toUpload.name}'", FileSyncLocationConsts.LocationType.Box);
                }
                return toUpload;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + toUpload.name, ex, log);
                return null;
            }
        }

        /// <summary>
        /// Posts content to /files/{fileId}/content up to three times, 500 ms apart. It returns the
        /// last response body, whether or not that request succeeded, and returns null if an
        /// exception was caught and logged.
        /// </summary>
        private string UploadNewVersion(string fileId, UploadExistingFileDetails uploadFileDetails)
        {
            string response = string.Empty;
            try
            {
                if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
                {
                    var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                    if (!tokenResult.Success)
                    {
                        throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                    }

                    Token = tokenResult.Token;
                }


                string fileName = uploadFileDetails.FileName;
                // content_modified_at is sent as UTC time to whole seconds with a fixed -00:00
                // offset. For example, 14:05:09 local time at UTC+2 is sent as 12:05:09.
                DateTime modificationDate = uploadFileDetails.GetModificationDate();

                Dictionary<string, object> postParameters = new Dictionary<string, object>
                {
                    { "name", fileName },
                    { "content_modified_at", modificationDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss-00:00") }
                };

                log("Starting upload of new version of " + fileName);
                const int retryAttemptsMax = 3;
                RestRequest request = null;
                for (int retryAttempt = 0; retryAttempt < retryAttemptsMax; retryAttempt++)
                {
                    if (uploadFileDetails.HasBytes)
                    {
                        request = new RestRequest("/api/2.0/files/" + fileId + "/content", Method.Post)
                            .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                            .AddHeader("Content-Type", "multipart/form-data")
                            .AddFile("file", uploadFileDetails.FileInBytes, uploadFileDetails.FileName);
                    }
                    else
                    {
                        request = new RestRequest("/api/2.0/files/" + fileId + "/content", Method.Post)
                            .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                            .AddHeader("Content-Type", "multipart/form-data")
                            .AddFile(uploadFileDetails.FileName, uploadFileDetails.FullFilenameToUpload);
                    }

                    foreach (var parameter in postParameters)
                    {
                        request.AddParameter(parameter.Key, parameter.Value, ParameterType.GetOrPost);
                    }

                    // The loop exits on the first success. After three failures, response holds
                    // the third failure's body.
                    var success = RestHelper.ExecuteRequest(_uploadRestClient, request, out response);
                    if (success)
                    {
                        break;
                    }
                    else
                        log($"Failure {retryAttempt} : Unable to upload file to box {uploadFileDetails.FileName}", true);//fail the thread. we should never be here

                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + uploadFileDetails.FileName, ex, log);
                return null;
            }
            return response;
        }

        /// <summary>
        /// Deletes one file by id and returns whether the request succeeded. A failure is logged,
        /// not thrown.
        /// </summary>
        public bool DeleteFile(IFileSync f)
        {
            if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
            {
                var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                if (!tokenResult.Success)
                {
                    throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                }
                Token = tokenResult.Token;
            }

            log("Starting delete of " + f.name);


            bool response = false;
            string childrenResponse = "";

            // RetryRequests.RetryOnException gets a count of 3, a 10-second span and the
            // too-many-calls and connectivity exception types. Each run of the lambda overwrites
            // response and childrenResponse.
            RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(10), () =>
            {
                // Paths on this client start at /2.0, while the upload paths start at /api/2.0.
                // Each path is relative to its own client's base URL.
                var restRequest = new RestRequest("/2.0/files/" + f.id, Method.Delete)
                  .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                  .AddHeader("Content-Type", "application/json");

                restRequest.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;

               response= RestHelper.ExecuteRequest(_apiRestClient, restRequest, out childrenResponse);
            }
            , new List<Type> { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) }
            );
            

            if (!response)
            {
                log("Failed to delete " + f.name + ". " + childrenResponse);
            }
            return response;
        }

        /// <summary>
        /// Deletes the folder at folder plus relativePath. The id is resolved through
        /// getFolderByPath, which creates any missing segment, so a missing folder is created and
        /// then deleted rather than reported as missing.
        /// </summary>
        internal bool DeleteFolder(string folder, string relativePath)
        {
            if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
            {
                var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                if (!tokenResult.Success)
                {
                    throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                }
                Token = tokenResult.Token;
            }

            string folderId = getSubDirectoryId(folder, relativePath);
            // An empty id ends here with false, before any delete request is sent.
            if (string.IsNullOrEmpty(folderId))
            {
                return false;
            }

            const int retryAttemptsMax = 3;
            for (int retryAttempt = 0; retryAttempt < retryAttemptsMax; retryAttempt++)
            {
                RestRequest request = new RestRequest("/2.0/folders/" + folderId, Method.Delete)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                    .AddHeader("Content-Type", "application/json");

                request.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;
                RestResponse response = _apiRestClient.Execute(request);

                // Both 200 and 204 count as deleted. Any other status retries, up to three times
                // and 500 ms apart, then the method returns false.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent)
                {
                    log($"Failure {retryAttempt}: Unable to delete folder in Box: " + relativePath, true);//fail the thread. we should never be here

                }
                else
                {
                    return true;
                }

                System.Threading.Thread.Sleep(500);
            }

            return false;
        }
        /// <summary>
        /// Turns / into \, strips leading and trailing backslashes, and splits. For example,
        /// '/a/b/' gives 'a' and 'b'; null, empty or separator-only input gives an empty array.
        /// </summary>
        private string[] splitRelativePath(string relativePath)
        {
            if (!string.IsNullOrEmpty(relativePath))
            {
                var splitPath = relativePath.Replace("/", "\\").TrimEnd('\\').TrimStart('\\');
                if (!string.IsNullOrEmpty(splitPath))
                {
                    return splitPath.Split(new string[] { "\\" }, StringSplitOptions.None);
                }
            }
            return new string[0];
        }

        /// <summary>
        /// Copies fields of the first entry in an upload response onto toUpload, leaving absent
        /// fields as they were. Any parse or conversion error is logged and rethrown as a generic
        /// exception.
        /// </summary>
        internal void Populate(IFileSync toUpload, JObject postFileResponse)
        {
            try
            {
                if (postFileResponse["entries"] != null && postFileResponse["entries"][0] != null)
                {
                    if (postFileResponse["entries"][0]["id"] != null)
                    {
                        toUpload.id = postFileResponse["entries"][0]["id"].ToString();
                    }
                    if (postFileResponse["entries"][0]["sha1"] != null)
                    {
                        toUpload.hashes.sha1 = postFileResponse["entries"][0]["sha1"].ToString();
                    }
                    if (postFileResponse["entries"][0]["modified_at"] != null)
                    {
                        toUpload.modified_at = postFileResponse["entries"][0]["modified_at"].Value<DateTime>();
                    }
                    if (postFileResponse["entries"][0]["size"] != null)
                    {
                        toUpload.size = Convert.ToInt64(postFileResponse["entries"][0]["size"].ToString());
                    }
                    if (postFileResponse["entries"][0]["name"] != null)
                    {
                        toUpload.name = postFileResponse["entries"][0]["name"].ToString();
                    }
                    if (postFileResponse["entries"][0]["etag"] != null)
                    {
                        // The etag is stored as versionId and also parsed as a number. A
                        // non-numeric etag throws into the catch below.
                        toUpload.versionId = postFileResponse["entries"][0]["etag"].ToString();
                        toUpload.version = Convert.ToInt64(toUpload.versionId);
                    }
                    if (postFileResponse["entries"][0]["path_collection"] != null)
                    {
                        // Builds 'ancestor/ancestor/.../name' from path_collection: ancestors
                        // 'Root' and 'Docs' with name 'a.txt' give 'Root/Docs/a.txt'. A missing or
                        // zero total_count leaves only the name.
                        string fullPath = "";
                        int totalCount = 0;

                        if (postFileResponse["entries"][0]["path_collection"]["total_count"] != null)
                        {
                            totalCount = Int32.Parse(postFileResponse["entries"][0]["path_collection"]["total_count"].ToString());
                        }

                        for (int folderI = 0; folderI < totalCount; folderI++)
                        {
                            fullPath += $@"{postFileResponse["entries"][0]["path_collection"]["entries"][folderI]["name"]}/";
                        }

                        toUpload.fullPath = fullPath + toUpload.name;
                    }
                }


            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogException("Unable to parse file ID for uploaded file", ex, (m) => log(m,false));
                throw new Exception("Unable to parse file ID for uploaded file");
            }
        }

        /// <summary>
        /// Requests the content endpoint. Box answers either with a 302 to a download URL or, while
        /// the file is not ready, with a 202 and Retry-After; any other status throws. The loop
        /// repeats only on 202.
        /// </summary>
        private void downloadFileInternal(IFileSync file, string targetFilename)
        {
            bool cont = true;
            while (cont)
            {
                RestRequest request = new RestRequest("/2.0/files/" + file.id + "/content", Method.Get)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                    .AddHeader("Accept-Encoding", "gzip,deflate");
                RestResponse response = _apiRestClient.Execute(request);

                if (response.StatusCode == HttpStatusCode.Found)
                {
                    // Header names are compared upper-cased, so any casing matches.
                    var locationHeader = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "LOCATION");
                    if (locationHeader == null)
                    {
                        throw new ApplicationException("BOX redirected our URL, but did not specify a location?");
                    }

                    // Blocks on the async download and writes the whole content at once.
                    // File.WriteAllBytes replaces any existing file at targetFilename.
                    var bytes = _downloadClient.GetByteArrayAsync(locationHeader.Value.ToString()).Result;
                    System.IO.File.WriteAllBytes(targetFilename, bytes);

                    return;
                }
                else if (response.StatusCode == HttpStatusCode.Accepted)
                {
                    var retryAfter = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER");
                    if (retryAfter == null)
                    {
                        throw new ApplicationException("BOX told us that the file was not ready yet, but didn't specify how long to wait.");
                    }


                    // Waits 1.5 times the header's seconds and then asks again: Retry-After 4
                    // gives a 6000 ms pause. A non-numeric header makes Int32.Parse throw.
                    int pause = Int32.Parse(retryAfter.Value.ToString());
                    log("Box told us the file is not ready. Wait for " + pause + " seconds and try again...", true);
                    System.Threading.Tasks.Task.Delay(pause * 1500).Wait();
                }
                else
                {
                    throw new ApplicationException("Error trying to download file: " + file.name + " / " + file.id + " " + response.StatusCode + ": " + response.StatusDescription);
                }
            }
        }

        /// <summary>
        /// Same request loop as downloadFileInternal, but returns the downloaded bytes instead of
        /// writing a file.
        /// </summary>
        private byte[] downloadFileInternalBytes(IFileSync file)
        {
            byte[] downloadedFileContent = null;

            bool cont = true;
            while (cont)
            {
                RestRequest request = new RestRequest("/2.0/files/" + file.id + "/content", Method.Get)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                    .AddHeader("Accept-Encoding", "gzip,deflate");
                RestResponse response = _apiRestClient.Execute(request);

                if (response.StatusCode == HttpStatusCode.Found)
                {
                    var locationHeader = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "LOCATION");
                    if (locationHeader == null)
                    {
                        throw new ApplicationException("BOX redirected our URL, but did not specify a location?");
                    }

                    // Only the 302 branch sets the content; break then leaves the loop with it.
                    downloadedFileContent = _downloadClient.GetByteArrayAsync(locationHeader.Value.ToString()).Result;
                    break;
                }
                else if (response.StatusCode == HttpStatusCode.Accepted)
                {
                    var retryAfter = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER");
                    if (retryAfter == null)
                    {
                        throw new ApplicationException("BOX told us that the file was not ready yet, but didn't specify how long to wait.");
                    }


                    int pause = Int32.Parse(retryAfter.Value.ToString());
                    log("Box told us the file is not ready. Wait for " + pause + " seconds and try again...", true);
                    System.Threading.Tasks.Task.Delay(pause * 1500).Wait();
                }
                else
                {
                    throw new ApplicationException("Error trying to download file: " + file.name + " / " + file.id + " " + response.StatusCode + ": " + response.StatusDescription);
                }
            }

            return downloadedFileContent;
        }

        /// <summary>
        /// Lists folderId's items and adds its folders, with paths relative to the starting folder.
        /// With includeSubfolders set, it calls itself on each folder after the whole level has
        /// been added. Errors are logged and rethrown unchanged.
        /// </summary>
        private void visitFolders(string folderId, string relativeFolder, bool includeSubfolders, IList<BoxFolderFile> foldersFound)
        {
            try
            {
                log("Retrieving folders inside  " + relativeFolder + " / Id: " + folderId);
                IList<BoxFolderFile> folderItems = getFolderItems(_apiRestClient, folderId);
                var folders = folderItems.Where(i => i.type == "folder").ToList();
                foreach (var f in folders)
                {
                    // Paths use '/' separators: relativeFolder 'A' and name 'C' give 'A/C'. At the
                    // top level the name stands alone.
                    f.folderRelativePath = new FileSyncRelativeDirectoryPath(string.IsNullOrEmpty(relativeFolder) ? f.name : relativeFolder + "/" + f.name);
                    f.fullPath = f.folderRelativePath.Path;

                    foldersFound.Add(f);
                }

                if (includeSubfolders)
                {
                    foreach (var f in folderItems.Where(i => i.type == "folder"))
                    {
                        // The child's relative path is built the same way as above, so nested
                        // results keep the full chain, such as 'A/C/D'.
                        visitFolders(f.id, string.IsNullOrEmpty(relativeFolder) ? f.name : relativeFolder + "/" + f.name, includeSubfolders, foldersFound);
                    }
                }

            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error during visiting of folder contents", ex, log);
                throw;
            }
        }

        /// <summary>
        /// File counterpart of visitFolders. It adds the files of each level, then, with recurse
        /// set, descends into that level's folders in listing order.
        /// </summary>
        private void visitFilesFromFolder(string folderId, string relativeFolder, bool recurse, IList<BoxFolderFile> files)
        {
            try
            {
                IList<BoxFolderFile> folderItems = getFolderItems(_apiRestClient, folderId);

                //every get files in this folder...
                var items = folderItems.Where(i => i.type == "file");
                foreach (var f in items)
                {
                    f.fileRelativePath = new FileSyncRelativeFilePath(string.IsNullOrEmpty(relativeFolder) ? f.name : relativeFolder + "/" + f.name);
                    f.fullPath = f.fileRelativePath.Path;
                    files.Add(f);
                }

                //if user wants to recurse, do a check...
                if (recurse)
                {
                    foreach (var f in folderItems.Where(i => i.type == "folder"))
                    {
                        // The whole call fails if any nested listing throws. Files added before
                        // the failure stay in the caller's list.
                        visitFilesFromFolder(f.id, string.IsNullOrEmpty(relativeFolder) ? f.name : relativeFolder + "/" + f.name, recurse, files);
                    }
                }

            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error during visiting of folder contents", ex, log);
                throw;
            }
        }

        /// <summary>
        /// Forwards to the optional log callback. Nothing happens when no callback was given.
        /// </summary>
        private void log(string msg, bool isProminent = false)
        {
            if (_logFunc != null)
                _logFunc(msg, isProminent);
        }



        /// <summary>
        /// Creates each '/'-separated segment of path under parentId in turn and returns the id of
        /// the last one. When Box reports a name conflict, the existing folder is reused. For
        /// example, with parent '0' and '/A/B', A is created or found under 0, giving id X; then B
        /// under X, giving Y; then the empty rest returns Y. An empty path returns parentId
        /// unchanged.
        /// </summary>
        private string getFolderId(string parentId, string path)
        {
            string[] removeDupes = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (removeDupes.Length > 0)
            {
                string folder = removeDupes[0];
                string[] children = removeDupes.Skip(1).ToArray();

                string response = string.Empty;

                Trace.WriteLine("Creating folder " + folder + ": " + parentId);
                RestRequest request = new RestRequest("/2.0/folders", Method.Post)
                   .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                   .AddJsonBody(new { name = folder, parent = new { id = parentId } }, "application/json");
                // Both a created folder and a name-conflict answer are read from the body below,
                // so the body is what decides the result.
                RestHelper.ExecuteRequest(_apiRestClient, request, out response);

                JObject responseObj = null;
                try
                {
                    Trace.WriteLine("Could Not create folder " + folder + ": " + parentId);
                    responseObj = JObject.Parse(response);

                }
                catch (Exception ex)
                {
                    ApiExceptionHandling.LogException("Unable to parse post file response for upload of " + folder, ex, (m) => log(m,false));
                    throw new Exception("Unable to parse post file response for upload of " + folder);
                }

                string existingFolderId = string.Empty;
                try
                {
                    Trace.WriteLine("Is existing folder " + folder + ": " + parentId);
                    try
                    {
                        // A conflict answer carries the existing folder under
                        // context_info.conflicts[0]. A created folder has its id at the top level.
                        if (responseObj.SelectToken("context_info.conflicts[0].id") != null)
                        {
                            existingFolderId = responseObj.SelectToken("context_info.conflicts[0].id").ToString();
                        }
                    }
                    catch
                    { }

                    if (string.IsNullOrEmpty(existingFolderId))
                    { 
                        existingFolderId = responseObj.SelectToken("id").ToString();
                    }

                }
                catch (Exception ex)
                {
                    ApiExceptionHandling.LogException("Unable parse folder ID of " + path, ex, (m) => log(m,false));
                    throw new Exception("Unable parse folder ID of " + path);
                }

                if (String.IsNullOrEmpty(existingFolderId))
                {
                    throw new Exception("Unable find folder ID of " + existingFolderId);
                }

                // Recurses with the remaining segments below the folder just resolved.
                return getFolderId(existingFolderId, String.Join("/", children));
            }
            return parentId;
        }

        /// <summary>
        /// Classifies folderPath. Anything not starting with 'http' in any case is Relative. For a
        /// link, a first path component of 'files' means FreeURL and 'folder' means
        /// SubscriptionURL; anything else throws.
        /// </summary>
        private BoxTargetType getTargetType(string folderPath)
        {
            if (folderPath.ToLower().StartsWith("http"))
            {
                Uri uriPath = null;
                try
                {
                    uriPath = new Uri(folderPath);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                if (uriPath != null)
                {
                    string[] components = uriPath.AbsolutePath.Trim(new char[] { '/', ' ' }).Split('/');
                    if (components.Length > 0)
                    {
                        switch (components[0].Trim().ToLower())
                        {
                            case "files":
                                return BoxTargetType.FreeURL;
                            case "folder":
                                return BoxTargetType.SubscriptionURL;
                            default:
                                throw new Exception("Unable to determine link type from '" + folderPath + "'");
                        }
                    }
                    else
                    {
                        throw new Exception("Unable to parse target path location from '" + folderPath + "'");
                    }
                }
            }
            return BoxTargetType.Relative;
        }

        /// <summary>
        /// Takes the id from the link path: the second-to-last component for FreeURL and the last
        /// one for SubscriptionURL. For example, '/folder/123' splits into '', 'folder' and '123'
        /// and yields '123'.
        /// </summary>
        private string getFolderByURL(string folderPath, BoxTargetType boxTargetType)
        {
            Uri uriPath = new Uri(folderPath);
            string[] components = uriPath.AbsolutePath.Split(new char[] { '/' });
            if (boxTargetType == BoxTargetType.FreeURL)
                return components[components.Length - 2]; //taken from a "file" link
            return components[components.Length - 1]; //taken from a "folder" base diretory link
        }

        /// <summary>
        /// Resolves folderPath to a Box folder id. With an empty parentId, the whole path must
        /// match a search hit. With a parentId, only the last segment is matched, and the hit's
        /// direct parent must be parentId. When nothing matches, the path is created through
        /// getFolderId and the new id is cached under 'parentId_path'.
        /// </summary>
        private string getFolderByPath(string folderPath, string parentId = "")
        {
            string[] folderItems = folderPath.Split('/', '\\').Where(x => !string.IsNullOrEmpty(x)).ToArray();

            // No segments means the root, whose id is '0'; '/' and '' both end here.
            if ((folderItems.Length == 0) || ((folderItems.Length == 1) && (string.IsNullOrEmpty(folderItems[0]))))
            {
                return "0";
            }

            if (!folderPath.StartsWith(@"/"))
            {
                folderPath = "/" + folderPath;
            }

            // Normalised form, so 'A/B/' becomes '/A/B'. It is used both for the cache key and for
            // comparison with search results.
            folderPath = folderPath.TrimEnd('/');

            Trace.WriteLine("Searching for folder: " + folderPath);

            string lastPath = folderItems.Last();

            string foundFolderIdFromCachedPaths = "";
            // Only folders created by this instance are in the cache, so folders that were found
            // are searched for again on every call.
            if (_createdFolderIds.TryGetValue(string.Format("{0}_{1}", parentId, folderPath), out foundFolderIdFromCachedPaths))
            {
                return foundFolderIdFromCachedPaths;
            }

            string response = "";

            //we'll get all folders beneath the selected directory as they are always returned in the same order. must check path however.
            Dictionary<string, string> query = new Dictionary<string, string>
            {
                { "query" , lastPath},
                { "type" , "folder"}
            };

            if (!String.IsNullOrEmpty(parentId))
                query.Add("ancestor_folder_ids", parentId); //this means find me items that are in the path of the folder we have chosen aka we dont care for a free link

            bool success = false;
            // Searches by the name of the last segment through the same retry helper, with a count
            // of 3 and a 4-second span.
            RetryRequests.RetryOnException(log, 3, TimeSpan.FromSeconds(4), () =>
            {
                var restRequest = new RestRequest("/2.0/search", Method.Get)
                                      .AddHeader("Authorization", "Bearer " + Token.AccessToken);

                foreach (var parameter in query)
                {
                    restRequest.AddQueryParameter(parameter.Key, parameter.Value);
                }

                success = RestHelper.ExecuteRequest(_apiRestClient, restRequest, out response);
            }
            , new List<Type> { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) }
            );
            
            if (!success)
            {
                throw new Exception($"Unable to search for selected folder: {folderPath}");
            }

            // A success flag with a body that is not JSON makes JObject.Parse throw out of this
            // method.
            JObject responseObj = JObject.Parse(response);

            JToken totalCount = responseObj.SelectToken("total_count");
            // Taken when total_count is missing or exactly '0'.
            if (totalCount == null || !(totalCount.ToString() != "0"))
            {
                Trace.WriteLine("Did not find search result for " + folderPath + ": " + totalCount);

                //if we cant find the folder, then create it! (previously we'd just fail...)
                string newFolderId = getFolderId(string.IsNullOrEmpty(parentId) ? "0" : parentId, folderPath);
                // Checks before Add, so a second create for the same key does not throw on a
                // duplicate key.
                if (!_createdFolderIds.ContainsKey(string.Format("{0}_{1}", parentId, folderPath)))
                {
                    _createdFolderIds.Add(string.Format("{0}_{1}", parentId, folderPath), newFolderId);
                }
                return newFolderId;
            }
            else
            {
                Trace.WriteLine("Found " + totalCount + " potential matches.");
                // Search hits can be same-named folders anywhere in the account, so each hit's
                // ancestry is checked.
                foreach (JToken item in responseObj["entries"] as JArray)
                {
                    JArray folderEntries = (JArray)item.SelectToken("path_collection")["entries"];
                    StringBuilder foundFolderPath = new StringBuilder();

                    // Skips the first ancestor (the root) and joins the rest with '/'. Ancestors
                    // Root and A with hit name B give '/A/B', which matches the normalised
                    // folderPath.
                    for (int i = 0; i < folderEntries.Count; i++)
                    {
                        if (i > 0)
                        {
                            foundFolderPath.Append("/");
                            JToken itemName = folderEntries[i].SelectToken("name");
                            foundFolderPath.Append(itemName);
                        }
                    }

                    var fullPath = foundFolderPath.ToString();
                    fullPath = fullPath.TrimEnd('/') + "/" + item["name"];

                    // Case-insensitive match. Without a parent, the whole path must equal
                    // folderPath. With a parent, the hit's direct parent id must equal parentId
                    // and its name must equal the last segment.
                    if ((string.IsNullOrEmpty(parentId) && fullPath.ToUpper() == folderPath.ToUpper()) || (!string.IsNullOrEmpty(parentId) && folderEntries.Count > 0 && (string)folderEntries[folderEntries.Count - 1]["id"] == parentId && ((string)item["name"] ?? "").ToUpper() == lastPath.ToUpper()))
                    { 
                        var foundFolderId = item.SelectToken("id").ToString();
                        Trace.WriteLine("Found id for " + folderPath + "  = " + foundFolderId);

                        return foundFolderId;
                    }
                }
                // Hits existed but none matched, so the folder is created just as in the not-found
                // case.
                string createFolderId = getFolderId(string.IsNullOrEmpty(parentId) ? "0" : parentId, folderPath);
                if (!_createdFolderIds.ContainsKey(string.Format("{0}_{1}", parentId, folderPath)))
                {
                    _createdFolderIds.Add(string.Format("{0}_{1}", parentId, folderPath), createFolderId);
                }
                return createFolderId;
            }
        }

        /// <summary>
        /// Collects all items of a folder by marker paging, 100 per page, until Box returns no
        /// next_marker. An HTTP 429 sleeps 10 s and repeats the same page, and six 429s in a row
        /// throw. Any other status of 400 or above throws with the response body.
        /// </summary>
        private IList<BoxFolderFile> getFolderItems(RestClient client, string folder)
        {
            var folderItems = new List<BoxFolderFile>();

            bool cont = true;
            string nextToken = "";
            int napAttempts = 0;
            while (cont)
            {
                var restRequest = new RestRequest("/2.0/folders/" + folder + "/items", Method.Get)
                          .AddQueryParameter("usemarker", "true")
                          .AddQueryParameter("fields", "modified_at,name,sha1,size")
                          .AddQueryParameter("limit", "100")
                          .AddHeader("Authorization", "Bearer " + Token.AccessToken);

                // The first page has no marker; each later page passes the previous page's
                // next_marker.
                if (!string.IsNullOrEmpty(nextToken))
                {
                    restRequest.AddQueryParameter("marker", nextToken);
                }
                restRequest.Timeout = _requestTimeout;

                // The body is deserialised into BoxItemResult, whose entries and next_marker drive
                // the paging.
                RestResponse<BoxItemResult> response = client.Execute<BoxItemResult>(restRequest);
                
                if ((int)response.StatusCode >= 400)
                {
                    if (response.StatusCode == (HttpStatusCode)429)
                    {
                        log("Received HTTP 429 warning to backoff. Napping.");
                        System.Threading.Tasks.Task.Delay(10000).Wait();
                        napAttempts++;
                        // The counter resets after every good page, so only consecutive 429s
                        // count. Six of them mean 60 s of sleeping before the throw.
                        if (napAttempts > 5)
                        {
                            throw new ApplicationException("Ongoing Sequential 429 errors trying to talk to Box");
                        }
                        continue;
                    }
                    throw new ApplicationException("Error retrieving files. Code: " + response.StatusCode + ": " + response.StatusDescription + " " + response.Content);
                }
                else
                {
                    // Each entry is wrapped in a BoxFolderFile; callers then filter on its type.
                    folderItems.AddRange(response.Data.entries.Select(item => new BoxFolderFile(item)));
                }
                napAttempts = 0;
                if (string.IsNullOrEmpty(response.Data.next_marker))
                {
                    cont = false;
                }
                else
                {
                    nextToken = response.Data.next_marker;
                }
            }

            return folderItems;
        }

        /// <summary>
        /// Resolves folder to an id, then walks relativePath one segment at a time with the current
        /// id as parent, creating missing segments. For example, 'A/B' resolves A under folder,
        /// then B under A.
        /// </summary>
        private string getSubDirectoryId(string folder, string relativePath)
        {
            var parentId = getParentId(folder);
            foreach (var folderName in splitRelativePath(relativePath))
            {
                parentId = getFolderByPath(folderName, parentId);
            }
            return parentId;
        }

        /// <summary>
        /// Like getSubDirectoryId, but resolves a link or a path as the base and stops before a
        /// segment equal to fileName in any case. A relative path 'docs\report.txt' with file
        /// 'report.txt' resolves only 'docs'.
        /// </summary>
        internal string GetRelativeParentId(string parentFolder, string relativePath, string fileName)
        {
            var targetType = getTargetType(parentFolder);
            string folderId = null;
            if (targetType == BoxTargetType.Relative)
            {
                // An empty parent id makes getFolderByPath match whole paths from the root.
                folderId = getFolderByPath(parentFolder, "");
            }
            else
            {
                folderId = getFolderByURL(parentFolder, targetType);
            }

            if (!string.IsNullOrEmpty(relativePath))
            {
                foreach (var pathItem in splitRelativePath(relativePath.TrimEnd(new char[] { '\\' })))
                {
                    // Reaching the file name ends the walk, so any segments after it are ignored
                    // as well.
                    if (pathItem.ToUpper() == fileName.ToUpper())
                        break;

                    folderId = getFolderByPath(pathItem, folderId);
                }
            }
            return folderId;
        }

        /// <summary>
        /// Turns a link into the id it contains. A plain path is resolved from the root, and
        /// created if needed.
        /// </summary>
        private string getParentId(string folder)
        {
            var targetType = getTargetType(folder);
            string parentId = null;
            if (targetType == BoxTargetType.Relative)
            {
                parentId = getFolderByPath(folder, "");
            }
            else
            {
                parentId = getFolderByURL(folder, targetType);
            }
            return parentId;
        }
    }
}
