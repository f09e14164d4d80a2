using System;
using System.Collections.Generic;
using Clarity.FileAccessor;
using DalviVia;
using Clarity.SysUtils;
using Clarity.ProjectWiseUtils;
using System.Linq;
using Autodesk.Revit.DB;

namespace File_Accessors
{
	/// <summary>
	/// Methods to help interface with the FA-Manager (File-Accessor Manager).
	/// </summary>
	class FileAccessorUtils
	{
		readonly string _centralServer;
		readonly ProjectFileAccessManager _faManager;
		readonly string _tempRevitLocation;

		public FileAccessorUtils(string centralServer, string tempRevitLoc, ProjectFileAccessManager mgr)
		{
			_centralServer = centralServer;
			_faManager = mgr;
			_tempRevitLocation = tempRevitLoc;
		}

		/// <summary>
		/// Build the path to the target file to facilitate opening in Revit.
		/// </summary>
		public string GetTargetFile(Clarity.DistributedTasks.Task t, string tmpTarget)
		{
			string targetFile = null;

			if (t.TargetType == "FILE")
			{
				throw new ApplicationException("Not implemented!");
			}
			else if (t.TargetType == "PROJECTWISE")
			{
				targetFile = _tempRevitLocation.CombinePathWithCatch("Projects", t.Project, t.Target);
			}
			else
			{
				// Revit
				targetFile = _tempRevitLocation.CombinePathWithCatch(tmpTarget);
				if (!targetFile.StartsWith(_tempRevitLocation))
				{
					// Combine failed.
					targetFile = _tempRevitLocation + tmpTarget;
				}
			}
			return targetFile;
		}

