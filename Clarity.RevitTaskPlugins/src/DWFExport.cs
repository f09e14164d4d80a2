using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using System.IO;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System.Reflection;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Clarity.PluginAPI.TaskErrorCodes;


namespace Telsavia.RevitTaskPlugins
{
	public class DWFExport : ITaskProcessor, IRevitPlugin
	{
		private Document _doc;
		private string _originalTitle;
		private string _targetFolder;
		private bool legacyDWFFile = false;
		private bool _makeXMLs = false;

		public void GetPlugInOptions(PlugIn plugIn)
		{
			plugIn.Set(GetCapabilities(),
				GetConfiguration(),
				GetSupportedScopes(),
				"Create a DWF/DWFx file from the Revit model.",
				GetHelpURL(),
				true,
				"",
				"<PlatformParameters>" +
					"<PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 " +
					"</PlatformParameters>",
				"CLOUD, REVIT, HYBRID",
				"Print/Export",
				"",
				false,
				"RVT"
				);
		}

		public string GetHelpURL()
		{
			return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FDWF.htm";
		}
		public string[] GetCapabilities()
		{
			return new string[] { "DWF" };
		}

		public string GetSupportedScopes()
		{
			return "File";
		}

		public string GetConfiguration()
		{
			try
			{
				Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.DWFExport-Config.xml");
				string configStr = null;
				using (StreamReader sr = new StreamReader(stream))
				{
					configStr = sr.ReadToEnd();
				}
				return configStr;
			}
			catch
			{
				return null;
			}
		}

		public bool CanProcess(string taskType)
		{
			if (taskType.ToUpper() == "DWF")
				return true;
			else
				return false;
		}

		public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
		{
			string demo = System.Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
			if (!string.IsNullOrEmpty(demo) && demo == "1")
			{
				t.AddToLog("We are running in demo mode!", false);
			}

			return CanProcess(t.TypeName);
		}

