/*
 * Wraps a distributed task for plug-ins. Most properties read or write straight through to it,
 * while enums convert by integer value and parameters are read with typed parsers and defaults.
 * Log messages go to an optional ITaskLogger and, when visible or forced, to an in-memory Logs
 * list. A few settings, such as the output root, logon and artifact path, live only on the
 * wrapper. The one shared state is a process-wide set that keeps repeated claim messages out of
 * the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;

namespace Telsavia.PluginAPI
{
    /// <summary>
    /// The task as a plug-in sees it: hands on to the distributed task and adds what the plug-in side needs.
    /// </summary>
    public class Task
    {
        // Values follow Clarity.DistributedTasks.TaskService.TaskErrorType: Revit, the target's (model, task, user) fault;
        // System, the task server's or another system's. The plug-ins' other names stand for one of the two.
        public enum TargetErrorType
        {
            /// <summary>
            /// Only two numbers exist, 0 and 1; every other member is an alias of one of them. So
            /// comparing ErrorType with any alias compares it with Revit or System: ErrorType ==
            /// TargetErrorType.Fatal holds for every target fault.
            /// </summary>
            Revit = 0,
            System = 1,
            Source = Revit,
            Task = Revit,
            INPUT = Revit,
            General = Revit,
            Permanent = Revit,
            Application = Revit,
            targetErrorError = Revit,
            UserError = Revit,
            NONE = Revit,
            Error = Revit,
            TaskError = Revit,
            None = Revit,
            Fatal = Revit,
            FATAL = Revit,
            Critical = Revit,
            Serious = Revit,
            TaskConfiguration = Revit,
            NotRetrying = Revit,
            BAD_REQUEST_PARAMETER = Revit,
            Warning = Revit,
            Unknown = Revit,
            UNKNOWN = Revit,
            USER_ISSUE = Revit,
            User = Revit,
            Script = Revit,
            Project = Revit,
            Persistent = Revit,
            PersistentErrorOrWarning = Revit,
            NonRetryable = Revit,
            NonFatal = Revit,
            HardError = Revit,
            SoftError = Revit,
            File = Revit,
            TargetFile = Revit,
            Model = Revit,
            Controlled = Revit,
            targetErrorFatal = Revit,
            skipped = Revit,
            general = Revit,
            Generic = Revit,
            GeneralError = Revit,
            UnknownError = Revit,
            no_segments = Revit,
            SuccessWithWarning = Revit,
            Failure = Revit,
            TaskMode = Revit,
            TaskFailure = Revit,
            TargetRelated = Revit,
            TargetDesign = Revit,
            ProjectGenerator = Revit,
            PluginProcessingError = Revit,
            FolderDoesNotExist = Revit,
            ERROR = Revit,
            ERROR_TASK = Revit,
            ERROR_TARGET = Revit,
            DataProblem = Revit,
            Configuration = Revit,
            Collaboration = Revit,
            Both = Revit,
            App = Revit,
            APPLICATION = Revit,
            EXTERNAL_ERROR = Revit,
            /// <summary>
            /// From here on the aliases equal System, so a parameter reading "Transient" parsed
            /// with GetParameterEnum yields System.
            /// </summary>
            Transient = System,
            Temporary = System,
            Retryable = System,
            Uncontrolled = System,
            SystemError = System,
            SYSTEM_ISSUE = System,
            TargetSystemError = System,
            INTERNAL_ERROR = System,
            TaskInternal = System,
            CodeProblem = System,
            CLARITY_ERROR = System,
            ClarityError = System,
            Clarity = System,
            Server = System,
            ServerNotAvailable = System,
            ExternalService = System,
            Environment = System,
            Local = System,
            Process = System,
            PROCESSRESTART = System,
            TaskServerFailure = System,
        }

        // Values follow Clarity.DistributedTasks.TaskManagerConsts.TaskStatusEnum.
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
            Claimed = 10,
            /// <summary>
            /// Aliases share numbers: Success and Processed are Completed (3), and Failed and
            /// CompletedWithErrors are Error (4). A check against Failed therefore also catches
            /// CompletedWithErrors.
            /// </summary>
            Complete = Completed,
            Success = Completed,
            Processed = Completed,
            Failed = Error,
            CompletedWithErrors = Error,
            TERMINATE = Killed,
        }

        // Values follow Clarity.DistributedTasks.TaskManagerConsts.TaskScopeEnum.
        public enum TaskScopeEnum
        {
            Server = 0,
            Project = 1,
            File = 2,
            PROJECT = Project,
            ProjectFile = Project,
            FILE = File,
            MODEL = File,
            Model = File,
            CLOUD = File,
            Folder = File,
            Point = File,
        }

        /// <summary>
        /// Revit is 0, so it is the default both of this enum and of the constructor's environment
        /// argument.
        /// </summary>
        public enum EnvironmentType
        {
            Revit,
            WindowsTaskServer,
            EDM,
            Cloud,
            UNC = WindowsTaskServer,
            CLOUD = Cloud,
        }

        // HYBRID: a cloud host whose task runs on this task server.
        public enum HostServerType
        {
            Local,
            Cloud,
            HYBRID = Cloud,
            AnyHost = Cloud,
        }

        /// <summary>
        /// Holds the credentials to run as; IsImpersonating is true whenever an instance is set,
        /// whatever its fields hold.
        /// </summary>
        public class UserLogon
        {
            public string UserName { get; set; }
            public SecureString Password { get; set; }
        }

        /// <summary>
        /// Static, so one set serves every Task in the process. Its keys are machine name and
        /// message joined by '|', and this class only ever adds to it.
        /// </summary>
        private static readonly HashSet<string> _oneTimeClaimMessages = new HashSet<string>();
        /// <summary>
        /// All the pass-through properties read and write this object, so their changes show on the
        /// distributed task itself.
        /// </summary>
        private readonly Clarity.DistributedTasks.Task _t;
        private string _projectArtifactPath;

        public Task(Clarity.DistributedTasks.Task t, ITaskLogger logger = null, EnvironmentType environment = EnvironmentType.Revit)
        {
            _t = t;
            TaskLogger = logger;
            Environment = environment;
            // The logger takes this task's id, so a logger shared by several tasks carries the id
            // of the one built last.
            if (TaskLogger != null)
                TaskLogger.Id = t.Id;
        }

        public ITaskLogger TaskLogger { get; private set; }
        public EnvironmentType Environment { get; private set; }
        /// <summary>
        /// Only forced or visible messages land here, each stamped with the local time it was
        /// added.
        /// </summary>
        public IList<TaskLogEntry> Logs { get; } = new List<TaskLogEntry>();

        /// <summary>
        /// This property and the others up to SupportsProgress live only on the wrapper; the
        /// distributed task doesn't hold them, so Serialize doesn't write them.
        /// </summary>
        public string OriginalPath { get; set; }
        public string PDFDriverName { get; set; }
        public string ClarityWindowsUserSid { get; set; }
        public UserLogon UserLogonDetails { get; set; }
        public string OutputFolderRoot { get; set; }
        public bool ShouldUploadFiles { get; set; } = true;
        public bool CleanUploadFolder { get; set; }
        public bool SupportsProgress { get; set; }

        public int Id { get { return _t.Id; } }
        public string TypeName { get { return _t.TypeName; } }
        public string Server { get { return _t.Server; } }
        public string Processor { get { return _t.Processor; } }
        public string Project { get { return _t.Project; } }
        public string ProjectExternalDatasource { get { return _t.ProjectExternalDatasource; } }
        public string ExternalProjectId { get { return _t.ExternalProjectId; } }
        public string ClarityProjectId { get { return _t.ClarityProjectId; } }
        public string Target { get { return _t.Target; } }
        public string AbsoluteTarget { get { return _t.AbsoluteTarget; } }
        public string TargetType { get { return _t.TargetType; } }
        public bool HasActions { get { return _t.HasActions; } }
        public string LogFileName { get { return _t.LogFileName; } set { _t.LogFileName = value; } }
        public IList<string> OutputFiles { get { return _t.OutputFiles; } set { _t.OutputFiles = value; } }
        public string ErrorMessage { get { return _t.ErrorMessage; } set { _t.ErrorMessage = value; } }
        public int? ErrorNumber { get { return _t.ErrorNumber; } set { _t.ErrorNumber = value; } }
        public bool CreateActivity { get { return _t.CreateActivity; } set { _t.CreateActivity = value; } }
        public string ActivityMessage { get { return _t.ActivityMessage; } set { _t.ActivityMessage = value; } }
        public string ActivityURL { get { return _t.ActivityUrl; } set { _t.ActivityUrl = value; } }
        public string ThumbnailURL { get { return _t.ThumbnailUrl; } set { _t.ThumbnailUrl = value; } }

        /// <summary>
        /// Converts by number: the distributed scope is cast to int and then to this enum. A scope
        /// of 2 therefore reads as File, which equals Model, Folder and the other aliases.
        /// </summary>
        public TaskScopeEnum Scope { get { return (TaskScopeEnum)(int)_t.Scope; } }
        public TaskStatusEnum Status
        {
            get { return (TaskStatusEnum)(int)_t.Status; }
            // Writes back by number too, so setting Success writes Completed (3).
            set { _t.Status = (Clarity.DistributedTasks.TaskManagerConsts.TaskStatusEnum)(int)value; }
        }
        public TargetErrorType? ErrorType
        {
            // A null error type stays null through the int? casts; a set one maps by number, 0 to
            // Revit and 1 to System.
            get { return (TargetErrorType?)(int?)_t.ErrorType; }
            set { _t.ErrorType = (Clarity.DistributedTasks.TaskService.TaskErrorType?)(int?)value; }
        }

        public bool LiveModel
        {
            get { return this.IsLiveModelEnabled(); }
        }

        public HostServerType HostServerLocation
        {
            // Cloud when the factory reports this task's Server as a cloud server, otherwise
            // Local.
            get { return Clarity.DistributedTasks.DistributedTasksFactory.IsClarityCloud(Server) ? HostServerType.Cloud : HostServerType.Local; }
        }

        public List<TaskParameter> TaskParameters
        {
            // Builds a new list of wrappers on every read, so adding or removing items in it
            // leaves the task's parameters unchanged.
            get { return _t.Parameters.Select(p => new TaskParameter(p)).ToList(); }
        }

        public void AddToLog(string message, bool force = false)
        {
            // The logger gets every message, with force as its visible flag; Logs keeps only the
            // forced ones.
            TaskLogger?.Log(message, force);
            if (force)
                Logs.Add(new TaskLogEntry(message));
        }

        public void LogWithTime(string message, bool visible = false)
        {
            // The logger adds the time stamp, and visible is passed to it and also decides whether
            // Logs keeps the message.
            TaskLogger?.LogWithTimeStamp(message, visible);
            if (visible)
                Logs.Add(new TaskLogEntry(message));
        }

        // Claim checks run again on every poll: a message per machine is logged once.
        public void AddOneTimeClaimMessageToLog(string machineName, string message, bool visible = false)
        {
            // The lock guards the static set, which tasks on different threads share; only the
            // check is locked, and the logging runs outside it.
            lock (_oneTimeClaimMessages)
            {
                // Add returns false for a pair already seen, so a second poll by machine TS01 with
                // the same text logs nothing.
                if (!_oneTimeClaimMessages.Add(machineName + "|" + message))
                    return;
            }
            AddToLog(message, visible);
        }

        public bool IsImpersonating()
        {
            return UserLogonDetails != null;
        }

        public bool HasParameter(string name)
        {
            // Names match regardless of case, and a parameter that is present but empty still
            // counts.
            return _t.Parameters.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public string GetParameterValue(string name, string defaultValue = "")
        {
            return _t.GetTaskParam(name, defaultValue);
        }

        public bool GetParameterBool(string name, bool defaultValue = false)
        {
            return _t.GetTaskParamBool(name, defaultValue);
        }

        public double GetParameterDouble(string name, double defaultValue)
        {
            double d;
            // Parses with the invariant culture and Float style, so "2.5" reads as 2.5 and "1e3"
            // as 1000. Text such as "2,5" returns defaultValue, and so does the null passed as the
            // lookup's default, which TryParse rejects.
            return double.TryParse(_t.GetTaskParam(name, null), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : defaultValue;
        }

        public int GetParameterInt(string name, int defaultValue)
        {
            int i;
            // Parses with the invariant culture and Integer style: " 42 " and "-3" parse. "1,000",
            // "4.0" and values beyond the int range return defaultValue.
            return int.TryParse(_t.GetTaskParam(name, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }

        public T GetParameterEnum<T>(string name, T defaultValue) where T : struct
        {
            T v;
            // The value is trimmed first, names match regardless of case, and an alias parses to
            // its shared value. Enum.TryParse also accepts numeric text, so "1" gives System for
            // TargetErrorType.
            return Enum.TryParse(_t.GetTaskParam(name, null)?.Trim(), true, out v) ? v : defaultValue;
        }

        /// <summary>
        /// Every value of the parameters so named, split at '|', ',', ';' and line ends; null when there is none.
        /// </summary>
        public IList<string> GetParamStringList(string name)
        {
            var values = _t.Parameters.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            // No such parameter gives null. A caller can tell this apart from parameters holding
            // only separators, which give an empty list.
            if (values.Count == 0)
                return null;
            // Every matching parameter's value is split, trimmed and stripped of empty pieces, in
            // order. For example, "A| B,,C" and a second value "D;" give A, B, C and D.
            return values.SelectMany(p => (p.Value ?? "").Split(new[] { '|', ',', ';', '\r', '\n' }))
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        public string GetBIM360HubName()
        {
            return _t.GetBIM360HubName();
        }

        public string GetBIM360ProjectName()
        {
            return _t.GetBIM360ProjectName();
        }

        /// <summary>
        /// The cloud identifier CLD://{hubId}/{projectId}/{modelId} of a BIM 360 target, else the given path.
        /// </summary>
        public string GetModelIdentFromTask(string modelPath)
        {
            var modelGuid = TaskExtension.GetBIMModelGuid(this);
            var projectGuid = TaskExtension.GetBIMProjectGuid(this);
            var hubId = this.GetBIMHubId();
            if (string.IsNullOrEmpty(modelGuid) || string.IsNullOrEmpty(projectGuid) || string.IsNullOrEmpty(hubId))
                return modelPath;
            return $"CLD://{hubId}/{projectGuid}/{modelGuid}";
        }

        public void SetProjectArtifactPath(string path)
        {
            _projectArtifactPath = path;
        }

        public string GetProjectArtifactPath()
        {
            return _projectArtifactPath;
        }

        /// <summary>
        /// After a run: an error message without an error number gets the number its text maps to.
        /// </summary>
        public void ValidateErrors()
        {
            // Only a message without a number is mapped. A number already set is kept even if it
            // disagrees with the text, and an empty message leaves ErrorNumber null.
            if (ErrorNumber == null && !string.IsNullOrEmpty(ErrorMessage))
                ErrorNumber = TaskErrorMsgToCode.getCodeFromErrorMessage(ErrorMessage);
        }

        public string Serialize()
        {
            return Clarity.DistributedTasks.TaskSerializer.Serialize(_t);
        }

        public override string ToString()
        {
            return _t.ToString();
        }
    }

    public class TaskLogEntry
    {
        public TaskLogEntry(string message)
        {
            // Records the local time of creation, which is when AddToLog or LogWithTime added the
            // entry.
            TimeStamp = DateTime.Now;
            Message = message;
        }

        public DateTime TimeStamp { get; private set; }
        public string Message { get; private set; }
    }
}
