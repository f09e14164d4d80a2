/*
 * Holds a one-time snapshot of a model's worksets and turns it into a name-to-WorksetId map on
 * request. The snapshot comes either from a list of workset records passed by the caller, or from
 * WorksharingUtils.GetUserWorksetInfo on a ModelPath. Both public constructors chain to a private
 * one, which stores the log callback and selection string and sets the open type to OpenAll. The
 * static helpers parse a '|'-separated selection string for the all and none keywords, and the
 * ModelPath constructor uses them to skip the API call. AddToLog sends each message by its flags
 * to the live callback, to a kept list exposed as MajorLogs, or to both.
 */
using System.Collections.Generic;
using Clarity.RevitTaskUtils.RevitOpenWorksets;
using System.Linq;
using Autodesk.Revit.DB;
using System;
using System.Text;
using Clarity.DistributedTasks.Proxies;
using Workset = Clarity.DistributedTasks.Proxies.Workset;

namespace DalviVia
{
    internal class WorkSharingUtilsExt
    {
        /// <summary>
        /// This is a flags enum, so LogMinor | LogMajor (value 3) sends a message to both the
        /// callback and the saved list.
        /// </summary>
        [System.Flags]
        public enum LogType
        {
            LogMinor = 1,
            LogMajor = 2,
        }
        /// <summary>
        /// Returns the list instance itself, so a reference taken earlier also shows entries that
        /// later AddToLog calls add.
        /// </summary>
        public IList<string> MajorLogs => _savedLogErrors;
        private IList<string> _savedLogErrors = new List<string>();
        /// <summary>
        /// Set only by the list constructor; when it is non-null, GetUserWorksetInfo uses it
        /// instead of the Revit snapshot.
        /// </summary>
        private IList<Workset> _savedClarityDatabaseWorksets;
        /// <summary>
        /// Set only by the ModelPath constructor; it stays null when the selection is all or none,
        /// or when the API call throws.
        /// </summary>
        private IList<WorksetPreview> _savedRevitWorksets;
        private Action<string> _log;

        // default type there to as All
        public WorksetTypeToOpen WorksetOpenType { get; set; }

        public string SelectedWorksets { get; set; }

        /// <summary>
        /// True only after the list constructor; the ModelPath constructor leaves it false.
        /// </summary>
        public bool IsFromClarityDatabaseInformation { get; private set; }

        /// <summary>
        /// Tests for null, not for emptiness: an empty list passed to the list constructor still
        /// makes this true, and GetUserWorksetInfo then returns an empty map.
        /// </summary>
        public bool HasWorksets => (_savedRevitWorksets != null) || (_savedClarityDatabaseWorksets!=null);

        private WorkSharingUtilsExt(string selectedWorksets, Action<string> log)
        {
            this._log = log;
            this.SelectedWorksets = selectedWorksets;
            this.WorksetOpenType = WorksetTypeToOpen.OpenAll;
        }

        public WorkSharingUtilsExt(
            IList<Workset> savedWorksets, 
            string selectedWorksets,
            Action<string> log) :
                this(selectedWorksets, log)
        {
            this._savedClarityDatabaseWorksets = savedWorksets;
            this.IsFromClarityDatabaseInformation = true;
            _savedRevitWorksets = null;

            // A null or empty list is stored as given; only the log message differs, and a null
            // list leaves HasWorksets false.
            if (_savedClarityDatabaseWorksets != null && _savedClarityDatabaseWorksets.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"{_savedClarityDatabaseWorksets.Count} Worksets retrieved from the Clarity Database. ");
                foreach (Workset workset in _savedClarityDatabaseWorksets)
                {
                    sb.AppendLine($"=> {workset.Name}");
                }
                _log?.Invoke(sb.ToString());
            }
            else
                _log?.Invoke("No Worksets retrieved from the Clarity database.");
        }

