/*
 * Produces masked JSON summaries of RestSharp requests and responses, checks response status
 * codes, and downloads files over HTTP. RestClientBase's check methods return quietly when the
 * status is one of the accepted codes. Otherwise they build an error message, log a masked summary
 * of the request and response through the subclass's log method, and throw. logResponse builds the
 * request URI with _restClient, so the subclass must set that field before a check can fail.
 * RestFileDownload saves a URL to a file, either with a single GET or, for large sizes, with
 * consecutive ranged GETs written to one stream.
 */
using log4net;
using RestSharp;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Clarity.DistributedTasks.ClarityCloud.Models;

namespace Clarity.DistributedTasks
{
    internal static class RestCleanup
    {
        /// <summary>Remove invalid control characters that break reading the resulting JSON, like in CommErrors</summary>
        internal static string removeControlCharacters(string input)
        {
            // Strips every ASCII control character (0x00–0x1F and DEL), including tab, CR and LF.
            return Regex.Replace(input, @"[\x00-\x1F\x7F]", string.Empty);
        }

        /// <summary>
        /// Each parameter value goes through maskParameter, so the logged JSON never carries the
        /// raw value of a parameter that matches the masking rules.
        /// </summary>
        internal static string cleanupReq(RestRequest req, Uri Uri, bool verbose = false)
        {
            var requestData = new
            {
                resource = req.Resource,
                parameters = req.Parameters.Select(parameter => new
                {
                    name = parameter.Name,
                    masked_value = maskParameter(parameter.Name, parameter.Value),
                    type = parameter.Type.ToString()
                }),
                attempts = req.Attempts,
                method = req.Method.ToString(),
                uri = Uri
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
        }
        internal static string cleanupResponse(RestResponse response, bool verbose = false)
		{
            var responseData = new
			{
                statusCode = response.StatusCode,
                content = cleanupContent(response.Content),
                headers = response.Headers,
                responseUri = response.ResponseUri,
                errorMessage = response.ErrorMessage,
			};

            return Newtonsoft.Json.JsonConvert.SerializeObject(responseData);
		}

        /// <summary>
        /// A string value is masked when its name is "token" or when either its name or the value
        /// itself passes isPrivate. name must be non-null when the value is a string. Any other
        /// value is JSON-serialized, so the string "abc" comes out as "\"abc\"" and null comes out
        /// as "null".
        /// </summary>
        internal static string maskParameter(string name, object value)
        {
            if (value is string)
            {
                var v = value as string;
                if (name.ToLower() == "token")
                    return "MASKED_Internal_Token";

                if (isPrivate(name) || isPrivate(v))
                    return $"MASKED_{name}_#######";
            }
            else if (value is HostCloudConfigKeys)
                return "MASKED_Clarity.DistributedTasks.ClarityCloud.Models.HostCloudConfigKeys";

            return Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }

        internal static bool isPrivate(string name)
        {
            // The names apikey, secret and authorization must match exactly, ignoring case, while
            // anything starting with "bearer" matches. That prefix rule is why maskParameter also
            // tests the value, so "Bearer xyz" is caught.
            return name.ToLower() == "apikey" || name.ToLower() == "secret" || name.ToLower() == "authorization" || name.ToLower().StartsWith("bearer");
        }

        internal static string cleanupContent(string content)
        {
            // null and empty content are returned unchanged.
            if (string.IsNullOrEmpty(content)) return content;
            // The whole body is replaced if the case-sensitive text "accessToken" appears anywhere
            // in it.
            if (content.Contains("accessToken")) return $"MASKED_Access_Token_#######";

            return content;
        }
    }
    public abstract class RestClientBase
    {
        /// <summary>
        /// 1,800,000 ms is 30 minutes. Callers read it through RequestTimeout.
        /// </summary>
        private static readonly int _requestTimeout = 1800000; // Long on purpose: some cloud functions can take a while
        protected RestSharp.RestClient _restClient = null;
        protected abstract RestSharp.RestClient getRESTClient();
        public static int RequestTimeout => _requestTimeout;
        public static RestSharp.Method MethodGET => RestSharp.Method.Get;

        protected abstract void log(string msg);
        protected abstract void log(string msg, Exception ex);

        public RestClientBase()
        {
		}

		/// <summary>
		/// An empty acceptable list makes every response throw. The inner exception is RestSharp's
		/// ErrorException, which may be null.
		/// </summary>
		protected void checkResponse(string reqName, RestRequest request, RestResponse response, params HttpStatusCode[] acceptable)
		{
			if (acceptable.Contains(response.StatusCode))
				return;  // Good

			string errMsg = $"{reqName} Error: {response.StatusDescription}: to {response.ResponseUri?.ToString()}: {RestCleanup.cleanupContent(response.Content)}{Environment.NewLine}";
			if (response.ErrorException != null)
				errMsg += $" Exception: {response.ErrorException.GetType().Name}: {response.ErrorException.Message}";
			if (!string.IsNullOrEmpty(response.ErrorMessage))
				errMsg += $" Message: {response.ErrorMessage}";

            logResponse(errMsg, request, response);
            // A status of 0 means no HTTP status was received, so the failure is reported as a
            // TimeoutException rather than an ApplicationException.
            if (response.StatusCode == 0) 
			{
				throw new TimeoutException(errMsg + " Timeout/Connectivity", response.ErrorException);
			}
			throw new ApplicationException(errMsg, response.ErrorException);
		}

