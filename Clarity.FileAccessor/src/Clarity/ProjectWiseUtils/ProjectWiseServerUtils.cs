using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Clarity.FileAccessor;

namespace Clarity.ProjectWiseUtils
{
    /// <summary>
    /// Rules of ProjectWise locations, written pw:\\server:datasource\folder\...
    /// </summary>
    public static class ProjectWiseServerUtils
    {
        private static readonly Regex _pwPath = new Regex(@"pw:\\\\(.+):([^\\]+)\\(.+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// True for a pw:\\server:datasource\folder location (either slash), false for a disk or other path
        /// </summary>
        public static bool IsProjectWiseTarget(string path)
        {
            string server = "";
            string dataSource = "";
            return !string.IsNullOrEmpty(path) && ExtractProjectWiseServer(path, ref server, ref dataSource);
        }

        /// <summary>
        /// Reads the server and datasource of a pw:\\server:datasource\folder location
        /// </summary>
        public static bool ExtractProjectWiseServer(string pWiseFolder, ref string server, ref string database)
        {
            Match m = _pwPath.Match(pWiseFolder.Replace('/', '\\'));
            if (!m.Success || m.Index != 0)
            {
                return false;
            }
            server = m.Groups[1].Value;
            database = m.Groups[2].Value;
            return true;
        }

        /// <summary>
        /// The project data a ProjectWise file accessor is initialized with for a task's project: the platform
        /// project id is the ProjectWise datasource (server:datasource) followed by the project's id there; the
        /// user and the password (as stored) are those of the project's PROJECTWISE settings on the central server.
        /// </summary>
        public static FileAccessorProjectData getDataForProjectwiseConnection(string project, string projectExternalId,
            string centralServer, string externalDatasource, System.Action<string> log, IDictionary<string, string> projectWiseSettings = null)
        {
            var platformProjectId = string.IsNullOrEmpty(projectExternalId) ? externalDatasource ?? "" : $"{externalDatasource}:{projectExternalId}";
            log?.Invoke($"ProjectWise project {project}: {platformProjectId}");
            string setting(string name) => projectWiseSettings?.FirstOrDefault(x => x.Key.ToUpper() == name.ToUpper()).Value ?? "";
            return new FileAccessorProjectData(project, platformProjectId, projectExternalId, setting("Username"), setting("Password")) { Server = centralServer };
        }
    }
}
