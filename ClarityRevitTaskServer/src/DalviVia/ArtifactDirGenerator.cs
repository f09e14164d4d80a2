/*
 * Works out the folder where a task's artifacts go, from the task's scope, its target type and the
 * path of the model that was actually opened. Project and Server scopes get fixed folders under
 * the artifact root. For other scopes, a model that sits under the temporary Revit folder is
 * mapped to the same relative place under the artifact root. File targets, directly opened RSN
 * models, live BIM360 models and PROJECTWISE targets instead get a folder under Projects that is
 * built from the task target. Everything read from the task is captured in the constructor, so one
 * instance describes one task.
 */
using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Clarity.RevitTaskUtils;
using Clarity.SysUtils;
using System.IO;

namespace DalviVia
{
	class ArtifactDirGenerator
	{
		System.Action<string, bool> _log;

		public TaskManagerConsts.TaskScopeEnum Scope { get; }
		public string TargetType { get; }
		public string DefaultArtifactLocation { get; }
		public string DefaultTempRevitLocation { get; }
		public bool ShortenArtifactPaths { get; }
        public string ProjectName { get; }
		public string RSNTypeName { get; }
		public bool isBIM360LiveModelOpen { get; }
		public string TaskTarget { get; }

		public ArtifactDirGenerator(string artLocation, string tempRevitLocation, bool shortenArtPaths, Clarity.DistributedTasks.Task t, System.Action<string, bool> log)
		{
            Scope = t.Scope;
			DefaultArtifactLocation = artLocation;
			TargetType = t.TargetType;
			_log = log;
			DefaultTempRevitLocation = tempRevitLocation;
			ShortenArtifactPaths = shortenArtPaths;
			ProjectName = t.Project;
			RSNTypeName = t.GetTaskParam("Clarity.RSNType");
			// True only for BIM360 target types whose task asks to use a working copy or to open
			// the live model; such tasks get a folder built from the target, as file tasks do.
			isBIM360LiveModelOpen = TargetType.StartsWith("BIM360") && 
				(t.GetTaskParamBool("USE WORKING COPY IN BIM360", false) || t.GetTaskParamBool("OPEN LIVE MODEL", false));
            TaskTarget = t.Target;
        }

