using System;
using System.Collections.Generic;
using Clarity.FileAccessor;
using Clarity.FileSync;
using Clarity.ProjectWiseUtils;
using Telsavia.PluginAPI;

namespace Clarity.Integrations
{
    /// <summary>
    /// The local side of a download or sync: a folder on disk, or a ProjectWise folder reached through the task server's ProjectWise file accessor.
    /// </summary>
    internal static class SyncTargetFolder
    {
        /// <summary>
        /// The connection to a pw:\\server:datasource\folder location, its accessor set up for the task's project.
        /// </summary>
        internal static ProjectWiseConnection Connect(IDictionary<string, IProjectFileAccessor> accessors, string pwFolder, Task t)
        {
            IProjectFileAccessor accessor;
            if (accessors == null || !accessors.TryGetValue("PROJECTWISE", out accessor))
                throw new ApplicationException("No ProjectWise file accessor dll found.");
            var projectId = t.GetParameterValue("CLARITY.PROJECTEXTERNALID", "");
            accessor.InitializeProjectData(ProjectWiseServerUtils.getDataForProjectwiseConnection(t.Project, projectId, t.Server, t.ProjectExternalDatasource,
                m => t.AddToLog(m, false), Clarity.DistributedTasks.DistributedTasksFactory.GetProjectPluginSettingsManager(t.Server)?.GetProjectSettings("PROJECTWISE", projectId)));

            string server = "", dataSource = "";
            ProjectWiseServerUtils.ExtractProjectWiseServer(pwFolder, ref server, ref dataSource);
            string path = pwFolder.Replace('/', '\\');
            return new ProjectWiseConnection
            {
                fileAccessor = accessor,
                Server = server,
                DataSource = dataSource,
                BasePath = path.Substring(path.IndexOf(server + ":" + dataSource, StringComparison.OrdinalIgnoreCase) + server.Length + 1 + dataSource.Length).Trim('\\')
            };
        }

        /// <summary>
        /// The files of the local side, with paths relative to its folder.
        /// </summary>
        internal static IList<IFileSync> Files(ProjectWiseConnection projectWise, string folder, bool includeSubfolders)
        {
            return projectWise != null ? ProjectWiseFileSearch.Search(projectWise, includeSubfolders, false) : FileSystemSearch.Search(folder, includeSubfolders);
        }
    }
}
