/*
 * Works with the project's model list through a distributed task manager that is resolved from the
 * task's server on each call. getProjectFiles fetches the models as JSON and wraps each one in
 * ProjectTaskModelTargetEx. UpdateTargetsWithNewInfo reports a processed model's old and new
 * identifiers. FilterList narrows a list by name patterns. The wrapper copies the base fields,
 * trims leading slashes from the name, sets FileType from the target type and the name, and
 * decides whether a BIM360 model must be downloaded rather than opened directly.
 */
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using System.Collections.Generic;
using System;
using System.Linq;
using Clarity.SysUtils;
using System.Text.Json;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;

namespace Telsavia.RevitTaskPlugins
{
    public static class ProjectTaskModels
    {
        /// <summary>
        /// Retrieves the list of all files associated with the task.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static List<ProjectTaskModelTargetEx> getProjectFiles(Task t)
        {
            // A fresh manager is built for every call, and its messages go to the task log with
            // the false flag.
            ITaskManager mgr = getTaskManagerFromTask(t);
            t.AddToLog("Calling Get ProjectModels API for " + t.Server, true);
            var projectInfo = mgr.GetProjectModels(t.ClarityProjectId, t.TypeName);
            // A null or empty response raises an ApplicationException, which this method does not
            // catch.
            if (string.IsNullOrEmpty(projectInfo))
            {
                throw new ApplicationException("There are no models associated with this project.");
            }
            // Property names in the JSON are matched without regard to case.
            var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };
            var srcFiles = ProjectTaskModelTarget.DeserializeProjectModelTargets(projectInfo, options);

            var files = new List<ProjectTaskModelTargetEx>();
            foreach (var f in srcFiles)
            {
                // Each wrapper normalises its name and file type using the task's target type.
                var r = new ProjectTaskModelTargetEx(f, t.TargetType);
                files.Add(r);
            }
            return files;

        }


        /// <summary>
        /// Updates Clarity that this file has been processed by this task and reports the output files. 
        /// </summary>
        /// <param name="t"></param>
        /// <param name="oldUrn"></param>
        /// <param name="newUrn"></param>
        /// <param name="newGuid"></param> If guid is provided, it indicates the autodesk360 id.
        /// <returns>Returns if the call ran successfully.</returns>
        public static bool UpdateTargetsWithNewInfo(Task t, string oldUrn, string newUrn, string? newGuid)
        {
            try
            {
                // Only the last colon-separated segment is sent, without any query string. For
                // example, "urn:a:b:item123?version=2" becomes "item123".
                var idx = oldUrn.Split(':').Last();
                idx = idx.Split('?').First();
                var new_idx = newUrn.Split(':').Last();
                new_idx = new_idx.Split('?').First();
                ITaskManager mgr = getTaskManagerFromTask(t);
                t.AddToLog("Calling Update ProjectModels API for " + t.Server, true);
                var update = new ProjectTaskModelTargetUpdate()
                {
                    OldUrn = idx,
                    NewUrn = new_idx,
                    NewGuid = newGuid,
                       
                };

                // The manager's result is returned. Any exception, including one from a null URN,
                // is logged with its stack trace and gives false.
                var results = mgr.UpdateProjectModels(t.ClarityProjectId, update);
                return results;

            }
            catch (Exception e)
            {
                t.AddToLog("Encountered an unexpected error while trying to update the model information: " + e.GetType().Name + ": " + e.Message, true);
                t.AddToLog(e.StackTrace, false);
                return false;
            }
        }

        public static IList<ProjectTaskModelTargetEx> FilterList(IList<ProjectTaskModelTargetEx> files, string filterText)
        {
            var filteredFiles = new List<ProjectTaskModelTargetEx>();
            // A wildcard or empty filter returns the same list instance, not a copy.
            if (filterText == "*.*" || filterText == "*" || filterText == "[ALL]" || string.IsNullOrEmpty(filterText))
            {
                return files; // nothing to do, there is no filter applied
            }
            // Patterns are separated by newlines or semicolons; for example, "A*;B*" gives two
            // patterns.
            string[] lines = filterText.Split(new[] { "\n", "\r\n", ";" }, StringSplitOptions.RemoveEmptyEntries);
            List<string> fixedFilters = new List<string>();
            foreach (var l in lines)
            {
                // Whitespace-only entries are dropped, but the entries that are kept are not
                // trimmed.
                if (l != null && !string.IsNullOrEmpty(l.Trim()))
                {
                    fixedFilters.Add(l);
                }
            }
            foreach (var f in files)
            {
                // A file is kept if FindFilesByRegex.MatchesName accepts its name against the
                // pattern list.
                if (FindFilesByRegex.MatchesName(f.Name, fixedFilters))
                {
                    filteredFiles.Add(f);
                }
            }
            return filteredFiles;
        }



