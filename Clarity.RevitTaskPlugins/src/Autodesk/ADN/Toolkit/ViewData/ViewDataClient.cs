/*
 * Wraps a cloud design-data REST service behind one client that holds app credentials, a shared
 * RestApiClient and the current token. Authenticate must run first: it stores TokenResponse and
 * its local expiry time, and every later call reads that token and goes through checkExpiredToken,
 * which signs in again with the default scopes once the expiry has passed. Uploads take a
 * signed-URL path: getSignedUploadUrl requests one or more PUT URLs, the bytes are sent to those
 * URLs, and completeUpload posts the upload key and, for chunked files, the ETags collected from
 * each part. Translation jobs are started with CreateJob and their results read back through
 * GetManifest, both keyed by an object URN built from the bucket and object keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using IMAGINiT.ViewAndData;
using Newtonsoft.Json;
using RestSharp;
using Autodesk.ADN.Toolkit.ViewData.DataContracts;

namespace Autodesk.ADN.Toolkit.ViewData
{
    /// <summary>
    /// A simple RESTful interface into the Autodesk, Forge View and Data API
    /// </summary>
    internal class ViewDataClient
    {
        /// <summary>
        /// Shared by every call, so all relative endpoints resolve against the service URL given to
        /// the constructor.
        /// </summary>
        private RestApiClient _restClient;
        /// <summary>
        /// The client key and secret are kept so Authenticate can sign in again whenever the token
        /// expires.
        /// </summary>
        private string _clientKey;
        private string _secretKey;
        /// <summary>
        /// Defaults to 15 and is sent as the minutesExpiration query value on every signed upload
        /// URL request, so each batch of URLs must be used within that many minutes.
        /// </summary>
        public int SignedUploadMinutesExpiration { get; private set; } = 15;

        /// <summary>
        /// Base V&D Application
        /// </summary>
        /// <param name="serviceUrl">Service URL - https://developer.api.autodesk.com</param>
        /// <param name="clientKey">Client Key</param>
        /// <param name="secretKey">Secret Key</param>
        /// <param name="autoRefresh">flag for whether or not the Application should automatically refresh tokens</param>
        public ViewDataClient(string serviceUrl, string clientKey, string secretKey, bool autoRefresh = true)
        {
            // This is a process-wide static setting, so it also applies to every other connection
            // the process opens, not only to this client.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _clientKey = clientKey;
            _secretKey = secretKey;
            AutoRefresh = autoRefresh;

            TokenResponse = new AccessTokenResponse();
            // TokenResponse starts as an empty object rather than null, so the null checks in the
            // calls below do not by themselves show whether Authenticate has run.
            _restClient = new RestApiClient(serviceUrl);
        }

        /// <summary>
        /// Enabling auto-refresh will automatically check for token expiration and request a new token if the current one is expired
        /// </summary>
        public bool AutoRefresh { get; set; }

        /// <summary>
        /// Reference to the last received Token Response
        /// </summary>
        public AccessTokenResponse TokenResponse { get; private set; }

        /// <summary>
        /// Authenticate the application
        /// </summary>
        /// <returns>A BearerToken with an authentication token</returns>
       private AccessTokenResponse GetAccessToken()
        {
            
            // Builds the same client-credentials token request as Authenticate but asks only for
            // the data:read scope, returns the result without storing it in TokenResponse, and
            // sets no Expiration.
            var request = new ApiRequest("authentication/v2/token", HttpVerb.POST);

            // HTTP Basic credentials are the Base64 of "clientKey:secretKey" joined by a colon;
            // for example, keys "k" and "s" are encoded from the text "k:s".
            string auth = Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes(_clientKey + ":" + _secretKey));

            request.AddHeader("Authorization", "Basic " + auth);
            request.AddHeader("Content-Type", @"application/x-www-form-urlencoded");
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("scope", "data:read");  //use "data:read data:write" to write 
            var response = _restClient.Execute<AccessTokenResponse>(request);

            // Success depends only on the deserialized body reporting IsOk; the HTTP status code
            // is not checked here.
            if (response.Data.IsOk())
                return response.Data;
            else
            {
                throw new SystemException(response.ErrorMessage, response.ErrorException);
            }

        }

        /// <summary>
        /// This overload is what checkExpiredToken calls, so any automatic refresh always comes
        /// back with these four scopes, whatever scopes the first sign-in used.
        /// </summary>
        public AccessTokenResponse Authenticate()
        {
            // Scopes are space-separated in one form value, as the OAuth client-credentials grant
            // expects.
            string scopes = "bucket:create bucket:read data:read data:write";

            return Authenticate(scopes);

        }

        /// <summary>
        /// Authenticates the View & Data API
        /// </summary>
        /// <param name="scopes">scopes required for this engagement. See Forge documentation</param>
        /// <returns></returns>
        public AccessTokenResponse Authenticate(string scopes)
       {
            // An OAuth client-credentials request: the Basic header carries the app credentials
            // and the form body carries grant_type and the requested scopes.
            var request = new ApiRequest("authentication/v2/token", HttpVerb.POST);

            string auth = Convert.ToBase64String(
                            System.Text.Encoding.UTF8.GetBytes(_clientKey + ":" + _secretKey));

            request.AddHeader("Authorization", "Basic " + auth);
            request.AddHeader("Content-Type", @"application/x-www-form-urlencoded");
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("scope", scopes);  //use "data:read data:write" to write 
            var response = _restClient.Execute<AccessTokenResponse>(request);

            // Developer Note: HttpStatus Code will apply to the entire protocol exchange, where as responseStatus
            // will only indicate serialization problems
            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException($"Unable to authenticate: {response.StatusCode}: {response.Content}");

            // The stored token replaces any earlier one, so every later request and expiry check
            // uses this response.
            TokenResponse = response.Data as AccessTokenResponse;
            // Expiry is local clock time plus the lifetime in seconds the server returns; for
            // example, a lifetime of 3599 at 10:00:00 gives 10:59:59, and checkExpiredToken
            // re-authenticates on the first call after that time.
            TokenResponse.Expiration = DateTime.Now.AddSeconds(TokenResponse.ExpirationTime);
            return response.Data;


       }
#region Bucket Calls

        /// <summary>
        /// Creates a Bucket
        /// </summary>
        /// <param name="bucketData"></param>
        /// <returns></returns>
        public BucketDetails CreateBucket(CreateBucketRequest bucketData)
        {
            // The bucket definition is serialized by CreateBucketRequest.ToJsonString and sent as
            // the raw JSON body.
            var request = new ApiRequest("oss/v2/buckets", HttpVerb.POST);

            // The token check and refresh come before the Authorization header is built, so the
            // header always carries the token that is current after any refresh.
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();
            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", bucketData.ToJsonString(), ParameterType.RequestBody);


            // Two checks follow: a non-200 status throws with the response body, and a 200 whose
            // body is missing or not IsOk throws with the client's own error message and
            // exception.
            var response = _restClient.Execute<BucketDetails>(request);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException("Forge: Error Response: " + response.StatusCode + ": " + response.Content);

            if (response.Data != null && response.Data.IsOk())
                return response.Data;
            else
            {
                throw new SystemException(response.ErrorMessage, response.ErrorException);
            }
        }


        /// <summary>
        /// Get the detailed information about a specified bucket
        /// </summary>
        /// <param name="bucketKey">The Bucket Key - case sensitive</param>
        /// <returns></returns>
        public BucketDetails GetBucketDetails(string bucketKey)
        {
            // Null or empty keys are rejected before any request is built, since they would
            // produce a malformed bucket path.
            if (string.IsNullOrEmpty(bucketKey))
                throw new ArgumentException("Bucket key may not be null/empty");

            // The bucket key is lower-cased, so callers may pass mixed case and still reach the
            // bucket created under its lower-case key.
            var request = new ApiRequest("oss/v2/buckets/" + bucketKey.ToLower() + "/details", HttpVerb.GET);

            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();
            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");

            // Checks run in a fixed order: null response, then 404, then any other non-200, then a
            // missing body, then IsOk.
            var response = _restClient.Execute<BucketDetails>(request);

            if (response == null)
                throw new SystemException("GetBucketDetails: Returned a null response. Autodesk?");

            // A missing bucket is a normal result here, so callers can test for null before
            // calling CreateBucket instead of catching an exception.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null; //bucket not there. No need to throw an error.

            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException("Bad Response from Forge: " + response.StatusCode + ": " + response.Content);

            if (response.Data == null)
                throw new SystemException("GetBucketDetails: Returned a response that did not have a BucketDetailsResponse attached. Autodesk?");

            if (response.Data.IsOk())
                return response.Data;
            else
            {
                throw new SystemException(response.ErrorMessage, response.ErrorException);
            }
        }

        /// <summary>
        /// GetObjectDetails  - Data Management API
        /// </summary>
        /// <param name="bucketKey"></param>
        /// <param name="objectKey"></param>
        /// <returns></returns>
        /// <exception cref="System.UnauthorizedAccessException"></exception>
        /// <exception cref="SystemException"></exception>
        public ObjectDetails GetObjectDetails(string bucketKey, string objectKey)
        {
            // The bucket key is lower-cased as in GetBucketDetails; the object key is placed into
            // the path exactly as passed.
            var request = new ApiRequest("oss/v2/buckets/" + bucketKey.ToLower() + "/objects/" + objectKey + "/details", HttpVerb.GET);

            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();
            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");
            // Only HTTP 500 is treated as worth retrying; any other failure status stops the loop
            // at once and is thrown below.
            int maxTries = 3;
            int tryNum = 0;
            List<HttpStatusCode> tryAgainCodes = new List<HttpStatusCode>();
            tryAgainCodes.Add(HttpStatusCode.InternalServerError);
            ApiResponse<ObjectDetails> response = null;
            // With three tries and a 5-second sleep after every retryable failure, three 500
            // responses in a row spend about 15 seconds asleep before the method throws.
            while (tryNum < maxTries)
            {
                response = _restClient.Execute<ObjectDetails>(request);
                tryNum++;
                // A 404 returns null straight away, even on a later try, so a missing object is
                // never retried or reported as an error.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null; //object not there. No need to throw an error.
                if (response.StatusCode == HttpStatusCode.OK || !tryAgainCodes.Contains(response.StatusCode))
                    break;
                //else try again soon
                Thread.Sleep(5000);// Sleep for 5 seconds before trying again
            }

            // Reached after a 200, a non-retryable status or three 500s; anything but 200 becomes
            // an exception that carries the status and the body.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException("Error on GetObjectDetails: " + response.StatusCode + " " + response.Content);
            if (response.Data == null)
                throw new SystemException("GetObjectDetails returns no objects for those keys!");
            return response.Data;
        }

        /// <summary>
        /// Checks whether the derivative service returns a manifest for the file
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public bool TestDerivativeService(string fileId)
        {

            string url = "/derivativeservice/v2/manifest/" + fileId;

            // The manifest is requested with the file id passed through UrnHelper.ToBase64, the
            // same encoding CreateJob and GetManifest use for their URNs.
            var request = new ApiRequest("/derivativeservice/v2/manifest/" + UrnHelper.ToBase64(fileId), HttpVerb.GET);

            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);



            // Only the status code of the raw response is looked at; the manifest body is not
            // parsed.
            ApiRawResponse response = _restClient.Execute(request);

            // Only a 200 on the encoded-URN request counts as success; every other status ends in
            // false.
            if (response.StatusCode != HttpStatusCode.OK)
            {


                request = new ApiRequest(url, HttpVerb.GET);



                response = _restClient.Execute(request);

                return false;

            }

            return true;

        }
        #endregion

        #region Upload Calls

        #region Signed direct-to-s3 API calls


        /// <summary>
        /// Uploads through signed URLs in one of two ways chosen by fi.NeedsChunking, and in both
        /// cases finishes with completeUpload, whose ObjectDetails is returned.
        /// </summary>
        public ObjectDetails UploadFile(string bucketKey, FileUploadInfo fi)
        {
            if (bucketKey == null)
            {
                throw new ArgumentNullException("Bucket Key");
            }
            if (fi == null)
            {
                throw new ArgumentNullException("FileUploadInfo");
            }
            if (fi.Key == null)
            {
                throw new ArgumentException("FileUpload Key is null?");
            }
            // Each signed-URL request returns at most this many part URLs, so a file with more
            // chunks needs a new batch of URLs every 25 parts.
            const int partsPerSignedUrl = 25;/* Limit set by Forge */
            IList<string> eTags = new List<string>();
            // The key is URL-encoded once here and that encoded value is what getSignedUploadUrl
            // and completeUpload receive.
            string objectKey = HttpUtility.UrlEncode(fi.Key);


            // The chunked path uploads parts in order and collects one ETag per part; the single
            // path sends the whole stream in one PUT and completes with only the upload key.
            if (fi.NeedsChunking)
            {
                        // ChunkedUploader decides how many bytes each part reads and when sending
                        // is done; the loop below asks it through DataStillSending,
                        // CurrentIterationByteRange and SetNextIteration.
                        ChunkedUploader cd = new ChunkedUploader(fi);
                        int firstPart = 1;
                        int partsToAskFor = partsPerSignedUrl;
                        SignedUploadUrls token = null;
                        // The BinaryReader takes fi.InputStream, and disposing the reader at the
                        // end of the using block also disposes that stream.
                        using (System.IO.BinaryReader br = new System.IO.BinaryReader(fi.InputStream))
                        {
                            int loops = 0;
                            int urlBatches = 0;
                            // loops counts parts already sent, starting at 0, and urlBatches
                            // counts URL batches already requested.
                            while (cd.DataStillSending)
                            {
                                // A new batch is fetched whenever loops is a multiple of 25.
                                // Example with ChunksCount 30: at loops 0 the zero-based start is
                                // 0 and 25 parts are asked for; at loops 25 the start is 25 and
                                // min(30 - 25, 25) = 5 parts are asked for.
                                if (loops % partsPerSignedUrl == 0)
                                {
                                    //note that these values are 1-based, meaning that the first part would be firstPart=1 and partsToAskFor=1
                                    firstPart = (urlBatches == 0 ? 0 : urlBatches * partsPerSignedUrl);
                                    //read signed url and get upload id
                                    partsToAskFor = (fi.ChunksCount - firstPart) < partsPerSignedUrl ? (fi.ChunksCount - firstPart) : partsPerSignedUrl;
                                    // The service numbers parts from 1, so the zero-based start
                                    // becomes 1-based here: 0 becomes part 1 and 25 becomes part
                                    // 26.
                                    firstPart = firstPart + 1;
                                    // Every batch after the first passes the upload key from the
                                    // previous batch, so all URLs belong to the same multipart
                                    // upload that completeUpload later closes.
                                    token = getSignedUploadUrl(bucketKey.ToLower(), objectKey, firstPart, partsToAskFor, urlBatches > 0 ? token.UploadKey : "");
                                    urlBatches++;
                                }

                                //PUT methods
                                string url = token.Urls[loops % partsPerSignedUrl];
                                // Each part reads exactly the byte count the uploader reports for
                                // the current step, so the reader moves through the stream in part
                                // order matching the URL order.
                                byte[] inBytes = br.ReadBytes(cd.CurrentIterationByteRange());
                                var signedUploadRequest = new ApiRequest(url, HttpVerb.PUT);
                                if (TokenResponse == null)
                                    throw new UnauthorizedAccessException("No Authorization Token set yet!");

                                // The signed URL carries its own authorization, so no bearer
                                // header is added; the token check and refresh still run before
                                // each part.
                                checkExpiredToken();
                                signedUploadRequest.AddParameter("application/octet-stream", inBytes, ParameterType.RequestBody);
                                // 3,600,000 milliseconds gives each part up to one hour to upload.
                                signedUploadRequest.Timeout = 3600000; // otherwise request will time out after 100 seconds
                                var uploadChunkResponse = _restClient.Execute(signedUploadRequest);
                                // Both 200 and 304 count as a successful part; any other status
                                // stops the whole upload with an exception.
                                if (uploadChunkResponse.StatusCode != HttpStatusCode.OK && uploadChunkResponse.StatusCode != HttpStatusCode.NotModified)
                                    throw new SystemException("Upload File Error: Http Status: " + uploadChunkResponse.StatusCode);
                                // ETags are added in the same order as the parts, which is the
                                // order completeUpload sends them in.
                                eTags.Add(getEtag(uploadChunkResponse.Headers.ToList<ApiHeader>()));
                                // loops is incremented before being handed to the uploader; a
                                // false return means the last part is sent and the upload is
                                // completed at once with all the collected ETags and the file
                                // length.
                                if (!cd.SetNextIteration(++loops))
                                    return completeUpload(token.UploadKey, fi.Length, eTags, bucketKey.ToLower(), objectKey);
                            }
                        }
                    }
            else //non-chunked
            {
                // With no part count given, getSignedUploadUrl builds the single-URL request, so
                // Urls[0] is the only upload target.
                SignedUploadUrls token = getSignedUploadUrl(bucketKey.ToLower(), objectKey, 1);
                var request = new ApiRequest(token.Urls[0], HttpVerb.PUT);
                if (TokenResponse == null)
                    throw new UnauthorizedAccessException("No Authorization Token set yet!");

                checkExpiredToken();

                // The whole stream is read into memory and sent as one body, so this path holds
                // the full file in memory at once.
                request.AddParameter("application/octet-stream", fi.InputStream.ReadAllBytes(), ParameterType.RequestBody);
                request.Timeout = 3600000; // otherwise request will time out after 100 seconds
                var response = _restClient.Execute<ObjectDetails>(request);

                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NotModified)
                    throw new SystemException("Upload File Error: Http Status: " + response.StatusCode);
                // Passing null ETags makes completeUpload send only the upload key, the completion
                // form for a non-multipart upload.
                return completeUpload(token.UploadKey, fi.Length, null, bucketKey.ToLower(), objectKey);
            }
            // Reached only if the chunk loop ends without SetNextIteration returning false, in
            // which case no completion request is sent and null is returned.
            return null;
        }

        /// <summary>
        /// Returns an empty string when the header list is null or empty or has no header named
        /// exactly "ETag", so a missing header leaves an empty entry in the ETag list rather than
        /// throwing.
        /// </summary>
        private string getEtag(List<ApiHeader> parameters)
        {
            if (parameters == null) { return ""; }
            if (parameters.Count == 0) { return ""; }
            ApiHeader etagParam = parameters.Find(x => x.Name == "ETag");
            if (etagParam == null) { return ""; }
            // HTTP sends ETag values in double quotes; they are removed so a header value of "x1"
            // inside quotes is stored as x1.
            return etagParam.Value.ToString().Replace("\"", string.Empty);
        }


        /// <summary>
        /// Finishes a signed upload by POSTing to the same signeds3upload path used to get the
        /// URLs; the body shape depends on whether ETags are given.
        /// </summary>
        private ObjectDetails completeUpload(string uploadKey, long fileSize, IList<string> eTags, string bucketKey, string objectKey)
        {
            string requestBody = "";
            // A non-null ETag list, even an empty one, selects the multipart body with upload key,
            // file size and ETags; null selects the upload-key-only body.
            if (eTags != null)
            {
                CompleteMultipartUploadRequest<string, long, IList<string>> bodyData = new CompleteMultipartUploadRequest<string, long, IList<string>>(uploadKey, fileSize, eTags);
                requestBody = JsonConvert.SerializeObject(bodyData);
            }
            else //non-chunked upload
            {
                CompleteUploadKeyRequest<string> bodyData = new CompleteUploadKeyRequest<string>(uploadKey);
                requestBody = JsonConvert.SerializeObject(bodyData);
            }
            if (string.IsNullOrEmpty(requestBody))
                throw new ApplicationException("No json for Direct-To-S3 upload complete request!");

            // Callers pass the bucket key already lower-cased and the object key already
            // URL-encoded, and both are inserted into the path unchanged.
            var request = new ApiRequest($"oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload", HttpVerb.POST);

            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");

            request.AddParameter("application/json", requestBody, ParameterType.RequestBody);
            var response = _restClient.Execute<ObjectDetails>(request);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException("Forge: Error Response: " + response.StatusCode + ": " + response.Content);

            // Only a 200 with a deserialized body returns; a 200 whose body could not be read
            // throws with the client's error details.
            if (response.Data != null)
                return response.Data;
            else
            {
                throw new SystemException(response.ErrorMessage, response.ErrorException);
            }
        }

        #endregion

        #region Other upload-related, but not API-driven, methods
        /// <summary>
        /// Sends one PUT of the given bytes to a single signed URL using its own client, with no
        /// bearer token, and returns the unquoted ETag through the ref parameter on success.
        /// </summary>
        public bool SendPUTRequestUploadSignedUrl(string signedUrl, byte[] inputStream, ref string eTag, ref ApiRawResponse response)
        {
            try
            {
                // The signed URL serves as the client's base address and the request carries no
                // resource path, so the PUT goes to the signed URL as given.
                var client = new RestApiClient(signedUrl);
                var signedUploadRequest = new ApiRequest(HttpVerb.PUT);
                signedUploadRequest.AddParameter("application/octet-stream", inputStream, ParameterType.RequestBody);
                // 60,000,000 milliseconds is about 16.7 hours before the request times out.
                signedUploadRequest.Timeout = 60000000; // otherwise request will time out after 100 seconds
                response = client.Execute(signedUploadRequest);
                // Only 200 counts as success here; any other status sets eTag to empty and returns
                // false, and the raw response is still handed back through the ref parameter.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    eTag = response.Headers.ToList().Find(x => x.Name == "ETag").Value.ToString();
                    eTag = eTag.Replace("\"", string.Empty);
                    return true;
                }
                else
                {
                    eTag = "";
                    return false;
                }
            } catch(TimeoutException)
            {
                // Timeouts are rethrown unchanged so callers can catch them apart from other
                // failures.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is wrapped with the signed URL in the message and the original
                // exception kept as the inner exception.
                throw new Exception("Uncaught error in S3 Upload request to BIM360 Api: " + signedUrl, e);
            }
        }

        /// <summary>
        /// Gets the signed direct-to-S3 upload URL(s) for an object.
        /// </summary>
        /// <param name="bucketKey"></param>
        /// <param name="objectKey"></param>
        /// <param name="firstPart"></param>
        /// <param name="chunksCount"></param>
        /// <param name="uploadKey"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private SignedUploadUrls getSignedUploadUrl(string bucketKey, string objectKey, int firstPart = 1, int chunksCount = 0, string uploadKey = "")
        {
            // Every failure inside, including the UnauthorizedAccessException and the status
            // exceptions, is caught below and rethrown wrapped with the object key.
            try
            {
                // The default form asks for a single upload URL and carries only the expiry
                // minutes.
                var endpoint = $"oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload?minutesExpiration={SignedUploadMinutesExpiration}";
                // A positive part count switches to the multipart form, which names the number of
                // parts and the 1-based first part of this batch.
                if (chunksCount > 0)
                {
                    //Use Forge's max of 25 parts
                    endpoint = $"oss/v2/buckets/{bucketKey}/objects/{objectKey}/signeds3upload?parts={chunksCount}&firstPart={firstPart}&minutesExpiration={SignedUploadMinutesExpiration}";
                    // An empty upload key starts a new multipart upload; a non-empty one adds URLs
                    // to the upload already begun.
                    if (!string.IsNullOrEmpty(uploadKey))
                        endpoint += "&uploadKey=" + uploadKey;
                }
                var request = new ApiRequest(endpoint, HttpVerb.GET);
                if (TokenResponse == null)
                    throw new UnauthorizedAccessException("No Authorization Token set yet!");

                checkExpiredToken();

                request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
                request.AddHeader("Content-Type", "application/json");

                var response = _restClient.Execute<SignedUploadUrls>(request);

                if (response == null)
                    throw new SystemException("GetSignedUploadUrl: Returned a null response. Autodesk?");

                // A non-200 status is copied onto the error carried in the deserialized body
                // before the exception is thrown.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (response.Data?.Error != null)
                        response.Data.Error.StatusCode = response.StatusCode;
                    throw new SystemException("Bad Response from Forge: " + response.StatusCode + ": " + response.Content);
                }
                // A 200 whose body does not report IsOk falls through and the method returns null.
                if (response.Data.IsOk())
                    return response.Data;
            }
            catch (Exception e)
            {
                throw new Exception("Error getting direct-to-s3 signed URL(s) for: " + objectKey, e);
            }
            return null;
        }
        #endregion
        #endregion


        #region Other Forge API Endpoings

        //2-legged OAuth now only works with the new Model Derivative 2.0 API.
        //Ref: http://forge.autodesk.com/blog/oauth-20-migration-updated-viewdata-api-forge
        //
        public JobResponse CreateJob(string fileId, string rootFilename)
        {
            // The job is sent with Newtonsoft-free RestSharp JSON body serialization, as
            // RequestFormat is set to JSON before AddBody.
            var request = new ApiRequest("modelderivative/v2/designdata/job", HttpVerb.POST);
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");
            // The x-ads-force header is sent as "true" on every job request.
            request.AddHeader("x-ads-force", "true");
            request.RequestFormat = DataFormat.Json;

            JobRequest job = new JobRequest();
            // The job input is the file id passed through UrnHelper.ToBase64, the same form
            // GetManifest uses to read the job's results.
            job.input.urn = UrnHelper.ToBase64(fileId);
            // The ".ZIP" test is done on the upper-cased id, so ".zip" and ".Zip" also mark the
            // input as compressed.
            job.input.compressedUrn = fileId.ToUpper().EndsWith(".ZIP");
            job.input.rootFilename = rootFilename; // this is mainly so the name of the root file is maintained, but also because ZIP files doesn't get handled well
            // The output format list belongs to the job object, so adding to it here changes the
            // request body sent below.
            List<JobFormat> format = job.output.formats;

            JobFormat format1 = new JobFormat();
            format1.type = "svf";
            format1.views = new List<string>() { "2d", "3d" };
            format.Add(format1);

            // One output format, svf with both 2d and 3d views, is requested.
            request.AddBody(job);
            var response = _restClient.Execute<JobResponse>(request);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException("Forge: Error Response: " + response.StatusCode + ": " + response.Content);

            return response.Data;
        }


        /// <summary>
        /// Marked obsolete with error set to true, so any call to this method fails to compile; the
        /// same holds for every method below marked that way.
        /// </summary>
        [Obsolete("This has been replaced with the CreateJob API", true)]
        public RegisterResponse Register(string fileId)
        {
            var request = new ApiRequest("viewingservice/v2/register", HttpVerb.POST);
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("x-ads-force", "true");

            // The JSON body is built by hand around the encoded URN.
            string jsonData = "{\"urn\":\"" + UrnHelper.ToBase64(fileId) + "\"}";

            request.AddParameter("application/json", jsonData, ParameterType.RequestBody);

            var response = _restClient.Execute<RegisterResponse>(request);
            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException("Forge: Error Response: " + response.StatusCode + ": " + response.Content);

            return response.Data;
        }


        /// <summary>
        /// Unlike the other calls, this one never throws: every failure, including a missing token,
        /// is caught and returned in the result's Error.
        /// </summary>
        [Obsolete("The v1 API is no longer supported.", true)]
        public ThumbnailResult GetThumbnail(string fileId, int width = 150, int height = 150, string guid = "")
        {
            var tr = new ThumbnailResult();
            // The Error and Image fields are filled on different paths, so a returned result
            // carries one or the other.
            try
            {
                var request = new ApiRequest("viewingservice/v1/thumbnails/" + UrnHelper.ToBase64(fileId), HttpVerb.GET);
                if (TokenResponse == null)
                    throw new UnauthorizedAccessException("No Authorization Token set yet!");

                checkExpiredToken();

                request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);

                request.AddParameter("width", width);
                request.AddParameter("height", height);
                if (guid != "")
                    request.AddParameter("guid", guid);

                var response = _restClient.Execute(request);

                // On failure a non-empty body is parsed as an ApiError and given the status code;
                // an empty body yields an error built from the status code alone.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (response.Content != string.Empty)
                    {
                        tr.Error = JsonConvert.DeserializeObject<ApiError>(response.Content);
                        tr.Error.StatusCode = response.StatusCode;
                    }
                    else
                        tr.Error = new ApiError(response.StatusCode);
                }
                else
                {
                    // A 200 body is read as image bytes through System.Drawing.
                    using (var ms = new MemoryStream(response.RawBytes))
                    {
                        tr.Image = Image.FromStream(ms);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a body that cannot be parsed as an image or as an
                // ApiError, ends up here as the result's Error.
                tr.Error = new ApiError(e);
            }

            return tr;
        }


        /// <summary>
        /// Reads the translation results for a file, using the same encoded URN that CreateJob
        /// submits, and throws on any non-200 status.
        /// </summary>
        public IMAGINiT.ViewAndData.DataContracts.ManifestResponse GetManifest(string fileId)
        {
            ApiRequest request = new ApiRequest("modelderivative/v2/designdata/" + UrnHelper.ToBase64(fileId) + "/manifest", HttpVerb.GET);
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            // Gzip responses are requested to shorten large manifest transfers.
            request.AddHeader("Accept-Encoding", "gzip");

            ApiResponse<IMAGINiT.ViewAndData.DataContracts.ManifestResponse> response = _restClient.Execute<IMAGINiT.ViewAndData.DataContracts.ManifestResponse>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                string errorLine = "Error on GetManifest: " + response.StatusCode.ToString();
                // The response body is added to the error text only when its length is under 200,
                // which keeps long bodies out of the exception message.
                if (response.ContentLength < 200)
                    errorLine += " " + response.Content;
                //See if Autodesk tells us anything
                if (response.Headers.Any(h => h.Name == "x-ads-troubleshooting"))
                    errorLine += " Troubleshooting: " + response.Headers.First(h => h.Name == "x-ads-troubleshooting").Value?.ToString();
                // The message may include the value of the x-ads-troubleshooting response header
                // when the service sends one.
                throw new SystemException(errorLine);
            }

            return response.Data;
        }

        /// <summary>
        /// Obsolete as an error, so it cannot be called; the filter below picks the path suffix.
        /// </summary>
        [Obsolete("This has been replaced with the GetManifest call", true)]
        public ViewableNode GetViewable(string fileId, StatusFilter option = StatusFilter.kDefault, string guid = "")
        {
            var extraPath = "";
            // kStatus adds "/status", kAll adds "/all", and any other value, kDefault included,
            // adds nothing.
            switch (option)
            {
                case StatusFilter.kStatus:
                    extraPath = "/status";
                    break;
                case StatusFilter.kAll:
                    extraPath = "/all";
                    break;
            }
            var request = new ApiRequest("viewingservice/v1/" + UrnHelper.ToBase64(fileId) + extraPath, HttpVerb.GET);
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            if (guid != "")
                request.AddParameter("guid", guid);

            var response = _restClient.Execute<ViewableNode>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                string errorLine = "Error on GetViewable: " + response.StatusCode.ToString();
                if (response.ContentLength < 200)
                    errorLine += " " + response.Content;
                throw new SystemException(errorLine);
            }
            return response.Data;
        }


        /// <summary>
        /// Obsolete as an error, so it cannot be called; unlike the other calls it returns the body
        /// without checking the status code.
        /// </summary>
        [Obsolete("The v1 API is no longer supported", true)]
        public SupportedFormats GetSupported()
        {
            var request = new ApiRequest("viewingservice/v1/supported", HttpVerb.GET);
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");

            // A failed request returns whatever was deserialized, which may be null.
            var response = _restClient.Execute<SupportedFormats>(request);

            return response.Data;
        }


        /// <summary>
        /// Obsolete as an error; sends the serialized reference data as JSON.
        /// </summary>
        [Obsolete("The v1 API is no longer supported.", true)]
        public ReferenceResponse SetReference(ReferenceData data)
        {
            var request = new ApiRequest("references/v1/setreference", HttpVerb.POST);
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);
            request.AddHeader("Content-Type", "application/json");

            var jsonString = JsonConvert.SerializeObject(data);
            // The Content-Length value is the string's character count, which matches the byte
            // count only when the JSON is plain ASCII.
            request.AddHeader("Content-Length", jsonString.Length.ToString());

            request.AddParameter("application/json", jsonString, ParameterType.RequestBody);
            var response = _restClient.Execute<ReferenceResponse>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                string errorLine = "Error on GetViewable: " + response.StatusCode.ToString();
                if (response.ContentLength < 200)
                    errorLine += " " + response.Content;
                throw new SystemException(errorLine);
            }

            return response.Data;

        }


        /// <summary>
        /// Builds the object URN used by TestDerivativeService, CreateJob and GetManifest before
        /// they encode it.
        /// </summary>
        public string GetFileId(string bucketKey, string objectKey)
        {
            // The bucket key is lower-cased and the object key kept as passed; for example, bucket
            // "MyBucket" and object "a.rvt" give the prefix followed by "mybucket/a.rvt".
            return "urn:adsk.objects:os.object:" + bucketKey.ToLower() + "/" + objectKey;
        }

        /// <summary>
        /// Obsolete as an error; downloads one item and writes it under the given folder, returning
        /// the written path.
        /// </summary>
        [Obsolete("The v1 API is no longer available", true)]
        public string GetItem(string urn, string folder)
        {
            var request = new ApiRequest("viewingservice/v1/items/" + Uri.EscapeDataString(urn), HttpVerb.GET);
            if (TokenResponse == null)
                throw new UnauthorizedAccessException("No Authorization Token set yet!");

            checkExpiredToken();

            request.AddHeader("Authorization", "Bearer " + TokenResponse.AccessToken);

            var response = _restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new SystemException(response.StatusCode + ": " + response.StatusDescription + " URN: " + urn);

            // default saving into folder - replace any root drive with \ and skip any \'s on the filename. i.e. looking to force all data into the folder path
            //
            var filePath = urn.Substring(urn.IndexOf('/') + 1);
            // Everything after the first '/' in the URN becomes a relative path, with '/' turned
            // into '\' and leading '\' trimmed so Path.Combine keeps the file under folder; for
            // example, "x/dir/f.bin" becomes folder\dir\f.bin.
            var path = Path.Combine(folder, filePath.Replace('/', '\\').TrimStart('\\'));
            var foldername = Path.GetDirectoryName(path);
            // Missing folders along the path are created before the file is written.
            if (!Directory.Exists(foldername))
                Directory.CreateDirectory(foldername);

            // An existing file at the same path is overwritten.
            File.WriteAllBytes(path, response.RawBytes);

            return path;
        }


        /// <summary>
        /// Recursively scans the viewable object looking for a viewable whose role matches roleName
        /// </summary>
        /// <param name="input"></param>
        /// <param name="roleName"></param>
        /// <returns></returns>
        public ViewableNode FindViewableRole(ViewableNode input, string roleName)
        {
            // Depth-first and pre-order: a node is tested before its children, and the first match
            // found is returned, so an earlier sibling's subtree wins over later siblings.
            if (input == null)
                return null;

            // Roles are compared with ordinal, case-sensitive string equality.
            if (input.Role == roleName)
                return input;

            // A node with null Children is a leaf, and its search ends without a match.
            if (input.Children != null)
                foreach (ViewableNode child in input.Children)
                {
                    // A null from a child means no match in that subtree, so the search goes on
                    // with the next child.
                    ViewableNode answer = FindViewableRole(child, roleName);
                    if (answer != null)
                        return answer;
                }

            return null;
        }

#endregion

#region Private Helpers
        /// <summary>
        /// Fills the Error of the given response from the raw response and returns the same object,
        /// not a copy.
        /// </summary>
        private ErrorResponse setError(ErrorResponse errorResponse, ApiResponseBase response)
        {
            // The body is parsed as an ApiError, and the HTTP status is then set on it because the
            // body itself may not carry it.
            errorResponse.Error = JsonConvert.DeserializeObject<ApiError>(response.Content);
            errorResponse.Error.StatusCode = response.StatusCode;
            return errorResponse;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Called by every authorized request just before its Authorization header is built, so an
        /// expired token is replaced first.
        /// </summary>
        private void checkExpiredToken()
        {
            if (TokenResponse == null)
                return;

            // Compares the stored local expiry with the current time and, once it has passed,
            // signs in again through the default-scope Authenticate, replacing TokenResponse.
            if (TokenResponse.Expiration < DateTime.Now)
                Authenticate();
        }

        #endregion
    }
}
