using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// Base of the clients that call the central server through HttpClient.
    /// </summary>
    public abstract class HttpClientBase
    {
        protected const int MaxRetries = 3;
        protected static int RetryDelayMs = 1000;

        protected abstract void log(string msg);

        /// <summary>
        /// Runs action until it succeeds, up to MaxRetries times, waiting twice as long before each
        /// new try. A refused request (ApplicationException from checkResponse) is not retried.
        /// </summary>
        protected async Task<T> RetryWithExponentialBackoffAsync<T>(Func<Task<T>> action)
        {
            var delay = RetryDelayMs;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < MaxRetries && (ex is HttpRequestException || ex is TimeoutException || ex is TaskCanceledException))
                {
                    log($"Attempt {attempt}/{MaxRetries} failed: {ex.GetType().Name}: {ex.Message}. Retrying in {delay} ms.");
                    await System.Threading.Tasks.Task.Delay(delay).ConfigureAwait(false);
                    delay *= 2;
                }
            }
        }

        protected void checkResponse(string reqName, HttpRequestMessage request, HttpResponseMessage response, params HttpStatusCode[] acceptable)
        {
            if (acceptable.Contains(response.StatusCode))
                return;

            var content = response.Content?.ReadAsStringAsync().Result;
            var errMsg = $"{reqName} Error: {(int)response.StatusCode} {response.ReasonPhrase}: to {request.Method} {request.RequestUri}: {RestCleanup.cleanupContent(content)}";
            log(errMsg);
            throw new ApplicationException(errMsg);
        }
    }
}