        /// <summary>
        /// Works like checkResponse, except that a 403 throws a fixed message about the API key and
        /// secret. The full details are logged first.
        /// </summary>
        protected void checkAuthorizationResponse(string reqName, RestRequest request, RestResponse response, params HttpStatusCode[] acceptable)
        {
            if (acceptable.Contains(response.StatusCode))
                return;  // Good

            string errMsg = $"{reqName} Error: {response.StatusDescription}: to {response.ResponseUri?.ToString()}: {RestCleanup.cleanupContent(response.Content)}{Environment.NewLine}";
            if (response.ErrorException != null)
                errMsg += $" Exception: {response.ErrorException.GetType().Name}: {response.ErrorException.Message}";
            if (!string.IsNullOrEmpty(response.ErrorMessage))
                errMsg += $" Message: {response.ErrorMessage}";

            logResponse(errMsg, request, response);
            if (response.StatusCode == 0)
            {
                throw new TimeoutException(errMsg + " Timeout/Connectivity", response.ErrorException);
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new ApplicationException($"Authorization failed: Please verify your inputted API Key and Secret for the Clarity Cloud tenant", response.ErrorException);
            }
            throw new ApplicationException(errMsg, response.ErrorException);
        }

        protected void logResponse(string msg, RestRequest req, RestResponse response)
        {
            var msgBuilder = new StringBuilder();
            msgBuilder.AppendLine($"REST ERROR ON: {req.Method.ToString()}: {req.Resource}");
            msgBuilder.AppendLine($"ERROR: {msg}");
            msgBuilder.AppendLine("---------RequestData-------");
            // BuildUri merges the client base address with the request, so the logged URI shows
            // where the call actually went.
            msgBuilder.AppendLine(RestCleanup.cleanupReq(req, _restClient.BuildUri(req)));
            msgBuilder.AppendLine("---------ResponseData--------");
            msgBuilder.AppendLine(RestCleanup.cleanupResponse(response));

            log(msgBuilder.ToString());
        }
    }

    public class RestFileDownload
    {
        private RestSharp.RestClient _client;
        /// <summary>
        /// The logger is named after the declaring type, found through reflection.
        /// </summary>
        private static log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int _chunkDownloadSize = 10 * 1024 * 1024; // 10 MB
        /// <summary>
        /// 10 × 10 MB is 104,857,600 bytes.
        /// </summary>
        private const long _chunkAtSize = _chunkDownloadSize * 10; // Chunk at 100MB or bigger...

        public RestFileDownload() 
        {
            _client = new RestClient();
        }
        /// <summary>
        /// size is supplied by the caller and is the only input that chooses the path. At
        /// 104,857,600 bytes or more the download is chunked.
        /// </summary>
        public async Task<bool> FileDownload(string url, long size, string fileDestinationPath)
        {
            if (size >= _chunkAtSize)
            {
                _log.Info("Chunking download of " + fileDestinationPath);
                return await Chunked(url, size, fileDestinationPath);
            }
            _log.Info("All in one download of " + fileDestinationPath);
            return await Single(url, fileDestinationPath);
        }

        /// <summary>
        /// The file is written only on success with a body, but the method returns IsSuccessful, so
        /// a successful response with no RawBytes yields true without writing a file.
        /// </summary>
        private async Task<bool> Single(string url, string fileDestinationPath)
        {
            var request = new RestRequest(url, Method.Get);
            var response = await _client.ExecuteAsync(request);

            if (response.IsSuccessful && response.RawBytes != null)
                File.WriteAllBytes(fileDestinationPath, response.RawBytes);

            return response.IsSuccessful;
        }

        // Requires the file size to split the download into chunks
        private async Task<bool> Chunked(string url, long size, string fileDestinationPath)
        {
            try
            {
                // FileMode.Create truncates any existing file. A failure partway through leaves
                // the chunks written so far.
                using (var fileStream = new FileStream(fileDestinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    long offset = 0;
                    while (offset < size)
                    {
                        // end is inclusive. For size 26,214,400 the loop requests 0–10,485,759,
                        // then 10,485,760–20,971,519, then 20,971,520–26,214,399.
                        long end = Math.Min(offset + (_chunkDownloadSize - 1), size - 1);
                        var buffer = await DownloadChunkAsync(url, offset, end);
                        // Any failed chunk stops the whole download and reports false.
                        if (buffer == null)
                        {
                            _log.Warn($"Failed to download chunk {offset}-{end}");
                            return false;
                        }

                        await fileStream.WriteAsync(buffer, 0, buffer.Length);
                        // offset advances by the fixed chunk size, not by buffer.Length.
                        offset += _chunkDownloadSize;
                    }
                }
                return true;
            }
            catch(Exception ex)
            {
                _log.Error("Exception during chunked download of " + fileDestinationPath, ex);
                return false;
            }
        }

        private async Task<byte[]> DownloadChunkAsync(string url, long from, long to)
        {
            var request = new RestRequest(url, Method.Get);
            // HTTP byte ranges include both ends, matching the inclusive end computed in Chunked.
            request.AddHeader("Range", $"bytes={from}-{to}");
            var response = await _client.ExecuteAsync(request);

            if (response.IsSuccessful && response.RawBytes != null)
                return response.RawBytes;

            // null is the failure signal that Chunked checks for.
            return null;
        }
    }
}
