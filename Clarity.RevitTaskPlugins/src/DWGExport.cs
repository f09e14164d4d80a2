using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Clarity.PluginAPI;
using Telsavia.PluginAPI;
using Clarity.TaskPlugInUtility;
using Clarity.FileAccessor;
using Clarity.RevitTaskUtils;
using Autodesk.Revit.DB;
using Telsavia.RevitPluginAPI;
using Clarity.PluginAPI.DivideTasks;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using Autodesk.Revit.UI;
using Clarity.SysUtils;
using static Telsavia.PluginAPI.PluginExtraData;

namespace Telsavia.RevitTaskPlugins
{
    public class DWGExport : ITaskProcessor, IRevitPlugin
    {
        #region -- Members

        private Document _doc;
        private string _targetFolder;
        private string _originalTitle;
        private string _workingFolder;
        private bool _makeXMLs;
        private Task _currentTask;
        private bool _removePCPs;

        private bool _supportsProgress;
        private ITaskProgressCallback _progressCallback;
        #endregion


        /// <summary>
        /// Gets the default options for the DWG
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            string xmlText =
                TaskProcessorOptions.ReadTaskConfigXML("DWGExport-Config.xml", "Telsavia.RevitTaskPlugins");

            plugIn.Set(new string[] { "DWG" },
                       xmlText,
                       "File",
                       "Create AutoCAD DWG file(s) from the Revit model.",
                       "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FDWG.htm",
                       true,
                       "",
                       "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                       "CLOUD, REVIT, HYBRID",
                       "Print/Export",
                       "",
                       false,
                       "RVT");
        }

        /// <summary>
        /// Reports on the ability to handle the given task
        /// </summary>
        public bool CanProcess(string taskType)
        {
            return (taskType.ToUpper() == "DWG");
        }


        /// <summary>
        /// Returns true if the plugin can claim the task
        /// </summary>
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            //Look for special environment var, if found, and it is 1, refuse to claim this task so it gets cancelled!
            string val = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            if (!string.IsNullOrEmpty(val) && val == "1")
            {
                log("Unable to claim process the DWG export task! We are running in demo mode!", true);
                return false;
            }

            t.SupportsProgress = t.GetParameterBool("Export Individually", false);