		public bool Execute(Task t)
		{
			if (_doc == null)
				throw new Exception("The plugin has not been initialized with a document!");

			legacyDWFFile = false;
			getLegacyDWF(t);

			bool result = false;
			Transaction trans = null;


			try
			{
				if (!Print_Helpers.MissingLinks.AreLinksOk(t, _doc))
					return false;

				trans = new Transaction(_doc, "DWF Task");
				trans.Start();

				_originalTitle = Path.GetFileName(t.OriginalPath);
				string artsubFolder = TaskParameterUtilities.GetTaskParameterValue(t, "Artifact SubFolder");
				_targetFolder = TaskUtilities.getArtifactSubFolder(t, _targetFolder, artsubFolder, (msg) => log(msg));

				_makeXMLs = TaskParameterUtilities.GetTaskParameterBool(t, "Include View/Sheet Metadata file", false);

				DWFXExportOptions options = getOptionsFromParameters(t);

				log("Retrieving views to export");
				ViewSet views = getViewsToPrint(t);
				if (views == null)
				{
					t.ErrorMessage = "NOTE: No views/sheets existed that matched your request.";
					log(t.ErrorMessage);
					t.ErrorType = Task.TargetErrorType.HardError;
					return false;
				}

				log("Preparing to make DWF for " + views.Size.ToString() + " view(s)...");

				if (!Directory.Exists(_targetFolder))
				{
					log("Creating target folder: " + _targetFolder);
					Directory.CreateDirectory(_targetFolder);
				}


				string xmlFile = string.Empty;

				//  See if we should use the Single DWF or Multiple DWFs...
				if (options.MergedViews == true && views.Size > 1)
				{
					string filename = getFileName(t, null);
					log("Exporting Single File to Folder: " + _targetFolder + " Name: " + filename);
					if (legacyDWFFile)
					{
						result = _doc.Export(_targetFolder, filename, views, GetDWFOptions(options));
					}
					else
					{
						result = _doc.Export(_targetFolder, filename, views, options);
					}

					string dwfFile = Path.Combine(_targetFolder, filename);
					if (File.Exists(dwfFile))
					{
						t.OutputFiles.Add(dwfFile);
						//  Should we make output XML associated with sheets/views in the DWF(x)?
						if (_makeXMLs)
						{
							log("Making XML metadata file for view/sheet(s)");
							xmlFile = Path.ChangeExtension(dwfFile, "xml");
							AssociateXml.CreateViewSheetXML(views, _doc, xmlFile);

							if (File.Exists(xmlFile))
								t.OutputFiles.Add(xmlFile);
						}
					}
				}
				else
				{
					log("Exporting single views individually...");
					int count = 0;
					foreach (View v in views)
					{
						count++;
						t.AddToLog(string.Format("Exporting View ({0}/{1}): {2}", count, views.Size, v.Name), true);
						string filename = "";
						View view = _doc.GetElement(v.Id) as View;
						filename = getFileName(t, view);

						ViewSet vsNoTitleBlockSheets = new ViewSet();
						vsNoTitleBlockSheets.Insert(v);

						if (legacyDWFFile)
						{
							result = _doc.Export(_targetFolder, filename, vsNoTitleBlockSheets, GetDWFOptions(options));
						}
						else
						{
							result = _doc.Export(_targetFolder, filename, vsNoTitleBlockSheets, options);
						}

						string dwfFile = Path.Combine(_targetFolder, filename);
						if (result && File.Exists(dwfFile))
						{
							t.OutputFiles.Add(dwfFile);
							//  Should we make output XML associated with sheets/views in the DWF(x)?
							if (_makeXMLs)
							{
								log("Making XML metadata file for view/sheet(s)");
								xmlFile = Path.ChangeExtension(dwfFile, "xml");
								AssociateXml.CreateViewSheetXML(new List<View>() { v }, _doc, xmlFile, "", "");

								if (File.Exists(xmlFile))
									t.OutputFiles.Add(xmlFile);
							}
						}
					}
				}
			}
			catch (ClarityException cex)
			{
				result = false;
				t.ErrorMessage = cex.Message;
				t.Status = Task.TaskStatusEnum.Error;
				t.ErrorNumber = (int)cex.ClarityErrorCode;
				t.ErrorType = cex.ErrorType;
			}
			catch (Autodesk.Revit.Exceptions.ApplicationException aex) //  FYI...Revit wraps lots of exceptions in ApplicationException, so this "Should" catch most problems...
			{
				result = false;
				t.ErrorType = Task.TargetErrorType.HardError;
				t.ErrorMessage = aex.Message;
			}
			catch (System.Exception gex)
			{
				result = false;
				t.ErrorType = Task.TargetErrorType.SoftError;
				log(gex, "General DWF processing");
				t.ErrorMessage = gex.Message;
			}
			finally
			{
				if (trans != null)
				{
					if (trans.HasStarted())
					{
						trans.RollBack();
					}
				}
			}

			t.CreateActivity = result;
			t.ActivityMessage = "Created a DWF for File: " + Path.GetFileName(t.OriginalPath);
			t.ActivityURL = "{Base}/RevitFile/DWF/{Project}/{ModelPath}";
			t.ThumbnailURL = "http://labs.blogs.com/photos/uncategorized/2008/02/07/dwf_ball_final_rgb.jpg";

			return result;
		}

		public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
		{
			_doc = doc;
			_targetFolder = Path.Combine(artifactFolder, "dwfs");
		}

		public OpeningOptions GetOpenOptions(Task t)
		{
			return OpeningOptions.DefaultOpeningOptions();
		}

		#region Helpers
		private void log(string msg)
		{
			if (_doc != null)
				_doc.Application.WriteJournalComment("CLARITY:DWF:" + msg, false);
		}

		private void log(System.Exception ex, string msg)
		{
			if (_doc != null)
			{
				_doc.Application.WriteJournalComment("CLARITY:DWF:Unexpected Exception: " + msg, true);
				_doc.Application.WriteJournalComment("CLARITY:DWF:Exception Info: " + ex.GetType().Name + ": " + ex.Message, false);
				_doc.Application.WriteJournalComment(ex.StackTrace, false);
			}
		}

