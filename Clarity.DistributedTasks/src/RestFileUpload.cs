/*
 * Uploads a byte array to the central server's REST artifact endpoints, either as one POST or,
 * when the upload info reports that chunking is needed, as a session of sequential POSTs carrying
 * ContentRange headers. UploadFile blocks until the upload finishes, while UploadFileAsync starts
 * the chunked path and returns the session id at once. A chunked upload first needs a session id
 * from CreateSession, and every chunk then carries that id in its SessionId header. Both paths
 * report their outcome by raising OnCompletedUpload or OnFailedUpload with the session id (empty
 * for one-shot uploads), and both throw on any upload status other than 200, 202 or 204.
 */
using System.Net;
using System.Threading.Tasks;
using Clarity.DistributedTasks.TaskService;
using utilities;
using RestSharp;
using System.IO;
using System;
using System.Text.Json;
using System.Text;
using System.Reflection;
using log4net;
namespace Clarity.DistributedTasks;
public class RestFileUpload
{
    private static ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    private string _hostName;
    private bool _useSSL;
    /// <summary>
    /// Shared by every request from this instance and built once in the constructor against the
    /// CentralServerWebServices base path, so request endpoints are relative to it.
    /// </summary>
    private RestClient _restClient;
    /// <summary>
    /// Both events are raised with the session id as the sender argument and an empty EventArgs;
    /// for a one-shot upload the session id is an empty string.
    /// </summary>
    internal event FailedUploadHandler OnFailedUpload;
    internal event UploadCompleteHandler OnCompletedUpload;
    /// <summary>
    /// With throwOnAnyError false, transport failures come back on the response as ErrorException
    /// instead of being thrown, which is how the callers build their error messages from the
    /// response.
    /// </summary>
    internal RestClient GetRestClient(string baseUrl, bool throwOnAnyError, int timeout, int maxTimeout)
    {
        RestClientOptions restClientOptions = new RestClientOptions(baseUrl);
        restClientOptions.ThrowOnAnyError = throwOnAnyError;
        restClientOptions.MaxTimeout = maxTimeout;
        return new RestClient(restClientOptions);
    }
    public RestFileUpload(string hostName, bool useSSL)
    {
        _hostName = hostName;
        _useSSL = useSSL;
        _restClient = GetRestClient($"http{(_useSSL ? "s" : "")}://{_hostName}/CentralServerWebServices", false, 900000, 900000);
    }
    /// <summary>
    /// Blocks the caller with Wait until the upload ends; a failure surfaces as an
    /// AggregateException wrapping the exception thrown by the upload method.
    /// </summary>
    public void UploadFile(string serviceToken, FileUploadDestination uploadDestination, byte[] fileContents, string location)
    {
        // create a File Upload Info object
        FileUploadInfo fileUploadInfo = FileUploadInfo.CreateFromStream(Guid.NewGuid().ToString(), new MemoryStream(fileContents));

        if (fileUploadInfo.NeedsChunking)
        {
            // if the file is greater than the size limit to send in one chunk, we need to chunk the file
            // and create a session to manage the chunks
            _log.Info("Uploading file '" + location + "' with chunking. Size: " + PerformanceInfo.BytesToString(fileUploadInfo.Length));
            // The session must exist before any chunk is sent because every chunk carries its id;
            // CreateSession throws if the server refuses, so nothing is uploaded in that case.
            string sessionId = CreateSession(serviceToken);
            // Control characters are stripped from the location before it is Base64-encoded into
            // the EncodedLocation header.
            ExecutePostUpload("REST/Artifact/resumable", fileUploadInfo, sessionId, serviceToken, uploadDestination, RestCleanup.removeControlCharacters(location)).Wait();
        }
        else
        {
            // if the filesize is smaller than the size limit, we send as a single request
            _log.Info("Uploading file '" + location + "' without chunking. Size: " + PerformanceInfo.BytesToString(fileUploadInfo.Length));
            UploadFileInOneChunk("REST/Artifact/", fileUploadInfo, serviceToken, uploadDestination, RestCleanup.removeControlCharacters(location)).Wait();
        }
    }
    /// <summary>
    /// Sends the stream in slices of byteRange bytes, one awaited request at a time, so chunks
    /// reach the server in order. Trace with Length 25 and byteRange 10: requests carry ranges
    /// 0-9/25, 10-19/25 and 20-24/25, the last reading only the 5 remaining bytes, after which
    /// bytesLeft is -5 and the completed event fires. A non-success status on any chunk raises the
    /// failed event and throws, leaving later chunks unsent.
    /// </summary>
    public async Task<RestResponse> ExecutePostUpload(string endpoint, FileUploadInfo fileUploadInfo, string sessionId, string serviceToken, FileUploadDestination uploadDestination, string location)
    {
        // Lets callers route every upload here; files that need no chunking go through the
        // one-request path and the session id is not used.
        if (!fileUploadInfo.NeedsChunking)
        {
            return await UploadFileInOneChunk("REST/Artifact/", fileUploadInfo, serviceToken, uploadDestination, location);
        }
        bool hasChunksToSend = true;
        int byteRange = fileUploadInfo.byteRange;
        // -1 marks that no chunk has succeeded yet, so the first pass reads a full byteRange.
        long bytesLeft = -1;

        long startBytes = 0; // track the start bytes being sent
        // Exclusive end of the current range; the ContentRange header subtracts one to make it
        // inclusive.
        long endBytes = fileUploadInfo.byteRange; // track the end bytes being sent
        // Disposing the reader also disposes the upload's input stream, whether the loop returns
        // or throws.
        using (BinaryReader binaryReader = new BinaryReader(fileUploadInfo.InputStream))
        {
            int iter = 0;
            while (hasChunksToSend)
            {
                // Shrinks the read for the last partial chunk so the Content-Length parameter
                // matches the bytes actually sent.
                if (bytesLeft < byteRange && bytesLeft > 0)
                {
                    byteRange = (int)bytesLeft;
                }
                byte[] fileData = binaryReader.ReadBytes(byteRange);
                iter++;
                RestRequest request = new RestRequest(endpoint, Method.Post);
                request.AddHeader("Token", serviceToken);
                request.AddHeader("Content-Type", "application/stream");
                request.AddHeader("EncodedLocation", Convert.ToBase64String(Encoding.UTF8.GetBytes(location)));
                request.AddHeader("FileUploadDestination", uploadDestination == FileUploadDestination.Artifacts ? "Artifacts" : "Backups");
                request.AddHeader("SessionId", sessionId);
                request.AddHeader("ContentRange", $"bytes {startBytes}-{endBytes - 1}/{fileUploadInfo.Length}");
                request.AddParameter(new BodyParameter("requestBody", fileData, "application/stream", DataFormat.Binary));
                // This is a workaround to get the RestClient to send the correct Content-Length: https://github.com/restsharp/RestSharp/issues/331#issuecomment-2146072987
                request.AddParameter("Content-Length", byteRange);
                RestResponse resp = await _restClient.ExecuteAsync(request);
                // check for good status codes
                if (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.Accepted || resp.StatusCode == HttpStatusCode.NoContent)
                {
                    // Computed from the iteration count rather than from bytes read, e.g. Length
                    // 25, byteRange 10 and iter 2 give 5; it goes negative after the final partial
                    // chunk.
                    bytesLeft = fileUploadInfo.Length - fileUploadInfo.byteRange * iter;
                    startBytes += fileData.Length;
                    // When less than a full range remains, the next range ends at the file length
                    // instead of running past it.
                    if (bytesLeft < fileUploadInfo.byteRange)
                    {
                        endBytes = fileUploadInfo.Length;
                    }
                    else
                    {
                        endBytes += fileUploadInfo.byteRange;
                    }
                    hasChunksToSend = bytesLeft > 0;
                    if (!hasChunksToSend)
                    {
                        // The completed event fires before the response is returned, carrying the
                        // session id the server issued.
                        FireCompletedEvent(sessionId);
                        // the file upload is finished
                        return new RestResponse()
                        {
                            StatusCode = resp.StatusCode,
                            Content = resp.Content
                        };
                    }


                }
                else
                {
                    // The endpoint failed to respond, so we need to abort the transfer
                    // this throws an exception to the calling task.
                    string exceptionMessage = "(" + resp.StatusCode.ToString() + ") " + resp.Content;
                    if (resp.ErrorException != null)
                        exceptionMessage += ": " + resp.ErrorException.ToString();
                    FireFailedEvent(sessionId);
                    throw new Exception(exceptionMessage);
                }
            }
        }

        throw new Exception("Error uploading file to the endpoint: " + endpoint);
    }
    // upload the file in one go, not chunked into multiple smaller requests
    private async Task<RestResponse> UploadFileInOneChunk(string endpoint, FileUploadInfo fileUploadInfo, string serviceToken, FileUploadDestination uploadDestination, string location)
    {
        // Sends the whole file in one POST without SessionId or ContentRange headers; the other
        // headers match the chunked path, so the server gets the same token, location and
        // destination.
        RestRequest request = new RestRequest(endpoint, Method.Post);
        request.AddHeader("Token", serviceToken);
        request.AddHeader("Content-Type", "application/stream");
        request.AddHeader("EncodedLocation", Convert.ToBase64String(Encoding.UTF8.GetBytes(location)));
        request.AddHeader("FileUploadDestination", uploadDestination == FileUploadDestination.Artifacts ? "Artifacts" : "Backups");
        using (BinaryReader binaryReader = new BinaryReader(fileUploadInfo.InputStream))
        {
            byte[] fileData = binaryReader.ReadBytes((int)fileUploadInfo.Length);
            request.AddParameter(new BodyParameter("requestBody", fileData, "application/stream", DataFormat.Binary));
            // This is a workaround to get the RestClient to send the correct Content-Length: https://github.com/restsharp/RestSharp/issues/331#issuecomment-2146072987
            request.AddParameter("Content-Length", fileUploadInfo.Length);
            
            RestResponse resp = await _restClient.ExecuteAsync(request);

            // check for good status codes
            if (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.Accepted || resp.StatusCode == HttpStatusCode.NoContent)
            {
                FireCompletedEvent("");
                return new RestResponse()
                {
                    StatusCode = resp.StatusCode,
                    Content = resp.Content
                };
            }
            else
            {
                // The endpoint failed to respond, so we need to abort the transfer
                // this throws an exception to the calling task.
                string exceptionMessage = "(" + resp.StatusCode.ToString() + ") " + resp.Content;
                FireFailedEvent("");
                if (resp.ErrorException != null)
                    exceptionMessage += ": " + resp.ErrorException.ToString();
                throw new Exception(exceptionMessage);
            }
        }
    }

