using System;
using System.Linq;
using System.Threading.Tasks;

namespace Telsavia.PluginAPI
{
    public static class TaskExtension
    {
        public static void SetErrorMessage(this Task t, string s, bool add = false)
        {
            //for winforms
            if (add && !string.IsNullOrEmpty(t.ErrorMessage))
                t.ErrorMessage += " " + s;
            else
                t.ErrorMessage = s;
        }

        public static void SetErrorMessage(this Task t, string s, Task.TargetErrorType type, bool errorStatus = true)
        {
            t.ErrorMessage = s;
            t.ErrorType = type;
            if (errorStatus) t.Status = Task.TaskStatusEnum.Error;
        }

        public static void SetErrorMessage(this Task t, string s, Task.TargetErrorType type, bool errorStatus, bool add = false)
        {
            //for winforms
            if (add && !string.IsNullOrEmpty(t.ErrorMessage))
                t.ErrorMessage += " " + s;
            else
                t.ErrorMessage = s;
            t.ErrorType = type;
            if (errorStatus) t.Status = Task.TaskStatusEnum.Error;
        }

        public static bool IsBIM360DocTarget(this Task t)
        {
            return t.TargetType.ToUpper().StartsWith("BIM360");
        }

        public static bool IsProjectWiseTarget(this Task t)
        {
            return t.TargetType.ToUpper().StartsWith("PROJECTWISE");
        }

        public static string GetBIMModelGuid(this Task t)
        {
            if (!t.TargetType.StartsWith("BIM360"))
            {
                return "";
            }
            string clarityGuid = t.GetParameterValue("CLARITY.BIM360MODELGUID", "");
            string modelGuid = t.GetParameterValue("MODELGUID", "");
            if (!string.IsNullOrEmpty(clarityGuid)) return clarityGuid;
            else return modelGuid;
        }

        public static string GetBIMProjectGuid(this Task t)
        {
            if (!t.TargetType.StartsWith("BIM360"))
            {
                return "";
            }
            string clarityGuid = t.GetParameterValue("CLARITY.BIM360PROJECTGUID", "");
            string projectGuid = t.GetParameterValue("PROJECTGUID", "");
            if (!string.IsNullOrEmpty(clarityGuid)) return clarityGuid;
            else return projectGuid;
        }

        public static string GetBIMHubId(this Task currentTask)
        {
            return currentTask.GetParameterValue("CLARITY.HUBID"); 
        }

        public static string GetBIMHubName(this Task currentTask)
        {
            return currentTask.GetBIM360HubName();
        }      

        /// <summary>
        /// Gets the proper c4r project external id for a task, preferring the CLARITY.EXTERNALPROJECTID over the task.ExternalProjectId
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string GetExternalProjectId(this Task t)
        {
            string projectId = t.GetParameterValue("CLARITY.EXTERNALPROJECTID", "");
            if (string.IsNullOrEmpty(projectId) || projectId.ToUpper() == "ERROR")
                projectId = t.ExternalProjectId;

            if (string.IsNullOrEmpty(projectId))
                throw new ApplicationException("The datasource external project id for task was not set??");

            return projectId;
        }

        /// <summary>
        /// Returns true if either the "USE WORKING COPY IN BIM360" or the "OPEN LIVE MODEL" parameter is set
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static bool IsLiveModelEnabled(this Task t)
        {
            bool useWorkingCopy = t.GetParameterBool("USE WORKING COPY IN BIM360", false);
            bool openLiveModel = t.GetParameterBool("OPEN LIVE MODEL", false);
            return useWorkingCopy | openLiveModel;
        }

        /// <summary>
        /// Gets the CLARITY.PROJECTEXTERNALID parameter of a task, throws if it is not set
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string GetClarityProjectId(this Task t)
        {
            string projectId = t.GetParameterValue("CLARITY.PROJECTEXTERNALID", "");
            if (string.IsNullOrEmpty(projectId))
                throw new ApplicationException("The clarity project id for task was not set??");

            return projectId;
        }

        /// <summary>
        /// This Task extension method will return defaultValue if the param is not found/set
        /// otherwise, it will return a Trim'ed value for whatever the user put into the Tasks->Parameters tab of Clarity 
        /// </summary>
        /// <param name="t"></param>
        /// <param name="paramName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string GetTaskParameterValue(this Task t, string paramName, string defaultValue)
        {
            string value = t.GetTaskParameterValue(paramName);
            if (value == null)
                return defaultValue;
            return value.Trim();
        }

        /// <summary>
        /// This Task extension method will return null only if the param is not found/set
        /// otherwise, it will return a Trim'ed value for whatever the user put into the Tasks->Parameters tab of Clarity 
        /// </summary>
        /// <param name="t"></param>
        /// <param name="paramName"></param>
        /// <returns></returns>
        public static string GetTaskParameterValue(this Task t, string paramName)
        {
            var tp = t.TaskParameters.Where(tp1 => tp1.Name.ToUpper() == paramName.ToUpper()).FirstOrDefault();
            if (tp == null || tp.Value == null)
                return null;

            return tp.Value.Trim();
        }

        /// <summary>
        /// This Task extension method returns null if the param is not found or all of its values are unset or "Error".
        /// Otherwise, it will return the first Trim'ed value that is not "Error"
        /// </summary>
        /// <param name="t"></param>
        /// <param name="paramName"></param>
        /// <returns></returns>
        public static string GetTaskParameterValueError(this Task t, string paramName)
        {
            var tps = t.TaskParameters.Where(tp1 => tp1.Name.ToUpper() == paramName.ToUpper()).ToList();
            if (tps == null)
                return null;

            foreach (var tp in tps)
            {
                var v = tp.Value?.Trim();
                if (v != null && v.ToUpper() != "ERROR")
                    return v;
            }

            return null;
        }

        /// <summary>
        /// Used by implementors of FileAccessor interface (as defined in Clarity.FileAccessor)
        /// </summary>
        /// <param name="externalprojId"></param>
        /// <param name="projName"></param>
        /// <param name="hubType"></param>
        /// <param name="hubName"></param>
        /// <param name="hubId"></param>
        /// <param name="region"></param>
        public static void GetC4RParameters(this Task t, ref string externalprojId, ref string projName, ref string hubType, ref string hubName, ref string hubId, ref string region, ref string modelId)
        {
            externalprojId = t.GetExternalProjectId();
            projName = t.GetTaskParameterValue("CLARITY.SKYSCRAPERPROJECTNAME");
            hubType = t.GetTaskParameterValue("CLARITY.HUBTYPE");
            hubId = t.GetBIMHubId();
            hubName = t.GetBIMHubName();
            modelId = t.GetTaskParameterValue("CLARITY.MODELEXTERNALID");
            region = t.GetTaskParameterValue("CLARITY.BIM360REGION", "US");
        }

    }
}
