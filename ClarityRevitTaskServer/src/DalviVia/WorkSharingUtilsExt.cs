/*
 * Holds a model's worksets from one of two sources and turns them into a name-to-WorksetId map.
 * One source is a list from the Clarity database; the other is the user workset info Revit reads
 * from a model path. The static helpers read a pipe-separated workset selection, where *, all or
 * [all] mean every workset and none or [none] mean no worksets. Messages go to the log callback,
 * and major ones are also kept in MajorLogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using static Clarity.RevitTaskUtils.RevitOpenWorksets;
using Workset = Clarity.DistributedTasks.Proxies.Workset;

namespace DalviVia
{
	class WorkSharingUtilsExt
	{
		private IList<Workset> _savedClarityDatabaseWorksets;
		private IList<WorksetPreview> _savedRevitWorksets;     // Revit RevitAPI

		private Action<string> _log;
        /// <summary>
        /// Returns the live list that AddToLog fills, not a copy.
        /// </summary>
        public IList<string> MajorLogs { get { return _savedLogErrors; } }
		private IList<string> _savedLogErrors = new List<string>();

		public Clarity.RevitTaskUtils.RevitOpenWorksets.WorksetTypeToOpen WorksetOpenType { get; set; }

		public string SelectedWorksets { get; set; }

        /// <summary>
        /// Are the worksets from Clarity Database ?
        /// </summary>
        public bool IsFromClarityDatabaseInformation { get; private set; }

		/// <summary>
		/// False when the model-path constructor skipped reading, failed or got null. A non-null
		/// database list counts even when empty.
		/// </summary>
		public bool HasWorksets { get { return _savedRevitWorksets != null || _savedClarityDatabaseWorksets != null; } }

		private WorkSharingUtilsExt(string selectedWorksets, Action<string> log)
		{
			_log = log;
			SelectedWorksets = selectedWorksets;
			WorksetOpenType = WorksetTypeToOpen.Unknown;
		}

		public WorkSharingUtilsExt(IList<Workset> savedWorksets, string selectedWorksets, Action<string> log)
			: this(selectedWorksets, log)
		{
			_savedClarityDatabaseWorksets = savedWorksets;
			IsFromClarityDatabaseInformation = true;
			_savedRevitWorksets = null;

			if (_savedClarityDatabaseWorksets != null && _savedClarityDatabaseWorksets.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine($"{_savedClarityDatabaseWorksets.Count} Worksets retrieved from the Clarity Database. ");
				foreach (Workset currentWorkset in _savedClarityDatabaseWorksets)
				{
					sb.AppendLine($"=> {currentWorkset.Name}");
				}
				_log?.Invoke(sb.ToString());

			}
			else
				_log?.Invoke("No Worksets retrieved from the Clarity database.");
		}
		public WorkSharingUtilsExt(ModelPath mp, string selectedWorksets, Action<string> log)
			: this(selectedWorksets, log)
		{
			_savedClarityDatabaseWorksets = null;

			// A selection of all or no worksets needs no workset list, so Revit is not asked and
			// HasWorksets stays false.
			if (HasAllWorksets(selectedWorksets) || HasNoWorksets(selectedWorksets))
			{
				_savedRevitWorksets = null;
				return;
			}

			try
			{
				_savedRevitWorksets = WorksharingUtils.GetUserWorksetInfo(mp);

				if (_savedRevitWorksets != null && _savedRevitWorksets.Count > 0)
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendLine($"{_savedRevitWorksets.Count} Worksets retrieved from the Revit Api. ");
					foreach (WorksetPreview currentWorkset in _savedRevitWorksets)
					{
						sb.AppendLine($"=> {currentWorkset.Name}");
					}
					_log?.Invoke(sb.ToString());
				}
				else
					_log?.Invoke("No Worksets retrieved from the Revit Api.");
			}
			catch (Exception ex)
			{
				// A read failure is logged as minor only and leaves no worksets, so construction
				// does not fail.
				AddToLog($"Unable to retrieve Worksets from the Revit Api: {ex.Message}", LogType.LogMinor);
				_savedRevitWorksets = null;
			}
		}

		/// <summary>
		/// True only for an explicit list: "Walls|Doors" is true, while "", "*" or "none" is false.
		/// </summary>
		internal static bool HasSpecifiedWorksets(string selectedWorksets)
		{
			if (HasAllWorksets(selectedWorksets))
				return false;

			if (HasNoWorksets(selectedWorksets))
				return false;

			if (string.IsNullOrEmpty(selectedWorksets))
				return false;

			return true;
		}

		internal static bool HasAllWorksets(string worksets)
		{
			if (worksets == null)
				worksets = "";

			// Tokens are trimmed and lower-cased, so "Walls | ALL" counts as all. Null becomes an
			// empty string and yields a single empty token.
			string[] worksetsList = Array.ConvertAll(worksets.ToLower().Split('|'), p => p.Trim());
			return worksetsList.Contains("*") || worksetsList.Contains("all") || worksetsList.Contains("[all]");
		}

		internal static bool HasNoWorksets(string worksets)
		{
			if (worksets == null)
				worksets = "";
			string[] worksetsList = Array.ConvertAll(worksets.ToLower().Split('|'), p => p.Trim());
			return worksetsList.Contains("none") || worksetsList.Contains("[none]");
		}

		/// <summary>
		/// The database list wins when both are set, and an empty map comes back when neither is.
		/// Dictionary.Add throws on a duplicate workset name.
		/// </summary>
		internal IDictionary<string, WorksetId> GetUserWorksetInfo()
		{
			IDictionary<string, WorksetId> worksets = new Dictionary<string, WorksetId>();

			if (_savedRevitWorksets == null && _savedClarityDatabaseWorksets == null)
				return worksets;
			if (_savedClarityDatabaseWorksets != null)
			{
				foreach (Workset ws in _savedClarityDatabaseWorksets)
				{
					worksets.Add(ws.Name, new WorksetId(ws.Id));
				}
			}
			else
			{
				foreach (WorksetPreview ws in _savedRevitWorksets)
				{
					worksets.Add(ws.Name, ws.Id);
				}
			}
			return worksets;
		}

		/// <summary>
		/// AddToLog tests each bit: LogMajor keeps the message in MajorLogs and LogMinor sends it
		/// to the log callback. LogError has both bits, so it does both.
		/// </summary>
		[Flags]
		public enum LogType
		{
			LogMinor = 0x1,
			LogMajor = 0x2,
			LogError = LogMinor | LogMajor
		}

		internal void AddToLog(string msg, LogType logType = LogType.LogMinor)
		{
			if (logType.HasFlag(LogType.LogMajor))
			{
				_savedLogErrors.Add(msg);
			}
			if (logType.HasFlag(LogType.LogMinor))
			{
				_log?.Invoke(msg);
			}
		}
	}
}
