/*
 * Turns RestSharp responses into either a success result or a typed exception; the Egnyte checks
 * also accept HttpResponseMessage responses. ExecuteRequest and CheckResponse classify a response.
 * Throttling goes through CheckForRateLimitsInResponse, which first runs the Egnyte daily-quota
 * check. It then maps throttling and retryable server statuses to RESTTooManyCallsException, with
 * RetryAfter taken from the response headers. Transport errors become RESTConnectivityException,
 * and other failures become RESTException or a false return with a message. Logging goes to the
 * static TaskLogger when one is set.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Telsavia.PluginAPI;
using RestSharp;
using System.Net.Http;

namespace Clarity.FileSync
{
    public class RestHelper
    {
        /// <summary>
        /// Shared by all callers; when it is null, all logging here is skipped.
        /// </summary>
        public static ITaskLogger TaskLogger;

        /// <summary>
        /// True for 429 and for the server statuses listed in FiveHundredRetryableError.
        /// </summary>
        internal static bool RetryableStatusCode(HttpStatusCode statusCode)
        {
            return statusCode == (HttpStatusCode)429 || FiveHundredRetryableError(statusCode);
        }

        internal static bool FiveHundredRetryableError(HttpStatusCode statusCode)
        {
            // Covers 500, 501, 502, 503 and 504.
            return statusCode == HttpStatusCode.GatewayTimeout || statusCode == HttpStatusCode.BadGateway || statusCode == HttpStatusCode.InternalServerError || statusCode == HttpStatusCode.ServiceUnavailable || statusCode == HttpStatusCode.NotImplemented;
        }

        /// <summary>
        /// Returns false for anything but 403. A 403 whose x-mashery-error-code header is
        /// ERR_403_DEVELOPER_OVER_RATE always throws RESTTooManyDailyCallsException. Otherwise the
        /// result is true only when that header exists and the body mentions qps.
        /// </summary>
        public static bool CheckMaxDailyUsageForEgnyte(RestResponse response)
        {
            if (response.StatusCode != HttpStatusCode.Forbidden)
            {
                return false;
            }
            try
            {
                //First try headers returned for rate limits - this is only returned when actual 403 is returned.
                var maxRestTokensExceedHeader = response.Headers.FirstOrDefault(x => x.Name.ToLower() == "x-mashery-error-code");
                if (maxRestTokensExceedHeader != null && maxRestTokensExceedHeader.Value.ToString() == "ERR_403_DEVELOPER_OVER_RATE")
                {
                    // If the quota or reset header is missing, FirstOrDefault gives null and
                    // reading Value throws. The bare catch below then throws the message without
                    // numbers instead. The detailed exception itself is rethrown unchanged by the
                    // first catch.
                    try
                    {
                        //Egnyte specific header to return max tokens
                        string maxTokens = response.Headers.FirstOrDefault(x => x.Name.ToLower() == "x-accesstoken-quota-allotted").Value.ToString();
                        //Egnyte specific header to return when tokens will be refreshed until
                        //Format: 
                        //  X-Quota-Reset : Thu, 27 Jun 2019 00:00:00 +0000
                        string dateTocheck = response.Headers.FirstOrDefault(x => x.Name.ToLower() == "x-quota-reset").Value.ToString();

                        throw new RESTTooManyDailyCallsException(response.StatusCode, $"Daily quota of {maxTokens} was exceeded for Egnyte token! Reset occurs on : {dateTocheck}");
                    }
                    catch (RESTTooManyDailyCallsException)
                    {
                        throw;
                    }
                    catch
                    {
                        throw new RESTTooManyDailyCallsException(response.StatusCode, $"Daily quota was exceeded for Egnyte token!");
                    }
                }
            }
            catch (RESTTooManyDailyCallsException)
            {
                // Rethrown so the bare catch below does not swallow the daily-quota exception. Any
                // other failure while reading headers is ignored, and the fallback check runs.
                throw;
            }
            catch { }
            //This is a catch all if headers are missing for any reason.
            return response.Headers.Any(x => x.Name.ToLower() == "x-mashery-error-code" && response.Content.ToLower().Contains("qps"));
        }

        /// <summary>
        /// Same rules as the RestResponse overload, for HttpClient responses. The fallback reads
        /// the body synchronously.
        /// </summary>
        public static bool CheckMaxDailyUsageForEgnyte(HttpResponseMessage response)
        {
            if (response.StatusCode != HttpStatusCode.Forbidden)
            {
                return false;
            }
            try
            {
                //First try headers returned for rate limits - this is only returned when actual 403 is returned.
                var maxRestTokensExceedHeader = response.Headers.FirstOrDefault(x => x.Key.ToLower() == "x-mashery-error-code").Value;
                if (maxRestTokensExceedHeader != null && maxRestTokensExceedHeader.FirstOrDefault() == "ERR_403_DEVELOPER_OVER_RATE")
                {
                    try
                    {
                        //Egnyte specific header to return max tokens
                        string maxTokens = response.Headers.FirstOrDefault(x => x.Key.ToLower() == "x-accesstoken-quota-allotted").Value.FirstOrDefault();
                        //Egnyte specific header to return when tokens will be refreshed until
                        //Format: 
                        //  X-Quota-Reset : Thu, 27 Jun 2019 00:00:00 +0000
                        string dateTocheck = response.Headers.FirstOrDefault(x => x.Key.ToLower() == "x-quota-reset").Value.FirstOrDefault();

                        throw new RESTTooManyDailyCallsException(response.StatusCode, $"Daily quota of {maxTokens} was exceeded for Egnyte token! Reset occurs on : {dateTocheck}");
                    }
                    catch (RESTTooManyDailyCallsException)
                    {
                        throw;
                    }
                    catch
                    {
                        throw new RESTTooManyDailyCallsException(response.StatusCode, $"Daily quota was exceeded for Egnyte token!");                        
                    }
                }
            }
            catch (RESTTooManyDailyCallsException)
            {
                throw;
            }
            catch { }
            //This is a catch all if headers are missing for any reason.
            return response.Headers.Any(x => x.Key.ToLower() == "x-mashery-error-code" && response.Content.ReadAsStringAsync().GetAwaiter().GetResult().ToLower().Contains("qps"));
        }

        /// <summary>
        /// Detects per-second throttling, as opposed to the daily quota. It is true for a 403 whose
        /// x-mashery-error-code is ERR_403_DEVELOPER_OVER_QPS. As a fallback, it is also true when
        /// any header name contains egnyte and the body mentions qps.
        /// </summary>
        public static bool RetryEgnyte(RestResponse response)
        {
            if (response.StatusCode != HttpStatusCode.Forbidden)
            {
                return false;
            }
            
            try
            {
                var maxTokensExceedHeader = response.Headers.FirstOrDefault(x => x.Name.ToLower() == "x-mashery-error-code");
                if (maxTokensExceedHeader != null && maxTokensExceedHeader.Value.ToString() == "ERR_403_DEVELOPER_OVER_QPS")
                {             
                    return true;
                }
            }
            catch { }
            return response.Headers.Any(x => x.Name.ToLower().Contains("egnyte") && response.Content.ToLower().Contains("qps"));
        }

        /// <summary>
        /// HttpResponseMessage form of the same check. A missing header again yields a null Value
        /// that the null check catches, and the body is read synchronously for the fallback.
        /// </summary>
        public static bool RetryEgnyte(HttpResponseMessage response)
        {
            if (response.StatusCode != HttpStatusCode.Forbidden)
            {
                return false;
            }

            try
            {
                var maxTokensExceedHeader = response.Headers.FirstOrDefault(x => x.Key.ToLower() == "x-mashery-error-code").Value;
                if (maxTokensExceedHeader != null && maxTokensExceedHeader.FirstOrDefault() == "ERR_403_DEVELOPER_OVER_QPS")
                {
                    return true;
                }
            }
            catch { }
            return response.Headers.Any(x => x.Key.ToLower().Contains("egnyte") && response.Content.ReadAsStringAsync().GetAwaiter().GetResult().ToLower().Contains("qps"));
        }
        /// <summary>
        /// Execute a REST request
        /// </summary>
        /// <param name="restClient"></param>
        /// <param name="restRequest"></param>
        /// <param name="returnHeaderValue"></param>
        /// <param name="responseContent"></param>
        /// <returns></returns>
        public static bool ExecuteRequest(RestClient restClient, RestRequest restRequest, string returnHeaderValue, out string responseContent)
        {
            // Every call overwrites the request's own timeout with
            // RestApiConsts.RA_REQUESTTIMEOUT.
            restRequest.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;

            RestResponse response = restClient.Execute(restRequest);

            if (response.StatusCode == HttpStatusCode.OK ||
                response.StatusCode == HttpStatusCode.Created ||
                response.StatusCode == HttpStatusCode.Accepted)
            {
                // With no header name, the result is the body. Otherwise it is the named header's
                // value, matched ignoring case, and a missing header gives false with an empty
                // string.
                if (string.IsNullOrEmpty(returnHeaderValue))
                {
                    responseContent = response.Content;
                    return true;
                }
                else
                {
                    //find the header and return the value
                    foreach (HeaderParameter header in response.Headers)
                    {
                        if (header.Name.Equals(returnHeaderValue, StringComparison.OrdinalIgnoreCase))
                        {
                            responseContent = header.Value.ToString();
                            return true;
                        }
                    }
                    responseContent = string.Empty;
                    return false;
                }
            }
            else if (response.StatusCode == (HttpStatusCode)429 || RetryEgnyte(response))
            {
                // 429 or Egnyte per-second throttling throws at once. Retry-After is used only
                // when it parses as whole seconds; a date form leaves RetryAfter as the exception
                // was constructed.
                var exception = new RESTTooManyCallsException(response.StatusCode, response.ErrorMessage + " " + TruncatedContent(response.Content));

                var retryAfterHead = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER");

                if (retryAfterHead != null)
                {
                    if (TaskLogger != null)
                    {
                        TaskLogger.Log("Retry-AFTER value found in headers: " + retryAfterHead.Value.ToString());
                    }
                    int retryAfterValue;
                    if (int.TryParse(retryAfterHead.Value.ToString(), out retryAfterValue))
                    {
                        exception.RetryAfter = retryAfterValue;
                    }
                }
                else
                {
                    if (TaskLogger != null)
                    {
                        TaskLogger.Log("Retry-AFTER value not found in headers, using default");
                    }
                }
                throw exception;
            }
            else if (response.StatusCode == HttpStatusCode.BadGateway ||
                        response.StatusCode == HttpStatusCode.GatewayTimeout ||
                        response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                // Rest Api Exceptions are handled with long time pauses, the connectivity exceptions are a 1 minute wait time and may be more appropriate for some HTTP calls/

                throw new RESTConnectivityException(string.Format("Unexpected Response: {0}: {1}: {2}: {3}",
                       response.StatusCode, response.StatusDescription, response.ErrorMessage, response.Content))
                { Code = response.StatusCode };
            }
            else if (response.ErrorException != null)
            {
                // Other statuses that carry an ErrorException become connectivity errors wrapping
                // it. A plain 500 reaches none of these branches and ends in the false return
                // below.
                throw new RESTConnectivityException(
                    "Unexpected connection issue: " + response.ErrorException.GetType().Name + ": " + response.ErrorException.Message,
                    response.ErrorException);
            }
            // Its result is ignored; it is called only for the RESTTooManyDailyCallsException it
            // may throw on an Egnyte 403.
            CheckMaxDailyUsageForEgnyte(response);
            // On false, responseContent holds a message with the resource, the status and up to
            // 1000 characters of body, rather than the body itself.
            responseContent = "Unable to execute the request: " + restRequest.Resource + " (" + response.StatusCode.ToString() + "): " +
                              response.ErrorMessage + " " + TruncatedContent(response.Content);
            return false;
        }



        /// <summary>
        /// Execute a REST request.  Returns the entire contents string
        /// </summary>
        /// <param name="restClient"></param>
        /// <param name="restRequest"></param>
        /// <param name="responseContent"></param>
        /// <returns></returns>
        public static bool ExecuteRequest(RestClient restClient, RestRequest restRequest, out string responseContent)
        {
            restRequest.Timeout = RestApiConsts.RA_REQUESTTIMEOUT;

            RestResponse response = restClient.Execute(restRequest);

            // Unlike the overload above, 409 Conflict counts as success and its body is returned,
            // and no header can be picked. A 409 is logged with its HTML stripped.
            if (response.StatusCode == HttpStatusCode.OK ||
                response.StatusCode == HttpStatusCode.Created ||
                response.StatusCode == HttpStatusCode.Accepted ||
                response.StatusCode == HttpStatusCode.Conflict) //Conflict happens with Egnyte sometimes - we don't have enough information at the moment to handle it specifically
            {
                if (response.StatusCode == HttpStatusCode.Conflict && TaskLogger != null)
                {
                    TaskLogger.Log(string.Format("Conflict found executing request: {0}. Details: {1}", response.ResponseUri, RemoveHTML(response.Content)), true);
                }
                responseContent = response.Content;
                return true;
            }
                       
            // Throttling and retryable 5xx statuses throw here, and a 500 becomes
            // RESTTooManyCallsException. Everything else returns false.
            CheckForRateLimitsInResponse(response);            
            
            // HTML is removed before truncating, so tags do not use up the 1000 characters.
            responseContent = "Unable to execute the request: " + restRequest.Resource + " (" + response.StatusCode.ToString() + "): " +
                  response.ErrorMessage + " " + TruncatedContent(RemoveHTML(response.Content));
            if (TaskLogger != null)
            {
                TaskLogger.Log(responseContent);
            }
            return false;
        }
                
        /// <summary>
        /// Checks run in this order: a transport or serialization error comes first, then
        /// throttling and retryable server statuses throw RESTTooManyCallsException. Only the
        /// remaining failures reach RESTException.
        /// </summary>
        public static void CheckResponse(RestResponse response, bool enableVerboseLogging = false)
        {
            if (response.IsSuccessful)
            {
                return;
            }
            if (response.ErrorException != null)
            {
                throw new RESTConnectivityException(
                    "An error was encountered connecting(or serializing) with " + response.Request.Resource + ": " + response.ErrorException.GetType().Name + ": " + response.ErrorException.Message,
                    response.ErrorException);
            }
            
            CheckForRateLimitsInResponse(response);

            // Verbose output logs the full, untruncated body before the exception is thrown.
            if (enableVerboseLogging)
            {
                if (TaskLogger != null)
                {
                    TaskLogger.Log(string.Format("Verbose Logging: {0}. Status: {1}", response.ResponseUri, response.StatusCode));
                    TaskLogger.Log("Response Content: " + response.Content);
                }
            }
            
            throw new RESTException(response.StatusCode, "A failed status code was returned: " + response.StatusCode.ToString() + "(" + response.StatusDescription + ") " +
                "on " + response.Request.Resource + " Content: " + TruncatedContent(response.Content));
        }

        /// <param name="response">RESTResponse from an API Call</param>
        public static void CheckResponse(RestResponse response)
        {
            // One-argument calls bind to this overload rather than the one above, since C# prefers
            // the candidate that needs no default argument. It behaves like that overload without
            // verbose logging.
            if (response.IsSuccessful)
            {
                return;
            }
            if (response.ErrorException != null)
            {
                throw new RESTConnectivityException(
                    "An error was encountered connecting(or serializing) with " + response.Request.Resource + ": " + response.ErrorException.GetType().Name + ": " + response.ErrorException.Message,
                    response.ErrorException);
            }

            CheckForRateLimitsInResponse(response);

            throw new RESTException(response.StatusCode, "A failed status code was returned: " + response.StatusCode.ToString() + "(" + response.StatusDescription + ") " +
            "on " + response.Request.Resource + " Content: " + TruncatedContent(response.Content));
        }

        /// <summary>
        /// Throws for throttling or a retryable server status and returns quietly otherwise. The
        /// exception always carries status 429 whatever the response's code was, so a 503 is
        /// reported as too many calls.
        /// </summary>
        internal static void CheckForRateLimitsInResponse(RestResponse response)
        {
            string truncContent = TruncatedContent(response.Content);
            // Every response is checked for the Egnyte daily quota first, so a 403 over-rate
            // throws RESTTooManyDailyCallsException before anything else.
            CheckMaxDailyUsageForEgnyte(response);
            if (RetryableStatusCode(response.StatusCode) || RetryEgnyte(response))
            {
                if (TaskLogger != null)
                {
                    TaskLogger.Log(string.Format("Checking for Rate Limiting: {0}. Status: {1}", response.ResponseUri, response.StatusCode));
                }
                var exception = new RESTTooManyCallsException((HttpStatusCode)429, "Too many calls to " + response.Request.Resource + " Content: " + RemoveHTML(truncContent));

                // Whichever of Retry-After or X-Rate-Limit-Reset comes first in header order is
                // used. Once one is found, RetryAfter starts at -1 and keeps it when no value
                // parses or the reset time has passed.
                var retryAfterHead = response.Headers.FirstOrDefault(h => h.Name.ToUpper() == "RETRY-AFTER" || h.Name.ToUpper() == "X-RATE-LIMIT-RESET");

                if (retryAfterHead != null)
                {
                    int retryAfterValue = -1;
                    exception.RetryAfter = retryAfterValue;
                    if (retryAfterHead.Value != null)
                    {

                        // Retry-After counts only when it parses as whole seconds.
                        if (retryAfterHead.Name.ToUpper() == "RETRY-AFTER" && int.TryParse(retryAfterHead.Value.ToString(), out retryAfterValue))
                        {
                            exception.RetryAfter = retryAfterValue;
                        }

                        //Procore sends back to epoch date - normalize to RetryAfter
                        if (retryAfterHead.Name.ToUpper() == "X-RATE-LIMIT-RESET")
                        {
                            long epoch = -1;
                            // X-Rate-Limit-Reset is read as seconds since 1970 UTC. A future reset
                            // becomes the seconds left plus one, so 90.4 seconds away gives
                            // (int)90.4 + 1 = 91.
                            if (long.TryParse(retryAfterHead.Value.ToString(), out epoch))
                            {
                                DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                var dateToRetry = epochStart.AddSeconds(epoch).ToLocalTime();

                                if (dateToRetry > DateTime.Now)
                                {
                                    if (TaskLogger != null)
                                    {
                                        TaskLogger.Log($"Rate limit has been reached. Next reset is {dateToRetry.ToShortDateString()} {dateToRetry.ToShortTimeString()}");
                                    }
                                    var diff = dateToRetry - DateTime.Now;
                                    exception.RetryAfter = (int)diff.TotalSeconds + 1;
                                }
                            }
                        }

                        if (TaskLogger != null)
                        {
                            TaskLogger.Log("RETRY-AFTER value found in headers: " + exception.RetryAfter.ToString());
                        }
                    }
                    else
                    {
                        if (TaskLogger != null)
                        {
                            TaskLogger.Log("RETRY-AFTER value was not found in headers, using default");
                        }
                    }
                }
                else
                {
                    if (TaskLogger != null)
                    {
                        TaskLogger.Log("RETRY-AFTER value header was not found, using default");
                    }
                }
                throw exception;
            }
        }

        /// <summary>
        /// Null or empty input gives an empty string; longer text keeps its first 1000 characters.
        /// </summary>
        internal static string TruncatedContent(string originalContent)
        {
            if (string.IsNullOrEmpty(originalContent))
            {
                return string.Empty;
            }

            string returnValue = originalContent;
            if (returnValue.Length > 1000)
            {
                returnValue = returnValue.Substring(0, 1000);
            }

            return returnValue;
        }

        internal static string RemoveHTML(string originalContent)
        {
            if (string.IsNullOrEmpty(originalContent))
            {
                return string.Empty;
            }

            // Removes each tag lazily, from < to the nearest >, so <p>Rate <b>limit</b></p>
            // becomes Rate limit. Because . stops at a line break, a tag split across lines stays.
            return Regex.Replace(originalContent, "<.*?>", string.Empty);
        }
    }
}
