using System.Collections.Generic;
using Clarity.FileAccessor;
using Clarity.ProjectWiseUtils;
using Telsavia.PluginAPI;

namespace Clarity.ScriptExtPlugins
{
    /// <summary>
    /// The connection to a pw:\\server:datasource\folder location through the task server's ProjectWise file accessor,
    /// set up for the task's project; null for a location that is not in ProjectWise.
    /// </summary>
    internal static class ProjectWiseFolderConnection
    {
        internal static ProjectWiseConnection Open(IDictionary<string, IProjectFileAccessor> fileAccessors, string pwFolder, Task t)
        {
            var project = new ProjectWiseDalrafenProjectData
            {
                DalrafenHostServer = t.Server,
                DalrafenProjectId = t.GetParameterValue("CLARITY.PROJECTEXTERNALID", ""),
                ProjectName = t.Project,
                ProjectWiseSettings = Clarity.DistributedTasks.DistributedTasksFactory.GetProjectPluginSettingsManager(t.Server)?.GetProjectSettings("PROJECTWISE", t.GetParameterValue("CLARITY.PROJECTEXTERNALID", ""))
            };
            return ProjectWiseConnection.GetUploadTaskConnection(fileAccessors, project, null, t.AddToLog, pwFolder);
        }
    }
}
