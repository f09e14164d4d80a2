/*
 * Sends an HTTP request up to three times through an HttpClient owned by the helper. It returns at
 * once on success or on 400, 401 and 403. Transient status codes are retried after a wait, and
 * exceptions are logged before the next try. The caller always gets a response object back rather
 * than an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Clarity.Integrations.Helpers
{
	public class HttpRestHelper
	{
		// HttpClient is intended to be instantiated once per application, rather than per-use. 
		// See https://learn.microsoft.com/en-us/dotnet/api/system.net.http.httpclient.

		HttpClient _httpClient;
		int _requestTimeout;

		/// <summary>
		/// The default of 1000*60*90 ms allows 90 minutes per request.
		/// </summary>
		public HttpRestHelper(int timeout = 1000 * 60 * 90 ) 
		{
			_requestTimeout = timeout;
			_httpClient = new() { Timeout = TimeSpan.FromMilliseconds(_requestTimeout) };
		}

		/// <summary>
		/// GetRequest is a factory because an HttpRequestMessage can be sent only once, so each
		/// attempt builds a fresh one.
		/// </summary>
		public async Task<HttpResponseMessage> ExecuteRequestWithRetries(string methodName, Func<HttpRequestMessage> GetRequest, Action<string, bool> log)
		{
			int MaxRetries = 3;
			int Delay = 1000; // 1 second
			// This placeholder 503 is what comes back if every attempt throws; each real response
			// replaces and disposes the one before it.
			HttpResponseMessage response = new(HttpStatusCode.ServiceUnavailable);

			for (int attempt = 1; attempt <= MaxRetries; attempt++)
			{
				try
				{
					HttpResponseMessage next = await _httpClient.SendAsync(GetRequest());
					response.Dispose();
					response = next;

					if (response.IsSuccessStatusCode) return response;
					else if (response.StatusCode == HttpStatusCode.RequestTimeout || 
							response.StatusCode == HttpStatusCode.InternalServerError || //--500
							response.StatusCode == HttpStatusCode.BadGateway || //--502
							response.StatusCode == HttpStatusCode.ServiceUnavailable || //--503
							response.StatusCode == HttpStatusCode.GatewayTimeout || //--504
							response.StatusCode == (HttpStatusCode)429)
					{
						// On the third attempt there is no wait; the loop ends and the failed
						// response is returned.
						if (attempt >= MaxRetries) continue;

						//--These errors are transient - do not mark the task as error
						//--Sleep and allow for retry loop

						int retryAfter = Delay;
						try
						{
							// A Retry-After header given in seconds becomes milliseconds; a
							// missing header or a date value throws here and the current Delay is
							// kept. Without the header the waits are 1 s, then 2 s.
							retryAfter = int.Parse(response.Headers.RetryAfter.ToString()) * 1000;
						}
						catch { }

						log($"Request failed, retrying -- StatusCode: {response.StatusCode} Reason: {response.ReasonPhrase}", true);

						await Task.Delay(retryAfter);
						Delay *= 2;
					}
					else if (response.StatusCode == HttpStatusCode.Forbidden ||
							response.StatusCode == HttpStatusCode.Unauthorized ||
							response.StatusCode == HttpStatusCode.BadRequest)
					{
						//--These errors will not succeed on a retry
						log($"Response indicates do not retry -- ResponseCode:{response.StatusCode} Content:{await response.Content.ReadAsStringAsync()}", true);
						return response;
					}
				}
				catch(HttpRequestException hex)
				{
					// Exceptions, and status codes outside both lists above, move straight to the
					// next attempt with no wait.
					log(methodName + " HttpRequestException: " + hex.GetType().Name + " : " + hex.Message, false);

					if (hex.InnerException != null)
					{
						log(" ==> InnerException: " + hex.InnerException.GetType().Name + " : " + hex.InnerException.Message, false);
					}

					log("StackTrace: " + hex.StackTrace, false);
				}
				catch (Exception ex)
				{
					log(methodName + " Exception: " + ex.GetType().Name + " : " + ex.Message, false);

					if (ex.InnerException != null)
					{
						log(" ==> InnerException: " + ex.InnerException.GetType().Name + " : " + ex.InnerException.Message, false);
					}

					log("StackTrace: " + ex.StackTrace, false);
				}
			}
			return response;
		}
	}
}
