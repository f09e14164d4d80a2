/*
 * Describes everything processing code can read from or record on a distributed task. Fixed facts
 * such as identity, target, project, owner and priority are get-only. Status, timing, error
 * details, log entries, output files, activity fields and the password can be set as the task
 * runs.
 */
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.TaskService;
using System;
using System.Collections.Generic;

namespace Clarity.DistributedTasks
{
    public interface ITask
    {
        int Id { get; }
        string ExternalId { get; }
        string TypeName { get; }
        string Target { get; }
        string Server { get; }
        string Processor { get; }
        string AbsoluteTarget { get; }
        string TargetType { get; }
        int Priority { get; }
        string ProjectSystem { get; }
        string ExternalProjectId { get; }
        string Username { get; }
        bool HasActions { get; }
        TaskManagerConsts.TaskScopeEnum Scope { get; }
        bool SpecificUserCredentials { get; }
        TaskManagerConsts.TaskStatusEnum Status { get; set; }
        /// <summary>
        /// Nullable ints such as FileLoadTime, TaskProcessId and ErrorNumber let a task carry no
        /// value until one is recorded.
        /// </summary>
        int? FileLoadTime { get; set; }
        IList<TaskEventLogEntry> LogEntries { get; set; }
        string UserSpecificResources { get; }
        int? TaskProcessId { get; set; }
        TaskErrorType? ErrorType { get; set; }
        int? ErrorNumber { get; set; }
        string ErrorMessage { get; set; }
        int? ParentId { get; }
        string ProjectExternalDatasource { get; }
        string Project { get; }
        int RevitUserId { get; }
        bool CreateActivity { get; set; }
        string ActivityMessage { get; set; }
        string ActivityUrl { get; set; }
        string ThumbnailUrl { get; set; }
        DateTime DateCreate { get; }
        DateTime DateCompleted { get; set; }
        DateTime DateStarted { get; set; }
        string LogFile { get; set; }
        string Password { get; set; }
        IList<TaskParameter> GetTaskParameters();
        List<int> ChildTasks { get; }
        bool ProcessedPostAction { get; set; }
        IList<string> OutputFiles { get; set; }
        /// <summary>
        /// RetryCount is get-only here, so code holding only an ITask cannot change it.
        /// </summary>
        int RetryCount { get; }
        TaskWorksetOptions TaskWorksetOptions { get; set; }
    }
}
