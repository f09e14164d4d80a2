/*
 * Extracts chosen drafting views from an open Revit document into separate project files, one file
 * per view, as a task plugin. Initialize stores the source document and artifact folder. Execute
 * then reads the task parameters through the private GetConfiguration overload and filters the
 * source's drafting views. For each selected view it builds a fresh project document, creates a
 * blank drafting view with CreateTempView, fills it with CopyViewAndElements, then saves and
 * closes it. All state lives in instance fields, so Initialize must run before Execute, and
 * _destination holds only the document currently being built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;




using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.TaskPlugInUtility;

using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitUtils = Telsavia.RevitTaskPlugins.RevitUtils;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Serves both as a task processor and as a Revit plugin; the fields below hold per-run state
    /// set by Initialize and GetConfiguration.
    /// </summary>
    public class ExtractViews : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Only read from: views and elements are copied out of it, and its Application creates the
        /// new documents and receives journal comments.
        /// </summary>
        private Document _source;
        private Document _destination; // the temp destination doc to be saved as file per view
        private Application _app;
        /// <summary>
        /// Stays null until GetConfiguration runs, so earlier log calls never reach the task log
        /// even when publish is true.
        /// </summary>
        private Telsavia.PluginAPI.Task _task;
        /// <summary>
        /// Starts as the folder given to Initialize; GetConfiguration then extends it with
        /// "ExtractedViews" and a task subfolder.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// Naming pattern from the "Extract Name" parameter, default "[ViewName].rvt"; Execute
        /// replaces the view tokens separately for each view.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Empty means no template, and the new document then takes the source's length unit
        /// system.
        /// </summary>
        private string _templateFile;
        /// <summary>
        /// Trimmed lines of the "Drafting Views" parameter, matched exactly and case-sensitively
        /// against view names.
        /// </summary>
        private List<string> _viewsToExtract;
        private bool _extractAllViews = false; // if true, extract all views (ignores _viewsToExtract)

        public bool CanProcess(string taskType)
        {
            // Case-insensitive comparison through ToLower; a null taskType would throw here.
            return taskType.ToLower() == "extractviews";
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            // The source is only read and new documents are built separately, so the model is not
            // marked as changed; auditing and worksets come from task parameters that both default
            // to false.
            return new OpeningOptions()
            {
                ChangesTheModel = false,
                Audit = TaskParameterUtilities.GetTaskParameterBool(t, "Audit", false),
                DetachDiscardWorksets = t.GetParameterBool("Discard Worksets", false),
            };
        }

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the capabilities, the embedded configuration XML, the FILE scope and the
            // description with the plugin host.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(),
                "Extract Revit Views into individual Revit files.", GetHelpURL(),
                true, "", null,
                "CLOUD, REVIT, HYBRID",
                "Print/Export", "Extract Views", true, "RVT");
            plugIn.IsCloudOnly = false;
        }

        public string[] GetCapabilities()
        {
            return new string[] { "ExtractViews" };
        }
        
        public string GetConfiguration()
        {
            // Read the XML from a stream in the assembly
            try
            {
                // GetManifestResourceStream returns null when the resource name does not match;
                // the StreamReader constructor then throws, and the catch below turns that into a
                // null configuration.
                var info = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.ExtractViews-Config.xml");

                string strConfig = null; 
                using (var reader = new StreamReader(info))
                {
                    strConfig = reader.ReadToEnd();
                }

                return strConfig;
            }
            catch
            {
                return null;
            }
        }

        public string GetSupportedScopes()
        {
            return "FILE";
        }

        public string GetHelpURL()
        {
            return "";
        }

        /// <summary>
        /// Accepts a null document, but Execute rejects it later; throws right away if the artifact
        /// folder cannot be created.
        /// </summary>
        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, Telsavia.PluginAPI.PluginExtraData extraData)
        {
            _source = doc;
            _artifactFolder = artifactFolder;

            // get the Application from the socure doc
            if (_source != null)
            {
                _app = _source.Application;
            }

            if (!CreateFolder(_artifactFolder))
            {
                throw new Exception("Could not create artifact folder: " + _artifactFolder);
            }
        }

        /// <summary>
        /// Writes every message to the Revit journal with a fixed prefix; only publish=true
        /// messages also reach the task log, once _task is set.
        /// </summary>
        void log(string msg, bool publish = false)
        {
            if (_source != null)
            {
                _source.Application.WriteJournalComment("==>Clarity:ExtractViews:" + msg, false);
            }

            if (_task != null && publish)
            {
                _task.AddToLog(msg);
            }
        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            try
            {
                if (_source == null)
                {
                    throw new Exception("The plugin has not been initialized with a document.");
                }

                // Must run first, because it sets _task, the output folder, the template and the
                // view selection used below; any throw from it ends in the outer catch and Execute
                // returns false.
                GetConfiguration(t);

                // List all views in the document
                var viewElements = new FilteredElementCollector(_source)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .ToList();

                // no template views allowed
                var nonTemplateViews = viewElements
                    .Where(v => !v.IsTemplate)
                    .ToList();

                // Document Drafing Views only
                var draftingViews = nonTemplateViews
                    .Where(v => v.ViewType == ViewType.DraftingView)
                    .ToList();

                // With the all-views marker, every non-template drafting view is taken. Otherwise
                // only exact name matches are taken: a list of "Detail A" and "Detail B" does not
                // select a view named "detail a".
                var views = _extractAllViews ? draftingViews : draftingViews
                    .Where(v => _viewsToExtract.Contains(v.Name))
                    .ToList();

                // An empty selection goes to the outer catch, so Execute returns false with this
                // message.
                if (views.Count == 0)
                {
                    log("No views found to extract.");
                    throw new ClarityException("No views found to extract.", ClarityErrorCode.FAMILY_TYPE_NOT_FOUND);
                }

                log($"Attempting to extract {views.Count} views", true);

                // Each view gets its own new document, and a failure inside the loop only skips
                // that view.
                foreach (var view in views)
                {
                    try
                    {
                        // Create a new document for each view
                        if (string.IsNullOrEmpty(_templateFile))
                        {
                            log("No template file specified, creating project document using base documents unit system.");
                            // Follows the source's length display unit, so a millimetre model gets
                            // a Metric document.
                            var _destUnitSystem = GetUnitSystem();
                            _destination = _app.NewProjectDocument(_destUnitSystem);
                        }
                        else
                        {
                            log("Template file specified, creating project document from template file.");
                            _destination = _app.NewProjectDocument(_templateFile);
                        }

                        // Create a new temp view matching the view's properties
                        var tempView = CreateTempView(view);
                        // CreateTempView returns null on any failure; throwing here sends the view
                        // into the per-view catch, which closes the destination.
                        if (tempView == null)
                        {
                            throw new Exception("Could not create view " + view.Name + " in the new document.");
                        }

                        // Copy the view and its elements to the new document
                        CopyViewAndElements(view, tempView);


                        // create the full path for the file
                        var expectedFilename = Path.GetFileNameWithoutExtension(_task.OriginalPath);
                        // If ParseFileName leaves the default pattern as it is, view "Detail A"
                        // with id 1234 gives "Detail A.rvt" before cleaning; a [ViewId] token
                        // would become "1234".
                        var fileName = RevitUtils.ParseFileName(_fileName, _source, expectedFilename, false, _task)
                            .Replace("[ViewName]", view.Name)
                            .Replace("[ViewId]", view.Id.ToString());

                        // clean the fimename
                        fileName = Clarity.TaskPlugInUtility.TaskUtilities.CleanFileName(fileName);

                        // Views whose cleaned names coincide map to one path; because overwrite is
                        // on, the later save replaces the earlier file, yet both paths are added
                        // to OutputFiles.
                        var filePath = Path.Combine(_artifactFolder, fileName);

                        log("Saving file: " + filePath);

                        _destination.SaveAs(filePath, new SaveAsOptions() { OverwriteExistingFile = true });
                        // The document was just saved, so it closes without saving again; nulling
                        // it keeps the catch from closing it a second time.
                        _destination.Close(false);
                        _destination = null;

                        // Added only after a successful save, so the count check after the loop
                        // counts saved views.
                        t.OutputFiles.Add(filePath);
                    }
                    catch (Exception vex)
                    {
                        // Published to the task log, and the loop goes on with the next view.
                        log("Error exporting view " + view.Name + ": " + vex.Message, true);
                        if (_destination != null)
                        {
                            // Close errors are swallowed so that cleanup cannot hide the error
                            // already logged.
                            try { _destination.Close(false); } catch { }
                            _destination = null;
                        }
                    }
                }

                // make sure we extracted the all the views we thought we should have
                if (t.OutputFiles.Count != views.Count)
                {
                    // A partial result still returns true and the shortfall shows only in
                    // ErrorMessage; for example, 5 requested with one failure gives "Extracted 4
                    // views out of 5 requested."
                    t.ErrorMessage = $"Extracted {t.OutputFiles.Count} views out of {views.Count} requested.";
                    log(t.ErrorMessage, true);
                }
                else
                {
                    log($"Extracted {t.OutputFiles.Count} views to {_artifactFolder}", true);
                }

                return true;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
                log("Error: " + ex.Message, true);
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, so an activity is created even when
                // Execute returns false.
                t.CreateActivity = true;
                t.ActivityMessage = "Exported views for " + Path.GetFileName(t.OriginalPath) + " into " + _artifactFolder;
            }
        }

        /// <summary>
        /// Order matters: the folder is built and created before the template and the view list are
        /// checked, so a later throw still leaves the folder on disk.
        /// </summary>
        private void GetConfiguration(Telsavia.PluginAPI.Task t)
        {
            _task = t;
            _fileName = TaskParameterUtilities.GetTaskParameterValue(t, "Extract Name", "[ViewName].rvt");
            
            // Appends to the current value, so each call adds another nested "ExtractedViews"
            // level.
            _artifactFolder = Path.Combine(_artifactFolder, "ExtractedViews");
            // replace tokens in the artifact folder not in the file name
            var path = RevitUtils.ParseFileName(string.Empty, _source, _task.OriginalPath, true, _task);

            // get the task support subfolder
            _artifactFolder = Clarity.TaskPlugInUtility.TaskUtilities.getArtifactSubFolder(
                t,
                _artifactFolder,
                path,
                (msg) => log(msg));
                
            // Creates the final task subfolder; Initialize only created its parent.
            if (!CreateFolder(_artifactFolder))
            {
                throw new Exception("Could not create artifact folder: " + _artifactFolder);
            }

            _templateFile = TaskParameterUtilities.GetTaskParameterValue(t, "Template Path", "");
            // Throws only for a missing template on a drive-letter path; a missing UNC template
            // passes here, and NewProjectDocument then fails for each view.
            DoesTemplateExist();
            
            // Required; expects one view name per line or the all-views marker.
            string views = TaskParameterUtilities.GetTaskParameterValue(t, "Drafting Views", null);
            if (string.IsNullOrEmpty(views))
            {
                throw new Exception("No views specified to export.");
            }
            // if the views string contains "[ALL DRAFTING VIEWS]", we will extract all views
            if (views.Contains("[ALL DRAFTING VIEWS]"))
            {
                // The marker anywhere in the text selects all drafting views, and any names listed
                // next to it are ignored.
                _extractAllViews = true;
            }
            else
            {
                // Trim also removes the '\r' of CRLF input; blank lines become empty strings that
                // match no view name.
                _viewsToExtract = views.Split('\n').Select(v => v.Trim()).ToList();
            }
        }

        /// <summary>
        /// Does nothing when no template is set or the file exists; otherwise tells an unmapped
        /// drive apart from a missing file.
        /// </summary>
        public void DoesTemplateExist()
        {
            // Validate that the donor path exists
            if (!string.IsNullOrEmpty(_templateFile) && !File.Exists(_templateFile))
            {
                var root = Path.GetPathRoot(_templateFile);
                //1. Check if the path is drive based or UNC
                if (Path.IsPathRooted(root)
                    && root.Length >= 3 && root[1] == ':' // Drive based
                    && !root.StartsWith(@"\\")) // Not UNC
                {
                    //2. get a reference to the target network drive letter and a list of the local machine drives.
                    var driveLetter = char.ToUpper(root[0]);
                    // Drive names look like "Z:\", so the first character is compared to the
                    // upper-cased letter of the template root.
                    DriveInfo[] allDrives = DriveInfo.GetDrives();

                    // no drive was found, drive letter is not mapped in this context
                    if (!allDrives.Any(drive => drive.Name[0] == driveLetter && drive.IsReady))
                    {
                        var userName = $"{Environment.UserDomainName}\\{Environment.UserName}";
                        throw new ClarityException(
                            GetNetworkDriveError(driveLetter.ToString(), userName, allDrives),
                            ClarityErrorCode.FILE_NOT_FOUND,
                            Task.TargetErrorType.TaskMode);
                    }
                    else
                    {
                        // The drive is present, so the file itself is missing.
                        throw new ClarityException(
                            $"Template file specified but could not be found at path: {_templateFile}",
                            ClarityErrorCode.FAMILY_TYPE_NOT_FOUND);
                    }
                }

            }
        }

        /// <summary>
        /// Builds the unmapped-drive message from its arguments only; it reads no instance state.
        /// </summary>
        public static string GetNetworkDriveError(string driveLetter, string userName, DriveInfo[] availableDrives)
        {
            return $"Could not find network folder target with user {userName}. " +
            $"You may need to change \"{driveLetter}:\\\" into an available drive or the equivalent UNC path (i.e.  \"\\\\myServer\\Share\"). \r\n" +
            $"            Available drives for user {userName} are: " +
            $"{String.Join(", ", availableDrives.Select(d => d.Name))}";
        }

        /// <summary>
        /// Returns true when the folder already exists or was created; returns false for an empty
        /// path or a failed creation, logging the reason.
        /// </summary>
        private bool CreateFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            if (!System.IO.Directory.Exists(folder))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    log("Could not create artifact folder at path " + folder + ": " + ex.Message, true);
                    return false;
                }
            }
            return true;
        }

        // figure out the donor docs unit system.
        // if the formatOptions.GetUnitTypeId() is Meters, Millimeters, Centimeters, or Decimeters, we should 
        // return UnitSystem.Metric. If it is Feet or Inches, we should return UnitSystem.Imperial.
        private UnitSystem GetUnitSystem()
        {
            // Fallback to Metric if the unit system cannot be determined
            if (_source != null)
            {
                // Reads the unit used to display lengths in the source; metre-based units give
                // Metric, feet or inches give Imperial, and any other length unit falls through to
                // the Metric default.
                var unitTypeId = _source.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                if (unitTypeId == UnitTypeId.Meters ||
                    unitTypeId == UnitTypeId.Millimeters ||
                    unitTypeId == UnitTypeId.Centimeters ||
                    unitTypeId == UnitTypeId.Decimeters)
                {
                    return UnitSystem.Metric;
                }
                else if (unitTypeId == UnitTypeId.Feet ||
                         unitTypeId == UnitTypeId.Inches)
                {
                    return UnitSystem.Imperial;
                }
            }
            log("Could not determine the unit system of the donor file, defaulting to Metric.");
            return UnitSystem.Metric;
        }

        /// <summary>
        /// Returns a new, empty drafting view named "temp" in the destination, or null when no
        /// usable view family type exists or anything throws.
        /// </summary>
        private View CreateTempView(Autodesk.Revit.DB.View sourceView)
        {
            try
            {
                log($"Copying view: {sourceView.Name} of type {sourceView.ViewType}", true);

                // try to find the exact match
                var sourceViewFamilyType = _source.GetElement(sourceView.GetTypeId()) as ViewFamilyType;
                // First tries a destination type with the same view family and the same type name
                // as the source view's type.
                var targetViewFamilyType = new FilteredElementCollector(_destination)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(vft => vft.ViewFamily == sourceViewFamilyType.ViewFamily && vft.Name == sourceViewFamilyType.Name);

                // didn't find an exact match?
                if (targetViewFamilyType == null)
                {
                    // Fallback: any type of the same view family, whatever its name.
                    targetViewFamilyType = new FilteredElementCollector(_destination)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(vft => vft.ViewFamily == sourceViewFamilyType.ViewFamily);
                }
                
                // not found?
                if (targetViewFamilyType == null)
                {
                    log($"Could not find matching ViewFamilyType in target document for {sourceViewFamilyType.ViewFamily}");
                    return null;
                }

                View newView = null;
                using (var t = new Transaction(_destination, "Copy View"))
                {
                    t.Start();
                    // Only drafting views get created; any other type leaves newView null, and
                    // setting its name throws into the catch, which returns null.
                    if (sourceView.ViewType == ViewType.DraftingView)
                    {
                        newView = ViewDrafting.Create(_destination, targetViewFamilyType.Id);
                    }
                    // Placeholder name; CopyViewAndElements renames the view to the source view's
                    // name.
                    newView.Name = "temp";

                    t.Commit();

                    return newView;
                }
            }
            catch (Exception ex)
            {
                log("Error copying view: " + ex.Message, true);
            }

            return null;
        }

        /// <summary>
        /// Copies the source view's non-type elements into the temp view, then copies its scale,
        /// display, crop and writable parameter values, all in one transaction; rethrows any
        /// failure.
        /// </summary>
        private void CopyViewAndElements(View sourceView, View tempView)
        {
            try
            {

                if (sourceView == null || tempView == null)
                {
                    log("Source or destination view is null, cannot copy elements.");
                    return;
                }

                // Get all elements in the source view
                var elementsToCopy = new FilteredElementCollector(_source, sourceView.Id)
                    .WhereElementIsNotElementType()
                    .ToElements();
                // Type elements are excluded; the view-to-view copy brings along the types that
                // the copied instances need.
                log($"Copying {elementsToCopy.Count} elements into new document for view {sourceView.Name}", true);
                // now copy the elements to the new view
                using (var t = new Transaction(_destination, "Copy Elements"))
                {
                    t.Start();

                    // the extracted view takes the source view's name; a template view of that name gives way to it
                    var sameNamedView = new FilteredElementCollector(_destination)
                        .OfClass(typeof(Autodesk.Revit.DB.View))
                        .Cast<Autodesk.Revit.DB.View>()
                        .FirstOrDefault(v => v.Name == sourceView.Name && v.Id != tempView.Id);
                    // View names must be unique in a document, so a view already named like the
                    // source (for example, one from the template) is deleted first, or the rename
                    // below would throw.
                    if (sameNamedView != null)
                    {
                        _destination.Delete(sameNamedView.Id);
                    }
                    tempView.Name = sourceView.Name;

                    // The view-to-view overload places view-specific elements into the temp view;
                    // a null transform keeps their positions.
                    ElementTransformUtils.CopyElements(
                        sourceView,
                        elementsToCopy.Select(e => e.Id).ToList(),
                        tempView,
                        null,
                        new CopyPasteOptions());

                    // Set view properties after copying elements
                    var destView = tempView;
                    // Always true here, because null views returned earlier.
                    if (destView != null)
                    {
                        destView.Scale = sourceView.Scale;
                        destView.DetailLevel = sourceView.DetailLevel;
                        destView.Discipline = sourceView.Discipline;
                        destView.DisplayStyle = sourceView.DisplayStyle;
                        destView.CropBoxActive = sourceView.CropBoxActive;
                        destView.CropBoxVisible = sourceView.CropBoxVisible;
                        // The crop box is copied only when cropping is active in the source view.
                        if (sourceView.CropBoxActive)
                        {
                            destView.CropBox = sourceView.CropBox;
                        }

                        // update all the parameters of the destView to match the source view
                        foreach (Parameter param in sourceView.Parameters)
                        {
                            // Parameters are matched by definition name, and LookupParameter
                            // returns the first parameter with that name.
                            var destParam = destView.LookupParameter(param.Definition.Name);
                            if (destParam != null && !destParam.IsReadOnly && param.HasValue)
                            {
                                // copy the value from the source view to the dest view
                                try
                                {
                                    // ElementId and None storage types are skipped, and any value
                                    // the destination rejects is ignored, so one bad parameter
                                    // does not stop the others.
                                    switch (param.StorageType)
                                    {
                                        case StorageType.Double:
                                            destParam.Set(param.AsDouble());
                                            break;
                                        case StorageType.Integer:
                                            destParam.Set(param.AsInteger());
                                            break;
                                        case StorageType.String:
                                            destParam.Set(param.AsString());
                                            break;
                                    }
                                }
                                catch { } // ignore any errors setting the parameter
                            }
                        }
                    }
                    // A single commit covers the deletion, the rename, the copy and the settings,
                    // so a failure before this point rolls all of them back.
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                log("Error copying elements: " + ex.Message, true);
                // Rethrown so that Execute's per-view catch closes the destination document and
                // skips this view.
                throw;
            }
        }

    }
}
