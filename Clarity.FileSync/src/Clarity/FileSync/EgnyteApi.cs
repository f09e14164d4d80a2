/*
 * Wraps the Egnyte public REST API (/pubapi/v1) as a file-sync provider: it lists folders and
 * files under a base folder, downloads, uploads, creates folders and deletes items. Requests go
 * through one lazily built RestClient, or for ranged downloads a per-instance HttpClient, with a
 * bearer token fetched once in the constructor; most operations start with a half-second blocking
 * delay, and most requests sit inside retry wrappers for too-many-calls exceptions. The calls
 * share state: the first GetFolders or GetFiles resolves and pins _baseFolderDetails, and after
 * that every upload and folder creation targets that base path. _foldersFound caches folder
 * entries for lookups by id or path, and _UNIQUE_REQ records a key per request. Folder inputs may
 * be plain paths or Egnyte web URLs, which the nested EgnyteFormatting helpers turn into an id or
 * a server path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Clarity.FileAccessor;
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SkyScraperApiProxy;
using Telsavia.PluginAPI;
using Newtonsoft.Json.Linq;
using RestSharp;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Dalrafen.FileSync;
using Task = System.Threading.Tasks.Task;

namespace Clarity.FileSync
{
    /// <summary>
    /// An instance holds one token, one RestClient, one HttpClient and the mutable caches below, so
    /// all calls on the same instance share that state.
    /// </summary>
    public class EgnyteApi : IFileSyncProviderApi, IFileSyncProviderByteTransferApi
    {
        public static string EgnyteDevAPI = System.Configuration.ConfigurationManager.AppSettings["EgnyteApiBaseUrl"] ?? "https://{domain}.egnyte.com";
        /// <summary>
        /// Built on first use by GetEgnyteAPIClient and then reused for every RestSharp request of
        /// this instance.
        /// </summary>
        private RestClient _egnyteAPIClient;
        private readonly ITokenDataAccess _oAuthTokenAccess;
        /// <summary>
        /// Optional sink for log lines; the bool marks a message as prominent, and the log helpers
        /// skip the call when this is null.
        /// </summary>
        private readonly Action<string, bool> _LogFunc;
        /// <summary>
        /// Folder cache read by getFolderFromCache and folderExists. GetFolders and GetFiles both
        /// replace it with the folder entries they visited, and getFolderDetails appends each
        /// folder it fetches from the server.
        /// </summary>
        private IList<EgnyteItem> _foldersFound = new List<EgnyteItem>();
        /// <summary>
        /// Root folder list kept by getRootFolders once a non-empty list has been fetched.
        /// </summary>
        private IList<EgnyteItem> _rootFolders = new List<EgnyteItem>();
        /// <summary>
        /// Id, parentId, path and name of the base folder, resolved by the first GetFolders or
        /// GetFiles call and never cleared. Once set, getFolderRelativePath returns its path
        /// whenever that path is non-empty, whatever folder it is given.
        /// </summary>
        private IDictionary<string, string> _baseFolderDetails;
        /// <summary>
        /// Counts recorded request keys; wrapped requests push once after all their retries, so
        /// retried attempts of those count once.
        /// </summary>
        public int _REQ_COUNT { get { return _UNIQUE_REQ.Count; } }
        /// <summary>
        /// Request log: each call pushes the method, "::" and the endpoint, e.g.
        /// "GET::/pubapi/v1/fs/Shared". The download loops push on every pass, so a 202 or
        /// throttling retry there adds another entry.
        /// </summary>
        public Stack<string> _UNIQUE_REQ = new Stack<string>();

        /// <summary>
        /// Used only by DownloadChunkAsync, which needs a Range header; it is given absolute URLs,
        /// so it has no base address.
        /// </summary>
        HttpClient _downloadClient = new HttpClient();

        /// <summary>
        /// Set once in the constructor and never refreshed, so every request of this instance uses
        /// the same access token and domain value.
        /// </summary>
        private IToken Token { get; }
        public string BaseFolderPath
        {
            get
            {
                // Before GetFolders or GetFiles has resolved a base folder this is "", which
                // DeleteFolder and getFolderRelativePath treat as having no base.
                if (_baseFolderDetails == null) return "";

                return _baseFolderDetails["path"];
            }
        }
        public FileSyncLocationConsts.LocationType Type
        {
            get
            {
                return FileSyncLocationConsts.LocationType.Egnyte;
            }
        }

        /// <summary>
        /// Private, so instances come from GetEgnyteApi or GetEgnyteAPI. The token is fetched
        /// immediately and a failed lookup throws ApplicationException, so no instance exists
        /// without a token.
        /// </summary>
        private EgnyteApi(ITokenDataAccess oAuthTokenAccess, Action<string, bool> log)
        {
            _oAuthTokenAccess = oAuthTokenAccess;
            _LogFunc = log;

            var tokenResult = _oAuthTokenAccess.GetAuthToken();

            if (!tokenResult.Success)
            {
                throw new ApplicationException("Unable to get Egnyte Token! Check logs.");
            }

            Token = tokenResult.Token;
        }

        /// <summary>
        /// Public factory, identical to the internal GetEgnyteAPI below.
        /// </summary>
        public static EgnyteApi GetEgnyteApi(ITokenDataAccess oAuthTokenAccess, Action<string, bool> log)
        {
            return new EgnyteApi(oAuthTokenAccess, log);
        }

        /// <summary>
        /// Deletes the item at fileSync.fullPath, encoded segment by segment with SplitUrlEncode.
        /// Returns false and logs the response text prominently when the request does not complete.
        /// </summary>
        public bool DeleteFile(IFileSync fileSync)
        {
            var requestComplete = false;

            selfThrottle();

            var folderResponse = "";

            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                () =>
                {
                    var request = new RestRequest("/pubapi/v1/fs/" + RetryRequests.SplitUrlEncode(fileSync.fullPath), Method.Delete)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken);

                    // requestComplete is reassigned on each attempt, so only the last attempt's
                    // outcome counts.
                    requestComplete = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out folderResponse);
                }, new List<Type> { typeof(RESTTooManyCallsException) });

            // The recorded key uses the relative path, not the encoded full path that was actually
            // requested.
            _UNIQUE_REQ.Push("DELETE:" + ":/pubapi/v1/fs/" + fileSync.fileRelativePath.Path);

            if (!requestComplete)
            {
                log("Error Deleting file: " + fileSync.fileRelativePath.Path + ": "
                    + folderResponse, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists folders under baseFolder, recursively when includeSubfolders is true. The base
        /// folder is resolved only on the first call for this instance; later calls ignore
        /// baseFolder and walk the pinned base.
        /// </summary>
        public List<IFolderSync> GetFolders(string baseFolder, bool includeSubfolders)
        {
            if (_baseFolderDetails == null)
            {
                _baseFolderDetails = getFolderDetails(baseFolder);
            }
            
            // Reached when getFolderDetails found nothing: the request failed, the reply was not
            // JSON, or the item was not flagged as a folder.
            if (_baseFolderDetails == null)
            {
                throw new ApplicationException("Input folder: " + baseFolder +
                    " was not found in Egnyte. Verify the folder exists in this format and you have appropriate permissions to access.");
            }

            var folders = new List<EgnyteItem>();
            var files = new List<EgnyteItem>();
            // The base path is both the prefix to strip and the first folder to list, so the
            // entries returned carry paths relative to the base.
            visitFilesAndFoldersFromFolder(_baseFolderDetails["path"], _baseFolderDetails["path"], includeSubfolders, files, folders);

            // Later folderExists and getFolderDetails lookups find these entries without a
            // request.
            _foldersFound = folders;

            return folders.Cast<IFolderSync>().ToList();
        }

        /// <summary>
        /// Lists files under searchParameters.FolderOrId, recursing when Recurse is set; as in
        /// GetFolders, the base folder is resolved only once per instance.
        /// </summary>
        public List<IFileSync> GetFiles(IFileSyncSearchParameters searchParameters)
        {
            if (_baseFolderDetails == null)
            {
                _baseFolderDetails = getFolderDetails(searchParameters.FolderOrId);
            }
            
            if (_baseFolderDetails == null)
            {
                throw new ClarityException(
                    string.Format("Input folder: {0} was not found in Egnyte. Verify the folder exists in this format and you have appropriate permissions to access.", searchParameters.FolderOrId),
                    ClarityErrorCode.FolderNotFound);
            }

            var folders = new List<EgnyteItem>();
            var files = new List<EgnyteItem>();
            // The arguments are in the opposite order to GetFolders: the local named folders is
            // passed in the files position and so collects the file entries, while the local named
            // files collects the folder entries.
            visitFilesAndFoldersFromFolder(_baseFolderDetails["path"], _baseFolderDetails["path"], searchParameters.Recurse, folders, files);

            // The cache therefore receives the folder entries, and the method returns the file
            // entries.
            _foldersFound = files;

            return folders.Cast<IFileSync>().ToList();
        }

        /// <summary>
        /// Files larger than 500 × 1048576 bytes take the ranged path, which this call blocks on
        /// with .Result; a file of exactly that size still uses one request.
        /// </summary>
        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            if (file.size > 500 * 1048576) //if file it too big download it in chunks of < 500MB
                return downloadFileInternalChunks(file, targetFilename).Result;
            else
                return downloadFileInternal(file, targetFilename);
        }

        /// <summary>
        /// Gets a byte[] of the file in question.
        /// </summary>
        /// <param name="file">File to download.</param>
        public byte[] DownloadFileBytes(IFileSync file)
        {
            // Returns null when the download fails for any reason other than
            // RESTTooManyDailyCallsException, which is rethrown.
            return downloadBytesInternal(file);
        }

        /// <summary>
        /// Makes sure the folder part of relativePath exists under destinationFolderParent,
        /// creating it with an add_folder POST when neither the cache nor a details lookup finds
        /// it. An empty relativePath returns true without any request.
        /// </summary>
        public bool CheckAndCreateFolder(string destinationFolderParent, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                return true;
            }

            // With a base folder pinned this replaces the caller's parent with the base path; an
            // http URL is resolved to its server path.
            destinationFolderParent = getFolderRelativePath(destinationFolderParent);

            //relative path is the hrierarchy of folders and files, so we remove the file from the path - only use folders
            if (!string.IsNullOrEmpty(Path.GetExtension(relativePath)))
            {
                // Whatever has an extension is treated as a file name, so "A/B/report.pdf" becomes
                // "A/B"; only the extension is tested, so a last segment containing a dot is
                // dropped the same way.
                relativePath = Path.GetDirectoryName(relativePath);
            }

            // Path.Combine joins with a backslash on Windows, so separators are normalised:
            // "Shared/Docs" with "A\B" gives "Shared/Docs/A/B".
            var fullFolderPath = Path.Combine(destinationFolderParent, relativePath).Replace("\\", "/");

            // folderExists may issue a details GET itself when the cache misses, so an existing
            // folder costs at most that GET and no POST.
            if (folderExists(fullFolderPath))
            {
                return true;
            }

            string folderResponse = string.Empty;

            log("Check And Create Egnyte Folder : " + fullFolderPath, false);

            var requestComplete = false;

            // JSON body for the folder-creation action; the POST goes to the new folder's own
            // path.
            var body = "{\n  \"action\":\"add_folder\"\n}";

            selfThrottle();

            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                () =>
                {
                    var request = new RestRequest("/pubapi/v1/fs/" + RetryRequests.SplitUrlEncode(fullFolderPath), Method.Post)
                                    .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                                    .AddHeader("Content-Type", "application/json")
                                    .AddParameter("application/json", body, ParameterType.RequestBody);

                    requestComplete = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out folderResponse);
                }, new List<Type> { typeof(RESTTooManyCallsException) });

            _UNIQUE_REQ.Push("POST:" + ":/pubapi/v1/fs/" + RetryRequests.SplitUrlEncode(fullFolderPath));

            // Success needs both a completed request and a JSON body; a completed request with a
            // non-JSON reply returns false.
            if (requestComplete)
            {
                JObject json;
                try
                {
                    json = JObject.Parse(folderResponse);
                }
                catch (Exception)
                {
                    log("Unable to parse the response selected folder data", false);
                    return false;
                }
                                
                if (json["path"] != null) { var path = json["path"].ToString(); }
                if (json["folder_id"] != null) { var folderId = json["folder_id"].ToString(); }
                return true;
            }

            // The failed response text is logged at normal rather than prominent level.
            log(folderResponse, false);
            return false;
        }

        public static bool IsSharedLink(string folder)
        {
            var rg = new System.Text.RegularExpressions.Regex(@"https://([^/]+)/fl/(.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return rg.Match(folder).Success;
        }

        /// <summary>
        /// Downloads in one request to targetFilename. The loop ends only by break on 200 or by an
        /// exception, since retry never changes; every exception except
        /// RESTTooManyDailyCallsException is logged and turned into false.
        /// </summary>
        private bool downloadFileInternal(IFileSync file, string targetFilename)
        {
            try
            {
                int numTry = 0;

                selfThrottle();

                bool retry = true;
                while (retry)
                {
                    var request = new RestRequest("/pubapi/v1/fs-content/" + RetryRequests.SplitUrlEncode(file.fullPath), Method.Get)
                   .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                   .AddHeader("Accept-Encoding", "gzip-deflate")
                   .AddHeader("Accept", "*/*");

                    request.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;

                    // Execute returns the response instead of throwing on HTTP error statuses, so
                    // each status is handled by the branches below.
                    var response = GetEgnyteAPIClient().Execute(request);

                    // Pushed on every pass, so each 202 or throttling retry adds another request
                    // key.
                    _UNIQUE_REQ.Push("GET:" + ":/pubapi/v1/fs-content/" + RetryRequests.SplitUrlEncode(file.fullPath));

                    //read responses
                    if (response == null)
                    {
                        throw new SystemException("Error finding downloading file : " + file.fullPath);
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        //save the file out
                        var raw = GetEgnyteAPIClient().DownloadData(request);

                        // raw comes from a second send of the same request through DownloadData;
                        // SaveAs writes those bytes to targetFilename.
                        raw.SaveAs(targetFilename);

                        break;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Accepted)    //EG-35231: Egnyte sends the file but says it's not ready for us to download it
                    {
                        // Header names are compared upper-cased, so any casing of Retry-After
                        // matches; a 202 without it ends the download through the outer catch.
                        var retryAfter = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER");
                        if (retryAfter == null)
                        {
                            throw new ApplicationException("Egnyte told us that the file was not ready yet, but didn't specify how long to wait.");
                        }

                        // int.Parse throws FormatException on a non-integer value, which the outer
                        // catch logs and turns into false.
                        int retryAfterInt = int.Parse(retryAfter.Value.ToString());

                        log("Egnyte told us the file is not ready. Wait for " + retryAfterInt.ToString() + " seconds and try again...", true);
                        // The wait is 1.5 times the advertised seconds, in milliseconds:
                        // Retry-After 4 gives 4 × 1500 = 6000 ms. 202 replies do not increment
                        // numTry.
                        Task.Delay(retryAfterInt * 1500).Wait(); //wait a bit and request again
                    }
                    else if (RestHelper.RetryEgnyte(response) && numTry < 3)  //check if we need to retry because of a 400 (most likely due to throttling)
                    {
                        // At most three throttling waits: numTry goes 0, 1, 2, and a fourth
                        // retryable response falls to the error branch.
                        int retryAfterInt = 10; //wait for 10 secs if not provided by the response headers

                        var retryAfter = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER");
                        if (retryAfter != null)
                        {
                            // A non-numeric Retry-After keeps the 10-second default instead of
                            // failing.
                            if (int.TryParse(retryAfter.Value.ToString(), out int retAfter))
                            {
                                retryAfterInt = retAfter;
                            }
                        }

                        log("Egnyte told us the file is not ready. Wait for " + retryAfterInt.ToString() + " seconds and try again...", true);

                        Task.Delay(TimeSpan.FromSeconds(retryAfterInt)).Wait(); //wait a bit and request again

                        numTry++;
                    }
                    else
                    {
                        // Gets the response before the generic exception is built; whatever it
                        // throws propagates to the catches below, where
                        // RESTTooManyDailyCallsException is the one type rethrown.
                        RestHelper.CheckMaxDailyUsageForEgnyte(response);
                        throw new ApplicationException("Error trying to download file: " + file.fullPath + " " + response.StatusCode.ToString() + ": " + response.StatusDescription + " : " + RestHelper.RemoveHTML(response.Content));
                    }
                }

                return true;
            }
            catch (Clarity.FileSync.Engine.Providers.Exceptions.RESTTooManyDailyCallsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Downloading file: " + file.fullPath + ":", ex, log);
                return false;
            }
        }

        /// <summary>
        /// Downloads in 209715200-byte (200 × 1048576) ranges written in order into a newly created
        /// targetFilename; a 600 MiB file takes three requests starting at 0, 200 and 400 MiB. The
        /// last range may reach past the end of the file; under HTTP range rules the server returns
        /// only the bytes that exist.
        /// </summary>
        private async Task<bool> downloadFileInternalChunks(IFileSync file, string targetFilename)
        {
            try
            {
                selfThrottle();

                long fileSize = file.size;

                // FileMode.Create truncates an existing file, and a failure part-way leaves the
                // partly written file in place.
                using (var fileStream = new FileStream(targetFilename, FileMode.Create))
                {
                    for (long start = 0; start < fileSize; start += 209715200)
                    {
                        // Each chunk is fully buffered in memory before it is written, so peak use
                        // is about one chunk.
                        var response = await DownloadChunkAsync(file.fullPath, start, 209715200);
                        await fileStream.WriteAsync(response, 0, response.Length);
                    }
                }

                return true;
            }
            catch (Clarity.FileSync.Engine.Providers.Exceptions.RESTTooManyDailyCallsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Downloading file: " + file.fullPath + ":", ex, log);
                return false;
            }
        }

        /// <summary>
        /// Fetches bytes start to start+length-1 of filePath with a ranged GET, retrying on 202 and
        /// on responses RestHelper.RetryEgnyte accepts. Both 206 and 200 return the body; under
        /// HTTP a 200 carries the whole file rather than the range.
        /// </summary>
        private async Task<byte[]> DownloadChunkAsync(string filePath, long start, int length)
        {
            HttpResponseMessage response;
            int numTry = 0;

            while (true)
            {
                // The URL is rebuilt on each pass from the static template, because this
                // HttpClient has no base address.
                var baseUrl = EgnyteDevAPI.Replace("{domain}", Token.Additional);

                var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/pubapi/v1/fs-content/" + RetryRequests.SplitUrlEncode(filePath));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token.AccessToken);

                // The range is inclusive at both ends: start 0 with length 209715200 asks for
                // bytes 0 to 209715199.
                request.Headers.Range = new RangeHeaderValue(start, start + length - 1);

                response = await _downloadClient.SendAsync(request);

                //read responses
                if (response == null)
                {
                    throw new SystemException("Error finding downloading file : " + filePath);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                {
                    //save the file out
                    return await response.Content.ReadAsByteArrayAsync();
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    //save the file out
                    return await response.Content.ReadAsByteArrayAsync();
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Accepted)    //EG-35231: Egnyte sends the file but says it's not ready for us to download it
                {
                    // With no matching header, FirstOrDefault yields a default KeyValuePair whose
                    // Value is null, and that null is what the next check tests.
                    var retryAfter = response.Headers.FirstOrDefault(h => h.Key.ToUpper() == "RETRY-AFTER").Value;
                    if (retryAfter == null)
                    {
                        throw new ApplicationException("Egnyte told us that the file was not ready yet, but didn't specify how long to wait.");
                    }

                    // Only the first header value is used, and int.Parse throws on a non-integer
                    // value.
                    int retryAfterInt = int.Parse(retryAfter.FirstOrDefault());

                    log("Egnyte told us the file is not ready. Wait for " + retryAfterInt.ToString() + " seconds and try again...", true);
                    // Same 1.5× rule as downloadFileInternal: Retry-After 2 waits 3000 ms.
                    await Task.Delay(retryAfterInt * 1500); //wait a bit and request again
                }
                else if (RestHelper.RetryEgnyte(response) && numTry < 3)  //check if we need to retry because of a 400 (most likely due to throttling)
                {
                    int retryAfterInt = 10; //wait for 10 secs if not provided by the response headers

                    var retryAfter = response.Headers.FirstOrDefault(h => h.Key.ToUpper() == "RETRY-AFTER").Value;
                    if (retryAfter != null)
                    {
                        if (int.TryParse(retryAfter.FirstOrDefault(), out int retAfter))
                        {
                            retryAfterInt = retAfter;
                        }
                    }

                    log("Egnyte told us the file is not ready. Wait for " + retryAfterInt.ToString() + " seconds and try again...", true);

                    // This wait blocks the thread with Wait() instead of awaiting, unlike the 202
                    // branch above.
                    Task.Delay(TimeSpan.FromSeconds(retryAfterInt)).Wait(); //wait a bit and request again

                    numTry++;
                }
                else
                {
                    // Any other status, or a fourth retryable response, leaves the loop for the
                    // handling below.
                    break;
                }
            }

            // After the loop the daily-usage check runs first, then EnsureSuccessStatusCode throws
            // HttpRequestException for any non-2xx status; only a 2xx status not handled above
            // reaches the ApplicationException.
            RestHelper.CheckMaxDailyUsageForEgnyte(response);
            response.EnsureSuccessStatusCode();
            throw new ApplicationException("Error trying to download file: "
                                         + filePath
                                         + " " + response.StatusCode.ToString()
                                         + ": " + response.ReasonPhrase
                                         + " : " + RestHelper.RemoveHTML(response.Content.ToString()));
        }

        /// <summary>
        /// Same request and retry logic as downloadFileInternal, but returns the body bytes instead
        /// of writing a file; null means failure.
        /// </summary>
        private byte[] downloadBytesInternal(IFileSync file)
        {
            try
            {
                byte[] results = null;

                int numTry = 0;

                selfThrottle();

                bool retry = true;
                while (retry)
                {
                    var request = new RestRequest("/pubapi/v1/fs-content/" + RetryRequests.SplitUrlEncode(file.fullPath), Method.Get)
                   .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                   .AddHeader("Accept-Encoding", "gzip-deflate")
                   .AddHeader("Accept", "*/*");

                    request.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;

                    var response = GetEgnyteAPIClient().Execute(request);

                    _UNIQUE_REQ.Push("GET:" + ":/pubapi/v1/fs-content/" + RetryRequests.SplitUrlEncode(file.fullPath));

                    //read responses
                    if (response == null)
                    {
                        throw new SystemException("Error finding downloading file : " + file.fullPath);
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        //save the file out
                        results = GetEgnyteAPIClient().DownloadData(request);

                        // results was filled by a second send of the request through DownloadData.
                        break;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Accepted)    //EG-35231: Egnyte sends the file but says it's not ready for us to download it
                    {
                        var retryAfter = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER");

                        if (retryAfter == null)
                        {
                            throw new ApplicationException("Egnyte told us that the file was not ready yet, but didn't specify how long to wait.");
                        }

                        int retryAfterInt = int.Parse(retryAfter.Value.ToString());

                        log("Egnyte told us the file is not ready. Wait for " + retryAfterInt.ToString() + " seconds and try again...", true);
                        
                        Task.Delay(retryAfterInt * 1500).Wait(); //wait a bit and request again
                    }
                    else if (RestHelper.RetryEgnyte(response) && numTry < 3)  //check if we need to retry because of a 400 (most likely due to throttling)
                    {
                        // Same throttling budget as the file download: at most three waits before
                        // the error branch.
                        int retryAfterInt = 10; //wait for 10 secs if not provided by the response headers

                        var retryAfter = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER");
                        
                        if (retryAfter != null)
                        {
                            if (int.TryParse(retryAfter.Value.ToString(), out int retAfter))
                            {
                                retryAfterInt = retAfter;
                            }
                        }

                        log("Egnyte told us the file is not ready. Wait for " + retryAfterInt.ToString() + " seconds and try again...", true);
                        
                        Task.Delay(TimeSpan.FromSeconds(retryAfterInt)).Wait(); //wait a bit and request again

                        numTry++;
                    }
                    else
                    {
                        RestHelper.CheckMaxDailyUsageForEgnyte(response);
                        throw new ApplicationException("Error trying to download file: " + file.fullPath + " " + response.StatusCode.ToString() + ": " + response.StatusDescription + " : " + RestHelper.RemoveHTML(response.Content));
                    }
                }

                // Reached only through the 200 branch, so results holds the downloaded body.
                return results;
            }
            catch (Clarity.FileSync.Engine.Providers.Exceptions.RESTTooManyDailyCallsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Downloading file: " + file.fullPath + ":", ex, log);
                return null;
            }
        }

        /// <summary>
        /// True when baseFolder resolves to a folder whose id appears among the root folders; false
        /// if either lookup returns null. On a cache miss the getFolderDetails call also adds
        /// baseFolder to _foldersFound.
        /// </summary>
        public bool IsRootFolder(string baseFolder)
        {
            IList<EgnyteItem> rootFolders = getRootFolders();

            if (rootFolders == null) return false;

            var baseFolderValueDictionary = getFolderDetails(baseFolder);

            if (baseFolderValueDictionary == null) return false;

            return rootFolders.Any(x => x.id == baseFolderValueDictionary["id"].ToString());
        }

        /// <summary>
        /// Depth-first walk: lists relativeFolder, appends its files and folders with paths
        /// relative to baseFolder, then recurses into non-empty subfolders when recurse is set.
        /// Base "/Shared/Docs" and file "a.txt" give "/Shared/Docs/a.txt", which removeBase reduces
        /// to "a.txt". Exceptions are logged and rethrown, so one failure aborts the whole walk.
        /// </summary>
        private void visitFilesAndFoldersFromFolder(string baseFolder, string relativeFolder, bool recurse, IList<EgnyteItem> files, IList<EgnyteItem> folders)
        {
            try
            {
                relativeFolder = relativeFolder.Replace("\\", "/");
                baseFolder = baseFolder.Replace("\\", "/");

                // ConvertAll(o => o) makes a new list; the two Where queries are lazy and
                // enumerate it again in each foreach.
                var items = getFolderItems(relativeFolder, true).ConvertAll(o => o);
                var allFiles = items.Where(i => !i.isFolder);
                var allFolders = items.Where(i => i.isFolder);

                // The casts rely on getFolderItems building EgnyteFileSyncData for files and
                // EgnyteFolderSyncData for folders.
                foreach (EgnyteFileSyncData fileObject in allFiles)
                {
                    // relativeFolder is the absolute server path here, so the bare-name case
                    // applies only when the walk starts from an empty folder string.
                    var path = string.IsNullOrEmpty(relativeFolder) ? fileObject.name : relativeFolder + "/" + fileObject.name;

                    fileObject.fileRelativePath = new FileSyncRelativeFilePath(EgnyteFormatting.removeBase(baseFolder, path));

                    files.Add(fileObject);
                }

                foreach (EgnyteFolderSyncData folderObject in allFolders)
                {
                    var path = string.IsNullOrEmpty(relativeFolder) ? folderObject.name : relativeFolder + "/" + folderObject.name;

                    // Folders get a file-style and a directory-style relative path built from the
                    // same string.
                    folderObject.fileRelativePath = new FileSyncRelativeFilePath(EgnyteFormatting.removeBase(baseFolder, path));
                    folderObject.folderRelativePath = new FileSyncRelativeDirectoryPath(EgnyteFormatting.removeBase(baseFolder, path));

                    folders.Add(folderObject);
                }

                if (recurse)
                {
                    foreach (EgnyteFolderSyncData folderObject in allFolders)
                    {
                        // The counts come from getFolderStats; folders reported empty are skipped,
                        // saving one listing request each.
                        if (folderObject.filesCount > 0 || folderObject.foldersCount > 0)
                        {
                            // The child is appended as "/" + name, so deeper levels keep the
                            // absolute prefix that removeBase strips.
                            visitFilesAndFoldersFromFolder(baseFolder, relativeFolder + "/" + folderObject.name, recurse, files, folders);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Each level of recursion catches, logs and rethrows, so one error can be logged
                // once per enclosing level.
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error during visiting of folder contents", ex, log);
                throw;
            }
        }

        /// <summary>
        /// Lists one folder's direct children in one GET, then sends a stats request for each child
        /// folder, each with its own half-second delay; 20 subfolders mean 21 requests and at least
        /// 10.5 s of throttling. Returns an empty list when the request fails and null when the
        /// reply is not JSON.
        /// </summary>
        public List<EgnyteItem> getFolderItems(string folder, bool includeSubfolders)
        {
            var childrenResponse = string.Empty;

            var response = false;

            var list = new List<EgnyteItem>();

            selfThrottle();

            // Connectivity exceptions are retried here as well as too-many-calls, unlike the other
            // wrapped requests.
            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                () =>
                {
                    // list_content goes as a header carrying "True" or "False" from
                    // bool.ToString(); backslashes left after encoding become slashes.
                    var request = new RestRequest("/pubapi/v1/fs/" + RetryRequests.SplitUrlEncode(folder).Replace("\\", "/"))
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken).AddHeader("list_content", includeSubfolders.ToString());

                    response = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out childrenResponse);
                }, new List<Type> { typeof(RESTTooManyCallsException), typeof(RESTConnectivityException) });

            _UNIQUE_REQ.Push("GET:" + ":/pubapi/v1/fs/" + RetryRequests.SplitUrlEncode(folder).Replace("\\", "/"));

            if (response)
            {
                JObject json;
                try
                {
                    json = JObject.Parse(childrenResponse);
                }
                catch (Exception)
                {
                    log("Unable to parse the response selected folder data", false);
                    return null;
                }

                // Either array may be missing; the cast then gives null and its loop is skipped.
                var jFiles = (JArray)json["files"];
                var jFolders = (JArray)json["folders"];

                if (jFolders != null)
                {
                    foreach (JObject items in jFolders)
                    {
                        var folderStats = getFolderStats(items["folder_id"].ToString());

                        // Folder times arrive as Unix epoch milliseconds and become UTC DateTimes,
                        // whereas file times below are parsed from a date string.
                        var timestamp = long.Parse(items["lastModified"].ToString());
                        DateTime lastModified = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;

                        // Folder paths lose leading and trailing slashes, the form that cache
                        // lookups compare against fullPath; childCount copies filesCount.
                        list.Add(new EgnyteFolderSyncData()
                        {
                            id = items["folder_id"].ToString(),
                            parent_id = items["parent_id"].ToString(),
                            fullPath = items["path"].ToString().Trim('/'),
                            fileRelativePath = new FileSyncRelativeFilePath(items["path"].ToString().Trim('/')),
                            modified_at = lastModified,
                            filesCount = folderStats["filesCount"],
                            foldersCount = folderStats["foldersCount"],
                            childCount = folderStats["filesCount"],
                            name = items["name"].ToString(),
                            isFolder = true
                        });
                    }
                }

                if (jFiles != null)
                {
                    foreach (JObject items in jFiles)
                    {
                        // DateTime.Parse reads the string under the current culture.
                        var lastModified = DateTime.Parse(items["last_modified"].ToString());

                        var path = items["path"].ToString();
                        var name = items["name"].ToString();

                        var relativePath = path;
                        
                        // The relative path becomes the parent directory: path "/Shared/A/b.txt"
                        // with name "b.txt" gives "\Shared\A" on Windows, since
                        // Path.GetDirectoryName uses the platform separator.
                        // visitFilesAndFoldersFromFolder later replaces this value.
                        if (path.EndsWith(name))
                        {
                            relativePath = Path.GetDirectoryName(path);
                        }

                        // File fullPath keeps the server's leading slash, unlike folder entries.
                        list.Add(new EgnyteFileSyncData()
                        {
                            id = items["entry_id"].ToString(),
                            parent_id = items["parent_id"].ToString(),
                            version = long.Parse(items["num_versions"].ToString()),
                            size = long.Parse(items["size"].ToString()),
                            fileRelativePath = new FileSyncRelativeFilePath(relativePath),
                            fullPath = path,
                            modified_at = lastModified,
                            name = name
                        });
                    }
                }

                return (list.ToList());
            }
            else
            {
                log("Error querying for files in folder: " + folder + " : " + childrenResponse, true);
            }

            return list.ToList();
        }

        /// <summary>
        /// Deletes a folder by path, prefixing BaseFolderPath unless the path already starts with
        /// it; with no base pinned, StartsWith("") is true and the path is used as given. The path
        /// is not encoded with SplitUrlEncode, and failure is only logged.
        /// </summary>
        internal void DeleteFolder(string relativePath)
        {
            var requestComplete = false;

            var folderResponse = "";

            selfThrottle();

            var relativePathFull = relativePath;

            if (!relativePath.StartsWith(BaseFolderPath))
            {
                relativePathFull = this.BaseFolderPath + "/" + relativePath;
            }

            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                () =>
                {
                    var request = new RestRequest("/pubapi/v1/fs/" + relativePathFull, Method.Delete)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken);

                    requestComplete = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out folderResponse);
                }, new List<Type> { typeof(RESTTooManyCallsException) });

            _UNIQUE_REQ.Push("DELETE:" + ":/pubapi/v1/fs/" + relativePath);

            if (!requestComplete)
            {
                log("Error Deleting file: " + relativePath + ": " + folderResponse, true);

            }
        }

        /// <summary>
        /// Fetches filesCount and foldersCount for a folder id; returns null when the request does
        /// not complete or the reply is not JSON.
        /// </summary>
        private Dictionary<string, int> getFolderStats(string folderId)
        {
            var folderResponse = string.Empty;

            var requestComplete = false;

            Dictionary<string, int> children = null;

            selfThrottle();

            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                () =>
                {
                    var request = new RestRequest("/pubapi/v1/fs/ids/folder/" + folderId + "/stats", Method.Get)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken);

                    requestComplete = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out folderResponse);
                }, new List<Type> { typeof(RESTTooManyCallsException) });

            _UNIQUE_REQ.Push("GET:" + ":/pubapi/v1/fs/ids/folder/" + folderId + "/stats");

            if (requestComplete)
            {
                JObject json;
                try
                {
                    json = JObject.Parse(folderResponse);
                }
                catch (Exception)
                {
                    log("Unable to parse the response selected folder data", false);
                    return children;
                }

                children = new Dictionary<string, int>()
                {
                    { "filesCount", (int)json["filesCount"] },
                    { "foldersCount", (int)json["foldersCount"] }
                };

                return children;
            }

            return children;
        }

        /// <summary>
        /// Uploads a local file into baseFolder, or into the pinned base once one is set, under the
        /// folder part of uploadRelativePath, creating that folder first. The byte-upload refusal
        /// is thrown before the try and reaches the caller; other failures, except the daily-limit
        /// exception, are logged and return null.
        /// </summary>
        public IFileSync UploadNewFile(string baseFolder, UploadNewFileDetails uploadFileDetails, FileSyncRelativeFilePath uploadRelativePath)
        {
            if (uploadFileDetails.HasBytes)
            {
                throw new FileSyncApiException("Upload chunking with bytes is not supported yet!", FileSyncLocationConsts.LocationType.Egnyte);
            }

            FileInfo fileInfo = new FileInfo(uploadFileDetails.FullFilenameToUpload);

            try
            {
                var target = uploadFileDetails.FileName;
                
                var relativePath = uploadRelativePath != null && !uploadRelativePath.IsEmpty() ? uploadRelativePath.Path : "";
                
                var egnyteFolderParent = getFolderRelativePath(baseFolder);

                // Cuts the file name off the relative path: "A/B/report.pdf" with target
                // "report.pdf" leaves "A/B/".
                if (relativePath.EndsWith(target))
                {
                    relativePath = relativePath.Substring(0, relativePath.Length - target.Length);
                }
                
                // An empty relative path still calls CheckAndCreateFolder, which returns at once.
                if (uploadRelativePath != null)
                {
                    CheckAndCreateFolder(egnyteFolderParent, relativePath);
                }
                var targetFolderPath = Path.Combine(relativePath, target);

                if (!string.IsNullOrEmpty(relativePath))
                {
                    // Backslashes in the relative part become forward slashes; the base part is
                    // used as getFolderRelativePath returned it.
                    targetFolderPath = egnyteFolderParent + "/" + relativePath.Replace("\\", "/") + "/" + target;
                }
                else
                {
                    targetFolderPath = egnyteFolderParent + "/" + target;
                }

                //chunked is not compatible with records module agents cloued version, so using simple upload for all files
                selfThrottle();

                Tuple<bool, string> result = null;

                // UploadSimple only ever returns a true result and throws otherwise; that
                // exception is logged by the catch below and null is returned.
                result = UploadSimple(targetFolderPath, uploadFileDetails.FullFilenameToUpload, fileInfo.LastWriteTimeUtc);

                if (!result.Item1)
                {
                    throw new ClarityException("Unable to upload!", ClarityErrorCode.FileSyncProviderUploadError);
                }

                // id is the entry_id parsed from the upload reply, or "" if none was found; size
                // is the local file's length.
                return new EgnyteFileSyncData() { fullPath = Path.Combine(egnyteFolderParent, FileSyncRelativePathBase.CleanAndFormatPathToSlashType(uploadRelativePath, FileSyncRelativePathBase.PathSlashType.DirectoryPath)).Replace("\\", "/"), fileRelativePath = uploadRelativePath, name = uploadFileDetails.FileName, id = result.Item2, isFolder = false, size = fileInfo.Length, modified_at = (DateTime)uploadFileDetails.ModificationDate };
            }
            catch (RESTTooManyDailyCallsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + fileInfo.FullName, ex, log);
                return null;
            }
        }

        /// <summary>
        /// Uploads the local file at toUpload.fullPath to folder plus its relative path, stores the
        /// returned id in toUpload.id and returns true; other failures are logged and give false,
        /// while daily-limit exceptions propagate.
        /// </summary>
        public bool Upload(string folder, IFileSync toUpload, bool createSubfolder)
        {
            FileInfo fileInfo = new FileInfo(toUpload.fullPath);

            try
            {
                // With a base pinned, the given folder is ignored and the base path is used.
                folder = getFolderRelativePath(folder);
                
                // A folder ending in the file name has it cut off, so "Docs/a.txt" with name
                // "a.txt" becomes "Docs/".
                if (folder.EndsWith(toUpload.name))
                {
                    folder = folder.Substring(0, folder.Length - toUpload.name.Length);
                }

                if (createSubfolder && toUpload.fileRelativePath != null)
                {
                    CheckAndCreateFolder(folder, toUpload.fileRelativePath.Path);
                }

                //chunked is not compatible with records module agents cloued version, so using simple upload for all files
                var targetFolderPath = Path.Combine(folder, Path.GetFileName(toUpload.fullPath));

                // The relative path, when set, already ends with the file name, so it replaces the
                // name-only target built above.
                if (toUpload.fileRelativePath != null && !string.IsNullOrEmpty(toUpload.fileRelativePath.Path))
                {
                    targetFolderPath = folder + "/" + toUpload.fileRelativePath.Path.Replace("\\", "/");
                }

                selfThrottle();

                Tuple<bool, string> result = null;

                result = UploadSimple(targetFolderPath, toUpload.fullPath, toUpload.modified_at);

                toUpload.id = result.Item2;

                return result.Item1;
            }
            catch (RESTTooManyDailyCallsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + fileInfo.FullName, ex, log);
                return false;
            }
        }

        /// <summary>
        /// Re-uploads a local file to the original's relative path, under the pinned base folder
        /// or, without one, the parent path of originalFile. The entry returned reuses the existing
        /// item's path and name with the new id.
        /// </summary>
        public IFileSync UploadNewVersion(IFileSync originalFile, UploadExistingFileDetails uploadFileDetails)
        {
            if (uploadFileDetails.HasBytes)
            {
                throw new FileSyncApiException("Upload chunking with bytes is not supported yet!", FileSyncLocationConsts.LocationType.Egnyte);
            }

            DiskFile newFile = new DiskFile(uploadFileDetails.FullFilenameToUpload);
            
            // The fallback parent path is normalised to forward slashes.
            string baseFolder = this._baseFolderDetails != null ? this._baseFolderDetails["path"] : IFileSyncHelper.ExtractParentPathFromFileSync(originalFile).Replace("\\", "/");
            
            newFile.fileRelativePath = originalFile.fileRelativePath;

            if (Upload(baseFolder, newFile, true))
            {
                return new EgnyteFileSyncData()
                {
                    fullPath = uploadFileDetails.ExistingfileSync.fullPath,
                    fileRelativePath = uploadFileDetails.ExistingfileSync.fileRelativePath,
                    name = uploadFileDetails.ExistingfileSync.fileRelativePath.FileName,
                    id = newFile.id,
                    isFolder = false,
                    size = newFile.size,
                    modified_at = (DateTime)uploadFileDetails.ModificationDate
                };
            }

            return null;
        }

        /// <summary>
        /// Posts the file as multipart content to fs-content at targetFolderPath, which must
        /// include the file name, with modDate as a Last-Modified header in "R" (RFC 1123) form;
        /// "R" does not convert time zones, and UploadNewFile passes LastWriteTimeUtc. Failure
        /// throws SystemException with the reply text, so a returned tuple always has Item1 true.
        /// </summary>
        public Tuple<bool, String> UploadSimple(string targetFolderPath, string uploadFilePath, DateTime modDate)
        {
            var fileInfo = new FileInfo(uploadFilePath);

            var response = string.Empty;

            string id = "";

            bool uploadSuccessful = false;

            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                () =>
                {
                    var request = new RestRequest("/pubapi/v1/fs-content/" + targetFolderPath.Replace("\\", "/"), Method.Post)
                               .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                               .AddHeader("Last-Modified", modDate.ToString("R"))
                               .AddFile(fileInfo.Name, fileInfo.FullName);

                    uploadSuccessful = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, "", out response);

                    // Parsed on every attempt, so the id comes from the last try; a reply without
                    // entry_id or not in JSON gives "".
                    id = parseResponseForId(response);
                }, new List<Type> { typeof(RESTTooManyCallsException) });

            _UNIQUE_REQ.Push("POST:" + ":/pubapi/v1/fs-content/" + targetFolderPath.Replace("\\", "/"));
            if (!uploadSuccessful)
            {
                throw new SystemException("Error uploading file: " + uploadFilePath + ": " + response);
            }

            return new Tuple<bool, string>(uploadSuccessful, id);
        }

        /// <summary>
        /// Chunked upload: the first chunk opens a session and receives an upload id through the
        /// X-Egnyte-Upload-Id header name passed to ExecuteRequest, later chunks send that id with
        /// their number, and the last also sends X-Egnyte-Last-Chunk. A 25 MB file with 10 MB
        /// chunks sends 10, 10 and 5 MB from positions 0, 10 and 20 MB. An empty file sends nothing
        /// and returns true with an empty id.
        /// </summary>
        public Tuple<bool, String> UploadChunked(string targetFolderPath, string uploadFilePath, DateTime modDate, int chunkSize)
        {
            var fileInfo = new FileInfo(uploadFilePath);
            int chunkNumber = 1;

            long position = 0;

            string id = "";

            string uploadId = string.Empty;

            targetFolderPath = targetFolderPath.Replace("\\", "/");

            using (BinaryReader bReader = new BinaryReader(File.Open(uploadFilePath, FileMode.Open, FileAccess.Read)))
            {
                while (position < fileInfo.Length)
                {
                    byte[] fileData;
                    bool lastChunk = false;

                    // Read the next chunk
                    if (position + chunkSize < fileInfo.Length)
                    {
                        fileData = bReader.ReadBytes(chunkSize);
                    }
                    else
                    {
                        fileData = bReader.ReadBytes((int)(fileInfo.Length - position));
                        lastChunk = true;
                    }

                    using (var hasher = HashAlgorithm.Create(HashingAlgoTypes.SHA512.ToString()))
                    {
                        var base64Checksum = Convert.ToBase64String(hasher.ComputeHash(fileData));
                        var hexChecksum = BitConverter.ToString(hasher.ComputeHash(fileData)).Replace("-", "");
                    }

                    var uploadSuccessful = false;
                    log(String.Format("Uploading chunk {0} ({1})  of {2}", chunkNumber, fileData.Length, fileInfo.Name), false);

                    // The opening request carries no upload id; the one it returns is sent with
                    // every later chunk.
                    if (chunkNumber == 1)
                    {
                        RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                        () =>
                        {
                            // It is the first chunk - initiate new upload
                            var request = new RestRequest("/pubapi/v1/fs-content-chunked/" + targetFolderPath, Method.Post)
                               .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                               .AddHeader("X-Egnyte-Chunk-Num", chunkNumber.ToString())
                               .AddHeader("Last-Modified", modDate.ToString("R"))
                               .AddParameter("", fileData, ParameterType.RequestBody);

                            uploadSuccessful = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, "X-Egnyte-Upload-Id", out uploadId);
                        }, new List<Type> { typeof(RESTTooManyCallsException) });

                        _UNIQUE_REQ.Push("POST:" + ":/pubapi/v1/fs-content-chunked/" + targetFolderPath);

                        if (!uploadSuccessful)
                        {
                            throw new SystemException("Error starting file uploading: " + uploadFilePath);
                        }
                    }
                    else
                    {
                        var uploadResponse = string.Empty;

                        // Only the final request's reply is parsed for the entry id the method
                        // returns.
                        if (lastChunk)
                        {
                            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                           () =>
                           {
                               // It is the last chunk - finish the upload
                               var request = new RestRequest("/pubapi/v1/fs-content-chunked/" + targetFolderPath, Method.Post)
                                .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                                .AddHeader("X-Egnyte-Upload-Id", uploadId)
                                .AddHeader("X-Egnyte-Chunk-Num", chunkNumber.ToString())
                                .AddHeader("X-Egnyte-Last-Chunk", "true")
                                .AddHeader("Last-Modified", modDate.ToString("R"))
                                .AddParameter("", fileData, ParameterType.RequestBody);

                               uploadSuccessful = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out uploadResponse);
                               id = parseResponseForId(uploadResponse);
                           }, new List<Type> { typeof(RESTTooManyCallsException) });

                            _UNIQUE_REQ.Push("POST:" + ":/pubapi/v1/fs-content-chunked/" + targetFolderPath);
                        }
                        else
                        {
                            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
                            () =>
                           {
                               var request = new RestRequest("/pubapi/v1/fs-content-chunked/" + targetFolderPath, Method.Post)
                                .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                                .AddHeader("X-Egnyte-Upload-Id", uploadId)
                                .AddHeader("X-Egnyte-Chunk-Num", chunkNumber.ToString())
                                .AddHeader("Last-Modified", modDate.ToString("R"))
                                .AddParameter("", fileData, ParameterType.RequestBody);

                               uploadSuccessful = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out uploadResponse);
                           }, new List<Type> { typeof(RESTTooManyCallsException) });
                        }

                        _UNIQUE_REQ.Push("POST:" + ":/pubapi/v1/fs-content-chunked/" + targetFolderPath);

                        if (!uploadSuccessful)
                        {
                            throw new SystemException("Error uploading file: " + uploadFilePath + ": " + uploadResponse);
                        }
                    }

                    // Advances by the bytes actually read, which lets the loop end after the final
                    // short chunk.
                    position += fileData.Length;
                    chunkNumber++;
                }
            }

            return new Tuple<bool, String>(true, id);
        }

        /// <summary>
        /// Resolves a folder given as a navigate URL (by id), a /files/1/ URL (by path) or a plain
        /// path, checking _foldersFound first. Returns parentId, id, path and name, or null when
        /// the request fails, the reply is not JSON, or the item is not a folder. A fetched folder
        /// is appended to _foldersFound together with its counts.
        /// </summary>
        private IDictionary<string, string> getFolderDetails(string fullFolderPath)
        {
            string folderResponse = string.Empty;

            log("Get Egnyte Folder Details", false);
            
            var requestComplete = false;

            Dictionary<string, string> json = null;

            string folderId = EgnyteFormatting.getFolderId(fullFolderPath);
            
            string folderPath = EgnyteFormatting.getPathFromUrl(fullFolderPath);
            
            if (string.IsNullOrEmpty(folderPath))
            {
                // A plain path has backslashes turned into slashes and is then encoded segment by
                // segment.
                folderPath = EgnyteFormatting.formatFolderPath(fullFolderPath);
            }

            // The cache is searched by id when one was found, otherwise by the raw input against
            // the slash-trimmed fullPath of cached entries, so "Shared/Docs" can hit the cache
            // while "/Shared/Docs" goes to the server.
            json = getFolderFromCache(folderId, fullFolderPath);

            if (json != null) return json;

            string request;

            if (!string.IsNullOrEmpty(folderId))
            {
                request = "/pubapi/v1/fs/ids/folder/" + folderId;
            }
            else
            {
                request = "/pubapi/v1/fs/"+ folderPath;
            }

            selfThrottle();

            RetryRequests.RetryOnExceptionExpBackoff(this.log, ExponentialBackoff.GetDefaultExponentalBackoff(),
            () =>
            {
                var restRequest = new RestRequest(request)
                    .AddHeader("Authorization", "Bearer " + Token.AccessToken);

                requestComplete = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), restRequest, out folderResponse);
            }, new List<Type> { typeof(RESTTooManyCallsException) });
          
            // The key names the endpoint actually requested, by id or by path.
            _UNIQUE_REQ.Push("GET:" + ":" + request);

            if (requestComplete)
            {
                JObject parsedResponse;
                try
                {
                    parsedResponse = JObject.Parse(folderResponse);
                }
                catch (Exception)
                {
                    log("Unable to parse the response selected folder data", false);
                    return json;
                }

                // Anything not flagged is_folder "true" (any casing), including a missing flag,
                // yields null.
                if (parsedResponse["is_folder"] == null || parsedResponse["is_folder"].ToString().ToLower() != "true")
                {
                    return json;
                }

                // A missing parent_id is stored as null; the other three fields must be present.
                json = new Dictionary<string, string>
                {
                    { "parentId", parsedResponse["parent_id"] == null ? null : parsedResponse["parent_id"].ToString() },
                    { "id", parsedResponse["folder_id"].ToString() },
                    { "path", parsedResponse["path"].ToString() },
                    { "name", parsedResponse["name"].ToString() }
                };

                if (_foldersFound == null)
                {
                    _foldersFound = new List<EgnyteItem>();
                }

                // One more request, for the counts kept with the cached entry.
                var folderStats = getFolderStats(json["id"].ToString());

                _foldersFound.Add(new EgnyteFolderSyncData()
                {
                    id = json["id"].ToString(),
                    parent_id = json["parentId"],
                    fullPath = json["path"].ToString().Trim('/'),
                    fileRelativePath = new FileSyncRelativeFilePath(json["path"].ToString().Trim('/')),
                    filesCount = folderStats["filesCount"],
                    foldersCount = folderStats["foldersCount"],
                    childCount = folderStats["filesCount"],
                    name = json["name"].ToString(),
                    isFolder = true
                });

                return json;
            }

            return json;
        }

        /// <summary>
        /// Lists the top-level folders with GET /pubapi/v1/fs/ and caches a non-empty result; an
        /// empty list is returned but not cached, so it is fetched again next time. Returns null on
        /// request failure, a non-JSON reply, or a reply without "folders".
        /// </summary>
        public IList<EgnyteItem> getRootFolders()
        {
            string folderResponse = string.Empty;

            if (_rootFolders != null && _rootFolders.Count > 0)
            {
                return _rootFolders;
            }

            var requestComplete = false;

            IList<EgnyteItem> json = null;

            selfThrottle();

            // Uses a fixed-delay retry, given 3 and a 10-second TimeSpan, instead of the
            // exponential backoff used elsewhere.
            RetryRequests.RetryOnException(this.log, 3, TimeSpan.FromSeconds(10),
                () =>
                {
                    var request = new RestRequest("/pubapi/v1/fs/")
                        .AddHeader("Authorization", "Bearer " + Token.AccessToken);

                    requestComplete = RestHelper.ExecuteRequest(GetEgnyteAPIClient(), request, out folderResponse);
                }, new List<Type> { typeof(RESTTooManyCallsException) });
            
            _UNIQUE_REQ.Push("GET:" + ":/pubapi/v1/fs/");

            if (requestComplete)
            {
                JObject parsedResponse;
                try
                {
                    parsedResponse = JObject.Parse(folderResponse);
                }
                catch (Exception)
                {
                    log("Unable to parse the response selected folder data", false);
                    return json;
                }

                if (parsedResponse["folders"] != null)
                {
                    json = new List<EgnyteItem>();
                    foreach (var folderObject in (JArray)parsedResponse["folders"])
                    {
                        // Root entries get a null parent_id and no file or folder counts.
                        json.Add(new EgnyteFolderSyncData
                        {
                            id = folderObject["folder_id"].ToString(),
                            parent_id = null,
                            fullPath = folderObject["path"].ToString().Trim('/'),
                            fileRelativePath = new FileSyncRelativeFilePath(folderObject["path"].ToString().Trim('/')),
                            name = folderObject["name"].ToString(),
                            isFolder = true
                        });
                    }
                    _rootFolders = json;
                }
                return json;
            }

            log("Error querying root folders : " + RestHelper.RemoveHTML(folderResponse), true);
            
            return null;
        }

        /// <summary>
        /// Picks the server folder to write into: the pinned base path when present, otherwise the
        /// resolved path of an http URL, otherwise the input as given.
        /// </summary>
        private string getFolderRelativePath(string folder)
        {
            //if we started at a specfic path, return the base path
            if (!string.IsNullOrEmpty(this.BaseFolderPath))
            {
                return this.BaseFolderPath;
            }
            else
            {
                if (folder.ToLower().StartsWith("http"))
                {
                    // Resolving a URL also fills the cache through getFolderDetails.
                    return getFolderDetails(folder)["path"];
                }
                else
                {
                    //if user provides a string and the base is null, we assume the user wants to start at the vault root
                    return folder;
                }                
            }
        }

        /// <summary>
        /// Builds the same four-key dictionary that getFolderDetails returns, so callers cannot
        /// tell a cache hit from a fetch.
        /// </summary>
        private Dictionary<string, string> getFolderFromCache(string folderId, string fullFolderPath)
        {
            if (_foldersFound == null)
            {
                return null;
            }
            EgnyteItem cachedFolder;

            if (!string.IsNullOrEmpty(folderId))
            {
                cachedFolder = _foldersFound.FirstOrDefault(x => x.id == folderId);
            }
            else
            {
                cachedFolder = _foldersFound.FirstOrDefault(x => x.fullPath == fullFolderPath);
            }

            if (cachedFolder == null)
            {
                return null;
            }

            return new Dictionary<string, string>
                {
                    { "parentId", cachedFolder.parent_id },
                    { "id", cachedFolder.id },
                    { "path", cachedFolder.fullPath },
                    { "name", cachedFolder.name }
                };
        }

        /// <summary>
        /// True on a cache hit by exact fullPath; otherwise asks getFolderDetails, which may issue
        /// a GET and, on success, add the folder to the cache.
        /// </summary>
        private bool folderExists(string fullFolderPath)
        {
            if (_foldersFound != null)
            {
                if (_foldersFound.FirstOrDefault(x => x.fullPath == fullFolderPath) != null)
                {
                    return true;
                }
            }
            var folderObjectAsDictionary = getFolderDetails(fullFolderPath);
            if (folderObjectAsDictionary != null && folderObjectAsDictionary.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns entry_id from a JSON reply, or "" when the field is missing or the text is not
        /// JSON; only the non-JSON case is logged.
        /// </summary>
        private string parseResponseForId(string response)
        {
            try
            {
                JObject json = JObject.Parse(response);
                if (json["entry_id"] != null)
                {
                    return json["entry_id"].ToString();
                }
            }
            catch (Exception)
            {
                log("Unable to parse post file egnyte response: " + response, false);
            }

            return "";
        }

        /// <summary>
        /// Built once per instance from the template and the token's Additional value; later calls
        /// reuse it.
        /// </summary>
        private RestClient GetEgnyteAPIClient()
        {
            if (this._egnyteAPIClient == null && this._oAuthTokenAccess != null)
            {
                string BaseUrl = EgnyteDevAPI.Replace("{domain}", Token.Additional);

                this._egnyteAPIClient = new RestClient(BaseUrl);
            }

            return _egnyteAPIClient;
        }

        /// <summary>
        /// Does nothing when no log function was supplied.
        /// </summary>
        protected void log(string msg, bool isProminent)
        {
            if (this._LogFunc != null)
            {
                _LogFunc(msg, isProminent);
            }
        }

        /// <summary>
        /// Prominent messages produce one line; non-prominent ones are followed by a second line
        /// with the stack trace.
        /// </summary>
        protected void log(string msg, bool isProminent, Exception ex)
        {
            log(msg + ": " + ex.GetType().Name + ": " + ex.Message, isProminent);

            if (!isProminent)
            {
                log(ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Blocks the calling thread for half a second. Callers invoke it once per operation, so
        /// retries and download chunks are not delayed by it.
        /// </summary>
        private void selfThrottle()
        {
            Task.Delay(TimeSpan.FromSeconds(0.5)).Wait();
        }

        /// <summary>
        /// Internal twin of GetEgnyteApi.
        /// </summary>
        internal static EgnyteApi GetEgnyteAPI(ITokenDataAccess oAuthTokenAccess, Action<string, bool> logF)
        {
            return new EgnyteApi(oAuthTokenAccess, logF);
        }

        /// <summary>
        /// Static helpers that turn Egnyte folder URLs and paths into ids, server paths and
        /// base-relative paths.
        /// </summary>
        internal class EgnyteFormatting
        {
            /// <summary>
            /// Trims slashes from both values, then strips baseFolder and its separator from the
            /// front: base "/Shared/Docs" and "/Shared/Docs/A/x.txt" give "A/x.txt". Equal paths,
            /// ignoring case, give ""; the prefix test itself is case-sensitive, and a path outside
            /// the base comes back trimmed but otherwise unchanged.
            /// </summary>
            internal static string removeBase(string baseFolder, string relativePath)
            {
                relativePath = relativePath.Trim('/');
                baseFolder = baseFolder.Trim('/');

                if (string.Equals(baseFolder, relativePath, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                if (relativePath.StartsWith(baseFolder))
                {
                    return relativePath.Substring(baseFolder.Length + 1, relativePath.Length - baseFolder.Length - 1);
                }

                return relativePath;
            }

            /// <summary>
            /// Group 2 is everything after /navigate/folder/, including any further slashes or
            /// query text, since .+ is greedy and the pattern is unanchored.
            /// </summary>
            internal static string getFolderId(string folder)
            {
                var rg = new System.Text.RegularExpressions.Regex(@"https://([^/]+)/navigate/folder/(.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var m = rg.Match(folder);

                return m.Success ? m.Groups[2].Value : null;
            }
            /// <summary>
            /// Takes everything after the /files/1/ segment of a web URL as the server path, and
            /// returns null for any other input.
            /// </summary>
            internal static string getPathFromUrl(string folderUrl)
            {
                var rg = new System.Text.RegularExpressions.Regex(@"https://([^/]+).+/files/1/(.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var m = rg.Match(folderUrl);

                return m.Success ? m.Groups[2].Value : null;
            }

            /// <summary>
            /// Used for plain paths: separators are normalised before SplitUrlEncode encodes them.
            /// </summary>
            internal static string formatFolderPath(string folderPath)
            {
                return RetryRequests.SplitUrlEncode(folderPath.Replace("\\", "/"));
            }
        }
    }
}
