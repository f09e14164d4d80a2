/*
 * Wraps the data connector REST endpoints with RestSharp. One instance holds the OAuth token
 * source, a REST client and a log callback. Each call first runs checkToken, so the bearer header
 * comes from a token that is not within ten minutes of expiry. The calls share checkResponse,
 * which turns any unsuccessful response into a connectivity, too-many-calls or general REST
 * exception so callers can tell them apart. AccountId must be set first: it forms part of every
 * URL, and the request-creating methods reject an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Clarity.OAuth;
using Telsavia.PluginAPI;
using RestSharp;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Clarity.Integrations
{
    /// <summary>
    /// An API specifically used for BIM 360 Data Extraction
    /// </summary>
    public class BIM360DataExtractionAPI
    {
        /// <summary>
        /// Token source shared with the caller; checkToken refreshes through it with
        /// RefreshAuthToken.
        /// </summary>
        private ITokenDataAccess _auth;
        private RestSharp.RestClient _client;
        private Action<string> _logFunc;

        private string _accountId;
        public string AccountId
        {
            get { return _accountId; }
            set { _accountId = value; }
        }

        public BIM360DataExtractionAPI(ITokenDataAccess token, Action<string> logFunc)
        {
            _auth = token;
            _logFunc = logFunc;
            // The base URL comes from the BIM360ApiBaseUrl app setting when present, and otherwise
            // from the built-in default.
            _client = new RestSharp.RestClient(System.Configuration.ConfigurationManager.AppSettings["BIM360ApiBaseUrl"] ?? "https://developer.api.autodesk.com/");
        }

        public DataExtractionRequestData CreateOneTimeRequest(string requestDescription, List<string> svcGroups)
        {
            if (string.IsNullOrEmpty(_accountId))
            {
                throw new ApplicationException("Please initialize the BIM360 Account Id first!");
            }

            checkToken();
            // The request is active from now until one day ahead with a one-time schedule, so the
            // service produces a single extraction job.
            var requestBody = new DataExtractionOneTimeRequest
            {
                description = requestDescription,
                isActive = true,
                effectiveFrom = DateTime.UtcNow,
                effectiveTo = DateTime.UtcNow.AddDays(1),
                scheduleInterval = "ONE_TIME",
                serviceGroups = svcGroups
            };

            RestRequest request = new RestRequest($"/data-connector/v1/accounts/{_accountId}/requests", Method.Post);
            request.AddHeader("Authorization", "Bearer " + _auth.GetAuthToken().Token.AccessToken);
            request.AddHeader("Content-Type", "application/json");
            request.AddJsonBody(requestBody);
            var response = _client.Execute<DataExtractionRequestData>(request);
            // The permission error text is checked before checkResponse so that it becomes a
            // ClarityException naming the token's alias rather than a generic REST failure.
            if (response.Content != null && response.Content.Contains("The user doesn't have executive overview access"))
            {
                throw new ClarityException("The oAuth User (" + _auth.GetAuthToken().Token.Alias + ") does not have Executive Overview permission in BIM360", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.RetrieveParameterFailed, Telsavia.PluginAPI.Task.TargetErrorType.Transient);
            }
            checkResponse(response);

            return response.Data;
        }

        public DataExtractionRequestData CreateOneTimeRequest(string requestDescription, string projectId, List<string> svcGroups)
        {
            if (string.IsNullOrEmpty(_accountId))
            {
                throw new ApplicationException("Please initialize the BIM360 Account Id first!");
            }

            checkToken();
            // Same as the account-wide overload, except that the body type adds projectId to limit
            // the extraction to one project.
            var requestBody = new DataExtractionOneTimeRequestProject
            {
                description = requestDescription,
                isActive = true,
                effectiveFrom = DateTime.UtcNow,
                effectiveTo = DateTime.UtcNow.AddDays(1),
                scheduleInterval = "ONE_TIME",
                serviceGroups = svcGroups,
                projectId = projectId
            };

            RestRequest request = new RestRequest($"/data-connector/v1/accounts/{_accountId}/requests", Method.Post);
            request.AddHeader("Authorization", "Bearer " + _auth.GetAuthToken().Token.AccessToken);
            request.AddHeader("Content-Type", "application/json");
            request.AddJsonBody(requestBody);
            var response = _client.Execute<DataExtractionRequestData>(request);
            if (response.Content.Contains("The user doesn't have executive overview access"))
            {
                throw new ClarityException("The oAuth User (" + _auth.GetAuthToken().Token.Alias + ") does not have Executive Overview permission in BIM360", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.RetrieveParameterFailed, Telsavia.PluginAPI.Task.TargetErrorType.Transient);
            }
            checkResponse(response);

            return response.Data;
        }

        /// <summary>
        /// Cap on the number of page requests in GetRequestJobs that do not complete the list.
        /// </summary>
        private const int MAX_PAGES = 100;
        /// <summary>
        /// Retrieves the information about the specified request (primarily the Job Ids)
        /// </summary>
        public IList<DataExtractionJobData> GetRequestJobs(string requestId)
        {
            int offset = 0;
            int pageCount = 0;
            List<DataExtractionJobData> jobs = new List<DataExtractionJobData>();

            while (true)
            {
                checkToken();
                RestRequest request = new RestRequest(
                    $"/data-connector/v1/accounts/{_accountId}/requests/{requestId}/jobs", Method.Get);
                request.AddHeader("Authorization", "Bearer " + _auth.GetAuthToken().Token.AccessToken);
                request.AddQueryParameter("offset", offset.ToString());

                var response = _client.Execute<DataExtractionJobsResponse>(request);

                checkResponse(response);

                if (response.Data.results != null)
                {
                    jobs.AddRange(response.Data.results);
                }

                // Paging ends when the accumulated count reaches the reported total. With a total
                // of 250 and 100 results per page, offsets 0, 100 and 200 are requested, and the
                // third page brings the count to 250. A total of 0 returns an empty list after one
                // call.
                if (jobs.Count >= response.Data.pagination.totalResults)
                {
                    return jobs;
                }

                // paginate
                offset = jobs.Count;
                // If a page returns no results before the total is reached, offset stays the same
                // and the same page is requested again until this counter passes MAX_PAGES. The
                // exception comes after 101 requests that did not complete the list.
                pageCount++;
                if (pageCount > MAX_PAGES)
                {
                    throw new ApplicationException($"Called for DataExtraction Jobs more than {MAX_PAGES} times - worried we are in an infinite loop?");
                }

                _logFunc($"{jobs.Count} Data Extraction jobs retrieved. Retrieving the next batch...");
            }
        }

        public DataExtractionJobData GetJobInfo(string jobId)
        {
            checkToken();
            // The request object is built once and reused for each retry below.
            var request = new RestRequest($"/data-connector/v1/accounts/{_accountId}/jobs/{jobId}", Method.Get);
            request.AddHeader("Authorization", "Bearer " + _auth.GetAuthToken().Token.AccessToken);
            request.AddHeader("Content-Type", "application/json");

            RestSharp.RestResponse<DataExtractionJobData> response = null;

            // adding in a retry logic due to 429 issues that are rampant in this API
            for (int i = 0; i < 3; i++)
            {
                // Up to three attempts are made. Only a too-many-calls exception is retried, and
                // the third one is rethrown; any other exception from checkResponse propagates at
                // once.
                try
                {
                    response = _client.Execute<DataExtractionJobData>(request);

                    checkResponse(response);
                    break;
                }
                catch (RESTTooManyCallsException ex)
                {
                    if (i == 2)
                    {
                        throw;
                    }

                    if (_logFunc != null)
                    {
                        _logFunc("Received a 429. Will wait and retry...");
                    }

                    // The wait is three seconds plus the Retry-After value in seconds, so a
                    // Retry-After of 5 gives 8000 ms.
                    System.Threading.Thread.Sleep(3000 + ex.RetryAfter * 1000); // increase the wait time, just in case
                }
            }

            return response.Data;
        }

        public IList<DataExtractionJobFile> GetJobFiles(string jobId)
        {
            checkToken();
            var request = new RestRequest($"/data-connector/v1/accounts/{_accountId}/jobs/{jobId}/data-listing", Method.Get);
            request.AddHeader("Authorization", "Bearer " + _auth.GetAuthToken().Token.AccessToken);
            request.AddHeader("Content-Type", "application/json");

            // The data-listing response body is deserialized directly as a list of files.
            var response = _client.Execute<List<DataExtractionJobFile>>(request);

            checkResponse(response);

            return response.Data;
        }

        public DataExtractionJobFile GetJobFile(string jobId, string filename)
        {
            checkToken();
            // filename is placed into the URL path exactly as given.
            var request = new RestRequest($"/data-connector/v1/accounts/{_accountId}/jobs/{jobId}/data/{filename}", Method.Get);
            request.AddHeader("Authorization", "Bearer " + _auth.GetAuthToken().Token.AccessToken);
            request.AddHeader("Content-Type", "application/json");

            var response = _client.Execute<DataExtractionJobFile>(request);

            checkResponse(response);

            return response.Data;
        }

        /// <summary>
        /// Will download the specified file to the specified path
        /// </summary>
        public void DownloadUrlToFolder(string url, string fullPath)
        {
            // Downloads with WebClient rather than the REST client and adds no Authorization
            // header, so the URL must carry its own access. fullPath is the target file path, not
            // a folder.
            WebClient client = new WebClient();
            client.DownloadFile(url, fullPath);
        }

        private void checkResponse(RestSharp.RestResponse response)
        {
            if (response.IsSuccessful == true)
            {
                return;
            }

            if (response.ErrorException != null)
            {
                // this took some time to figure out. When calling one of the Autodesk APSs, the first error
                // we received was 429, which was textually updated as the code within the ErrorException
                // (which is a System.InvalidOperation.Exception with the message being "The remote server returned an error: (429). Too Many Requests.)
                // Therefore, we have to throw this particular Exception type to ensure the calling processes can discern
                // what went wrong and determine whether to retry or not.
                throw new RESTConnectivityException(response.ErrorException.GetType().Name + ": " + response.ErrorException.Message, response.ErrorException);
            }

            // Only a 429 without a transport exception reaches this branch and gets the exception
            // type that GetJobInfo retries on.
            if ((int)response.StatusCode == 429)
            {
                RESTTooManyCallsException exception = new RESTTooManyCallsException(response.StatusCode, "Too many calls to the Autodesk APS API. Please wait and try again!");
                // if they provide a "Retry-After" header, parse it.
                if (response.Headers.Any(h => string.Equals(h.Name, "Retry-After", StringComparison.OrdinalIgnoreCase)))
                {

                    int delay = -1;
                    // Retry-After is read as whole seconds. A value in HTTP-date form fails
                    // TryParse and leaves RetryAfter as the exception set it.
                    if (int.TryParse(response.Headers.First(h => string.Equals(h.Name, "Retry-After", StringComparison.OrdinalIgnoreCase)).Value.ToString(),
                            out delay))
                    {
                        exception.RetryAfter = delay;
                    }
                }
                throw exception;
            }

            // throw a new exception
            throw new RESTException(response.StatusCode, "Encountered an unsuccessful status (" + response.StatusCode.ToString() + "/" + response.StatusDescription + ") calling " + response.Request.Method.ToString() + ":" + response.Request.Resource)

            {
                Content = response.Content
            };
        }


        /// <summary>
        /// The token may have expired or is about to expire - verify we have a new one
        /// </summary>
        private void checkToken()
        {
            // When getting the token is not successful, no refresh is attempted here.
            var tokenResult = _auth.GetAuthToken();
            if (tokenResult.Success)
            {
                // ok, figure out if we still need to refresh a little bit
                TimeSpan timeUntilExpire = tokenResult.Token.ExpireDate - DateTime.UtcNow.AddMinutes(10);
                // The expiry is compared against now plus a ten-minute margin. A token expiring in
                // 15 minutes gives 5 and is kept, while one expiring in 8 minutes gives -2 and is
                // refreshed.
                if (timeUntilExpire.TotalMinutes > 0)
                {
                    // No worries - 
                    return;
                }

                // this should refresh the token within our singleton instance
                _auth.RefreshAuthToken(tokenResult.Token);
            }
        }
    }
}
