using System;
using System.IO;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.ProjectWiseUtils;
using Clarity.SysUtils;
using Telsavia.PluginAPI;

namespace Clarity.FileSync
{
    /// <summary>
    /// The local side of a sync task: a folder on disk or in ProjectWise.
    /// </summary>
    public static class FileSyncPathUtils
    {
        /// <summary>
        /// Checks the folder that the task syncs with and returns it ending with a backslash: a disk folder must be a full
        /// path, is created when missing and must be writable; a ProjectWise folder must be a pw:\\server:datasource\folder
        /// location and not a protected one.
        /// </summary>
        public static string validateSyncTarget(FileSyncLocationConsts.LocationType type, string path, Task t, string artifactFolder)
        {
            if (string.IsNullOrEmpty(path))
                throw new ApplicationException("You must specify a destination path!");
            path = path.Replace('/', '\\');
            if (!path.EndsWith("\\"))
                path += "\\";

            if (type == FileSyncLocationConsts.LocationType.ProjectWise)
            {
                if (!ProjectWiseServerUtils.IsProjectWiseTarget(path))
                    throw new ClarityException("The ProjectWise folder must be written pw:\\\\server:datasource\\folder: " + path, ClarityErrorCode.PARAMETER_INVALID);
                if (SecDefinition.IsBlockedDir(path, m => t.AddToLog(m, false)))
                    throw new ApplicationException("The destination folder: " + path + " is protected. Tasks cannot run against protected folder locations.");
                return path;
            }

            if (!Path.IsPathRooted(path))
                throw new ClarityException("The Target Folder must be configured as a full file path: " + path, ClarityErrorCode.PARAMETER_INVALID);
            try
            {
                path.ExistsOrCreateFolderThrow();
            }
            catch (Exception e) when (!string.IsNullOrEmpty(t.ClarityWindowsUserSid))
            {
                throw new ApplicationException("Error creating folder " + path + ": " + e.GetType().Name + " : " + e.Message + ". The task is running in a user security context. Verify the user has access to the path.");
            }
            path.TestWritable();
            return path;
        }
    }
}
