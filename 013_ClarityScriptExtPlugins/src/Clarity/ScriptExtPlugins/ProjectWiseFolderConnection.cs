using System;
using System.Collections.Generic;
using Clarity.FileAccessor;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProjectWiseUtils;
using Telsavia.PluginAPI;

namespace Clarity.ScriptExtPlugins
{
    /// <summary>
    /// The connection to a pw:\\server:datasource\folder location through the task server's ProjectWise file accessor.
    /// </summary>
    internal static class ProjectWiseFolderConnection
    {
        internal static ProjectWiseConnection Open(IDictionary<string, IProjectFileAccessor> fileAccessors, string pwFolder)
        {
            IProjectFileAccessor accessor;
            if (fileAccessors == null || !fileAccessors.TryGetValue("PROJECTWISE", out accessor))
                throw new ClarityException("Unable to connect to ProjectWise on this task server: " + Environment.MachineName, ClarityErrorCode.CWS_DOWNLOAD_ERROR);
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
    }
}
