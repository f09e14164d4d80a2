using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using System.Linq;
using Clarity.FileAccessor;
using DalviVia;

namespace File_Accessors
{
	[Export(typeof(IProjectFileAccessor))]
	[ExportMetadata("ProjectName", "REVITSERVER")]
	class RevitServerFileAccessor : FileAccessorBase, IProjectFileAccessor, IProjectFileAccessorApplication
	{
		private const string CLARITYPREFIX = "Projects";

		Autodesk.Revit.ApplicationServices.Application _revitApp;

		List<string> _rsnIniChecked = new List<string>();

		protected string _pName = "RevitServer";

		public RevitServerFileAccessor()
		{
			_name = "RevitServer";
			_productName = _pName;
		}

		/// <summary>
		/// Download a file from RevitServer.  Note that in this case, "fileFrom" must be
		/// a fully qualified RevitServer path or an RSN:// path -- with the first element being a valid Revit Server machine...  
		/// To download a Clarity docucument, utilize a BuildTarget to split the BuildTarget into its
		/// components -- and recompile the path in the proper Revit Server format.
		/// </summary>
		public FilesDownloaded Download(DownloadData dData)
		{
			if (dData.Log != null)
			{
				_logFunction = dData.Log;
			}

			log($"Starting {_productName} download command");

			if (_revitApp is null)
			{
				_lastError = $"No Revit Application instance in the {_productName} file accessor!";
				return null;
			}

			var results = new FilesDownloaded();
			try
			{
				if (dData.IncludeLinks && dData.DependencyResolver is null)
				{
					log("Revit Server dependency links cannot be resolved!  Main file will be downloaded only.");
				}
				var start = DateTime.Now;

				//----RSN.ini support
				updateRSNiniFile(dData);
				//----RSN.ini support

				if (_download(dData.FileFrom, dData.FileTo, false))
				{
					if (dData.IncludeLinks)
					{
						if (dData.DependencyResolver != null)
						{
							downloadChildren(dData.FileTo, Path.GetDirectoryName(dData.FileFrom), dData.DependencyResolver, results, dData.IncludeMetadata, false);
						}
						else
						{
							log("Linked files for " + Path.GetFileName(dData.FileTo) + " cannot be downloaded from Revit Server because the dependency resolver object is missing.", true, false);
							results.Add(dData.FileTo, true);
						}
					}
					else
					{
						results.Add(dData.FileTo, true);
					}

					if ((dData.LinkRemapInstructions != null) && (dData.LinkRemapInstructions.Count > 0) && (dData.DependencyResolver != null))
					{
						foreach (var fp in results.GetFullPaths())
						{
							dData.DependencyResolver.RemapLinks(fp, dData.LinkRemapInstructions);
						}
					}
				}
				else
				{
					log("Download failed for " + Path.GetFileName(dData.FileTo) + ".", true, false);
				}


				var elapsed = DateTime.Now - start;
				log("Completed in: " + elapsed.ToString());
			}
			catch (Exception ex)
			{
				log("Failed to download Revit Server document:  " + Path.GetFileName(dData.FileFrom) + " to folder " + dData.FileTo + "." + ex.Message, true, false);
				return results;
			}
			finally
			{
				_logFunction = null;
			}
			return results;
		}

		private void updateRSNiniFile(DownloadData dData)
		{
			var rg = new Regex(@"RSN://([^/]+)/(.*)", RegexOptions.IgnoreCase);
			var ms = rg.Match(dData.FileFrom);
			var machineName = ms.Groups[1].Value;

			var projectSystem = dData.ProjectSystem;
			var rsnKey = $"{machineName.ToUpper()}~{projectSystem}";
			if (_rsnIniChecked.Contains(rsnKey)) return;
			var rsnini = new RevitServerIni(machineName, projectSystem, false);

			_rsnIniChecked.Add(rsnKey);
		}

		public bool Initialize(IDictionary<string, string> settings)
		{
			_name = "RevitServer";
			_productName = _pName;
			return true;
		}

		/// <summary>
		/// Essentially test the connection and return false if it cannot be tested.
		/// </summary>
		public bool TestReady()
		{
			if (_revitApp == null)
			{
				return false;
			}
			return true;
		}

