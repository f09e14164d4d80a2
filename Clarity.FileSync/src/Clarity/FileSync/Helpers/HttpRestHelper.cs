/*
 * Sends an HTTP request up to three times and hands back the final response, or rethrows the last
 * error. The caller passes a factory rather than a message, so each attempt gets a fresh
 * HttpRequestMessage. A shared HttpClient created in the constructor carries the timeout.
 * Server-side and throttling statuses are retried with a doubling pause, client errors that cannot
 * succeed are returned at once, and thrown exceptions are logged and the request is tried again.
 */
using System;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Clarity.FileSync.Helpers
{
    public class HttpRestHelper
    {
        private HttpClient _httpClient;

        private int _requestTimeout;
        /// <summary>
        /// The default of 5,400,000 ms allows 90 minutes per request.
        /// </summary>
        public HttpRestHelper(int timeout = 5400000)
        {
            _requestTimeout = timeout;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMilliseconds(_requestTimeout)
            };
        }
        public async Task<HttpResponseMessage> ExecuteRequestWithRetries(string methodName, Func<HttpRequestMessage> GetRequest, Action<string, bool> log)
        {
            int maxRetries = 3;
            // This is the pause before the second attempt. It doubles after each retried status,
            // so the waits are 1000 ms, then 2000 ms, and no pause follows the third attempt.
            int delay = 1000;

            HttpResponseMessage response = null;
            Exception lastException = null;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        {
                            httpClient.Timeout = TimeSpan.FromMilliseconds(_requestTimeout);
                            // GetRequest is called on every attempt because an HttpRequestMessage
                            // cannot be sent a second time.
                            response = await _httpClient.SendAsync(GetRequest());

                            if (response.IsSuccessStatusCode)
                            {
                                return response;
                            }

                            // Request timeout, 500, 502, 503, 504 and 429 are retried. On the last
                            // attempt the loop stops, and the failing response is returned for the
                            // caller to inspect.
                            if (response.StatusCode == System.Net.HttpStatusCode.RequestTimeout ||
                                response.StatusCode == System.Net.HttpStatusCode.InternalServerError ||
                                response.StatusCode == System.Net.HttpStatusCode.BadGateway ||
                                response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                                response.StatusCode == System.Net.HttpStatusCode.GatewayTimeout ||
                                response.StatusCode == (System.Net.HttpStatusCode)429)
                            {
                                if (attempt >= maxRetries)
                                {
                                    break;
                                }
                                log(string.Format($"Request failed, retrying -- StatusCode: {response.StatusCode} Reason: {response.ReasonPhrase}"), true);
                                await Task.Delay(delay);
                                delay *= 2;
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                                    response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                                    response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                // 400, 401 and 403 are logged with their body and returned without
                                // further attempts.
                                log($"Response indicates do not retry -- ResponseCode:{response.StatusCode} Content:{await response.Content.ReadAsStringAsync()}", true);
                                return response;
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // Exceptions are recorded and logged, and the next attempt starts with no
                    // pause.
                    lastException = ex;
                    log(methodName + " HttpRequestException: " + ex.GetType().Name
                                         + " : " + ex.Message, false);

                    if (ex.InnerException != null)
                        log(" ==> InnerException: " + ex.InnerException.GetType().Name
                                            + " : " + ex.InnerException.Message, false);

                    log("StackTrace: " + ex.StackTrace, false);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    log(methodName + " Exception: " + ex.GetType().Name
                                         + " : " + ex.Message, false);

                    if (ex.InnerException != null)
                        log(" ==> InnerException: " + ex.InnerException.GetType().Name
                                            + " : " + ex.InnerException.Message, false);

                    log("StackTrace: " + ex.StackTrace, false);
                }
            }

            // The exception is rethrown only when no attempt produced a response, and
            // ExceptionDispatchInfo keeps its original stack trace. If an earlier attempt returned
            // a response and a later one threw, that earlier response is returned instead.
            if (response == null && lastException != null)
                ExceptionDispatchInfo.Capture(lastException).Throw();

            return response;
        }       
    }
}