		private void getLegacyDWF(Task t)
		{
			string paramValue = getTaskParameterFileNameOldNew(t);
			legacyDWFFile = false;

			if (String.Compare(Path.GetExtension(paramValue), ".DWF", true) == 0)
				legacyDWFFile = true;
		}

		private string getTaskParameterFileNameOldNew(Task t)
		{
			string newValue = string.Empty;
			string oldValue = string.Empty;
			try
			{
				oldValue = getTaskParameterValue(t, "DWFx Filename");
				newValue = getTaskParameterValue(t, "DWF(x) Filename");
			}
			catch
			{
			}
			finally
			{
				if (string.IsNullOrEmpty(newValue))
				{
					if (!string.IsNullOrEmpty(oldValue))
					{
						newValue = oldValue;
					}
				}
			}

			return newValue;
		}

		private string getFileName(Task t, View view)
		{
			string result = getTaskParameterFileNameOldNew(t);
			string defaultexstention = ".dwfx";
			if (String.Compare(Path.GetExtension(result), ".DWF", true) == 0)
				defaultexstention = ".dwf";

			//  See if we have parameter substitutions...
			result = RevitUtils.ParseFileName(result, _doc, _originalTitle, view == null, t);

			//  Parse Results...if result is null, then we didn't get a file from the parameters...
			if (result == null)
			{
				//  We have a single DWF...[document].[extension] to create uniformity with the other filename logic...
				result = Path.GetFileName(t.OriginalPath);
				result = TextReplace.ReplaceKeyword(result, ".rvt", "");

				if (view != null)
				{ 
					//  Append view type/view name to the file so they are unique...
					string viewTypeName = result + "-" + view.ViewType.ToString() + "-" + view.ViewName(_doc);
					result = TextReplace.ReplaceKeyword(result, "[document]", viewTypeName);
				}

				if (result.ToUpper().EndsWith(".RVT"))
					result = Path.ChangeExtension(result, defaultexstention);
				else
					result += defaultexstention;
			}
			else
			{
				//  Make sure the .rvt is stripped and replaced with .dwf or .dwfx...
				if (String.Compare(Path.GetExtension(result), defaultexstention, true) != 0)
				{
					result = Path.GetFileNameWithoutExtension(result) + defaultexstention;
				}
			}

			if (view != null)
            {
				//  If we have a view and we just have [document].dwf(x) we should include the view's
				//  name to keep the single DWF(x) distinct from generated view DWFs...
				result = RevitUtils.ParseViewFileName(result, view, _doc, _originalTitle, t);
            }

			return result;
		}

		private DWFExportOptions GetDWFOptions(DWFExportOptions options)
		{
			DWFExportOptions newOptions = new DWFExportOptions();
			newOptions.ExportingAreas = true;
			newOptions.ExportObjectData = true;
			newOptions.ImageFormat = DWFImageFormat.Lossless;
			newOptions.ImageQuality = DWFImageQuality.High;
			newOptions.MergedViews = true;
			newOptions.ExportingAreas = options.ExportingAreas;
			newOptions.ExportObjectData = options.ExportObjectData;
			newOptions.ImageFormat = options.ImageFormat;
			newOptions.MergedViews = options.MergedViews;
			newOptions.ImageQuality = options.ImageQuality;
			newOptions.PaperFormat = options.PaperFormat;
			newOptions.PortraitLayout = options.PortraitLayout;

			return newOptions;
		}

