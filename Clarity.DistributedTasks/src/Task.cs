/*
 * Gives task plug-ins one view of a task, whether it came from the on-premise task service or from
 * the cloud, by forwarding most properties to the ITask held in _task. Factory methods wrap a
 * service WebTask or a CloudTask. GetInternalOnPremiseTask and GetInternalCloudHybridTask unwrap
 * it again, handing over the wrapper's OutputFiles, and return null when the task is of the other
 * kind. Parameters and LogEntries are taken from the task once at construction, and OutputFiles is
 * copied into a list of its own. TaskMinComparer, TaskParameter and TaskPostAction are smaller
 * wrappers over a task's parameters and its post actions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Clarity.DistributedTasks.Proxies;
using TaskEntity = Clarity.DistributedTasks.Proxies.OnPremWebTask;
using Clarity.DistributedTasks.ClarityCloud.Models;

namespace Clarity.DistributedTasks
{
	//
	// Wrapper on task object received from on-prem or cloud, to avoid exposure of internal objects
	//
	public class Task
	{
		private readonly ITask _task;
		public string TargetType { get { return _task.TargetType; } }
		/// <summary>
		/// Name of the class that this task corresponds to: e.g. RevitFileTask.
		/// </summary>
		public string TypeName { get { return _task.TypeName; } }
		public string Server { get { return _task.Server; } }
		public string Project { get { return _task.Project; } }
		public string ProjectExternalDatasource { get { return _task.ProjectExternalDatasource; } }
		public string ExternalProjectId { get { return _task.ExternalProjectId; } }
		public int Priority { get { return _task.Priority; } }
		public string ProjectSystem { get { return _task.ProjectSystem; } }
		public string Processor { get { return _task.Processor; } }
		public int Id { get { return _task.Id; } }
		public string ExternalId { get { return _task.ExternalId; } }
		public int RevitUserId { get { return _task.RevitUserId; } }
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public TaskManagerConsts.TaskScopeEnum Scope { get { return _task.Scope; } }
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public TaskManagerConsts.TaskStatusEnum Status { get { return _task.Status; } set { _task.Status = value; } }
		//
		// ErrorMessage can be set to tell plugin devs what went wrong, so they can learn what's not right and improve their plugins.
		//
		public string ErrorMessage { get { return _task.ErrorMessage; } set { _task.ErrorMessage = value; } }
		public bool CreateActivity { get { return _task.CreateActivity; } set { _task.CreateActivity = value; } }
		public string ActivityMessage { get { return _task.ActivityMessage; } set { _task.ActivityMessage = value; } }
		//
		// ActivityUrl can be set by plugin developers to link to something interesting for this activity.
		//
		public string ActivityUrl { get { return _task.ActivityUrl; } set { _task.ActivityUrl = value; } }
		//
		// ThumbnailUrl can link to a thumbnail for this task.
		//
		public string ThumbnailUrl { get { return _task.ThumbnailUrl; } set { _task.ThumbnailUrl = value; } }

		public string Target { get { return _task.Target; } }
		public string AbsoluteTarget { get { return _task.AbsoluteTarget; } }
		public DateTime DateCreate { get { return _task.DateCreate; } }
		public DateTime DateStarted { get { return _task.DateStarted; } set { _task.DateStarted = value; } }
		public DateTime DateCompleted { get { return _task.DateCompleted; } set { _task.DateCompleted = value; } }
		public int? ParentId { get { return _task.ParentId; } }
		// Determines whether this task has actions
		public bool HasActions { get { return _task.HasActions; } }
		public int? FileLoadTime { get { return _task.FileLoadTime; } set { _task.FileLoadTime = value; } }
		public int? TaskProcessId { get { return _task.TaskProcessId; } set { _task.TaskProcessId = value; } }
		public string LogFileName { get { return _task.LogFile; } set { _task.LogFile = value; } }
		public TaskService.TaskErrorType? ErrorType { get { return _task.ErrorType; } set { _task.ErrorType = value; } }

		/// <summary>
		/// Taken from the wrapped task at construction. It stays null for the instance from
		/// TestConstruction.
		/// </summary>
		public IList<TaskEventLogEntry> LogEntries { get; set; }
		public string UserSpecificResources { get { return _task.UserSpecificResources; } }
		public bool SpecificUserCredentials { get { return _task.SpecificUserCredentials; } }
		public string Username { get { return _task.Username; } }
		/// <summary>
		/// The ITask constructor overwrites this with the task's own parameters. The initializer's
		/// empty list remains only for the parameterless constructor.
		/// </summary>
		public IList<TaskParameter> Parameters { get; } = new List<TaskParameter>();


		public int? ErrorNumber { get { return _task.ErrorNumber; } set { _task.ErrorNumber = value; } }
		public int RetryCount { get { return _task.RetryCount; } }
		public List<int> ChildTasks { get { return _task.ChildTasks; } }
		/// <summary>
		/// _init fills this list from the wrapped task. The GetInternal methods pass it back when
		/// unwrapping.
		/// </summary>
		public IList<string> OutputFiles { get; set; } = new List<string>();
		public bool ProcessedPostAction { get { return _task.ProcessedPostAction; } set { _task.ProcessedPostAction = value; } }


		public TaskWorksetOptions TaskWorksetOptions { get { return _task.TaskWorksetOptions; } set { _task.TaskWorksetOptions = value; } }

		// For plugin development
		private Task()
		{
			// An empty on-premise entity gives the property forwarders something to read when no
			// service task exists.
			_task = new TaskEntity();
		}
		private Task(ITask tw)
		{
			_task = tw;
			Parameters = tw.GetTaskParameters();
			LogEntries = tw.LogEntries;
		}

		/// <summary>
		/// Chains to the ITask constructor first, so Parameters and LogEntries are set before _init
		/// copies the output files.
		/// </summary>
		private Task(TaskEntity t) : this((ITask)t)
		{
			_init(t);
		}

		private Task(CloudTask t) : this((ITask)t)
		{
			_task = t;
			_init(t);
		}

		private void _init(ITask t)
		{
			// ToList gives the wrapper a list of its own. Edits to OutputFiles reach the entity
			// only when a GetInternal method hands the list over.
			OutputFiles = _task.OutputFiles.ToList();

			_task.FileLoadTime = t.FileLoadTime;
			_task.TaskProcessId = t.TaskProcessId;

		}

		/// <summary>
		/// Filled on the first read of Password and kept only here from then on.
		/// </summary>
		private SecureString _password;

		[JsonProperty]
		public SecureString Password
		{
			get
			{
				if (_password == null)
				{
					// On the first read the entity's encrypted value is decrypted into a
					// SecureString through NetworkCredential. The entity's field is then
					// overwritten with asterisks. Later reads use this cached string, so
					// decryption runs once and a second wrapper over the same entity cannot
					// recover the value.
					_password = new System.Net.NetworkCredential("", TaskConfigHelpers.CryptoSecurityHelper.DecryptValue(_task.Password, null)).SecurePassword;
					_task.Password = "********";
				}
				// A copy is returned so that a caller disposing it does not clear the cached
				// password.
				return _password.Copy();
			}
		}

		/// <summary>
		/// Adds to this wrapper's Parameters without checking duplicates. Lookups return the first
		/// match, so adding a name that already exists has no effect on reads.
		/// </summary>
		public void AddTempParam(string name, string value)
		{
			Parameters.Add(new TaskParameter(name, value));
		}

		public string ClarityProjectId
		{
			get 
			{ 
				// Server-scoped tasks report "-1". Other scopes read the Clarity.ProjectExternalId
				// parameter, ignoring case, and give null when it is absent.
				if (Scope == TaskManagerConsts.TaskScopeEnum.Server)
					return "-1";

				return Parameters?.FirstOrDefault(p => string.Equals(p.Name, "Clarity.ProjectExternalId", StringComparison.OrdinalIgnoreCase))?.Value;

			}
		}

		public bool HasChildTasks
		{
			get { return (this.ChildTasks != null && this.ChildTasks.Count > 0) ? true : false; }
		}

		public override string ToString()
		{
            // Example: ExternalId "A12", TypeName "RevitFileTask" and status InProgress give
            // "Task: A12: RevitFileTask: InProgress". When a SubTask.Name parameter exists, "-
            // SubTask : " and its value are appended.
            string reason = "Task: " + _task.ExternalId + ": " + _task.TypeName + ": " + _task.Status.ToString();

			if (Parameters != null)
            {
                if (Parameters.FirstOrDefault(p => p.Name.ToUpper() == "SubTask.Name".ToUpper()) != null)
                {
                    reason = reason + "- SubTask : " + GetTaskParam("SubTask.Name");
                }
            }

            return reason;
		}

		public string GetTaskParam(string name, string defaultValue)
		{
			// Both names are upper-cased, so "subtask.name" matches "SubTask.Name". The first
			// match wins, and a parameter present with a null value returns null rather than the
			// default.
			var strParam = Parameters.FirstOrDefault(p => p.Name.ToUpper() == name.ToUpper());
			if (strParam != null)
				return strParam.Value;

			return defaultValue;
		}
		public string GetTaskParam(string name)
		{
			var strParam = Parameters.FirstOrDefault(p => p.Name.ToUpper() == name.ToUpper());
			if (strParam != null)
				return strParam.Value;

			// Unlike the two-argument overload, a missing parameter gives an empty string.
			return "";
		}

		public bool GetTaskParamBool(string name, bool defaultValue = false)
		{
			var strParam = Parameters.FirstOrDefault(p => p.Name.ToUpper() == name.ToUpper());
			// Only TRUE or YES, in any case, count as true; true.ToString() upper-cases to TRUE as
			// well. A value such as "1" or "on" gives false, not the default. The default applies
			// only when the parameter or its value is missing.
			if (strParam != null && strParam.Value != null)
				return strParam.Value.ToUpper() == "TRUE" || strParam.Value.ToUpper() == "YES" || strParam.Value.ToUpper() == true.ToString().ToUpper();

			return defaultValue;
		}

		internal static Task CreateOnPremiseTask(TaskService.WebTask wt)
		{
			// When the service left ExternalProjectId empty, it is filled from a
			// Clarity.ExternalProjectId parameter before wrapping. This changes the WebTask passed
			// in.
			if (string.IsNullOrEmpty(wt.ExternalProjectId))
			{
				var p = wt.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.EXTERNALPROJECTID".ToUpper());
				if (p != null && !string.IsNullOrEmpty(p.Value))
					wt.ExternalProjectId = p.Value;
			}

			return new Task(new TaskEntity(wt));
		}

		internal static Task CreateCloudTask(CloudTask ct)
		{
			return new Task(ct);
		}

		public static Task TestConstruction()
		{
			return new Task();
		}

		// Return the internal on premise/cloud tasks...
		internal TaskService.WebTask GetInternalOnPremiseTask()
		{
			// Gives null when _task is a CloudTask, so ?. returns null instead of throwing.
			var t = WebTaskTypeCast.getTask<TaskEntity>(_task);
			return t?.GetInternalTask(OutputFiles);
		}
		internal CloudTask GetInternalCloudHybridTask()
		{
			var t = WebTaskTypeCast.getTask<CloudTask>(_task);
			return t?.GetInternalTask(OutputFiles);
		}

		public ITask GetInternalITaskInterface() => _task;

		public string GetBIM360HubName()
		{
			// Only the parameter name is upper-cased, and it is compared with an upper-case
			// literal, so the match still ignores case. Unlike GetTaskParam, a missing parameter
			// throws.
			var parameter = Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.HUBNAME");
			if (parameter != null)
				return parameter.Value;

			throw new InvalidOperationException("Asking for ACC hub name but doesn't exist!");
		}

		public string GetBIM360ProjectName()
		{
			var parameter = Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.SKYSCRAPERPROJECTNAME");
			if (parameter != null)
				return parameter.Value;

			throw new InvalidOperationException("Asking for ACC project name but doesn't exist!");
		}

		//
		// This casts to null if the objects don't belong together.
		//
		private static class WebTaskTypeCast
		{
			/// <summary>
			/// Example: for a CloudTask, getTask&lt;TaskEntity&gt; gives null and
			/// getTask&lt;CloudTask&gt; gives the same object. Casting through object lets T be any
			/// type without a compile-time relation to ITask.
			/// </summary>
			internal static T getTask<T>(ITask ta)
			{
                return (typeof(T).IsAssignableFrom(ta.GetType())) ? (T)(object)ta : default(T);
			}
		}


	}

	/// <summary>
	/// Exposes a subset of a task's properties and its parameters minus those listed in
	/// IgnoreParameters. Setters for CreateActivity and ActivityMessage write through to the task.
	/// </summary>
	public class TaskMinComparer
	{
		public enum TaskScopeEnum
		{
			Server = 0,
			Project = 1,
			File = 2,
		}

		public enum TaskStatusEnum
		{
			Unknown = 0,
			New = 1,
			InProgress = 2,
			Completed = 3,
			Error = 4,
			Killed = 5,
			Uploading = 6,
			Cancelled = 7,
			Cancelling = 8,
			Queued = 9,
		}

		/// <summary>
		/// Matched by exact, case-sensitive name, unlike Task's parameter lookups.
		/// "clarity.database" would therefore be kept.
		/// </summary>
		private string[] IgnoreParameters = new string[] { "Clarity.ProjectModels", 
			"Clarity.ProjectDatabase",
			"Clarity.Database", 
			"Clarity.RequiresUserSecurityContext", 
			"Use Working Copy in BIM360",
			"Hide Shared/Consumed in BIM360" };

		private ITask _task;
		public string TargetType { get { return _task.TargetType; } }
		public string TypeName { get { return _task.TypeName; } }
		public string Project { get { return _task.Project; } }
		public string ProjectExternalDatasource { get { return _task.ProjectExternalDatasource; } }
		public string ExternalProjectId { get { return _task.ExternalProjectId; } }
		public string ProjectSystem { get { return _task.ProjectSystem; } }
		public string Processor { get { return _task.Processor; } }
		public bool CreateActivity { get { return _task.CreateActivity; } set { _task.CreateActivity = value; } }
		public string ActivityMessage { get { return _task.ActivityMessage; } set { _task.ActivityMessage = value; } }
		public string Target { get { return _task.Target; } }
		public string AbsoluteTarget { get { return _task.AbsoluteTarget; } }

		private List<TaskParameter> _params = new List<TaskParameter>();
		public List<TaskParameter> Parameters { get { return _params; } }

		internal TaskMinComparer(ITask t)
		{
			_task = t;
			var tt = t.GetTaskParameters();
			// A null parameter list leaves Parameters empty instead of failing.
			if (tt != null)
			{
				foreach (var p in tt)
				{
					if (!IgnoreParameters.Contains(p.Name))
						_params.Add(p);
				}
			}
		}
	}

	public class TaskParameter
	{
		/// <summary>
		/// Left null by the parameterless constructor. Name and Value both read through it.
		/// </summary>
		private TaskService.WebTaskParameter _tp = null;

		public string Name { get { return _tp.Name; } }
		public string Value { get { return _tp.Value; } }

		internal TaskParameter()    // This is only for UnitTesting...
		{
		}

		internal TaskParameter(TaskService.WebTaskParameter tp)
		{
			_tp = tp;
		}

		/// <summary>
		/// Builds a new service parameter object, so a parameter made here behaves like one
		/// received from the service.
		/// </summary>
		internal TaskParameter(string name, string val)
		{
			_tp = new TaskService.WebTaskParameter() { Name = name, Value = val };
		}

	}
	public class TaskPostAction
	{
		public string TypeName { get; set; }
		public IList<TaskParameter> Parameters { get; set; }


		/// <summary>
		/// Each service parameter is wrapped. A null parameter list gives an empty list.
		/// </summary>
		internal TaskPostAction(TaskService.WebTaskPostAction action)
		{
			TypeName = action.TypeName;
			Parameters = new List<TaskParameter>();
			if (action.Parameters != null)
			{
				foreach (var p in action.Parameters)
					Parameters.Add(new TaskParameter(p));
			}
		}

		public string GetParam(string key, string defaultValue)
		{
			if (Parameters == null) return defaultValue;
			// Exact, case-sensitive match, unlike Task.GetTaskParam. The first match wins.
			if (!Parameters.Any(p => p.Name == key)) return defaultValue;

			return Parameters.First(p => p.Name == key).Value;
		}

		public static Dictionary<string, string> GetParameters(string parameterJson)
		{
			// Null or empty text throws instead of giving an empty dictionary.
			if (string.IsNullOrEmpty(parameterJson))
				throw new ApplicationException("There are no parameters associated with this action.");

			Dictionary<string, string> dict = new Dictionary<string, string>();
			// Values are read as objects and then turned into strings. 5 becomes "5", true becomes
			// "True", null stays null, and a nested object becomes its JSON text.
			foreach (var kvp in JsonConvert.DeserializeObject<Dictionary<string, object>>(parameterJson))
				dict.Add(kvp.Key, kvp.Value?.ToString());
			return dict;
		}
	}
}
