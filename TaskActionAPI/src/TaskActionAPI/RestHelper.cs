/*
 * Wraps RestSharp calls for the task actions: each Get, Put, Post and Patch overload builds a
 * RestRequest from headers, query filters, parameters, files or a body and passes it to one of the
 * two ExecuteRequest methods. These map the response: a 200, 201 or 202 yields the body, one named
 * header or the deserialized object; rate limits throw RESTTooManyCallsException, gateway and
 * transport failures throw RESTConnectivityException, and a spent daily quota throws
 * RESTTooManyDailyCallsException, so callers can tell retryable failures apart. Other failures
 * return false with a message, or throw ApplicationException in the typed variant.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RestSharp;
using Clarity.FileSync.Engine.Providers.Exceptions;
using IRestResponse = RestSharp.RestResponse;
using RateLimitException = Clarity.FileSync.Engine.Providers.Exceptions.RESTTooManyCallsException;
using RetryableRESTException = Clarity.FileSync.Engine.Providers.Exceptions.RESTConnectivityException;

namespace TaskActionAPI
{
    internal class RestHelper
    {
        /// <summary>
        /// Milliseconds, as RestRequest.Timeout takes them: 1,800,000 ms is 30 minutes; the
        /// builders that accept a timeout argument fall back to it when none is given.
        /// </summary>
        public static readonly int RequestTimeout = 1800000;

        /// <summary>
        /// Only a 403 is examined; it throws RESTTooManyDailyCallsException when the error-code
        /// header reports the daily quota, and otherwise returns whether the body points at a
        /// per-second limit.
        /// </summary>
        public static bool CheckMaxDailyUsageForEgnyte(IRestResponse response)
        {
            if (response.StatusCode != HttpStatusCode.Forbidden)
            {
                return false;
            }

            // Any failure while reading headers, such as a header with a null Value, is swallowed
            // so the final check still runs; the catch below rethrows the quota exception so it is
            // not swallowed with them.
            try
            {
                Parameter header = response.Headers.FirstOrDefault((x => x.Name.ToLower() == "x-mashery-error-code"));
                if (header != null && header.Value.ToString() == "ERR_403_DEVELOPER_OVER_RATE")
                {
                    string allowedUsageValue;
                    string resetTime;
                    // When either quota header is absent FirstOrDefault yields null and .Value
                    // throws, so the catch raises the same exception without the figures.
                    try
                    {
                        allowedUsageValue = response.Headers.FirstOrDefault((x => x.Name.ToLower() == "x-accesstoken-quota-allotted")).Value.ToString();
                        resetTime = response.Headers.FirstOrDefault((x => x.Name.ToLower() == "x-quota-reset")).Value.ToString();
                    }
                    catch 
                    {
                        throw new RESTTooManyDailyCallsException(response.StatusCode, "Daily quota was exceeded for Egnyte token!");
                    }
                    // With an allotted quota of 1000 and reset header value R the message reads
                    // "Daily quota of 1000 was exceeded for Egnyte token! Reset occurs on : R".
                    throw new RESTTooManyDailyCallsException(response.StatusCode, "Daily quota of " + allowedUsageValue + " was exceeded for Egnyte token! Reset occurs on : " + resetTime);
                }
            }
            catch (RESTTooManyDailyCallsException)
            {
                throw;
            }
            catch
            {
            }

            // True when any header is named x-mashery-error-code and the lower-cased body contains
            // "qps".
            return response.Headers.Any((x => x.Name.ToLower() == "x-mashery-error-code" && response.Content.ToLower().Contains("qps")));
        }

        /// <summary>
        /// Decides whether a 403 is a per-second limit that ExecuteRequest turns into
        /// RESTTooManyCallsException: the error-code header equal to ERR_403_DEVELOPER_OVER_QPS, or
        /// else any header whose name contains "egnyte" with a body mentioning "qps".
        /// </summary>
        public static bool RetryEgnyte(IRestResponse response)
        {
            if (response.StatusCode != HttpStatusCode.Forbidden)
            {
                return false;
            }

            try
            {
                Parameter header = response.Headers.FirstOrDefault((x => x.Name.ToLower() == "x-mashery-error-code"));
                if (header != null && header.Value.ToString() == "ERR_403_DEVELOPER_OVER_QPS")
                {
                    return true;
                }
            }
            catch
            {
            }

            return response.Headers.Any((x => x.Name.ToLower().Contains("egnyte") && response.Content.ToLower().Contains("qps")));
        }

        /// <summary>
        /// The client is built from the URL's scheme and host and the request from its path alone,
        /// so a query string in url is not sent; query parameters go through the filters overload.
        /// </summary>
        public static bool GetWebRequest(string url, IDictionary<string, string> headers, out string responseContent, string returnHeaderValue = null)
        {
            Uri uri = new Uri(url);
            RestClient restClient = new RestClient(uri.Scheme + "://" + uri.Host);
            RestRequest restRequest = new RestRequest(uri.AbsolutePath, Method.Get);
            restRequest.Timeout = RequestTimeout;
            // headers must not be null; an empty dictionary sends no extra headers.
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }
            
            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        /// <summary>
        /// Each filter becomes a query parameter, added after the headers.
        /// </summary>
        public static bool GetWebRequest(string url, IDictionary<string, string> headers, IDictionary<string, string> filters, out string responseContent, string returnHeaderValue = null)
        {
            Uri uri = new Uri(url);
            RestClient restClient = new RestClient(uri.Scheme + "://" + uri.Host);
            RestRequest restRequest = new RestRequest(uri.AbsolutePath, Method.Get);
            restRequest.Timeout = RequestTimeout;
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }
            foreach (string key in filters.Keys)
            {
                restRequest.AddQueryParameter(key, filters[key]);
            }

            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        /// <summary>
        /// url is the request resource, resolved by RestSharp against restClient's base URL, so one
        /// client can serve many calls.
        /// </summary>
        public static bool GetWebRequest(RestClient restClient, string url, IDictionary<string, string> headers, out string responseContent, string returnHeaderValue = null)
        {
            RestRequest restRequest = new RestRequest(url, Method.Get);
            restRequest.Timeout = RequestTimeout;
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }

            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        /// <summary>
        /// Returns the deserialized body and throws on any failure instead of returning false (see
        /// ExecuteRequest&lt;T&gt;).
        /// </summary>
        public static T GetWebRequest<T>(RestClient restClient, string url, IDictionary<string, string> headers)
        {
            RestRequest restRequest = new RestRequest(url, Method.Get);
            restRequest.Timeout = RequestTimeout;
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }

            return ExecuteRequest<T>(restClient, restRequest);
        }

        /// <summary>
        /// A given timeout overrides RequestTimeout; each Parameter is added as it is, so its own
        /// type decides where RestSharp places it.
        /// </summary>
        public static bool PutWebRequest(RestClient restClient, string url, IDictionary<string, string> headers, out string responseContent, List<Parameter> parameters = null, string returnHeaderValue = null, int? timeout = null)
        {
            RestRequest restRequest = new RestRequest(url, Method.Put);
            if (timeout != null)
            {
                restRequest.Timeout = (int)timeout;
            }
            else
            {
                restRequest.Timeout = RequestTimeout;
            }
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }
            if (parameters != null)
            {
                foreach (Parameter parameter in parameters)
                {
                    restRequest.AddParameter(parameter);
                }
            }

            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        /// <summary>
        /// bodyContent, when not null, goes through AddJsonBody after the headers and parameters.
        /// </summary>
        public static bool PostWebRequest(RestClient restClient, string url, IDictionary<string, string> headers, out string responseContent, string bodyContent, List<Parameter> parameters = null, string returnHeaderValue = null, int? timeout = null)
        {
            RestRequest restRequest = new RestRequest(url, Method.Post);
            if (timeout != null)
            {
                restRequest.Timeout = (int)timeout;
            }
            else
            {
                restRequest.Timeout = RequestTimeout;
            }
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }
            if (parameters != null)
            {
                foreach (Parameter parameter in parameters)
                {
                    restRequest.AddParameter(parameter);
                }
            }
            if (bodyContent != null)
            {
                restRequest.AddJsonBody(bodyContent);
            }

            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        /// <summary>
        /// Each file is attached from its full path under its file name as the part name, before
        /// any parameters are added.
        /// </summary>
        public static bool PostWebRequest(RestClient restClient, string url, IDictionary<string, string> headers, out string responseContent, List<Parameter> parameters = null, List<FileInfo> files = null, string returnHeaderValue = null, int? timeout = null)
        {
            RestRequest restRequest = new RestRequest(url, Method.Post);
            if (timeout != null)
            {
                restRequest.Timeout = (int)timeout;
            }
            else
            {
                restRequest.Timeout = RequestTimeout;
            }
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }
            if (files != null)
            {
                foreach (FileInfo file in files)
                {
                    restRequest.AddFile(file.Name, file.FullName);
                }
            }
            if (parameters != null)
            {
                foreach (Parameter parameter in parameters)
                {
                    restRequest.AddParameter(parameter);
                }
            }

            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        /// <summary>
        /// No timeout argument here, so PATCH always uses RequestTimeout; bodyContent goes through
        /// AddBody rather than AddJsonBody.
        /// </summary>
        public static bool PatchWebRequest(RestClient restClient, string url, IDictionary<string, string> headers, out string responseContent, List<Parameter> parameters = null, string bodyContent = null, List<FileInfo> files = null, string returnHeaderValue = null)
        {
            RestRequest restRequest = new RestRequest(url, Method.Patch);
            restRequest.Timeout = RequestTimeout;
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }
            if (files != null)
            {
                foreach (FileInfo file in files)
                {
                    restRequest.AddFile(file.Name, file.FullName);
                }
            }
            if (parameters != null)
            {
                foreach (Parameter parameter in parameters)
                {
                    restRequest.AddParameter(parameter);
                }
            }
            if (bodyContent != null)
            {
                restRequest.AddBody(bodyContent);
            }

            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        public static bool GetWebRequest(RestClient restClient, string url, IDictionary<string, string> headers, Dictionary<string, string> filters, out string responseContent, string returnHeaderValue = null)
        {
            RestRequest restRequest = new RestRequest(url, Method.Get);
            foreach (string key in headers.Keys)
            {
                restRequest.AddHeader(key, headers[key]);
            }
            foreach (string key in filters.Keys)
            {
                restRequest.AddQueryParameter(key, filters[key]);
            }

            return ExecuteRequest(restClient, restRequest, returnHeaderValue, out responseContent);
        }

        /// <summary>
        /// Returns true with the body, or with the value of the header named returnHeaderValue
        /// (name compared without case); returns false with a message for a success lacking that
        /// header and for unmatched failures, and throws for rate limits, gateway errors, transport
        /// errors and a spent daily quota.
        /// </summary>
        public static bool ExecuteRequest(RestClient restClient, RestRequest restRequest, string returnHeaderValue, out string responseContent)
        {
            IRestResponse response = restClient.Execute(restRequest);
            // Only 200, 201 and 202 count as success; a 204, for example, falls through to the
            // failure checks below.
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created || response.StatusCode == HttpStatusCode.Accepted)
            {
                if (string.IsNullOrEmpty(returnHeaderValue))
                {
                    responseContent = response.Content;

                    return true;
                }
                // The first header whose name matches wins.
                foreach (Parameter param in response.Headers)
                {
                    if (param.Name.Equals(returnHeaderValue, StringComparison.OrdinalIgnoreCase))
                    {
                        responseContent = param.Value.ToString();

                        return true;
                    }
                }
                responseContent = string.Concat(new string[]
                {
                    "Unable to execute the request: ",
                    restRequest.Resource,
                    " (",
                    response.StatusCode.ToString(),
                    "): ",
                    response.ErrorMessage,
                    " ",
                    response.Content
                });
                return false;
            }
            // A 429, or a 403 that RetryEgnyte takes for a per-second limit, becomes
            // RESTTooManyCallsException.
            if (response.StatusCode == (HttpStatusCode)429 || RetryEgnyte(response))
            {
                RateLimitException exe = new RateLimitException(response.StatusCode, response.ErrorMessage + " " + response.Content);
                // Retry-After is used only in its seconds form: "30" sets RetryAfter to 30, while
                // an HTTP-date fails int.TryParse and leaves RetryAfter unset.
                Parameter retry = response.Headers.FirstOrDefault((h => h.Name.ToUpper() == "RETRY-AFTER"));
                int delaySeconds;
                if (retry != null && int.TryParse(retry.Value.ToString(), out delaySeconds))
                {
                    exe.RetryAfter = delaySeconds;
                }
                throw exe;
            }
            // 502, 503 and 504 throw RESTConnectivityException with the status in Code, the same
            // type as the transport failures below.
            if (response.StatusCode == HttpStatusCode.BadGateway || response.StatusCode == HttpStatusCode.GatewayTimeout || response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                throw new RetryableRESTException($"Unexpected Response: {response.StatusCode}: {response.StatusDescription}: {response.ErrorMessage}: {response.Content}") { Code = response.StatusCode };
            }
            // The status checks come first, so ErrorException is examined only for statuses not
            // handled above, such as a failed connection that produced no HTTP status.
            if (response.ErrorException != null)
            {
                throw new RetryableRESTException("Unexpected connection issue: " + response.ErrorException.GetType().Name + ": " + response.ErrorException.Message, response.ErrorException);
            }

            // May throw RESTTooManyDailyCallsException for a daily-quota 403; otherwise the
            // failure is reported through responseContent and false.
            CheckMaxDailyUsageForEgnyte(response);
            responseContent = string.Concat(new string[]
                {
                    "Unable to execute the request: ",
                    restRequest.Resource,
                    " (",
                    response.StatusCode.ToString(),
                    "): ",
                    response.ErrorMessage,
                    " ",
                    response.Content
                });

            return false;
        }

        /// <summary>
        /// Follows the same order of checks as the string variant, but returns responseT.Data on
        /// success and throws on every failure.
        /// </summary>
        public static T ExecuteRequest<T>(RestClient restClient, RestRequest restRequest)
        {
            RestResponse<T> responseT = restClient.Execute<T>(restRequest);
            if (responseT.StatusCode == HttpStatusCode.OK || responseT.StatusCode == HttpStatusCode.Created || responseT.StatusCode == HttpStatusCode.Accepted)
            {
                return responseT.Data;
            }
            if (responseT.StatusCode == (HttpStatusCode)429 || RetryEgnyte(responseT))
            {
                RateLimitException exe = new RateLimitException(responseT.StatusCode, responseT.ErrorMessage + " " + responseT.Content);
                Parameter retry = responseT.Headers.FirstOrDefault((h => h.Name.ToUpper() == "RETRY-AFTER"));
                int delaySeconds;
                if (retry != null && int.TryParse(retry.Value.ToString(), out delaySeconds))
                {
                    exe.RetryAfter = delaySeconds;
                }
                throw exe;
            }
            if (responseT.StatusCode == HttpStatusCode.BadGateway || responseT.StatusCode == HttpStatusCode.GatewayTimeout || responseT.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                throw new RetryableRESTException($"Unexpected Response: {responseT.StatusCode}: {responseT.StatusDescription}: {responseT.ErrorMessage}: {responseT.Content}") { Code = responseT.StatusCode };
            }
            if (responseT.ErrorException != null)
            {
                throw new RetryableRESTException("Unexpected connection issue: " + responseT.ErrorException.GetType().Name + ": " + responseT.ErrorException.Message, responseT.ErrorException);
            }

            CheckMaxDailyUsageForEgnyte(responseT);
            string resultContent = responseT.Content;
            // The body is cut to its first 1,000 characters, so a 5,000-character error page
            // contributes only characters 0 to 999 to the message.
            if (resultContent.Length > 1000)
            {
                resultContent = resultContent.Substring(0, 1000);
            }
            throw new ApplicationException("Unexpected error calling REST API: " + responseT.StatusCode.ToString() + ": " + resultContent);
        }
    }
}