		private DWFXExportOptions getOptionsFromParameters(Task t)
		{
			//  Establish default DWF options...
			DWFXExportOptions options = new DWFXExportOptions();
			options.ExportingAreas = true;
			options.ExportObjectData = true;
			options.ImageFormat = DWFImageFormat.Lossless;
			options.ImageQuality = DWFImageQuality.High;
			options.MergedViews = true;

			//  Lets see if they modified the parameter list..
			string value = getTaskParameterValue(t, "Export Areas");
			if (value != null)
				options.ExportingAreas = value.ToUpper() == "YES";

			value = getTaskParameterValue(t, "Export ObjectData");
			if (value != null)
				options.ExportObjectData = value.ToUpper() == "YES";

			value = getTaskParameterValue(t, "Image Format");
			if (value != null)
				options.ImageFormat = (DWFImageFormat)Enum.Parse(typeof(DWFImageFormat), value);

			value = getTaskParameterValue(t, "Single DWF");
			if (value != null && value.ToUpper() == "NO")
				options.MergedViews = false;

			value = getTaskParameterValue(t, "Image Quality");
			if (value != null)
				options.ImageQuality = (DWFImageQuality)Enum.Parse(typeof(DWFImageQuality), value);

			/***************************************
			 *    Print Settings
			 **************************************/
			options.PaperFormat = TaskParameterUtilities.GetTaskParameterEnum<ExportPaperFormat>(t, "Format", ExportPaperFormat.Default);
			options.PortraitLayout = TaskParameterUtilities.GetTaskParameterValue(t, "Layout", "Portrait") == "Portrait";

			/***********************************
			 *   Print Manager Options
			 ***********************************/
			PrintManager printMgr = Print_Helpers.PDFUtilities.GetPrintManager(_doc, "Default Printer", t.TaskLogger);
			if (printMgr != null)
			{
				printMgr.PrintToFile = true;
				PrintParameters pParams = printMgr.PrintSetup.CurrentPrintSetting.PrintParameters;
				log("Setting print setup page orientation: " + (pParams.PageOrientation == PageOrientationType.Portrait ? "Portrait" : "Landscape"));
				pParams.PageOrientation = options.PortraitLayout ? PageOrientationType.Portrait : PageOrientationType.Landscape;
				log("Applying PrintManager changes");
				printMgr.Apply();
				try
				{
					//  We probably don't have to use a unique name - revit doesn't appear to reuse existing printsetting (sometimes it creates a new one, too)...
					bool result = printMgr.PrintSetup.SaveAs("PS" + DateTime.Now.Millisecond.ToString());
					log("Saving PrintSetup: " + result.ToString());
				}
				catch (System.Exception ex)
				{
					log("Warning: Unable to save print settings: " + ex.GetType().Name + ": " + ex.Message);
				}
			}

			return options;
		}

		private string getTaskParameterValue(Task t, string paramName)
		{
			TaskParameter p = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
			if (p == null)
				return null;
			else
				return p.Value;
		}

		private ViewSet getViewsToPrint(Task t)
		{
			string filter = getTaskParameterValue(t, "View/Sheet Set To Print");
			if (string.IsNullOrEmpty(filter) || filter.ToUpper() == "[ALL SHEETS]")
			{
				return getAllSheets();
			}
			else if (filter.ToUpper() == "[3D]")
			{
				return getDefault3DView();
			}

			else if (filter.Contains('='))
			{ // This might be an expression to retrieve a list of views
				log("Retrieving views that match expression: " + filter);
				IList<View> views = ViewSetFinder.GetViewsFromExpression(_doc, filter, null /*log delegate*/); // We don't need the expression evaluation logging b/c we also do detail reports for evaluation

				//  We need to do some additional filtering for printable views, because RFA files are included
				//  in this list which cannot be exported...
				ViewSet vs = new ViewSet();
				foreach (View v in views)
				{
					//  Filter out RFAs
					if (v.CanBePrinted)
						vs.Insert(v);
				}
				return vs;
			}
			else
			{ // Otherwise, we need to split by comma and return all views and/or sheets that match the names specified
				ViewSetFinder vsf = new ViewSetFinder(_doc, _doc.Title, (msg) => log(msg));
				return vsf.GetSpecifiedViews(filter, true);

			}

		}

		private ViewSet getDefault3DView()
		{
			ViewSet vs = new ViewSet();
			//  Look for an active view in this document named...{3D}
			FilteredElementCollector collector = new FilteredElementCollector(_doc);
			collector.OfClass(typeof(View3D));
			List<View3D> views = collector.ToElements().Cast<View3D>().ToList();
			foreach (View3D v in views)
			{
				if (v.Name.ToUpper() == "{3D}")
				{
					vs.Insert(v);
					return vs;
				}
			}

			//  Create Default 3D view...
			ElementId viewTypeID = new RevitUtils(_doc).LookupViewFamilyTemplate(ViewFamily.ThreeDimensional);
			if (viewTypeID == null || viewTypeID == ElementId.InvalidElementId)
				throw new System.ApplicationException("Unable to find the ViewFamilyTemplate for 3D!");

			View3D v3d = View3D.CreateIsometric(_doc, viewTypeID);
			_doc.Regenerate();

			vs.Insert(v3d);
			return vs;
		}

