using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clarity.DistributedTasks.Proxies
{
    /// <summary>
    /// This class provides access to server WebTask object
    /// </summary>
    /// 
    internal class OnPremWebTask : ITask
    {
        private TaskService.WebTask _task;

        #region Constructors
      
        public TaskWorksetOptions TaskWorksetOptions { get; set; } = new TaskWorksetOptions();

        public OnPremWebTask()
        {
            _task = new TaskService.WebTask();
        }

        internal OnPremWebTask(TaskService.WebTask t)
        {
            _task = t;
            if (_task.OutputFiles == null)
            {
                _task.OutputFiles = new string[0];
            }
            _task.ExternalProjectId = t.ExternalProjectId;
            if (t.Logs != null && t.Logs.Length > 0)
            {
                LogEntries = new List<TaskEventLogEntry>();
                foreach (TaskService.WebTaskEventLog log in t.Logs)
                {
                    LogEntries.Add(new TaskEventLogEntry { TimeStamp = log.DateCreated, Message = log.LogEntry });
                }
            }
        }

        #endregion

        #region Property Accessors

        /// <summary>
        /// The main ID for a task envent
        /// </summary>
        public string ExternalId
        {
            get
            {
                return Id.ToString();
            }
        }

        /// <summary>
        /// Target type for the revit file
        /// </summary>
        public string TargetType
        {
            get { return _task.TargetType; }
        }

        /// <summary>
        /// Class name of the type of task
        /// </summary>
        public string TypeName
        {
            get { return _task.TypeName; }
        }

        /// <summary>
        /// Server where the file is stored.
        /// </summary>
        public string Server
        {
            get { return _task.Server; }
        }

        /// <summary>
        /// Relative path to the file on the server including the file name
        /// </summary>
        public string Project
        {
            get { return _task.Project; }
        }

        /// <summary>
        /// Specifies which instance of a DA PWA is to be used for task processing
        /// </summary>
        public string ProjectExternalDatasource
        {
            get { return _task.ProjectExternalDatasource; }
        }

        /// <summary>
        /// External Project Identifier
        /// </summary>
        public string ExternalProjectId
        {
            get { return _task.ExternalProjectId; }
        }

        /// <summary>
        /// Priorty - higher number == higher priority. 
        /// </summary>
        public int Priority
        {
            get { return _task.Priority; }
        }

        /// <summary>
        /// OS type
        /// </summary>
        public string ProjectSystem
        {
            get { return _task.ProjectSystem; }
        }

        /// <summary>
        /// Processor type used when file was created
        /// </summary>
        public string Processor
        {
            get { return _task.Processor; }
        }

        /// <summary>
        /// Password to use to access server
        /// </summary>
        public string Password
        {
            get => _task.Password;
            set => _task.Password = value;
        }

        /// <summary>
        /// Task Id
        /// </summary>
        public int Id
        {
            get { return _task.Id; }
        }

        /// <summary>
        /// Id associated w/ a specific user's credentials
        /// </summary>
        public int RevitUserId
        {
            get { return _task.RevitUserId; }
        }

        /// <summary>
        /// Scope of the task - public, specified, private. defaults to public
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TaskManagerConsts.TaskScopeEnum Scope
        {
            get { return convertFromScope(_task.Scope); }
        }

        /// <summary>
        /// Status of the task - unclaimed, claimed, deleted, complete, failed
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TaskManagerConsts.TaskStatusEnum Status
        {
            get { return convertFromStatus(_task.Status); }
            set { _task.Status = convertToStatus(value); }
        }

        /// <summary>
        /// An error message from any failed tasks
        /// </summary>
        public string ErrorMessage
        {
            get { return _task.ErrorMessage; }
            set { _task.ErrorMessage = value; }
        }

        /// <summary>
        /// Can this task cause an activity to be made
        /// </summary>
        public bool CreateActivity
        {
            get { return _task.CreateActivity; }
            set { _task.CreateActivity = value; }
        }

        /// <summary>
        /// An activity message after the task has run
        /// </summary>
        public string ActivityMessage
        {
            get { return _task.ActivityMessage; }
            set { _task.ActivityMessage = value; }
        }

        /// <summary>
        /// A URL to the created activity
        /// </summary>
        public string ActivityUrl
        {
            get { return _task.ActivityURL; }
            set { _task.ActivityURL = value; }
        }

        /// <summary>
        /// A path to a thumbnail image for the collaborative task link
        /// </summary>
        public string ThumbnailUrl
        {
            get { return _task.ThumbnailURL; }
            set { _task.ThumbnailURL = value; }
        }

        /// <summary>
        /// projected target output name - equiv to Project w/ out the ext
        /// </summary>
        public string Target
        {
            get { return _task.Target; }
        }

        /// <summary>
        /// file path of the target output
        /// </summary>
        public string AbsoluteTarget
        {
            get { return _task.AbsoluteTarget; }
        }

        /// <summary>
        /// date the task was inserted into the queue
        /// </summary>
        public DateTime DateCreate
        {
            get { return _task.DateCreated; }
        }

        /// <summary>
        /// Contains a quickview of any error messages from a step of the task if there was a failure
        /// </summary>
        public int? ErrorNumber
        {
            get { return _task.ErrorNumber; }
            set { _task.ErrorNumber = value; }
        }

        /// <summary>
        /// The date the task started processing
        /// </summary>
        public DateTime DateStarted
        {
            get
            {
                return _task.DateStarted;
            }

            set
            {
                _task.DateStarted = value;
            }
        }

        /// <summary>
        /// The date the task completed processing
        /// </summary>
        public DateTime DateCompleted
        {
            get
            {
                return _task.DateCompleted;
            }

            set
            {
                _task.DateCompleted = value;
            }
        }

        /// <summary>
        /// Flag specifying if task has actions related to it
        /// </summary>
        public bool HasActions
        {
            get { return _task.HasActions; }
        }

        /// <summary>
        /// File laod time in milliseconds - used for historical decisions
        /// </summary>
        public int? FileLoadTime
        {
            get { return _task.FileLoadTime; }
            set { _task.FileLoadTime = value; }
        }

        /// <summary>
        /// Process Id of the task
        /// </summary>
        public int? TaskProcessId
        {
            get { return _task.TaskProcessId; }
            set { _task.TaskProcessId = value; }
        }

        /// <summary>
        /// Log location of the task
        /// </summary>
        public string LogFile
        {
            get { return _task.LogFile; }
            set { _task.LogFile = value; }
        }

        /// <summary>
        /// Task error type used for facilitating retries
        /// </summary>
        public TaskService.TaskErrorType? ErrorType
        {
            get { return _task.ErrorType; }
            set { _task.ErrorType = value; }
        }

        /// <summary>
        /// Event log entries for detailed history (only there for the DM)
        /// </summary>
        public IList<TaskEventLogEntry> LogEntries { get; set; }

        /// <summary>
        /// Can be set on any specific security manifest resources to use when processing this task
        /// </summary>
        public string UserSpecificResources
        {
            get { return _task.UserSpecificResources; }
        }

        /// <summary>
        /// Flag specifying that the task has been processed or not
        /// </summary>
        public bool ProcessedPostAction
        {
            get { return _task.ProcessedPostAction; }
            set { _task.ProcessedPostAction = value; }
        }

        public bool SpecificUserCredentials
        {
            get { return _task.SpecificUserCredentials; }
        }

        /// <summary>
        /// Username of the task
        /// </summary>
        public string Username
        {
            get { return _task.Username; }
        }

        /// <summary>
        /// List of output files to be created as results of task processing
        /// </summary>
        public IList<string> OutputFiles
        {
            get
            {
                return _task.OutputFiles;
            }
            set
            {
                onOutputFileSet(value);
            }
        }

        /// <summary>
        /// Child task ids connected to this task
        /// </summary>
        public List<int> ChildTasks
        {
            get
            {
                if (_task.ChildTasks == null)
                {
                    return new List<int>();
                }
                return _task.ChildTasks.ToList();
            }
        }

        /// <summary>
        /// Parent task id connected to this task
        /// </summary>
        public int? ParentId
        {
            get { return _task.ParentId; }
        }

        /// <summary>
        /// Track number of time a task has been retried
        /// </summary>
        public int RetryCount
        {
            get
            {
                return _task.RetryCount;
            }
        }

        #endregion

        #region Task Parameter Handling

        /// <summary>
        /// Returns a list of task parameter objects
        /// </summary>
        /// <returns>List of TaskParameter objects</returns>
        public IList<TaskParameter> GetTaskParameters()
        {
            if (_task.TaskParameters == null)
            {
                return new List<TaskParameter>();
            }

            IList<TaskParameter> retVal = new List<TaskParameter>();
            foreach (var param in _task.TaskParameters)
            {
                retVal.Add(new TaskParameter(param));
            }
            return retVal;
        }

        #endregion
        #region Internal Source Worskpace Retrieve Methods

        /// <summary>
        /// Applies the given output files and returns the underlying server task
        /// </summary>
        /// <param name="curOutputFiles">Output files to set on the task</param>
        /// <returns>The underlying server task object</returns>
        internal TaskService.WebTask GetInternalTask(IList<string> curOutputFiles)
        {
            onOutputFileSet(curOutputFiles);
            return _task;
        }
        #endregion

        #region Private Methods
        private void onOutputFileSet(IList<string> values)
        {
            if (values != null)
            {
                _task.OutputFiles = values.ToArray();
            }
        }

        private TaskManagerConsts.TaskScopeEnum convertFromScope(TaskService.WebTaskScope inScope)
        {
            return (TaskManagerConsts.TaskScopeEnum)inScope;
        }

        private TaskService.WebTaskScope convertToStatus(TaskManagerConsts.TaskScopeEnum ourScope)
        {
            return (TaskService.WebTaskScope)ourScope;
        }

        private TaskService.WebTaskStatus convertToStatus(TaskManagerConsts.TaskStatusEnum ourStatus)
        {
            int test = (int)ourStatus;

            switch (test)
            {
                case 6:
                    return TaskService.WebTaskStatus.Skipped;
                case 7:
                    return TaskService.WebTaskStatus.Claimed;
            }

            return (TaskService.WebTaskStatus)test;
        }

        private TaskManagerConsts.TaskStatusEnum convertFromStatus(TaskService.WebTaskStatus inStatus)
        {
            int test = (int)inStatus;
            TaskManagerConsts.TaskStatusEnum retVal = (TaskManagerConsts.TaskStatusEnum)test;

            switch (test)
            {
                case 6:
                    return TaskManagerConsts.TaskStatusEnum.Unknown;
                case 7:
                    return TaskManagerConsts.TaskStatusEnum.Claimed;
            }
            return retVal;
        }
        #endregion
    }
}
