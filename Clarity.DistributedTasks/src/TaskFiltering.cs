using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks;

/// <summary>
/// Picks, from the tasks a server offers, those that a Revit task server of one version can run.
/// </summary>
public static class TaskFiltering
{
    public enum TaskFilterProjectSystemValidity
    {
        /// <summary>No version to filter by: every task stays.</summary>
        Invalid,
        Valid
    }

    public class ProjectSystemTask
    {
        public ProjectSystemTask(int id, string scope, string projectSystem, string targetType, string typeName)
        {
            Id = id;
            Scope = scope;
            ProjectSystem = projectSystem;
            TargetType = targetType;
        }

        public int Id { get; }
        public string Scope { get; }
        public string ProjectSystem { get; }
        public string TargetType { get; }
    }

    /// <summary>
    /// Keeps the tasks whose model version (ProjectSystem) is projectSystemFilter, tasks that need
    /// no model version (server scope or none given), and, when upgrades are enabled, file and
    /// ProjectWise tasks of an older version, which this Revit opens by upgrading. Only a Revit
    /// task server with a version year filters; for any other the result is Invalid and the list
    /// stays as it is.
    /// </summary>
    public static TaskFilterProjectSystemValidity FilterByProjectSystemVersion(string projectSystemFilter,
        TaskManagerConsts.TaskServerProcessingTypes serverType, bool enableUpgradeTasks, ref List<ProjectSystemTask> tasks)
    {
        if (serverType != TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer || !int.TryParse(projectSystemFilter, out var version))
            return TaskFilterProjectSystemValidity.Invalid;

        tasks = tasks.Where(t =>
            string.IsNullOrEmpty(t.ProjectSystem)
            || string.Equals(t.Scope, TaskManagerConsts.TaskScopeEnum.Server.ToString(), System.StringComparison.OrdinalIgnoreCase)
            || t.ProjectSystem == projectSystemFilter
            || (enableUpgradeTasks && int.TryParse(t.ProjectSystem, out var taskVersion) && taskVersion < version
                && (t.TargetType == "FILE" || t.TargetType == "PROJECTWISE"))).ToList();
        return TaskFilterProjectSystemValidity.Valid;
    }
}
