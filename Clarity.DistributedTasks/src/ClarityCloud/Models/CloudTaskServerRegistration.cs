using System.Collections.Generic;
using System;

namespace Clarity.DistributedTasks.ClarityCloud.Models;

[Serializable]
public class CloudTaskServerRegistration
{
    public CloudTaskServerRegistration()
    {
        this.TaskDefinitions = new List<TaskDefinitions>();
    }

    public string externalId { get; set; }
    public string serverName { get; set; }

    public TaskServerType serverType { get; set; }

    public string version { get; set; }

    public string office { get; set; }

    public string timeZone { get; set; }

    public string ExternalIPAddress { get; set; }

    public IList<string> CadVersionsSupported { get; set; }

    public int memorySize { get; set; }

    public string cpuInfo { get; set; }

    public string windowsUser { get; set; }

    public string AutodeskUser { get; set; }

    public string autodeskUserExpiration { get; set; }

    public int maxNumberOfProcesses { get; set; }

    public int maxMemoryConsumption { get; set; }

    public bool allowMultipleWindowsSessions { get; set; }

    public IList<TaskDefinitions> TaskDefinitions { get; set; }

    public enum TaskServerType
    {
        Windows,
        Revit
    }
}

[Serializable]
public class TaskDefinitions
{
    public string taskType { get; set; }

    public string taskDisplayName { get; set; }

    public string configHeader { get; set; }

    public string category { get; set; }

    public string engine { get; set; }

    public List<string> platforms { get; set; }

    public List<string> scope { get; set; }

    public List<string> extensions { get; set; }

    public TaskConfiguration configuration { get; set; }

    public TaskDefinitions()
    {
    }
}

[Serializable]
public class TaskParameterDefinition
{
    public TaskParameterDefinition()
    {
        Value = "";
        HintTip = "";
        AutocompleteCloudGuid = "";
        Scope = "";
        Dialog = "";
        IsFilename = "";
        ProjectType = "";
        IsViewExpressionAvailable = "";
        Required = "";
        FilenameWholeModel = "";
        Items = new List<string>();
    }

    public string Type { get; set; }

    public string Name { get; set; }

    // This should alway be a string such that we can handle color inputs.
    // example; "#FF0000" which would make the color red. this field can also be "true", "ON" etc.
    public string Default { get; set; }

    public string HintTip { get; set; }

    public string AutocompleteCloudGuid { get; set; }

    public string Parent { get; set; }

    public string Action { get; set; }

    public string Condition { get; set; }

    public string Value { get; set; }

    public string IsFilename { get; set; }

    public string Dialog { get; set; }

    public string Required { get; set; }

    public string FilenameWholeModel { get; set; }

    public string ProjectType { get; set; }

    public string Scope { get; set; }

    public string IsViewExpressionAvailable { get; set; }

    public IList<string> Items { get; set; }

    // the results of the tasks don't show unless there is an output parameter we have to have one.
    // also we don't want to have to tell the report folks where the results are.
    // so we make thes so that when Cloud gets a registration they make two output fields for
    // the results meta data file and log file name
    // they parse the full path of the log and the results file from this value.
    internal static TaskParameterDefinition InternalParameter(string n, string v)
    {
        return new TaskParameterDefinition { Type = "Textbox", Name = n, Default = v, Parent = "", Action = "Hidden", Condition = "Always" };
    }
}

[Serializable]
public class TaskConfiguration
{
    public TaskConfiguration()
    {
        TaskParameters = new List<TaskParameterDefinition>();
        Validation = "NONE";
    }

    public IList<TaskParameterDefinition> TaskParameters { get; set; }

    public string Validation { get; set; }
}