		private ViewSet getSpecificViewSheetSet(string name)
		{
			//  Use the Collector to find view sheet sets in the revit model
			FilteredElementCollector collector = new FilteredElementCollector(_doc);
			collector.OfClass(typeof(ViewSheetSet));
			IList<Element> viewsheetsets = collector.ToElements();

			if (viewsheetsets == null)
				throw new System.ApplicationException("There are no saved View/Sheet Sets in the Revit model: " + _originalTitle);

			Element viewsheetset = viewsheetsets.Where(e => e.Name.ToUpper() == name.ToUpper()).FirstOrDefault();
			if (viewsheetset != null)
			{
				ViewSheetSet vss = viewsheetset as ViewSheetSet;
				return RevitUtils.GetViewSetCopy(_doc, vss.Views);
			}
			else
			{
				string vsNames = string.Join(",", viewsheetsets.Select(vs => vs.Name).ToArray());
				throw new ClarityException(
					"There is no saved View/Sheet set named '" + name + "' in model: " + _originalTitle +
					"  NOTE: Existing ViewSets are: " + vsNames, ClarityErrorCode.UnexpectedFilepathException, Task.TargetErrorType.HardError);
			}
		}

		private ViewSet getAllSheets()
		{
			FilteredElementCollector collector = new FilteredElementCollector(_doc);
			collector.OfCategory(BuiltInCategory.OST_Sheets);
			IList<Element> viewsheets = collector.ToElements();

			if (viewsheets == null || viewsheets.Count == 0)
				return null; // We just won't print anything, the calling application will have to handle this

			List<ViewSheet> sheets = viewsheets.Cast<ViewSheet>().ToList();
			ViewSet vsNoTitleBlockSheets = new ViewSet();

			foreach (ViewSheet s in sheets)
			{
				// Check to see if this sheet is also able to be printed
				// If a sheet is a Revision Sheet or a Sheet List, it will have CanBePrinted == false
				if (s.CanBePrinted)
				{
					//  View Sheets do not contain a TitleBlock, thus we shouldn't pass this in as part of the ExportOptions.
					//  This will occur if the Revit Model contains "Placeholder" sheets.
					if (!s.IsPlaceholder)
						vsNoTitleBlockSheets.Insert(s);
				}
			}

			if (vsNoTitleBlockSheets.IsEmpty)
			{
				//  We found sheets, but they were all placeholders, return an alternate view set...
				return getAllPrintableViews();
			}

			return vsNoTitleBlockSheets;
		}

		private ViewSet getAllPrintableViews()
		{
			FilteredElementCollector collector = new FilteredElementCollector(_doc);
			collector.OfClass(typeof(View));
			IList<Element> views = collector.ToElements();

			if (views == null || views.Count == 0)
				return null; // We just won't print anything, the calling application will have to handle this

			List<View> allviews = views.Cast<View>().ToList();

			ViewSet printableviews = new ViewSet();

			foreach (View v in allviews)
			{
				// Check to see if this view is also able to be printed
				// If a sheet is a Revision Sheet or a Sheet List, it will have CanBePrinted == false
				if (v.CanBePrinted)
				{
					printableviews.Insert(v);
				}
			}

			if (printableviews.IsEmpty)
			{
				return null;
			}

			return printableviews;
		}

		private void processOutputFiles(Task t)
		{
			if (t.Server.ToUpper() != System.Environment.MachineName.ToUpper())
			{
				//Get all the files from the local directory
				string[] files = Directory.GetFiles(_targetFolder, "*.*", SearchOption.AllDirectories);
				if (files == null || files.Length == 0)
					return;

				//  Loop through the Files and add them to the output files...
				t.OutputFiles = new List<string>(files);
			}
		}
		#endregion
	}
}