        public WorkSharingUtilsExt(
            ModelPath mp, 
            string selectedWorksets,
            Action<string> log) :
                this(selectedWorksets, log)
        {
            _savedClarityDatabaseWorksets = null;

            // An all or none selection needs no workset ids, so the API call is skipped and the
            // snapshot stays null, which makes GetUserWorksetInfo return an empty map. The helpers
            // lower the string first, so selectedWorksets must be non-null here.
            if (HasAllWorksets(selectedWorksets) || HasNoWorksets(selectedWorksets))
            {
                _savedRevitWorksets = null;
                return;
            }

            // Any failure in the API call is logged and leaves a null snapshot, so it never
            // escapes the constructor.
            try
            {
                // do one retrieval at the start of the run, to prevent multiple hits to the Revit API
                this._savedRevitWorksets = WorksharingUtils.GetUserWorksetInfo(mp);

                if (_savedRevitWorksets != null && _savedRevitWorksets.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine($"{_savedRevitWorksets.Count} Worksets retrieved from the Revit Api. ");
                    foreach (WorksetPreview workset in _savedRevitWorksets)
                    {
                        sb.AppendLine($"=> {workset.Name}");
                    }
                    _log?.Invoke(sb.ToString());
                }
                else
                    _log?.Invoke("No Worksets retrieved from the Revit Api.");
            }
            catch (Exception ex)
            {
                _savedRevitWorksets = null;
                _log?.Invoke($"Unable to retrieve Worksets from the Revit Api: {ex.Message}");
            }
        }

        /// <summary>
        /// True only for a non-empty selection that holds neither keyword. Example: "Level 1 |
        /// Shell" gives true, but "Level 1|none" gives false, because any part that is a keyword
        /// outweighs the names.
        /// </summary>
        internal static bool HasSpecifiedWorksets(string selectedWorksets)
        {
            if (string.IsNullOrEmpty(selectedWorksets))
                return false;
            // There's some indication of selected worksets
            if (HasAllWorksets(selectedWorksets)) return false;
            if (HasNoWorksets(selectedWorksets)) return false;
            // if no worksets then catch the 'empty' string
            if (string.IsNullOrEmpty(selectedWorksets))
                return false;
            return true;
        }

        internal static bool HasAllWorksets(string worksets)
        {
            // Lowers the string, splits it on '|', trims each part and then matches whole parts
            // only. Example: " Arch | ALL " becomes ["arch", "all"] and returns true, while
            // "Walls" returns false. The input must be non-null.
            var parts = Array.ConvertAll<string, string>(worksets.ToLower().Split('|'), p => p.Trim());
            return (parts.Contains("*") || parts.Contains("all") || parts.Contains("[all]"));
        }

        internal static bool HasNoWorksets(string worksets)
        {
            // Uses the same whole-part matching for none or [none]; one string can match both this
            // and HasAllWorksets.
            var parts = Array.ConvertAll<string, string>(worksets.ToLower().Split('|'), p => p.Trim());
            return (parts.Contains("none") || parts.Contains("[none]"));
        }

        /// <summary>
        /// retrieve the workset information from saved or cloud worksets
        /// </summary>
        /// <returns></returns>
        internal IDictionary<string, WorksetId> GetUserWorksetInfo()
        {
            // Dictionary.Add throws ArgumentException if two worksets share a name.
            IDictionary<string, WorksetId> worksets = new Dictionary<string, WorksetId>();
            if (this._savedRevitWorksets == null && this._savedClarityDatabaseWorksets == null)
                return worksets;

            // The record list wins when both sources exist; each record's integer Id is wrapped in
            // a new WorksetId, while Revit previews already carry one.
            if (this._savedClarityDatabaseWorksets != null)
            {
                foreach (Workset workset in _savedClarityDatabaseWorksets)
                    worksets.Add(workset.Name, new WorksetId(workset.Id));
            }
            else
            {
                foreach (WorksetPreview workset in _savedRevitWorksets)
                    worksets.Add(workset.Name, workset.Id);
            }
            return worksets;
        }


        /// <summary>
        /// HasFlag tests each bit on its own: the default LogMinor only calls the callback,
        /// LogMajor alone only keeps the message for MajorLogs, and both flags do both.
        /// </summary>
        internal void AddToLog(string msg, LogType logType = LogType.LogMinor)
        {
            if (logType.HasFlag(LogType.LogMajor))
                _savedLogErrors.Add(msg);

            if (logType.HasFlag(LogType.LogMinor))
                _log?.Invoke(msg);
        }
    }
}
