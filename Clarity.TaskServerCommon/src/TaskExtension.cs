/*
 * Converts a DistributedTasks task into a TaskActionAPI task. Task fields, parameters and output
 * files are copied into a TaskData. The server address and SSL flag are looked up in a settings
 * context shaped as category, then name, then value, with the task's own server and false as
 * fallbacks. The detailed logger and duplicate parameter reports both write to the given log
 * callback.
 */
using Clarity.DistributedTasks;
using System;
using System.Collections.Generic;

namespace Clarity.TaskServerCommon
{
    public static class TaskExtension
    {

        public static TaskActionAPI.Task Copy(this Task t, string rootFolder, bool? FIPSEnabled, Dictionary<string, Dictionary<string,string>> context, Action<string> logF)
        {
            // "Server Public Name" is looked up in any category. Without it, the task's own server
            // is used.
            var serverUrl = lookupDataString(context,"Server Public Name", t.Server);
            TaskActionAPI.TaskData tData = new TaskActionAPI.TaskData()
            {
                TaskParameters = copyParameters(t.Parameters,logF),
                Server = serverUrl,
                RevitUserId = t.RevitUserId,
                ProjectWorkingFolder = "",
                ProjectId = t.ClarityProjectId,
                ProjectName = t.Project,
                TargetType = t.TargetType,
                Target = t.Target,
                TypeName = t.TypeName,
                Name = t.ToString(),
                Id = t.Id,
            };
            tData.OutputFiles = new List<string>();
            // Copies the output file list item by item, so adding to the new list does not change
            // the source task's list.
            foreach (var f in t.OutputFiles)
                tData.OutputFiles.Add(f);
            //add it later because we need the data object above set
            return new TaskActionAPI.Task(tData, 
                lookupDataString(context, "Server Public Name",t.Server), 
                lookupDataBool(context, "Use SSL", false),
                FIPSEnabled,
                new PostTaskActionDetailedLogger(logF)
                )
                {
                    OutputRootFolder = rootFolder
                };
        }

        /// <summary>
        /// Keeps the first value for a repeated parameter name and logs each later duplicate
        /// instead of throwing.
        /// </summary>
        private static Dictionary<string, string> copyParameters(IList<TaskParameter> parameters, Action<string> logF)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (var item in parameters)
            {

                if (dict.ContainsKey(item.Name))
                    logF?.Invoke("Duplicate key found in parameter copy: " + item.Name + ", " + item.Value);
                else
                    dict.Add(item.Name, item.Value);
            }
            return dict;
        }

        /// <summary>
        /// Returns the value from the first category, in dictionary enumeration order, that has the
        /// keyword.
        /// </summary>
        private static string lookupDataString(Dictionary<string, Dictionary<string, string>> dict, string keyword, string defaultValue)
        {
            if (dict == null)
                return defaultValue;
            foreach (var k in dict.Keys)
            {
                if (dict[k].ContainsKey(keyword))
                {
                    return dict[k][keyword];
                }
            }
            return defaultValue;


        }
        /// <summary>
        /// Unlike the string lookup, the loop does not stop at a match, so the last category
        /// holding the keyword wins. "YES" or "TRUE" in any letter case gives true. Any other
        /// value, such as "1", gives false. A missing keyword or null context gives the default.
        /// </summary>
        private static bool lookupDataBool(Dictionary<string, Dictionary<string, string>> dict, string keyword, bool defaultValue)
        {
            if (dict == null)
                return defaultValue;
            string v = null;
            foreach (var k in dict.Keys)
            {
                if (dict[k].ContainsKey(keyword))
                {
                    v = dict[k][keyword];
                }

            }
            if (v == null)
                return defaultValue;
            if (v.ToUpper() == "YES" || v.ToUpper() == "TRUE")
                return true;

            return (v.ToUpper() == (true.ToString().ToUpper()));


        }
    }
}
