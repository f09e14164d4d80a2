/*
 * Uploads local files to Box through its upload REST host and passes listing, downloading and
 * folder creation on to a BoxApi instance built from the same token access and log delegate. The
 * constructor fetches an OAuth token and fails at once if none is returned. Each upload method
 * first refreshes that token when it is within ten minutes of expiring, then posts the file up to
 * three times. When the reply carries a name-in-use code, it posts again to the conflicting file's
 * content endpoint as a new version. Errors are caught, logged through ApiExceptionHandling and
 * reported as a false result.
 */
using Clarity.FileSync.SyncModels;
using Clarity.OAuth;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Clarity.FileSync
{
    /// <summary>
    /// Implements IFileSyncApi. Only the two upload paths are written here; the other members
    /// forward to the wrapped BoxApi.
    /// </summary>
    public class BoxApiLegacy : IFileSyncApi
    {
        /// <summary>
        /// Holds the current OAuth token. Both upload methods replace it when they refresh, and
        /// every request reads its AccessToken for the Bearer header.
        /// </summary>
        public IToken Token { get; private set; }
        /// <summary>
        /// One client on the upload host, shared by the new-file, conflict-overwrite and
        /// new-version posts; request paths are relative to it.
        /// </summary>
        private RestClient _uploadRestClient = new RestClient(RestApiConsts.RA_BOXUPLOADAPI);
        /// <summary>
        /// Source of tokens, used once in the constructor and again on each refresh.
        /// </summary>
        private ITokenDataAccess _access;
        /// <summary>
        /// May be null; the log helper then drops all messages.
        /// </summary>
        private readonly Action<string, bool> _logFunc;

        /// <summary>
        /// Receives the non-upload calls and also resolves parent folder IDs and fills file models
        /// from JSON responses.
        /// </summary>
        private readonly BoxApi _boxApi;

        /// <summary>
        /// The log delegate gets the message text and a flag that marks the message as prominent;
        /// the upload loops set it for failed posts.
        /// </summary>
        public BoxApiLegacy(ITokenDataAccess access, Action<string, bool> log = null)
        {

            _access = access;
            _logFunc = log;
            _boxApi = new BoxApi(access, log);
            // The token is fetched at construction, so a failed lookup stops the object from being
            // created rather than failing later on the first upload.
            var tokenResult = access.GetAuthToken();
            if (!tokenResult.Success)
            {
                throw new ApplicationException("Unable to get Box Token! Check logs.");
            }
            Token = tokenResult.Token;
        }


        /// <summary>
        /// Factory for callers within the assembly; it adds nothing beyond the constructor.
        /// </summary>
        internal static BoxApiLegacy GetBoxAPILegacy(ITokenDataAccess oAuthTokenAccess, Action<string, bool> logF)
        {
            return new BoxApiLegacy(oAuthTokenAccess, logF);
        }

        public List<IFileSync> GetFiles(string parentFolder, bool recurse)
        {
            // Wraps the folder and recurse flag in a SyncSearchParameters object, the form
            // BoxApi.GetFiles takes.
            return _boxApi.GetFiles(new SyncSearchParameters(parentFolder, recurse));
        }

        public bool DownloadFile(IFileSync file, string targetFilename)
        {
            return _boxApi.DownloadFile(file, targetFilename);
        }

        public bool CheckAndCreateFolder(string boxFolder, string relativePath)
        {
            return _boxApi.CheckAndCreateFolder(boxFolder, relativePath);
        }


        /// <summary>
        /// Returns true only if the file was created, or if a name conflict was resolved by
        /// overwriting the existing file. Any exception, including the ones thrown on purpose
        /// below, is logged and turned into false. createSubfolder is not read.
        /// </summary>
        public bool UploadNewFile(string folder, IFileSync toUpload, bool createSubfolder = false)
        {
            try
            {
                // Refreshes early: a token expiring in five minutes gives ExpireDate < now + 10
                // minutes, so it is refreshed before a long upload could outlast it.
                if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
                {
                    // The refresh is given the token that the access object currently returns, not
                    // the Token property. The new token is then stored for the requests below.
                    var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                    if (!tokenResult.Success)
                    {
                        throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                    }
                    Token = tokenResult.Token;
                }


                // A null or empty relative path becomes "", so the parent lookup uses the target
                // folder itself.
                var relativePath = toUpload.fileRelativePath != null && !toUpload.fileRelativePath.IsEmpty() ? toUpload.fileRelativePath.Path : "";
                // Box needs the numeric folder ID as parent_id, not a path, so the relative path
                // is resolved to an ID before posting.
                var parentId = _boxApi.GetRelativeParentId(folder, relativePath, toUpload.name);


                var uploadFilename = toUpload.name;
                // Only used in log and exception messages; the request itself sends name and
                // parent_id.
                var uploadBoxFilename = folder + "/" + uploadFilename;
                var uploadFile = toUpload.fullPath;
                // These form fields are sent with every attempt, including the conflict overwrite
                // posts.
                var restFields = new Dictionary<string, object>();
                restFields.Add("name", uploadFilename);
                restFields.Add("parent_id", parentId);

                log("Starting upload of " + uploadBoxFilename + " to folder ID " + parentId, false);
            
                var response = string.Empty;
                JObject responseJ = null;
                // Up to three attempts. Only a failed ExecuteRequest retries, after a 500 ms
                // pause; any executed request ends the loop, whether or not its body parses.
                for (int i = 0; i < 3; i++)
                {
                    var request = new RestRequest("/api/2.0/files/content", Method.Post)
                        .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                        .AddHeader("Content-Type", "multipart/form-data")
                        .AddFile(uploadFilename, uploadFile);
                    foreach (var p in restFields)
                    {
                        request.AddParameter(p.Key, p.Value, ParameterType.GetOrPost);
                    }

                    if (RestHelper.ExecuteRequest(_uploadRestClient, request, out response))
                    {
                        try
                        {
                            responseJ = JObject.Parse(response);
                            break; //assign the error response so it's now handled below
                        }
                        catch (Exception)
                        {
                            log("Failure " + i + ": Unable to parse post file response for upload of " + uploadBoxFilename + ": " + response, false);
                        }
                        // Reached only when parsing failed. responseJ stays null, so the code
                        // below throws with the raw response text.
                        break; //success at this point, so break
                    }
                    else
                    {
                        log("Failure " + i + ": Unable to upload file to box: " + toUpload.fullPath, true);
                        Thread.Sleep(500);
                    }
                }
         
                // A null responseJ means all three posts failed or the body was not JSON.
                if (responseJ != null) //must have uploaded successfuly
                {
                    //Check for NameConflict
                    var resultC = responseJ["code"];
                    // The comparison is case-insensitive on the code field. Any other parsed
                    // response counts as a created file.
                    if (resultC != null && ((string)resultC).ToLower() == "item_name_in_use")
                    {
                        var id = string.Empty;
                        var overwritten = false;
                        try
                        {
                            // SelectToken returns null when the path is absent, and ToString then
                            // throws. The catch below reports that as a parse failure.
                            id = responseJ.SelectToken("context_info.conflicts.id").ToString();
                            if(!string.IsNullOrEmpty(id))
                            {
                                //need to upload as new version.
                                log("A existing file version found and so uploading a new version for file the file with ID " + id, true);
                                for (int i = 0; i < 3; i++)
                                {
                                    // Posts the same file and fields to the existing file's
                                    // content endpoint, again with up to three attempts and a 500
                                    // ms pause after each failed request.
                                    var request = new RestRequest("/api/2.0/files/" + id + "/content", Method.Post)
                                        .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                                        .AddHeader("Content-Type", "multipart/form-data")
                                        .AddFile(uploadFilename, uploadFile);
                                    foreach (var p in restFields)
                                    {
                                        request.AddParameter(p.Key, p.Value, ParameterType.GetOrPost);
                                    }
                                    if (RestHelper.ExecuteRequest(_uploadRestClient, request, out response))
                                    {
                                        try
                                        {
                                            // If this body does not parse, responseJ still holds
                                            // the conflict response, and that is what Populate
                                            // receives.
                                            responseJ = JObject.Parse(response);
                                        }
                                        catch (Exception)
                                        {
                                            log("Failure " + i + ": Unable to parse post file response for upload of " + uploadBoxFilename + ": " + response, false);
                                        }

                                        // The ID comes from the conflict, so the model points at
                                        // the overwritten Box file even when the new response was
                                        // unusable.
                                        toUpload.id = id;
                                        _boxApi.Populate(toUpload, responseJ);
                                        overwritten = true;
                                        break;
                                    }
                                    else
                                    {
                                        log("Failure " + i + ": Unable to overwrite file in box: " + uploadBoxFilename, true);
                                        Thread.Sleep(500);
                                    }
                                }
                           
                            }
                        }
                        catch (Exception)
                        {
                            // Every exception thrown inside the conflict block, including any from
                            // Populate, is replaced here by this one message.
                            throw new Exception("Unable to parse file ID for uploaded file");
                        }

                        // These two checks turn a missing conflict ID, or three failed overwrite
                        // posts, into exceptions that the outer catch converts to false.
                        if (string.IsNullOrEmpty(id))
                        {
                            throw new Exception("Unable to find existing file ID for upload of " + uploadBoxFilename);
                        }

                        if (!overwritten)
                        {
                            throw new Exception("Unable to overwrite file in box: " + uploadBoxFilename);
                        }

                    }
                    else
                    {
                        // Normal path: fills the model, ID included, from the created-file
                        // response.
                        _boxApi.Populate(toUpload, responseJ);
                    }


                }
                else
                {
                    // Includes the last raw response, which is empty if no request ever executed.
                    throw new Exception("Unable to post file '" + uploadBoxFilename +  "': " + response);
                }
 
            }
            catch (Exception e)
            {

                // The single exit for every failure in this method: it logs the message and the
                // exception through the log helper, and the method returns false.
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + toUpload.name, e, log);
                return false;
            }

            return true;
        }
     
        /// <summary>
        /// Posts toUpload's local file as new content for the existing Box file bff, found by
        /// bff.id. Returns false on any failure.
        /// </summary>
        public bool UploadNewVersion(IFileSync bff, IFileSync toUpload)
        {
            try
            {

                // Same ten-minute early refresh as UploadNewFile.
                if (Token.ExpireDate < DateTime.UtcNow.AddMinutes(10))
                {
                    var tokenResult = _access.RefreshAuthToken(_access.GetAuthToken().Token);
                    if (!tokenResult.Success)
                    {
                        throw new ApplicationException("Unable to refresh OAuth Token. Check Server Settings.");
                    }
                    Token = tokenResult.Token;
                }

                var uploadFilename = toUpload.name;
                var uploadFile = toUpload.fullPath;


                var restFields = new Dictionary<string, object>();
                restFields.Add("name", uploadFilename);
                // The modification time is converted to UTC and formatted with a fixed -00:00
                // offset, so Box keeps the local file's timestamp rather than the upload time.
                restFields.Add("content_modified_at", toUpload.modified_at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss-00:00"));

                log("Starting upload of new version of " + bff.name, false);

                var response = string.Empty;
                JObject responseJ = null;
                for (int i = 0; i < 3; i++)
                {
                    // Same three-attempt loop as UploadNewFile. Here both the parse-success and
                    // the parse-failure branches break out of it.
                    var request = new RestRequest("/api/2.0/files/" + bff.id + "/content", Method.Post)
                        .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                        .AddHeader("Content-Type", "multipart/form-data")
                        .AddFile(uploadFilename, uploadFile);
                    foreach (var p in restFields)
                    {
                        request.AddParameter(p.Key, p.Value, ParameterType.GetOrPost);
                    }

                    if (RestHelper.ExecuteRequest(_uploadRestClient, request, out response))
                    {
                         
                        try
                        {
                            responseJ = JObject.Parse(response);
                            break; //assign the error response so it's now handled below
                        }
                        catch (Exception)
                        {
                            log("Failure " + i + ": Unable to parse post file response for upload version of " + uploadFilename + ": " + response, false);
                            break;
                        }
                     
                    }
                    else
                    {
                        log("Failure " + i + ": Unable to upload file to box: " + toUpload.fullPath, true);
                        Thread.Sleep(500);
                    }
                }


                // If there is no conflict code, toUpload is not passed to Populate on this path,
                // unlike in UploadNewFile.
                if (responseJ != null) //must have uploaded successfuly
                {
                    //Check for NameConflict
                    var resultC = responseJ["code"];
                    if (resultC != null && ((string)resultC).ToLower() == "item_name_in_use")
                    {
                        var id = string.Empty;
                        var overwritten = false;
                        try
                        {
                            id = responseJ.SelectToken("context_info.conflicts.id").ToString();
                            if (!string.IsNullOrEmpty(id))
                            {
                                //need to upload as new version.
                                log("A existing file version found and so uploading a new version for file the file with ID " + id, true);
                                for (int i = 0; i < 3; i++)
                                {
                                    var request = new RestRequest("/api/2.0/files/" + id + "/content", Method.Post)
                                        .AddHeader("Authorization", "Bearer " + Token.AccessToken)
                                        .AddHeader("Content-Type", "multipart/form-data")
                                        .AddFile(uploadFilename, uploadFile);
                                    foreach (var p in restFields)
                                    {
                                        request.AddParameter(p.Key, p.Value, ParameterType.GetOrPost);
                                    }
                                    if (RestHelper.ExecuteRequest(_uploadRestClient, request, out response))
                                    {
                                        // The body is parsed inline. A parse failure throws, and
                                        // the catch below rewraps it as "Unable to parse file ID".
                                        _boxApi.Populate(toUpload, JObject.Parse(response));
                                        overwritten = true;
                                        break;
                                    }
                                    else
                                    {
                                        log("Failure " + i + ": Unable to overwrite file in box: " + uploadFilename, true);
                                        Thread.Sleep(500);
                                    }
                                        
                                }
                         
                            }
                            else
                            {
                                //File must not exist as no file exists. Add with new id response;
                                _boxApi.Populate(toUpload, responseJ);
                            }
                        }
                        catch (Exception)
                        {
                            throw new Exception("Unable to parse file ID for uploaded file");
                        }

                        if (string.IsNullOrEmpty(id))
                        {
                            throw new Exception("Unable to find existing file ID for upload of " + uploadFilename);
                        }

                        if (!overwritten)
                        {
                            throw new Exception("Unable to overwrite file in box: " + uploadFilename);
                        }

                    }

                }
                else
                {
                    // Reached when no request executed or the last response was not valid JSON.
                    throw new Exception("Unable to post file '" + uploadFilename +  "': " + response);
                }

            }
            catch (Exception e)
            {
                // Logs and returns false, the same way as UploadNewFile.
                ApiExceptionHandling.LogExceptionAndSimpleVisible("Error Uploading file: " + toUpload.name, e, log);
                return false;
            }

            return true;
        }

        //Sends out delegated logging requests or does nothing if not present
        private void log(string msg, bool isProminent)
        {
            // The null-conditional call makes logging optional; with no delegate, messages are
            // dropped silently.
            _logFunc?.Invoke(msg, isProminent);

        }
    }
}