            return (CanProcess(t.TypeName));
        }

        /// <summary>
        /// Execute the DWG Process
        /// </summary>
        public bool Execute(Task t)
        {
            //Grab a reference to the current task in progress
            _currentTask = t;

            if (_doc == null)
                throw new Exception("The plugin has not been initialized with a document!");

            log("Beginning DWG process...");

            Transaction trans = null;
            var ret = false;

            try
            {
                //Error out if we have bad linked instances.
                if (false == MissingLinks.AreLinksOk(t, _doc))
                {
                    return false;
                }

                trans = new Transaction(_doc, "DWG Task");
                trans.Start();

                //Cache off the original name of the Revit model, since this will be used to name the output folder, etc.
                _originalTitle = Path.GetFileName(t.OriginalPath);

                string artifactFolderName = t.GetParameterValue("Artifact SubFolder");
                _targetFolder = TaskUtilities.getArtifactSubFolder(t, _targetFolder, artifactFolderName, m => log(m, false));

                //Look for a switch to create XMLs file containing view(s)/sheet(s) metadata
                _makeXMLs = t.GetParameterBool("Include View/Sheet Metadata file", false);

                _removePCPs = t.GetParameterBool("Remove PCP Output Files", false);

                //Set the folder the files are written to before they are packaged or moved
                setWorkingFolder(t);

                //Get options for the DWG
                var options = getOptionsFromParameters(t);

                //See if there are specific printable views/sheets we should print (versus the default options - all sheets if present)
                ICollection<ElementId> views = null;

                //Create a default divider tasks parameters
                IDividerTaskParameters dividerParams = DividerTasksParameters.CreateDefault(t);
                log(dividerParams.ToString(), false);

                if (dividerParams.IsSubTask == true)
                {
                    log("Retrieving the subset of views/sheets we've been assigned...");
                    views = DividerSetOfViews.GetSubSet(_doc, dividerParams.SubTaskItemIds).Select(v => v.Id).ToList();
                    log($"We have a subset of {views.Count} views/sheets to export");
                }
                else
                {
                    log("Retrieving views to export");
                    //Get the views we should export
                    views = getViewsToPrint(t);
                    if (views == null)
                    {
                        t.ErrorMessage = "NOTE: No views/sheets were found that matched your request.";
                        log(t.ErrorMessage);
                        //The task is still completed, even though we found no sheets
                        return (false);
                    }

                    if (dividerParams.SplitLargeTasks == true && views.Count > dividerParams.SplitIfGreaterThanXItems)
                    {
                        log("We are splitting the task into subtasks...");

                        //Get a list of the actual Views for the divider
                        var revitViews = new List<View>();
                        foreach (var vid in views)
                        {
                            revitViews.Add(_doc.GetElement(vid) as View);
                        }

                        //Get the subsets of revit view collections to pass along to the subtask processes
                        views = new TaskDivider<View>(t, new DividerSetOfViews(dividerParams.BatchSize, revitViews.ToArray())).Divide().Select(v => v.Id).ToList();
                    }
                }
                log($"Preparing to make DWG for {views.Count()} view(s)...");

                var forceApplyViewTemplate = t.GetParameterValue("Force Apply View Template", "");
                if(!string.IsNullOrEmpty(forceApplyViewTemplate))
                {
                    //Convert list of view ids to actual views so we can test for and force apply a view template if necessary
                    var viewsToProcess = new List<View>();
                    foreach (var viewId in views)
                    {
                        viewsToProcess.Add(_doc.GetElement(viewId) as View);
                    }
                    //And run the shared task
                    PDFUtilities.CheckForceViewTemplate(_doc, t, viewsToProcess);
                }

                //Create a progress stats object (if we can)
                TaskProgressStats progStats = null;
                if (_supportsProgress)
                {
                    progStats = TaskProgressStats.Get(_progressCallback);
                    progStats.InitCount(views.Count * 2); //X2 for write and then packaging
                }

                //build the output filename
                var outputFile = t.GetParameterValue("DWG Filename");
                if (string.IsNullOrEmpty(outputFile))
                {
                    outputFile = _originalTitle;
                    if (outputFile.ToUpper().EndsWith(".RVT"))
                        outputFile = Path.ChangeExtension(outputFile, ".dwg");
                    else
                        outputFile += ".dwg";
                }

                bool explodeFiles = t.GetParameterBool("Export Individually", false);
                outputFile = RevitUtils.ParseFileName(outputFile, _doc, _originalTitle, !explodeFiles, t);

                log("Exporting to Folder: " + _workingFolder + " Name: " + outputFile);
                if (!Directory.Exists(_workingFolder))
                    Directory.CreateDirectory(_workingFolder);

                if (!Directory.Exists(_targetFolder))
                    Directory.CreateDirectory(_targetFolder);

                DateTime startTime = DateTime.Now;
                t.AddToLog($"Exporting {views.Count()} view(s) to DWG");

                //Export each view/sheet to its own DWG
                if (explodeFiles == true)
                {
                    string origPrintFilename = outputFile;
                    var count = 0;

                    foreach (var v in views)
                    {
                        //Look for an override for the filename that might include the view sheet number and number
                        var view = _doc.GetElement(v) as View;
                        outputFile = RevitUtils.ParseViewFileName(origPrintFilename, view, _doc, _originalTitle, t);
                        count++;

                        log("Exporting View: " + view.Name + " to file: " + outputFile);

                        if (_supportsProgress)
                            progStats.OnProgress("Exporting View: " + view.Name);

                        t.AddToLog($"Exporting View to DWG ({count}/{views.Count}): {view.Name} Filename:{outputFile}");

                        var view_ids = new List<ElementId>() { v };

                        //Export now will write the views to a folder as a series of DWG files.
                        ret = _doc.Export(_workingFolder, outputFile, view_ids, options);

                        //If there was an error printing exit early
                        if (ret == false)
                        {
                            if (_supportsProgress)
                                progStats.OnProgress($"Failure printing view: {view.Name}");

                            string errMsg = $"Error exporting view {view.ViewName(_doc)} to file {outputFile}";
                            log(errMsg);
                            t.AddToLog(errMsg);
                            t.ErrorMessage = errMsg;
                            break;
                        }

                        //Write an XML for the current view/sheet details
                        if (_makeXMLs == true)
                        {
                            if (_supportsProgress)
                                progStats.OnProgress("Creating associated xml file(s)");

                            string origPathName = Path.Combine(_workingFolder, outputFile);

                            log("Making XML metadata file for view/sheet(s)");
                            string xmlFileName = Path.ChangeExtension(origPathName, "xml");
                            IList<View> vList = new List<View>() { view };
                            AssociateXml.CreateViewSheetXML(vList, _doc, xmlFileName);

                            //Add the XML for the view to the list of output files
                            if (File.Exists(xmlFileName))
                                t.OutputFiles.Add(xmlFileName);
                        }

                        if (_supportsProgress)
                        {
                            progStats.OnProgress("Printed View: " + view.Name);
                        }
                    }
                }
                else //all the views/sheets are to be written into a single DWG
                {
                    if (_supportsProgress)
                        progStats.OnProgress($"Exporting  {views.Count} view(s)");

                    //Export now will write the views to a folder as a series of DWG files.
                    ret = _doc.Export(this._workingFolder, outputFile, views, options);

                    //Write the XML for the views
                    if (ret == true && _makeXMLs == true)
                    {
                        if (_supportsProgress)
                            progStats.OnProgress("Creating associated xml file(s)");

                        string origPathName = Path.Combine(_workingFolder, outputFile);
                        IList<View> vList = new List<View>();

                        foreach (ElementId eId in views)
                        {
                            View v = _doc.GetElement(eId) as View;
                            vList.Add(v);
                        }

                        log("Making XML metadata file for view/sheet(s)");
                        string xmlFileName = Path.ChangeExtension(origPathName, "xml");
                        AssociateXml.CreateViewSheetXML(vList, _doc, xmlFileName);

                        if (File.Exists(xmlFileName))
                            t.OutputFiles.Add(xmlFileName);
                    }
                }

                if (ret == true)
                {
                    if (_supportsProgress)
                    {
                        progStats.OnProgress("Packaging output");
                    }

                    if (_removePCPs == true)
                    {
                        cleanupPCPs();
                    }
                    //Zip or move any files that we exported.
                    packageOutput(t);
                    moveFiles(t);

                    //Grab the output files in this task if the plugin doesn't
                    t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, startTime);
                    t.AddToLog("Resulting files: " + t.OutputFiles.Count);
                }

            }
            catch (ClarityException ce)
            {
                ret = false;
                t.ErrorMessage = ce.Message;
                t.ErrorType = ce.ErrorType;
                t.ErrorNumber = (int)ce.ClarityErrorCode;
            }
            catch(Autodesk.Revit.Exceptions.ApplicationException e)
            {
                ret = false;
                t.ErrorType = Task.TargetErrorType.DataProblem;
                t.ErrorMessage = e.Message;
            }
            catch (Exception e)
            {
                ret = false;

                t.ErrorMessage = e.Message;
                t.ErrorType = Task.TargetErrorType.CodeProblem;
                log("Exception: " + e.GetType().Name + ": " + e.Message + ": " + e.StackTrace);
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

            t.CreateActivity = ret;
            t.ActivityMessage = "Created a DWG for File: " + _originalTitle;
            return (ret);
        }
        #region -- Logging and Utilities

        /// <summary>
        /// Initialize any Revit specific items
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            this._doc = doc;
            _targetFolder = Path.Combine(artifactFolder, "dwgs");

            //Supports Progress
            if (extraData?.ProgressCallback != null)
            {
                _supportsProgress = true;
                _progressCallback = extraData.ProgressCallback;
            } else
            {
                _supportsProgress = false;
            }
        } //eof >> Initialize

        public OpeningOptions GetOpenOptions(Task t)
        {
            //Returns default Open Options
            OpeningOptions openOps = OpeningOptions.DefaultOpeningOptions();

            //But test to see if we should force apply a view template first
            var forceApplyViewTemplate = t.GetParameterValue("Force Apply View Template", "");
            if (!string.IsNullOrEmpty(forceApplyViewTemplate))
            {
                //And set the model changing flag!
                openOps.ChangesTheModel = true;
            }
            return openOps;
        }

        /// <summary>
        /// Compose the log entries
        /// </summary>
        private void log(string msg, bool isPublic = true)
        {
            //Write to the revit journal file
            _doc?.Application.WriteJournalComment("CLARITY:DWG:" + msg, false);

            if (_currentTask != null)
                _currentTask.AddToLog(msg, isPublic);
        }

        /// <summary>
        /// Cleans up the PCP files as necessary
        /// </summary>
        private void cleanupPCPs()
        {
            //Clean up the PCP files that we have
            try
            {
                log("Cleaning up PCP files.");
                string[] files = Directory.GetFiles(_workingFolder, "*.pcp");
                foreach (string f in files)
                    File.Delete(f);
            }
            catch (Exception e)
            {
                log("Exception while deleting PCPs: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// See if the task calls for packaging output into a zip file
        /// </summary>
        private void packageOutput(Task t)
        {
            var isZip = t.GetParameterValue("Output Type");
            if (isZip != "Zip File" && isZip.ToLower() != "yes")
                return;

            var zipTask = new ZipTask(log, _originalTitle);
            zipTask.AddProjectParams(RevitUtils.GetProjectParameters(_doc));
            zipTask.CreateZip(_workingFolder, _targetFolder, t);
        }

        /// <summary>
        /// Moves the output files from the working folder to the target folder unless they are zipped
        /// </summary>
        private void moveFiles(Task t)
        {
            if (_workingFolder == _targetFolder)
                return;


            var isZip = t.GetParameterValue("Output Type");
            if (isZip == "Zip File" || isZip.ToLower() == "yes")
                return;

            log("Moving files from the working folder " + _workingFolder + " to the target folder: " + _targetFolder);

            var files = Directory.GetFiles(_workingFolder);
            try
            {
                foreach (var file in files)
                {
                    try
                    {
                        //Generate the full name of the destination object
                        var destObject = Path.Combine(_targetFolder, Path.GetFileName(file));

                        //Overwrite an existing copy
                        if (File.Exists(destObject))
                            File.Delete(destObject);

                        File.Move(file, destObject);
                    }
                    catch (Exception e)
                    {
                        log("Exception moving file: " + file + " to " + _targetFolder + ": " + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                log("Exception moving files to target folder: " + _targetFolder + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Compose the options from the task's parameters.
        /// </summary>
        private DWGExportOptions getOptionsFromParameters(Task t)
        {
            string stored = t.GetParameterValue("DWG Settings File");
            if (!string.IsNullOrEmpty(stored) && stored.ToUpper() != "(NONE)")
            {
                //We are going to retrieve the stored SHEETS export setting for DWG
                var storedOptions = DWGExportOptions.GetPredefinedOptions(_doc, stored);
                if (storedOptions != null)
                {
                    log("Found stored options: " + stored);
                    return storedOptions;
                }


                IList<string> names = BaseExportOptions.GetPredefinedSetupNames(this._doc);
                if (names == null || names.Count == 0)
                    throw new ClarityException("The specified stored DWG Setting '" + stored + "' was not found. There were NO stored settings in the model!", ClarityErrorCode.RevitDataNotFound);

                string nameString = string.Join(",", names);
                throw new ClarityException("The specified stored DWG Setting '" + stored + "' was not found. There following are the stored setting(s) in this model: " + nameString, ClarityErrorCode.RevitDataNotFound);
            }

            var resultOptions = new DWGExportOptions();

            var merge = t.GetParameterValue("Merge Views", "YES");
            resultOptions.MergedViews = (merge.ToUpper() == "YES");

            //If the layer mapping requested
            resultOptions.LayerMapping = t.GetParameterValue("Layer Mapping", "AIA");

            //Linetype scale
            string lScale = t.GetParameterValue("Linetype Scale");
            resultOptions.LineScaling = LineScaling.PaperSpace;
            if (lScale.StartsWith("Paperspace"))
                resultOptions.LineScaling = LineScaling.PaperSpace;
            if (lScale.StartsWith("Modelspace"))
                resultOptions.LineScaling = LineScaling.ModelSpace;
            if (lScale.StartsWith("Scaled"))
                resultOptions.LineScaling = LineScaling.ViewScale;

            //Colors
            var colors = t.GetParameterValue("Colors");
            resultOptions.Colors = ExportColorMode.IndexColors;
            if (colors == "Indexed Color")
                resultOptions.Colors = ExportColorMode.IndexColors;
            if (colors == "True Color")
                resultOptions.Colors = ExportColorMode.TrueColor;

            //Solids
            var solids = t.GetParameterValue("Solids");
            resultOptions.ExportOfSolids = SolidGeometry.ACIS;
            if (solids == "ACIS")
                resultOptions.ExportOfSolids = SolidGeometry.ACIS;
            if (solids == "Polymesh")
                resultOptions.ExportOfSolids = SolidGeometry.Polymesh;

            //Units
            string units = t.GetParameterValue("Units");
            resultOptions.TargetUnit = ExportUnit.Default;
            if (units == "Default")
                resultOptions.TargetUnit = ExportUnit.Default;
            if (units == "Inch")
                resultOptions.TargetUnit = ExportUnit.Inch;
            if (units == "Foot")
                resultOptions.TargetUnit = ExportUnit.Foot;
            if (units == "Millimeter")
                resultOptions.TargetUnit = ExportUnit.Millimeter;
            if (units == "Centimeter")
                resultOptions.TargetUnit = ExportUnit.Centimeter;
            if (units == "Meter")
                resultOptions.TargetUnit = ExportUnit.Meter;

            var shared = t.GetParameterValue("Use Shared Coords");
            resultOptions.SharedCoords = (shared.ToUpper() == "YES");

            //Note that this determines whether geometry objects are created for
            //walls, floors, roofs, families.
            var aca = t.GetParameterValue("ACA Preference");
            resultOptions.ACAPreference = ACAObjectPreference.Object;
            if (aca == "Object")
                resultOptions.ACAPreference = ACAObjectPreference.Object;
            if (aca == "Geometry")
                resultOptions.ACAPreference = ACAObjectPreference.Geometry;


            var exportAreas = t.GetParameterValue("Export Areas");
            resultOptions.ExportingAreas = (exportAreas.ToUpper() == "YES");

            //Prop Overrides
            var props = t.GetParameterValue("Prop Overrides");
            resultOptions.PropOverrides = PropOverrideMode.ByEntity;
            if (props == "ByEntity")
                resultOptions.PropOverrides = PropOverrideMode.ByEntity;
            if (props == "ByLayer")
                resultOptions.PropOverrides = PropOverrideMode.ByLayer;
            if (props == "NewLayer")
                resultOptions.PropOverrides = PropOverrideMode.NewLayer;

            //FileVersion
            var version = t.GetParameterValue("File Version", "Default");
            resultOptions.FileVersion = ACADVersion.Default;
            if (version == "Default")
                resultOptions.FileVersion = ACADVersion.Default;
            if (version == "R2000")
                throw new ApplicationException("AutoCAD 2000 format no longer supported!");
            if (version == "R2004")
                throw new ApplicationException("AutoCAD 2004 format no longer supported!");
            if (version == "R2007")
                resultOptions.FileVersion = ACADVersion.R2007;
            if (version == "R2010")
                resultOptions.FileVersion = ACADVersion.R2010;
            if (version == "R2013")
                resultOptions.FileVersion = ACADVersion.R2013;
            if (version == "R2018")
                resultOptions.FileVersion = ACADVersion.R2018;


            return (resultOptions);
        }

        /// <summary>
        /// Gets the views that we should print
        /// </summary>
        private ICollection<ElementId> getViewsToPrint(Task t)
        {
            //Look for a parameter specifying a set of views or sheets to print
            var viewsSetToPrint = t.GetParameterValue("View/Sheet Set To Print");
            if (string.IsNullOrEmpty(viewsSetToPrint) || viewsSetToPrint.ToUpper() == "[ALL SHEETS]")
            {
                return getAllSheets();
            }
            else if (viewsSetToPrint.ToUpper() == "[3D]")
            {
                return getDefault3DView();
            }
            else if (viewsSetToPrint.ToUpper() == "[FIRST SHEET]")
            {
                var sheets = getAllSheets();
                if (sheets == null)
                    return null;

                return new List<ElementId>() { sheets.First() };
            }

            //Else fall back to ViewSet first, Sheet, then View
            else if (viewsSetToPrint.Contains('='))
            {
                //Use the new search
                var views = ViewSetFinder.GetViewsFromExpression(_doc, viewsSetToPrint);

                var ids = new List<ElementId>();
                if(views != null)
                {
                    foreach (var v in views)
                    {
                        ids.Add(v.Id);
                    }
                }

                return ids;
            }
            var viewFinder = new ViewSetFinder(_doc, _doc.Title, m => log(m));
            return viewFinder.GetSpecifiedViews(viewsSetToPrint).ToElementIds();
        }

        /// <summary>
        /// Retrieve the default 3D view
        /// </summary>
        private ICollection<ElementId> getDefault3DView()
        {
            var ret = new List<ElementId>();

            //Find all existing 3D views currently in the model
            var fcol = new FilteredElementCollector(_doc);
            fcol.OfClass(typeof(View3D));
            var existingViews = fcol.ToElements().Cast<View3D>().ToList();

            foreach (var v3 in existingViews)
            {
                //Use the default {3D} view if it exists
                if (v3.Name.ToUpper() == "{3D}")
                {
                    ret.Add(v3.Id);
                    return ret;
                }
            }

            //If we get here then try to create an isometric 3D view from a 3D view template and print it.
            //NOTE: Caller must reset anyone changed with Document.Undo() or a transaction rollback.

            var rut = new RevitUtils(_doc);
            ElementId vftId = rut.LookupViewFamilyTemplate(ViewFamily.ThreeDimensional);
            if (vftId == null || vftId == ElementId.InvalidElementId)
                throw new ApplicationException("Unable to find the ViewFamilyTemplate for 3D!");

            var v3D = View3D.CreateIsometric(_doc, vftId);
            _doc.Regenerate();

            ret.Add(v3D.Id);
            return ret;
        }

        /// <summary>
        /// Returns a collection of views given a user specified viewset
        /// </summary>
        private ICollection<ElementId> getSpecificViewSheetSet(string name)
        {
            //Collect the sets that we know about...
            FilteredElementCollector fcol = new FilteredElementCollector(this._doc);
            fcol.OfClass(typeof(ViewSheetSet));

            IList<Element> foundSets = fcol.ToElements();
            if (foundSets == null)
                throw new ApplicationException("There are no saved View/Sheet Sets in the Revit model: " + this._originalTitle);

            //Now search for the specified set
            Element set = foundSets.Where((Element e) => e.Name.ToUpper() == name.ToUpper()).FirstOrDefault();
            if (set != null)
            {
                ViewSheetSet vs = set as ViewSheetSet;
                var ret = new List<ElementId>();
                if (vs.Views == null)
                    return null;

                foreach (View v in vs.Views)
                {
                    ret.Add(v.Id);
                }

                return ret;
            }

            //compose a list of the existing sets for the error message
            string names = string.Join(",", foundSets.Select((Element vs) => vs.Name));
            throw new ClarityException("There is no saved View/Sheet set named '" + name + "' in model: " + this._originalTitle + "  NOTE: Existing ViewSets are: " + names, ClarityErrorCode.RevitDataNotFound);
        }

        /// <summary>
        /// Retrieve all the sheets
        /// </summary>
        private ICollection<ElementId> getAllSheets()
        {
            FilteredElementCollector fcol = new FilteredElementCollector(this._doc);
            fcol.OfCategory(BuiltInCategory.OST_Sheets);

            var sheets = fcol.ToElements();
            if (sheets == null || sheets.Count == 0)
                return null;

            var vsheets = sheets.Cast<ViewSheet>().ToList();
            var ids = new List<ElementId>();
            foreach (ViewSheet vs in vsheets)
            {
                if (vs.CanBePrinted && vs.IsPlaceholder == false)
                    ids.Add(vs.Id);
            }

            int nCount = ids.Count;
            if (nCount == 0)
            {
                return getAllPrintableViews();
            }

            return ids;
        }

        /// <summary>
        /// Retrieve all the printable views
        /// </summary>
        private ICollection<ElementId> getAllPrintableViews()
        {
            FilteredElementCollector fcol = new FilteredElementCollector(this._doc);
            fcol.OfClass(typeof(View));

            var views = fcol.ToElements();
            if (views == null || views.Count == 0)
                return null;

            var vviews = views.Cast<View>().ToList();
            var ids = new List<ElementId>();
            foreach (View v in vviews)
            {
                if (v.CanBePrinted)
                    ids.Add(v.Id);
            }
            return (ids.Count == 0 ? null : ids);
        }

        /// <summary>
        /// If not the local test PC then this method copies the output files created from the server to the shared drive
        /// </summary>
        /// <param name="t">Current Task</param>
        private void processOutputFiles(Task t)
        {
            if (t.Server.ToUpper() != Environment.MachineName.ToUpper())
            {
                //Files located on the server so need to be copied to the output folder on the shared drive ie. artifacts.
                var fileList = Directory.GetFiles(_targetFolder, "*.*", SearchOption.AllDirectories);
                if (fileList == null || fileList.Length == 0)
                    return;
                
                t.OutputFiles = new List<string>(fileList);
            }
        }

        /// <summary>
        /// Sets the temporary location to create the files sets before they are zipped/copied to the output folder
        /// </summary>
        /// <param name="t">The object/class containing the current Task properties</param>
        private void setWorkingFolder(Task t)
        {
            var isZip = t.GetParameterValue("Output Type", "Zip File");

            if (t.Server.ToUpper() == Environment.MachineName.ToUpper() || isZip == "Zip File" || isZip.ToLower() == "yes")
            {
                _workingFolder = Path.GetTempPath().CombineAndCreate("Task-DWG-" + DateTime.Now.Ticks.ToString());
            } else
            {
                _workingFolder = _targetFolder;
            }
        } //eof >> setWorkingFolder

        #endregion
    }
}