		internal string Get(string currentTarget, string modelPath)
		{
			_log?.Invoke($"Calculating Artifact Path for model: {modelPath} in {TargetType} project. The Current target is {currentTarget}", false);

			// Example: with artifact root C:\Art and project P, Project scope gives
			// C:\Art\Projects\P. Server scope returns the root itself. Any other scope falls
			// through to the checks below.
			switch (Scope)
			{
				case TaskManagerConsts.TaskScopeEnum.Project:
					return DefaultArtifactLocation.CombinePathWithCatch("Projects", ProjectName);

				case TaskManagerConsts.TaskScopeEnum.Server:
					return DefaultArtifactLocation;
			}

			//In Clarity navis plugin - some local models are actually temp models because the artifact directory is placed underneath the Revit temp directory 

			if (isTargetFileInTempDirectory(currentTarget))
			{
				// A REVITSERVER model with an RSN type that was copied into the temp folder takes
				// the RSN-specific mapping. Any other temp-folder model keeps its relative path,
				// moved onto the artifact root.
				if (TargetType.ToUpper() == "REVITSERVER" && !string.IsNullOrEmpty(RSNTypeName))
				{
					return getTargetFromTempDirRevitServer(modelPath, currentTarget);
				}

				return getTargetFromTempDir(currentTarget);
			}

			var isRSNDoc = currentTarget.ToUpper().StartsWith("RSN://");
			if (TargetType.ToUpper() == "FILE" || isRSNDoc || isBIM360LiveModelOpen)
			{
				if (TargetType.ToUpper() == "FILE")
				{
					_log?.Invoke("Artifact Path is Making Folder because the target type is file", false);
				}
				else if (isBIM360LiveModelOpen) 
				{
					_log?.Invoke("Artifact Path is Making Folder because it is a BIM360 working copy", false);
				}
				else if (isRSNDoc)
				{
					_log?.Invoke("Artifact Path is Making Folder because the Revit Server Document is being opened directly", false);
				}

				return makeFolderForArtifact();
			}
			else if (TargetType.ToUpper() == "PROJECTWISE")
			{
				// Slashes become backslashes. With ShortenArtifactPaths, the whole target is
				// replaced by the number GetLegacyHashCode gives for its upper-case form.
				var tmpTarget = TaskTarget.Replace(@"/", @"\");
				if (ShortenArtifactPaths)
				{
					tmpTarget = tmpTarget.ToUpper().GetLegacyHashCode().ToString();
				}

				return DefaultArtifactLocation.CombinePathWithCatch("Projects", ProjectName, tmpTarget);
			}

			_log?.Invoke("NOTE: Last option for Artifact Path: temp directory", false);
			// Last resort: a folder under the system temp path, named by the current tick count
			// and then the model's file name. runOneTask in the Controller recognises this case by
			// the temp-path prefix and writes output here instead of the artifact root.
			return Path.GetTempPath().CombinePathWithCatch(System.DateTime.Now.Ticks.ToString(), Path.GetFileName(modelPath));
		}

		private string makeFolderForArtifact()
		{
			// Example: the target //srv/share/m.rvt becomes \\srv\share\m.rvt, which cleanupUnc
			// turns into _ExternalModels\m.rvt. A relative target such as \A\m.rvt just loses its
			// leading backslash.
			var tmpTarget = cleanupUnc(TaskTarget.Replace(@"/", @"\")).TrimStart('\\');

			if (requiresAHashedPath(tmpTarget))
			{
				_log?.Invoke("NOTE: changing Artifact path to use Filename hash because it is LONG", true);
				tmpTarget = tmpTarget.ToUpper().GetLegacyHashCode().ToString();
			}

			// For the CLARITYSECURITY RSN type (any case), the project name is left out of the
			// path.
			if (!string.IsNullOrEmpty(RSNTypeName) && RSNTypeName.ToUpper() == "CLARITYSECURITY")
			{
				_log?.Invoke("NOTE: changing Artifact path for clarity security!", true);

				return DefaultArtifactLocation.CombinePathWithCatch("Projects", tmpTarget);
			}
			else
			{
				// Artifact directory
				return DefaultArtifactLocation.CombinePathWithCatch("Projects", ProjectName, tmpTarget);
			}
		}

		private bool isClaritySecurityRevitServer()
		{
			if (string.IsNullOrEmpty(RSNTypeName))
				return false;
			return RSNTypeName.ToUpper() == "CLARITYSECURITY";
		}

		/// <summary>
		/// Hashing is chosen when ShortenArtifactPaths is on, or when building the same path the
		/// caller would build throws PathTooLongException. The probed path itself is thrown away.
		/// </summary>
		private bool requiresAHashedPath(string tmpTarget)
		{
			var replaceTmpTargetWithHash = ShortenArtifactPaths;
			try
			{
				if (isClaritySecurityRevitServer())
					DefaultArtifactLocation.CombinePathWithCatch("Projects", tmpTarget);
				else
					DefaultArtifactLocation.CombinePathWithCatch("Projects", ProjectName, tmpTarget);
			}
			catch (PathTooLongException)
			{
				replaceTmpTargetWithHash = true;
			}

			return replaceTmpTargetWithHash;
		}

		/// <summary>
		/// A UNC target keeps only its file name, under _ExternalModels, with trailing whitespace
		/// trimmed. Other targets pass through unchanged.
		/// </summary>
		private string cleanupUnc(string target)
		{
			//Hand all "UNC" paths to RevitServers where they don't really work...
			var cleanTarget = target;
			if (cleanTarget.IsUnc())
			{
				var fileName = Path.GetFileName(cleanTarget);
				cleanTarget = "_ExternalModels" + @"\" + fileName;

				return cleanTarget.TrimEnd();
			}
			return cleanTarget;
		}

		//below call actually modifies the artifact so we should explain what it does in the logs.
		private string getTargetFromTempDirRevitServer(string modelPath, string currentTarget)
		{
			// REMOTE: the temp root is cut out of the current target, so temp C:\T with target
			// C:\T\A\m.rvt gives Projects\P\A\m.rvt under the artifact root. EXTERNAL:
			// Projects\P\_ExternalModels plus the model's file name. Any other type: the temp root
			// prefix is swapped for the artifact root's Projects folder.
			var targetRelativeModelPath = DefaultArtifactLocation.CombinePathWithCatch("Projects");

			switch (RSNTypeName.ToUpper())
			{
				case "REMOTE":
					_log?.Invoke($"Note: this model is an remote revit server model...", false);
					var newPath = currentTarget.Replace(DefaultTempRevitLocation.TrimEnd('\\'), "").Replace(@"/", @"\");
					newPath = newPath.TrimStart('\\');
					return targetRelativeModelPath.CombinePathWithCatch(ProjectName, newPath);
				case "EXTERNAL":
					_log?.Invoke($"Note: this model is an external model...", false);
					return targetRelativeModelPath.CombinePathWithCatch(ProjectName, "_ExternalModels", Path.GetFileName(modelPath));

				default:
					_log?.Invoke($"Note: this model is an revit server model...", false);
					return currentTarget.Replace(DefaultTempRevitLocation.TrimEnd('\\') + @"\", targetRelativeModelPath.TrimEnd('\\') + @"\");
			}
		}

		/// <summary>
		/// Example with temp C:\T and artifact C:\Art: C:\T\A\m.rvt becomes C:\Art\A\m.rvt. A
		/// target that does not contain the temp root followed by a separator comes back unchanged.
		/// </summary>
		private string getTargetFromTempDir(string currentTarget)
		{
			//Handles Relative Path for models opened/synced from RSN which may be the hosting file
			var targetRelativeArtifact = currentTarget.Replace(DefaultTempRevitLocation.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, DefaultArtifactLocation.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
			return targetRelativeArtifact;
		}

		private bool isTargetFileInTempDirectory(string currentTarget)
		{
			// This is an ordinal, case-sensitive substring test, so the temp folder may appear
			// anywhere in the target, not only at its start.
			return currentTarget.Contains(DefaultTempRevitLocation);
		}
	}
}
