/*
 * Chooses a target-specific file accessor helper from a task's target type, builds output file
 * paths with an optional date suffix, and classifies a hub type string. Instances keep the task
 * and the accessor dictionary keyed by target type; the static members need neither.
 */
using System;
using System.Collections.Generic;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;
using System.IO;
using Clarity.FileAccessor;
using Clarity.DistributedTasks;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Guaranted to have the latest File Accessors 
    /// </summary>
    public class FileAccessorTaskUtils
    {
        protected readonly IDictionary<string, IProjectFileAccessor> _faManager;
        protected readonly Task _t;
        public FileAccessorTaskUtils(Telsavia.PluginAPI.Task t, IDictionary<string, IProjectFileAccessor> mgr)
        {
            _faManager = mgr;
            _t = t;
        }


        /// <summary>
        /// Wraps appVersion to avoid circular dependecies on RevitTaskPlugins.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="mgr"></param>
        /// <param name="appVersion"></param>
        /// <returns></returns>
        public static IFileAccessorTaskUtils GetFileAccessorUtils(Telsavia.PluginAPI.Task t, IDictionary<string, IProjectFileAccessor> mgr, string appVersion)
        {
            // The target type is upper-cased for both the switch and the dictionary lookup, so the
            // dictionary must use upper-case keys; a missing key throws KeyNotFoundException. The
            // FILE case takes no accessor from the dictionary, and any other type throws with the
            // opening-model error code.
            switch (t.TargetType.ToUpper()) {
                case "REVITSERVER":
                    return new RevitServerTaskFileAccessorUtil(t, mgr[t.TargetType.ToUpper()], appVersion);
                case "BIM360DOCS":
                    return new Bim360TaskFileAccessorUtil(t, mgr[t.TargetType.ToUpper()]);
                case "PROJECTWISE":
                    return new ProjectWiseTaskFileAccessorUtil(t, mgr[t.TargetType.ToUpper()]);
                case "FILE":
                    return new FileTaskFileAccessorUtil(t, appVersion);
                default:
                    throw new ClarityException("No file accessor found for " + t.TargetType.ToUpper() + "!", Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.OpeningModel, Task.TargetErrorType.Application);
            }
        }

        public static string GetTargetFileName(ProjectTaskModelTarget file, string outputFolder, bool appendDateToFile)
        {
            string fileName = Path.GetFileName(file.Name);
            // The date goes before the extension: Model.rvt becomes Model, then the local date as
            // eight yyyyMMdd digits, then .rvt. Only the file-name part of file.Name is kept.
            if (appendDateToFile) fileName = Path.GetFileNameWithoutExtension(file.Name) + DateTime.Now.ToString("yyyyMMdd") + Path.GetExtension(file.Name);
            return Path.Combine(outputFolder, fileName);
        }

		#region tests?
		public IProjectFileAccessor GetRevitServerProjectAccessorTypeNull()
        {
            IProjectFileAccessor revitServerAccessor = null;
            // Looks up the task's target type exactly as given, without upper-casing. It then
            // points the accessor's log at the task and initializes it with null project data.
            if (!_faManager.TryGetValue(_t.TargetType, out revitServerAccessor)) throw new ApplicationException("Where is the file accessor?");
            if (null == revitServerAccessor) throw new ApplicationException("Unable to get Revit Server file accessor instance!");
            revitServerAccessor.DefaultLogFunction = _t.AddToLog;
            revitServerAccessor.InitializeProjectData(null);
            return revitServerAccessor;
        }
        #endregion

        public static bool IsBIM360DOCS(string projId, string hubType)
        {
            bool isBIM360DOCS = false;
            // A null or empty hub type gives false; any other value gives true unless, once
            // lowered, it equals the single literal below.
            if (!string.IsNullOrEmpty(hubType)) {
                isBIM360DOCS = hubType.ToLower() != "projects:autodesk.core:project";
            }
            return isBIM360DOCS;
        }
    }
}
