/*
 * Builds a FileAccessorModelData from a task's parameters: the external project and model ids, the
 * file name taken from the task's target path, and the model and project GUIDs the task carries.
 * Before these are collected, the model id is checked by a validator built for the project's
 * region, whose parameter defaults to "US".
 */
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Models;
using Clarity.FileAccessor;
using Telsavia.PluginAPI;
using System.IO;

namespace Telsavia.RevitTaskPlugins
{
    public static class FileAccessorModelDataExtensions
    {
        public static FileAccessorModelData FromTask(this Task task)
        {
            var projectExternalId = task.GetExternalProjectId();
            var modelExternalId = task.GetTaskParameterValue("CLARITY.MODELEXTERNALID");
            var region = BIM360ProjectLookup.Get(projectExternalId, task.GetParameterValue("CLARITY.BIM360REGION", "US"));
            var validator = new IdtoUrnValidator(region);
            validator.ValidateModelUrn(modelExternalId, throwOnError: true);
            var projectCollaborationId = task.GetTaskParameterValue("CLARITY.MODELEXTERNALID");
            var modelFileNameInRevit = Path.GetFileName(task.Target);
            // The Clarity id and the project collaboration GUID always start empty here.
            var modelClarityId = "";
            var projectCollaborationGuid = "";
            var modelCollaborationGuid = task.GetBIMModelGuid();
            var projectCollaborationGuidFromTask = task.GetBIMProjectGuid();
            return new FileAccessorModelData(
                projectExternalId,
                modelExternalId,
                projectCollaborationId,
                modelFileNameInRevit,
                modelClarityId,
                projectCollaborationGuid,
                modelCollaborationGuid,
                projectCollaborationGuidFromTask);
        }
    }
}