        static Clarity.DistributedTasks.Interfaces.ITaskManager getTaskManagerFromTask(Telsavia.PluginAPI.Task t)
        {
            // The manager is requested for the ClarityRevitTaskServer processing type on the
            // task's server.
            var mgr = Clarity.DistributedTasks.DistributedTasksFactory.GetTaskManager(t.Server,
               Clarity.DistributedTasks.TaskManagerConsts.TaskServerProcessingTypes.ClarityRevitTaskServer.ToString(), (msg) => t.AddToLog(msg, false));
            return mgr;
        }
    }

    /// <summary>
    /// Extending the ProjectTaskModelTarget to provide convenience functionalities
    /// </summary>
    public class ProjectTaskModelTargetEx : ProjectTaskModelTarget
    {
        public ProjectTaskModelTargetEx(ProjectTaskModelTarget f, string targetType)
        {
            this.Name = f.Name;
            this.ExternalId = f.ExternalId;
            this.Guid = f.Guid;
            this.ModelType = f.ModelType;
            this.FileType = f.FileType;
            init(targetType);
        }

        private void init(string targetType)
        {
            // formatName runs first so that the "RSN:" prefix check in findType sees the trimmed
            // name; "/RSN:x" becomes "RSN:x" and is then detected.
            formatName();
            findType(targetType);
        }

        public bool NeedsDownload(Task t)
        {
            // Each early true means the model cannot be opened directly, so it has to be
            // downloaded.
            if (!t.IsBIM360DocTarget()) //should have been already checked but we should have it here for unit testing
            {
                return true;
            }
            if (!SupportsBIM360Open(t))
            {
                return true;
            }
            // make sure we have supporting information to open the BIM360 file
            if (string.IsNullOrEmpty(Guid))
            {
                return true;
            }
            // An empty ModelType passes this check. Any other value must equal
            // "application/vnd.autodesk.r360", ignoring case.
            if (!string.IsNullOrEmpty(ModelType))
            {
                if (ModelType.ToLower() != "application/vnd.autodesk.r360")
                {
                    return true;
                }
            }
            string BIM360ProjectGuid = "";
            // The project GUID comes from a task parameter whose name is matched
            // case-insensitively.
            var data = t.TaskParameters.FirstOrDefault(tp => tp.Name.ToUpper() == "CLARITY.BIM360PROJECTGUID");
            if (data != null)
            {
                BIM360ProjectGuid = data.Value;
            }
            if (string.IsNullOrEmpty(BIM360ProjectGuid))
            {
                return true;
            }

            return false;
        }

        private void findType(string targetType)
        {
            // A known target type sets a base type. ProjectWise returns at once, while the other
            // types fall through to the name rules, which can override them. For example, a BIM360
            // target named "rsn:x" ends up as RevitServer, and an unmatched type keeps the copied
            // FileType unless a name rule applies.
            switch (targetType)
            {
                case "REVITSERVER":
                    FileType = EFileType.RevitServer;
                    break;
                case "BIM360DOCS":
                case "BIM360":
                    FileType = EFileType.BIM360;
                    break;
                case "PROJECTWISE":
                    FileType = EFileType.ProjectWise;
                    return;
                default:
                    break;
            }
            if (Name.ToUpper().StartsWith("RSN:"))
            {
                FileType = EFileType.RevitServer;
            }
            else if (Name.IsUnc())
            {
                FileType = EFileType.PC;
            }

        }

        private bool SupportsBIM360Open(Task t)
        {
            if (!t.IsBIM360DocTarget()) //should have been already checked but we should have it here for unit testing
            {
                return false;
            }
            // A direct open also requires the live-model setting to be enabled.
            return t.IsLiveModelEnabled(); //determined by clarity.bim360livemodels parameter
        }

        private void formatName()
        {
            // All leading slashes are removed; for example, "//a/b.rvt" becomes "a/b.rvt".
            Name = Name.TrimStart('/');
        }
    }
}
