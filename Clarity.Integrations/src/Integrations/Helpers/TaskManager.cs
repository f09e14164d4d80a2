/*
 * Reads a task's Clarity project data from the distributed task manager. This covers the project's
 * models, narrowed by the task's filename wildcards, and the project's OAuth token with its access
 * token decrypted. Both reads obtain the manager the same way, write its messages to the task log,
 * and throw when the service returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Clarity.DistributedTasks;
using Clarity.Integrations.Models;
using Clarity.Integrations.Models.Projects;
using Clarity.SysUtils;
using Clarity.Tasks.Helpers;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.Integrations.Helpers
{
    public class TaskManager
    {
        public static List<ClarityProjectFiles.ProjectTaskModelTarget> GetFilteredProjectModels(Task task)
        {
            var tasksService = DistributedTasksFactory.GetTaskManager(task.Server, TaskManagerConsts.TaskServerProcessingTypes.BackupTimerToServiceDirectly.ToString(), (string msg) =>
            {
                task.AddToLog(msg, false);
            });
            string result = tasksService.GetProjectModels(task.ClarityProjectId, task.TypeName);

            if (string.IsNullOrEmpty(result))
            {
                throw new ApplicationException("There are no models associated with this project.");
            }

            List<ClarityProjectFiles.ProjectTaskModelTarget> fileList = ClarityProjectFiles.ProjectTaskModelTarget.DeserializeProjectModelTargets(result);
            // Filename Wildcards defaults to empty, which FilterList treats as no filter.
            return FilterList(fileList, task.GetParameterValue("Filename Wildcards", ""));
        }

        public static List<ClarityProjectFiles.ProjectTaskModelTarget> FilterList(List<ClarityProjectFiles.ProjectTaskModelTarget> files, string filterText)
        {
            List<ClarityProjectFiles.ProjectTaskModelTarget> results = new();
            // These values, or null and empty, return the very list passed in rather than a copy.
            if (filterText == "*.*" || filterText == "*" || filterText == "[ALL]" || string.IsNullOrEmpty(filterText))
            {
                return files;
            }

            // Example: "*.dgn;*.dwg\r\nplan*" splits into three patterns, and entries that are
            // blank after trimming are dropped.
            string[] filterPatterns = filterText.Split(new string[] { "\n", "\r\n", ";" }, StringSplitOptions.RemoveEmptyEntries);
            List<string> cleanFilters = new();
            foreach (var filter in filterPatterns)
            {
                if (filter != null && !string.IsNullOrEmpty(filter.Trim()))
                {
                    cleanFilters.Add(filter);
                }
            }

            foreach (ClarityProjectFiles.ProjectTaskModelTarget file in files)
            {
                // A file is kept when MatchesName accepts its name against the pattern list, and
                // the input order is preserved.
                if (FindFilesByRegex.MatchesName(file.Name, cleanFilters))
                {
                    results.Add(file);
                }
            }

            return results;
        }

        public static ClarityToken GetOauthTokenForProject(Task task, string oauthType)
        {
            var tasksService = DistributedTasksFactory.GetTaskManager(task.Server, TaskManagerConsts.TaskServerProcessingTypes.BackupTimerToServiceDirectly.ToString(), (string msg) =>
            {
                task.AddToLog(msg, false);
            });
            string result = tasksService.GetOauthForProject(task.ClarityProjectId, oauthType);

            if (string.IsNullOrEmpty(result))
            {
                throw new ApplicationException("There are no models associated with this project.");
            }

            ClarityToken oauthToken = JsonSerializer.Deserialize<ClarityToken>(result);
            // The stored access token must begin with the six-character "aes|||" prefix, which is
            // cut off before decryption; the decrypted value overwrites AccessToken on the
            // returned object.
            oauthToken.AccessToken = EncryptionHelper.DecryptAES(oauthToken.AccessToken.Substring("aes|||".Length), "<TOKEN_DECRYPTION_KEY>");
            return oauthToken;
        }
    }
}
