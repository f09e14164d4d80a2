/*
 * Builds Revit ModelPath objects for task models. When opening directly, GetModelPath converts the
 * region, project GUID and model GUID into a cloud path; otherwise it converts the plain
 * user-visible path. HideConsumedShared reads a task flag for BIM360 targets.
 */
#region

using System;
using System.Linq;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;

#endregion

namespace DalviVia
{
	public static class BIM360ModelPathUtils
	{
		#region Public Methods and Operators

		public static ModelPath GetModelPath(Task t, ModelDownloadDetails modelDetails, string revitUserName, bool openDirectly = false)
		{
			if (openDirectly)
			{
				// A missing project GUID is taken from the CLARITY.BIM360PROJECTGUID task
				// parameter, matched case-insensitively. It is written back into modelDetails, so
				// the caller's object sees it too.
				if (string.IsNullOrEmpty(modelDetails.ProjectGuid))
				{
					var projectGuidParam = t.TaskParameters.FirstOrDefault(tp => tp.Name.ToUpper() == "CLARITY.BIM360PROJECTGUID");
					if (projectGuidParam != null)
						modelDetails.ProjectGuid = projectGuidParam.Value;
				}

				// Used only in the error message below, to name the account that may lack access.
				var revitUser = string.IsNullOrEmpty(revitUserName) ? "Unknown user" : revitUserName;
				if (string.IsNullOrEmpty(modelDetails.ModelGuid))
					throw new ApplicationException(
						"Unable to get cloud path because model guid task parameter is invalid!");
				if (string.IsNullOrEmpty(modelDetails.ProjectGuid))
					throw new ApplicationException(
						"Unable to get cloud path because project guid task parameter is invalid!");

				try
				{
					// Malformed GUID strings make the Guid constructor throw; that and any
					// conversion error are rethrown as an ApplicationException that names the
					// user.
					return ModelPathUtils.ConvertCloudGUIDsToCloudPath(modelDetails.Region, new Guid(modelDetails.ProjectGuid),
						new Guid(modelDetails.ModelGuid));
				}
				catch (Exception ex)
				{
					throw new ApplicationException($"Exception getting cloud path from BIM360. {ex.Message}. Check User : {revitUser} is logged in and has access.");
				}
			}

			return ModelPathUtils.ConvertUserVisiblePathToModelPath(modelDetails.Path);
		}

		internal static bool HideConsumedShared(Clarity.DistributedTasks.Task t)
		{
			if (!t.TargetType.StartsWith("BIM360"))
				return false;

			// Only BIM360 targets qualify; the parameter is compared case-insensitively with TRUE,
			// with "true" passed as the second argument.
			if (t.GetTaskParam("Hide Shared/Consumed in BIM360", "true").ToUpper() == "TRUE")
				return true;

			return false;
		}

		#endregion

		#region String

		/// <summary>
		/// Path serves opens that are not direct, while Region and the two GUIDs serve direct cloud
		/// opens.
		/// </summary>
		public class ModelDownloadDetails
		{
			#region Public Properties and Methods

			public string Path { get; set; }

			public string ModelGuid { get; set; }

			public string ProjectGuid { get; set; }

			public string Region { get; set; }

			#endregion
		}

		#endregion
	}
}