    /// <summary>
    /// The null check skips raising when there are no subscribers, where invoking the event would
    /// throw NullReferenceException.
    /// </summary>
    private void FireCompletedEvent(string sessionId)
    {
        if (OnCompletedUpload != null)
        {
            OnCompletedUpload(sessionId, new EventArgs());
        }
    }

    private void FireFailedEvent(string sessionId)
    {
        if (OnFailedUpload != null)
        {
            OnFailedUpload(sessionId, new EventArgs());
        }
    }

    /// <summary>
    /// Creates the session synchronously, then starts ExecutePostUpload without awaiting or storing
    /// its task, so this returns the session id while the upload continues; callers learn the
    /// outcome through OnCompletedUpload and OnFailedUpload keyed by that id.
    /// </summary>
    public string UploadFileAsync(string serviceToken, FileUploadDestination uploadDestination, byte[] fileContents, string location)
    {
        // create a File Upload Info object
        FileUploadInfo fileUploadInfo = FileUploadInfo.CreateFromStream(Guid.NewGuid().ToString(), new MemoryStream(fileContents));

        String sessionId = CreateSession(serviceToken);
        // perform the operation asynchronously so the calling thread releases access
        this.ExecutePostUpload("REST/Artifact/resumable", fileUploadInfo, sessionId, serviceToken, uploadDestination, RestCleanup.removeControlCharacters(location));
        return sessionId;
    }

    /// <summary>
    /// Uses the blocking Execute call. A 200 or 202 reply must carry JSON with a SessionId
    /// property, matched case-sensitively by the default JsonSerializer options, e.g.
    /// {"SessionId":"abc"} yields abc. Any other status throws with the status, body and transport
    /// error if there is one.
    /// </summary>
    private string CreateSession(string serviceToken)
    {
        RestRequest request = new RestRequest("REST/Artifact/start", Method.Post);
        request.AddHeader("Token", serviceToken);
        RestResponse resp = _restClient.Execute(request);
        if (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.Accepted)
        {
            SessionModel sessionModel = JsonSerializer.Deserialize<SessionModel>(resp.Content);
            return sessionModel.SessionId;
        }
        string exceptionMessage = "(" + resp.StatusCode.ToString() + ") " + resp.Content;
        if (resp.ErrorException != null)
            exceptionMessage += ": " + resp.ErrorException.ToString();
        throw new Exception(exceptionMessage);
    }

    /// <summary>
    /// Shape of the start-session response; only SessionId is read.
    /// </summary>
    private class SessionModel
    {
        public string SessionId { set; get; }
    }
}
