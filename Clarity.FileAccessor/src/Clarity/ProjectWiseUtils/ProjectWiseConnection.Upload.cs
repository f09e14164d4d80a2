/*
 * Builds the connection a task uploads through from a pw:\\server:datasource\folder location,
 * reusing the task's ProjectWise file accessor after initializing it for the project. It returns
 * null for a location that is not a ProjectWise one, and the location's remaining folder becomes
 * BasePath, which later uploads resolve relative targets against.
 */
using System;
using System.Collections.Generic;
using Clarity.FileAccessor;

namespace Clarity.ProjectWiseUtils
{
    public partial class ProjectWiseConnection
    {
        /// <summary>
        /// The connection a task uploads to the pw:\\server:datasource\folder location with: the task server's ProjectWise
        /// file accessor, set up for the project; null when the location is no ProjectWise location.
        /// </summary>
        public static ProjectWiseConnection GetUploadTaskConnection(IDictionary<string, IProjectFileAccessor> accessors, ProjectWiseDalrafenProjectData project,
            ProjectWiseUploadOptions.DalrafenUploadOptions options, Action<string, bool> log, string pwFolder)
        {
            string server = "", dataSource = "";
            // A non-ProjectWise location returns null here, before any accessor is needed.
            if (!ProjectWiseServerUtils.ExtractProjectWiseServer(pwFolder, ref server, ref dataSource))
                return null;
            IProjectFileAccessor accessor;
            if (accessors == null || !accessors.TryGetValue("PROJECTWISE", out accessor) || accessor == null)
                throw new ApplicationException("No ProjectWise file accessor dll found.");
            // The warning is only logged; the connection is still built.
            if (options?.ActionsAreNotSupported == true)
                log?.Invoke("The task's actions do not see the documents uploaded to ProjectWise.", false);

            // The accessor is given server:datasource as the datasource, plus the user and
            // password from the project's PROJECTWISE settings.
            accessor.InitializeProjectData(ProjectWiseServerUtils.getDataForProjectwiseConnection(project.ProjectName, project.DalrafenProjectId,
                project.DalrafenHostServer, server + ":" + dataSource, m => log?.Invoke(m, false), project.ProjectWiseSettings));
            string path = pwFolder.Replace('/', '\\');
            // BasePath is what follows server:datasource; e.g. pw:\\srv:ds\Docs\Proj finds srv:ds
            // at 5, skips 3+1+2 to index 11, and trims the slashes of \Docs\Proj to Docs\Proj.
            return new ProjectWiseConnection
            {
                fileAccessor = accessor,
                Server = server,
                DataSource = dataSource,
                BasePath = path.Substring(path.IndexOf(server + ":" + dataSource, StringComparison.OrdinalIgnoreCase) + server.Length + 1 + dataSource.Length).Trim('\\')
            };
        }
    }
}
