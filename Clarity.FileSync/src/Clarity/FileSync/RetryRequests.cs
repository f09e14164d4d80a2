using Clarity.FileSync.Engine.Providers;
using Clarity.FileSync.Engine.Providers.Exceptions;
using Telsavia.PluginAPI;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using Clarity.SkyScraperApiProxy;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace Clarity.FileSync
{
    public class RetryRequests
    {
        internal static string SplitUrlEncode(string folder)
        {
            // SplitUrlEncode - Needs to encode the "/" separators but not encode the "+" instead of "%20".  We use the + to reserve as an escape character.
            string[] folderSaplit = folder.Split('/');
            for (int i = 0; i < folderSaplit.Length; i++)
            {
                folderSaplit[i] = HttpUtility.UrlEncode(folderSaplit[i]).Replace("+", "%20");
            }
            return string.Join("/", folderSaplit).TrimStart('/');
        }

        /// <summary>
        /// Runs the request; when it throws one of the given exception types (any exception when none are given)
        /// it waits and runs it again, at most the given number of retries, and then lets the exception through.
        /// </summary>
        internal static void RetryOnException(Action<string, bool> log, int retries, TimeSpan wait, Action request, IList<Type> retryOn = null)
        {
            retry(log, retries, attempt => wait, request, retryOn);
        }

        /// <summary>
        /// As RetryOnException, with the waits and the number of retries of the backoff.
        /// </summary>
        internal static void RetryOnExceptionExpBackoff(Action<string, bool> log, ExponentialBackoff backoff, Action request, IList<Type> retryOn = null)
        {
            retry(log, backoff.MaxRetries, backoff.GetDelay, request, retryOn);
        }

        private static void retry(Action<string, bool> log, int retries, Func<int, TimeSpan> delay, Action request, IList<Type> retryOn)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    request();
                    return;
                }
                catch (Exception ex) when (attempt < retries && (retryOn == null || retryOn.Any(t => t.IsInstanceOfType(ex))))
                {
                    var wait = delay(attempt);
                    log?.Invoke($"Request failed ({ex.GetType().Name}: {ex.Message}); retrying in {wait.TotalSeconds:f0} s ({attempt + 1}/{retries}).", false);
                    Thread.Sleep(wait);
                }
            }
        }
    }
}
