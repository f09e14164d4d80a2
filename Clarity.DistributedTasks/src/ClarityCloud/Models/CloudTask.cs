/*
 * Models a task received as JSON from the cloud service and exposes it through ITask. Newtonsoft's
 * Required.Always makes deserialization throw when ExternalId, TypeName, Target or TargetType is
 * absent or null. GetTaskParameters turns the raw parameters into TaskParameter objects and fills
 * in defaults. GetInternalTask attaches output files and returns this same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.TaskService;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clarity.DistributedTasks.ClarityCloud.Models;

internal class CloudTask : ITask
{
    private readonly int? parentId;

    public CloudTask()
    {
        // Newtonsoft calls this constructor before setting properties, so these are defaults that
        // the JSON can overwrite.
        Server = "ClarityCloud";

        // OutputFiles starts as a non-null empty list even when the JSON has no output files.
        if (OutputFiles == null)
        {
            OutputFiles = new List<string>();
        }

        TaskProcessId = null;
        parentId = null;
        // ErrorType reads as System unless the JSON supplies a value.
        ErrorType = TaskErrorType.System;
    }

    public int Id { get; set; }

    [JsonProperty(Required = Required.Always)]
    public string ExternalId { get; set; }

    [JsonProperty(Required = Required.Always)]
    public string TypeName { get; set; }

    [JsonProperty(Required = Required.Always)]
    public string Target { get; set; }

    public string? Server { get; set; }

    public string Processor { get; set; }

    public string? AbsoluteTarget { get; set; }

    [JsonProperty(Required = Required.Always)]
    public string? TargetType { get; set; }

    public int Priority { get; set; }

    public string? ProjectSystem { get; set; }

    public string? ExternalProjectId { get; set; }

    public string? Username { get; set; }

    public bool HasActions { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public TaskManagerConsts.TaskScopeEnum Scope { get; set; }

    /// <summary>
    /// The property has no setter, so JSON cannot fill it and it stays false.
    /// </summary>
    public bool SpecificUserCredentials { get; }

    [JsonConverter(typeof(StringEnumConverter))]
    public TaskManagerConsts.TaskStatusEnum Status { get; set; }

    public int? FileLoadTime { get; set; }

    public IList<TaskEventLogEntry> LogEntries { get; set; }

    public string? UserSpecificResources { get; set; }

    public int? TaskProcessId { get; set; }

    public TaskErrorType? ErrorType { get; set; }

    public int? ErrorNumber { get; set; }

    public string? ErrorMessage { get; set; }

    public List<int>? ChildTasks { get; set; }

    public bool ProcessedPostAction { get; set; }

    public IList<string> OutputFiles { get; set; }

    public int RevitUserId { get; set; }

    public string? Project { get; set; }

    public string? ProjectExternalId { get; set; }

    public string? ProjectExternalDatasource { get; set; }

    public string? ActivityMessage { get; set; }

    public bool CreateActivity { get; set; }

    public string? ActivityUrl { get; set; }

    public string? ThumbnailUrl { get; set; }

    public DateTime DateStarted { get; set; }

    public DateTime DateCompleted { get; set; }

    public string? LogFile { get; set; }

    /// <summary>
    /// The password is never read from or written to JSON.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; set; }

    /// <summary>
    /// The private getter hides the raw list from other code, which reads it through
    /// GetTaskParameters. JsonProperty keeps it in serialization.
    /// </summary>
    [JsonProperty] // written for the CAD add-in, which reads the task as a WebTask
    public IList<CloudTaskParameter>? TaskParameters { private get; set; }

    /// <summary>
    /// parentId is only set in the constructor, to null, so this is always null.
    /// </summary>
    public int? ParentId => parentId;

    public DateTime DateCreate { get; set; }

    /// <summary>
    /// RetryCount is always 0 for cloud tasks.
    /// </summary>
    public int RetryCount => 0;

    public TaskWorksetOptions TaskWorksetOptions { get; set; }

    public IList<TaskParameter> GetTaskParameters()
    {
        if (this.TaskParameters == null)
        {
            // When there are no raw parameters, the region and project id defaults below are not
            // added either.
            return new List<TaskParameter>();
        }

        IList<TaskParameter> parameters = new List<TaskParameter>();
        foreach (var taskParam in this.TaskParameters)
        {
            parameters.Add(new TaskParameter(taskParam.Name, taskParam.Value));
        }

        // set the bim360 region name if not there
        if (!parameters.Any(x => x.Name.ToUpper() == "CLARITY.BIM360REGION"))
        {
            // Names are upper-cased before comparing, so a supplied "clarity.bim360Region" = "EU"
            // is kept and "US" is not appended.
            parameters.Add(new TaskParameter("CLARITY.BIM360REGION", "US"));
        }

        // set the clarity project external Id if not there
        if (!parameters.Any(x => x.Name.ToUpper() == "CLARITY.PROJECTEXTERNALID"))
        {
            // The value comes from ProjectExternalId and may be null.
            parameters.Add(new TaskParameter("CLARITY.PROJECTEXTERNALID", this.ProjectExternalId));
        }

        return parameters;
    }

    internal CloudTask GetInternalTask(IList<string> outputFiles)
    {
        // This mutates and returns the same object, so the caller's reference and the result are
        // one instance.
        this.onOutputFileSet(outputFiles);

        return this;
    }

    private void onOutputFileSet(IList<string>? values)
    {
        if (values != null)
        {
            // The stored value is an array copy: later changes to the caller's list do not reach
            // it, and it is fixed-size. A null argument leaves the existing list in place.
            this.OutputFiles = values.ToArray();
        }
    }
}

/// <summary>
/// A raw name/value pair from the task JSON, converted into TaskParameter by GetTaskParameters.
/// </summary>
public class CloudTaskParameter
{
    public string? Name { get; set; }

    public string Value { get; set; }
}