		/// <summary>
		/// Build a dependency resolver and FileAccessor's DownloadData object to open a Revit file -- downloading any dependent files
		///   in the target file's "local" project location.
		/// </summary>
		/// <param name="remapInstructions">Synchronized list of link target paths to point to/links to names to use instead of those in
		///   what's being downloaded.  Set to null to ignore.</param>
		/// <param name="log">callback to stream logging</param>
		public DownloadData GetDownloadData(Clarity.DistributedTasks.Task t, List<LinkRemapInstruction> remapInstructions, System.Action<string, bool> log)
		{
			switch (t.TargetType)
			{
				case "REVITSERVER":
					{
						var tgt = (string.IsNullOrEmpty(t.AbsoluteTarget) ? t.Target : t.AbsoluteTarget);
						if (tgt.StartsWith(@"\"))
						{
							tgt = tgt.Substring(1);
						}

						if (tgt.ToUpper().StartsWith("RSN:"))
						{
							if (ModelPathUtils.IsValidUserVisibleFullServerPath(tgt))
							{
								var rsType = t.GetTaskParam("Clarity.RSNType");
								log("RSN Type: " + rsType + " For: " + tgt, false);
								if (rsType == "" || rsType.ToUpper() == "EXTERNAL")
								{
									//NOTE:  Now /External on RSN...
									var t2 = tgt.Substring(4).Replace('/', '\\').TrimStart('\\');
									tgt = "External".CombinePathWithCatch(t2);
								}

								if (rsType.ToUpper() == "REMOTE")
								{
									tgt = t.Target;
								}

								if (rsType.ToUpper() == "CLARITYSECURITY")
								{
									tgt = t.Target;
								}
								log("New TmpTarget: " + tgt, false);
							}
							else
							{
								log("Warning: Target " + tgt + " is not a valid fully qualified server path?", false);
								tgt = tgt.Substring(4).Replace('/', '\\').TrimStart('\\');
							}
						}

						//the revit server dependency resolver thingy does not work right with the RSN: targets...  Needs a revitserver-style path only...
						//Extract the portion of the taret without the RSN: beginning...
						var tgtRevitServer = t.AbsoluteTarget;
						if (string.IsNullOrEmpty(tgtRevitServer) || !tgtRevitServer.ToUpper().StartsWith("RSN:"))
						{
							tgtRevitServer = $"{t.Server}~{t.Target}";
						}

						var targetFile = GetTargetFile(t, tgt);
						return new DownloadData(tgtRevitServer, targetFile, new RevitFileDependencies(), false, false, t.ProjectSystem, remapInstructions, log);
					}

				case "SKYSCRAPER":
					{
						var tmpLoc = GetTargetFile(t, _tempRevitLocation.CombinePathWithCatch("Projects", t.Project));
						return new DownloadData(t.Target, tmpLoc.CombinePathWithCatch(t.Target), new RevitFileDependencies(), false, false, t.ProjectSystem, remapInstructions, log);
					}
				case "BIM360DOCS":
					{
						var tmpLoc = GetTargetFile(t, _tempRevitLocation.CombinePathWithCatch("Projects", t.Project));
						return new DownloadData(t.Target, tmpLoc.CombinePathWithCatch(t.Target), new RevitFileDependencies(), false, false, t.ProjectSystem, remapInstructions, log);
					}
				case "PROJECTWISE":
					{
						var tgt = GetTargetFile(t, "");
						return new DownloadData(t.AbsoluteTarget ?? "", tgt, new RevitFileDependencies(), true, false, t.ProjectSystem, remapInstructions, log);
					}
				default:
					return null;
			}
		}

		/// <summary>
		/// Create a local project accessor.
		/// Note: this does NOT log in. Therefore, it is connectionless and you will generally need to call Login to test operations.
		/// </summary>
		/// <param name="t">a task with a TargetType that will be looked up in the FA Manager collection to find an initialized accessor instance</param>
		/// <param name="log">Optional Log a message.</param>
		public IProjectFileAccessor GetProjectAccessor(Clarity.DistributedTasks.Task t, Action<string> log = null)
		{
			switch (t.TargetType)
			{
				case "REVITSERVER":
					{
						var fa = _faManager.GetProjectAccessor(t.TargetType);
						if (fa is null)
						{
							throw new ApplicationException("Unable to get Revit Server file accessor instance!");
						}

						return fa;
					}

				case "SKYSCRAPER":
				case "BIM360DOCS":
					{
						string projId = "", projName = "", hubType = "projects:autodesk.core:Project", hubName = "", hubId = "", modelId = "", region = "";
						getC4RParameters(t, ref projId, ref projName, ref hubType, ref hubName, ref hubId, ref region, ref modelId);

						string dependentFileProjectLocation = _tempRevitLocation.CombinePathWithCatch("Projects", t.Project);

						var fa = _faManager.GetProjectAccessor(t.TargetType);
						if (fa is null)
						{
							throw new ApplicationException("Unable to get c4r file accessor instance!");
						}

						var extProjId = "";

						var extProjIdParam = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.PROJECTEXTERNALID");
						if (extProjIdParam != null)
						{
							extProjId = extProjIdParam.Value;
						}

						FileAccessorProjectData prjData;
						if (t.TargetType.StartsWith("BIM360"))
						{
							prjData = BIM360FileAccessorProjectData.getDataForBIM360ConnectionModelId(projName, projId, region, hubName, hubId, extProjId, _centralServer, modelId);
						}
						else
						{
							prjData = BIM360FileAccessorProjectData.getDataForBIM360ConnectionTarget(projName, projId, region, hubName, hubId, extProjId, _centralServer, t.Target);
						}
						fa.InitializeProjectData(prjData);

						return fa;
					}
				case "PROJECTWISE":
					{
						var fa = _faManager.GetProjectAccessor(t.TargetType);
						if (fa is null)
						{
							throw new ApplicationException("Unable to get ProjectWise file accessor instance!");
						}

						fa.InitializeProjectData(ProjectWiseServerUtils.getDataForProjectwiseConnection(t.Project, t.GetTaskParam("CLARITY.PROJECTEXTERNALID", ""), t.Server, t.ProjectExternalDatasource, log,
							Clarity.DistributedTasks.DistributedTasksFactory.GetProjectPluginSettingsManager(t.Server)?.GetProjectSettings("PROJECTWISE", t.GetTaskParam("CLARITY.PROJECTEXTERNALID", ""))));
						if (fa is null)
						{
							throw new ApplicationException("Unable to get ProjectWise file accessor instance!");
						}
						return fa;
					}
				default:
					return null;
			}
		}

		void getC4RParameters(Clarity.DistributedTasks.Task t, ref string projId, ref string projName, ref string hubType, ref string hubName, ref string hubId, ref string region, ref string modelId)
		{

			var extProjIdParam = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.EXTERNALPROJECTID");
			if (extProjIdParam != null)
			{
				projId = extProjIdParam.Value;
			}

			if (string.IsNullOrEmpty(projId) || projId.ToUpper() == "ERROR")
			{
				projId = t.ExternalProjectId;
			}

			var skySP = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.SKYSCRAPERPROJECTNAME");
			if (skySP != null)
			{
				projName = skySP.Value;
			}

			var hubTyp = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.HUBTYPE");
			if (hubTyp != null)
			{
				hubType = hubTyp.Value;
			}

			var hubI = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.HUBID");
			if (hubI != null)
			{
				hubId = hubI.Value;
			}

			var hubNm = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.HUBNAME");
			if (hubNm != null)
			{
				hubName = hubNm.Value;
			}

			var modelIdP = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
			if (modelIdP != null)
			{
				modelId = modelIdP.Value;
			}

			var reg = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.BIM360REGION");
			if (reg != null && !string.IsNullOrEmpty(reg.Value))
			{
				region = reg.Value;
			}
			else
			{
				region = "US";
			}
		}
	}
}
