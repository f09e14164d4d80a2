/*
 * Creates tasks from a task schedule and reads task statuses through a REST service, sending
 * Token, UserName and MachineName headers on every request. A static factory looks up the stored
 * host configuration, signs in through a security manager, and builds an instance that holds the
 * resulting token and user; with no configuration it builds one without credentials. The
 * synchronous public methods run their async workers through RetryWithExponentialBackoffAsync and
 * block on the result. They log any failure and return null rather than throwing. Log messages go
 * to the class logger and to the callback given to the factory.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Newtonsoft.Json;

namespace Clarity.DistributedTasks
{
	public class TaskApi : HttpClientBase, ITaskApi
	{
		private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!);
		/// <summary>
		/// One static HttpClient is shared by every instance and every request.
		/// </summary>
		protected static HttpClient _HttpClient = new HttpClient();
		private string _hostName;
		private bool _secure;
		private string _token;
		private string _user;
		/// <summary>
		/// Static, so each call to GetTaskCreateApi replaces the callback for all instances,
		/// including ones built earlier.
		/// </summary>
		private static Action<string> _logF;

		public TaskApi(string server, bool secure)
		{
			_hostName = server;
			_secure = secure;

		}
		public static ITaskApi GetTaskCreateApi(string serverName, TaskManagerConsts.TaskServerProcessingTypes serverType, Action<string> log)
		{
			TaskApi api = null;
			_logF =log;
			var hostConfig = HostConfig.GetHostConfig(serverName, m => _log.Info(m));
			if (hostConfig != null)
			{
				var securityManager = DistributedTasksFactory.GetSecurityManager(hostConfig.HostName, hostConfig.Secure, serverType, null);
				var fips = securityManager.SetupFIPSFromServerManifest(hostConfig.HostName, hostConfig.UserName, hostConfig.Secure);
				var token = securityManager.SignIn(hostConfig, fips);
				// An empty token means sign-in failed, so the factory throws instead of returning
				// a client.
				if (string.IsNullOrEmpty(token))
				{
					throw new SystemException($"The Stored HostConfig appears to have incorrect credentials for {hostConfig.HostName}");
				}

				api = new TaskApi(hostConfig.HostName, hostConfig.Secure);
				// Only the factory sets the token and user; the public constructor leaves both
				// unset.
				api._token = token;
				api._user = hostConfig.UserName;
				
			}
			else
			{
				// can't authenticate
				api = new TaskApi(serverName,false);
			}
			return api;
		}

		protected override void log(string msg)
		{
			_log?.Info(msg);
			_logF?.Invoke(msg);
		}

		public IList<int> CreateTask(string taskScheduleId, string target = "", Dictionary<string, string> taskParameterOverrides = null)
		{

			try
			{
				// Wait wraps faults from the task in an AggregateException, so the first catch
				// logs each flattened inner exception. The second catch logs any other exception
				// with the schedule id and target.
				var t = RetryWithExponentialBackoffAsync(() => CreateTaskAsync(taskScheduleId, target, taskParameterOverrides));
				t.Wait();
				return t.Result;
			}
			catch (AggregateException ex)
			{
				log($"Unexpected Aggregate exception: {ex.Message}");
				foreach (var e in ex.Flatten().InnerExceptions)
				{
					log($"Inner Exception: {e.GetType().Name}: {e.Message}");
				}
				return null;
			}
			catch (Exception ex)
			{
				log($"Exception while attempting to create the task: {taskScheduleId}" +
					 (!string.IsNullOrEmpty(target) ? ". Target = " + target + ". " : ". ") +
					 $"{ex.GetType().Name}: {ex.Message}");
				return null;
			}
		}

		internal async Task<IList<int>> CreateTaskAsync(string taskScheduleId, string target, Dictionary<string, string> taskParameterOverrides)
		{
			// Rejected before any request is built, so a missing schedule id never reaches the
			// server.
			if (string.IsNullOrEmpty(taskScheduleId))
			{
				throw new ApplicationException("Unable to create a task with an empty task schedule id. Did you get it from the task parameter?");
			}

			var createParams = new CreateTaskModel();
			// An empty target leaves SpecifiedModel at the model's default.
			if (!string.IsNullOrEmpty(target))
			{
				createParams.SpecifiedModel = target;
			}

			if (taskParameterOverrides != null)
			{
				createParams.TaskParameterOverrides = taskParameterOverrides;
			}
			// Validation runs before the request, so invalid overrides stop here without a network
			// call.
			createParams.ValidateParameters();

			var requestUrl = new Uri(OnPremRestClientBase.RestUrl(_hostName, _secure, $"/REST/Task/{taskScheduleId}/launchAndList"));
			log($"Calling Request '{requestUrl}' with user '{_user}'");
			var request = new HttpRequestMessage()
			{
				Method = HttpMethod.Post,
				RequestUri = requestUrl,
				Content = new StringContent(JsonConvert.SerializeObject(createParams), Encoding.UTF8, "application/json")
			};
			request.Headers.Add("Token", _token);
			request.Headers.Add("UserName", _user);
			request.Headers.Add("MachineName", Environment.MachineName);

			using var response = await _HttpClient.SendAsync(request).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
			{
				log(@"Reading results from response");
				// The body is a JSON array of new task ids. For example, "[101,102]" yields a list
				// holding 101 and 102.
				return JsonConvert.DeserializeObject<List<int>>(await response.Content.ReadAsStringAsync());
				
			}
			// If checkResponse returns without throwing, the caller receives null.
			checkResponse( "CreateTask", request, response, HttpStatusCode.OK, HttpStatusCode.Created); // Throws exception if needed
			return null;

		}

		public IDictionary<int, Task> GetTaskStatuses(IList<int> taskIds)
		{

			try
			{
				// Any failure, including an AggregateException from Wait, is logged by message
				// only and turns into a null result.
				var t = RetryWithExponentialBackoffAsync(() => GetTaskStatusesAsync(taskIds));
				t.Wait();
				return t.Result;

			}
			catch (Exception ex)
			{
				log($"Exception in GetTaskStatuses: {ex.Message}");
				return null;
			}
		}

		public async Task<IDictionary<int, Task>> GetTaskStatusesAsync(IList<int> taskIds)
		{
			// Returns one entry per task the server reports. An empty id list returns an empty
			// dictionary with no request sent. A null list fails at Count.
			IDictionary<int, Task> statusReturned = new Dictionary<int, Task>();

			var count = taskIds.Count;
			if (count == 0) return statusReturned;

			// A single id is fetched with GET; two or more ids go in one POST to BatchGet.
			if (count == 1)
			{
				// Count is 1 here, so the loop body runs exactly once.
				foreach (int ti in taskIds)
				{
					var request = new HttpRequestMessage(HttpMethod.Get, OnPremRestClientBase.RestUrl(_hostName, _secure, $"/REST/Task/{ti}"));

					request.Headers.Add("Token", _token);
					request.Headers.Add("UserName", _user);
					request.Headers.Add("MachineName", Environment.MachineName);

					var response = await _HttpClient.SendAsync(request).ConfigureAwait(false);

					using (response)
					{
						if (response.IsSuccessStatusCode)
						{
							var rep = await response.Content.ReadAsStringAsync();
							var status = JsonConvert.DeserializeObject<Clarity.DistributedTasks.TaskService.WebTask>(rep);
							// Keyed by the id that was requested.
							statusReturned[ti] = Task.CreateOnPremiseTask(status);
						}
						else
						{
							checkResponse("CreateTask", request, response, HttpStatusCode.OK); // Throws exception if needed
						}
					}
				}
			}
			else
			{
				var request = new HttpRequestMessage()
				{
					Method = HttpMethod.Post,
					RequestUri = new Uri(OnPremRestClientBase.RestUrl(_hostName, _secure, $"/REST/Task/BatchGet")),
					Content = new StringContent(JsonConvert.SerializeObject(taskIds), Encoding.UTF8, "application/json")
				};

				request.Headers.Add("Token", _token);
				request.Headers.Add("UserName", _user);
				request.Headers.Add("MachineName", Environment.MachineName);

				var response = await _HttpClient.SendAsync(request).ConfigureAwait(false);

				using (response)
				{
					if (response.IsSuccessStatusCode)
					{
						var rep = await response.Content.ReadAsStringAsync();
						var status = JsonConvert.DeserializeObject<IList<Clarity.DistributedTasks.TaskService.WebTask>>(rep);
						foreach (var clarityWebTask in status)
						{
							// Keyed by the Id in each returned task, so ids the server leaves out
							// are absent, and a repeated Id keeps the last entry.
							statusReturned[clarityWebTask.Id] = Task.CreateOnPremiseTask(clarityWebTask);
						}
					}
					else
					{
						checkResponse("CreateTask", request, response, HttpStatusCode.OK); // Throws exception if needed
					}
				}
			}

			return statusReturned;
		}
	}
}