		private void downloadChildren(string fileTo, string folderFrom, Clarity.FileAccessor.IFileDependencies dependencyResolver, Clarity.FileAccessor.FilesDownloaded downloadedFiles, bool includeMetadata, bool appendDateToFile, string folderToIn = "")
		{
			if (downloadedFiles.ContainsKey(Path.GetFileName(Path.GetFileName(fileTo).ToUpper())))
			{
				return;
			}

			string downloadFolder;
			if (String.IsNullOrEmpty(folderToIn))
			{
				downloadFolder = Path.GetDirectoryName(fileTo);
			}
			else
			{
				downloadFolder = folderToIn;
			}

			downloadedFiles.Add(fileTo, true);

			var deps = dependencyResolver.getAllDependencies(fileTo, folderFrom);
			if (deps != null)
			{
				var lenthTotal = deps.Count();
				var passOn = 0;
				log("Downloading " + lenthTotal.ToString() + " files for " + Path.GetFileName(fileTo));
				foreach (var child in deps)
				{
					var fileFrom = Path.Combine(folderFrom, child);
					var childName = Path.GetFileName(child);

					if (appendDateToFile)
					{
						childName = Path.GetFileNameWithoutExtension(child) + DateTime.Now.ToString("yyyyMMdd") + Path.GetExtension(child);
					}

					var newLocation = Path.GetFullPath(Path.Combine(downloadFolder, childName));

					if (!downloadedFiles.ContainsKey(Path.GetFileName(Path.GetFileName(newLocation).ToUpper())))
					{
						log(string.Format("Downloading dependent file {0}/{1} - {2}", passOn++, lenthTotal, Path.GetFileName(newLocation)));
						if (_download(fileFrom, newLocation, includeMetadata))
						{
							//Get this one's dependent docs (the call records it as downloaded)...
							downloadChildren(newLocation, folderFrom, dependencyResolver, downloadedFiles, includeMetadata, appendDateToFile);
						}
						else
						{
							downloadedFiles.Add(newLocation, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Attempt to remove the read-only flag from a file that was downloaded but is not handled well by the underlying APIs.
		/// </summary>
		private bool removeReadOnly(string filename)
		{
			bool success = false;
			if (!File.Exists(filename)) return success;
			try
			{
				File.SetAttributes(filename, FileAttributes.Normal);
				success = true;
			}
			catch (Exception ex)
			{
				log("Unable to set File Attributes to 'Normal'" + ex.GetType().Name + ": " + ex.Message);
			}
			return success;
		}

		private bool _download(string fileFrom, string newLocation, bool includeMetadata)
		{
			try
			{
				log("Downloading Revit Server file: " + fileFrom);

				// Get a path that can correctly be converted and rebuilt via Revit APIs to download any XREFs (referenced models) that are related
				// to the target document (regardless of project association)...
				ModelPath targetModelPath = null;
				string rtargetFile = null;
				if (fileFrom.ToUpper().StartsWith("RSN:"))
				{
					targetModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(fileFrom);
					rtargetFile = fileFrom;
				}
				else
				{
					var targetSTArray = fileFrom.Split(new char[] { '~' });
					if (targetSTArray.Count() == 2)
					{
						rtargetFile = CLARITYPREFIX + "\\" + targetSTArray[1];
						log("Building ServerPath: Server: " + targetSTArray[0] + " path: " + rtargetFile);
						targetModelPath = new ServerPath(targetSTArray[0], rtargetFile);
					}
					else
					{
						//It COULD be an RSN path still...  the RSN path contains the server in front...
						targetModelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(fileFrom);
						rtargetFile = fileFrom;
					}
				}

				//Build the target folder, if it doesn't exist:
				var targetFolder = Path.GetDirectoryName(newLocation);
				if (!Directory.Exists(targetFolder))
				{
					Directory.CreateDirectory(targetFolder);
				}

				log("Copying " + rtargetFile + " to " + newLocation);

				// Remove the old copy...
				// If we don't remove the existing instance, it will have a "unique" version of the name stored on the server - so that we can no longer
				//  generally find that document, without checking _all the time for a "collision".
				if (File.Exists(newLocation))
				{
					//Log removing target...
					log("Removing previous copy of " + newLocation);
					try
					{
						File.Delete(newLocation);
					}
					catch (Exception ex)
					{
						log("Unable to Delete existing file: " + newLocation + ": " + ex.GetType().Name + ": " + ex.Message);
						_lastError = "Unable to delete existing file: " + newLocation + " for replacement with new copy.";
					}
				}

				var start = DateTime.Now;

				_revitApp.CopyModel(targetModelPath, newLocation, true);

				//After the copy is complete, remove the read-only file attribute - if any was present, so that the task can save 
				//  to the filesystem...
				if (File.Exists(newLocation))
				{
					removeReadOnly(newLocation);
				}
			}
			catch (Exception ex)
			{
				log("Unable to download document: " + fileFrom + ". " + ex.Message, true, false);
				return false;
			}
			return File.Exists(newLocation);
		}

		public bool InitializeApplication(object applicationObj)
		{
			_name = "RevitServer";
			if (applicationObj is null)
			{
				return false;
			}

			if (!(applicationObj is Autodesk.Revit.ApplicationServices.Application))
			{
				return false;
			}

			_revitApp = (Autodesk.Revit.ApplicationServices.Application)applicationObj;

			return true;
		}
	}

}
