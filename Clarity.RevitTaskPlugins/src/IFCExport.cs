/*
 * Exports the loaded Revit document to IFC files as one step of a task run, and records the
 * results and any errors on the task. Initialize must run first: it stores the document and sets
 * the target folder to an "ifcs" subfolder of the artifact folder. Execute then has
 * getOptionsFromParameters turn task parameters into IFCExportOptions. It exports either one file,
 * optionally limited to a filter view, or one file for each 3D view that getViews resolves. The
 * work runs inside a transaction that is rolled back at the end, and every file written since the
 * export began becomes the task's output. The fields are shared state across these calls: the
 * document, folder and title, the current task for log, and the metadata flag that option parsing
 * sets and Execute reads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.RevitTaskUtils;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// One instance keeps per-run state in its fields, so Execute depends on Initialize having been
    /// called on the same instance beforehand.
    /// </summary>
    public class IFCExport : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Declares one optional "Worksets" textbox parameter with default ALL; the same string
        /// goes both into plugIn.Set and onto PlatformParameters.
        /// </summary>
        private const string PlatformParametersXml = "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>";

        /// <summary>
        /// Set only by Initialize; Execute throws before its try block while this is null, and log
        /// writes journal comments only once it is set.
        /// </summary>
        Document _doc;
        /// <summary>
        /// The artifact folder plus "ifcs"; Execute creates it before exporting and scans it
        /// afterwards for newly written files.
        /// </summary>
        string _targetFolder;
        /// <summary>
        /// File name part of the task's OriginalPath, e.g. "models/Tower.rvt" gives "Tower.rvt";
        /// used as the fallback IFC name, for filename parsing, in XML metadata and in error
        /// messages.
        /// </summary>
        string _originalTitle = null;
        /// <summary>
        /// Kept so that log, which has no task argument, can append to the log of the task being
        /// executed.
        /// </summary>
        Task _currentTask;
        /// <summary>
        /// Written by getOptionsFromParameters and read later in Execute, so the options must be
        /// parsed before any export decides whether to write metadata.
        /// </summary>
        bool _makeXMLs;

        /// <summary>
        /// Registers this plugin under the single task type "IFC", together with its configuration
        /// XML, description, help link and platform parameters.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            string configXML = TaskProcessorOptions.ReadTaskConfigXML("IFCExport-Config.xml", "Telsavia.RevitTaskPlugins");

            plugIn.Set(new string[] { "IFC" }, // task type
                      configXML,
                      "File",
                      "Create an IFC File from the Revit model.", 
                      "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FIFC.htm", 
                      true, // taskProcessorIsCustomizable
                      "", // dialogProgID
                        PlatformParametersXml, 
                        "CLOUD, REVIT, HYBRID",
                        "Print/Export",
                        "",
                        false,
                        "RVT"
                        );

            plugIn.PlatformParameters = PlatformParametersXml;
        }

        public bool CanProcess(string taskType)
        {
            // The comparison is case-insensitive because of ToUpper, so "ifc" and "Ifc" both
            // match.
            if (taskType.ToUpper() == "IFC")
                return true;

            return false;
        }

        public bool CanProcessTask( Task t, PluginExtraData pluginExtraData)
        {
            // determine if the task can be processed on this machine - given the file and settings.
            string demoMode = System.Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            // The demo-mode variable is only reported in the log; the decision still rests on the
            // task type alone.
            if (!string.IsNullOrEmpty(demoMode) && demoMode == "1")
            {
                t.AddToLog("We are running in demo mode!", false);
            }

            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Returns whether the export succeeded. Failures inside the try block are caught and
        /// written to the task's error fields, so the caller sees false instead of an exception;
        /// only the uninitialized-document check throws out of this method.
        /// </summary>
        public bool Execute(Task t)
        {
            _currentTask = t;

            if (_doc == null)
                throw new Exception("The plugin has not been initialized with a document!");

            log("Beginning IFC Export process...");

            Transaction ts = null;
            bool isOK = false;

            try
            {
                // The IFC export runs inside this transaction, and the finally block rolls it
                // back, so changes made to the model during the run are discarded.
                ts = new Transaction(_doc, "IFC Task");
                ts.Start();

                _originalTitle = Path.GetFileName(t.OriginalPath);

                // parse parameters out to options...
                log("Getting options from parameters...");
                // Options are parsed before the folder is created; a missing filter view or an
                // unsupported version throws System.ApplicationException, which reaches the last
                // catch and is recorded as Critical.
                IFCExportOptions opts = getOptionsFromParameters(t);                

                // make sure target folder exists...
                Directory.CreateDirectory(_targetFolder);

                // Captured before any export, so that RetrieveFilesSince later picks up only the
                // files written by this run, such as IFC, log and XML files.
                DateTime exportStartTime = DateTime.Now;
                // The parameter defaults to true when absent; the same parameter also decides in
                // getOptionsFromParameters whether "Filter View" is applied.
                if (t.GetParameterBool("Single View Export", true))
                {
                    string filename = getTaskParameterValue(t, "IFC Filename");
                    // Without an "IFC Filename" parameter the name comes from the title:
                    // "Tower.rvt" gives "Tower.ifc", "TOWER.RVT" gives "TOWER.ifc" (the check
                    // ignores case), and "Tower" gives "Tower.ifc".
                    if (filename == null)
                    {
                        filename = _originalTitle;
                        if (filename.ToUpper().EndsWith(".RVT"))
                        {
                            filename = Path.ChangeExtension(filename, ".ifc");
                        }
                        else
                        {
                            filename = filename + ".ifc";
                        }
                    }

                    filename = RevitUtils.ParseFileName(filename, _doc, _originalTitle, true, t);

                    // InvalidElementId is -1, so the default options skip this step; with a filter
                    // view set, "[ViewName]" in the name is replaced by that view's name.
                    if (opts.FilterViewId.AsLong() > 0) // use the view name if there is a filter view set.
                    {
                        string viewName = _doc.GetElement(opts.FilterViewId).Name;
                        filename = TextReplace.ReplaceKeyword(filename, "[ViewName]", viewName);
                    }

                    log("Exporting to Folder: " + _targetFolder + " Name: " + filename);
                    // In single mode the Export result alone decides isOK.
                    isOK = _doc.Export(_targetFolder, filename, opts);

                    // update the XML...
                    if (_makeXMLs)
                    {
                        // Full path of the exported file; ChangeExtension puts the metadata beside
                        // it with the same base name, e.g. "ifcs/Tower.ifc" gives
                        // "ifcs/Tower.xml".
                        string pdfFullName = Path.Combine(_targetFolder, filename);
                        log("Making XML metadata file for view/sheet(s)");
                        string xmlFilename = Path.ChangeExtension(pdfFullName, "xml");

                        // With a filter view, the metadata describes only that view; otherwise it
                        // describes the whole document.
                        if (opts.FilterViewId != ElementId.InvalidElementId)
                        {
                            View specificView = _doc.GetElement(opts.FilterViewId) as View;
                            List<View> views = new List<View> { specificView };
                            AssociateXml.CreateViewSheetXML(views, _doc, xmlFilename, _originalTitle, pdfFullName);
                        }
                        else
                        {
                            AssociateXml.CreateDocumentXML(_doc, xmlFilename, _originalTitle, pdfFullName);
                        }
                    }
                }
                else
                {
                    // create a file per view...
                    string filenameFmt = t.GetParameterValue("IFC Filenames", "[ViewName].ifc");

                    // Views are resolved from "Views To Export", and file names follow "IFC
                    // Filenames", which defaults to "[ViewName].ifc". An empty result throws, and
                    // the generic catch records it as Critical.
                    IList<View3D> views = getViews(t);
                    if (views.Count == 0)
                        throw new System.ApplicationException("There were no valid views specified to export");

                    int viewCounter = 0;
                    int failCounter = 0;
                    int successCounter = 0;
                    foreach (View3D v in views)
                    {
                        string ifcFilename = RevitUtils.ParseViewFileName(filenameFmt, v, _doc, _originalTitle, t);
                        log("Exporting View3D (" + (viewCounter + 1) + "/" + views.Count + "): " + v.Name + " to " + ifcFilename);
                        // The one options object is reused; overwriting FilterViewId on every pass
                        // limits each file to the current view.
                        opts.FilterViewId = v.Id;

                        // A failed view is logged and counted, but the loop carries on with the
                        // remaining views.
                        bool thisOneIsOK = _doc.Export(_targetFolder, ifcFilename, opts);

                        if (thisOneIsOK)
                            successCounter += 1;

                        if (!thisOneIsOK)
                        {
                            log("--IFC EXPORT: NOT SUCCESSFUL. CHECK JOURNAL FILE. ");
                            failCounter += 1;
                        }

                        // update the XML...
                        if (_makeXMLs)
                        {
                            string pdfFullName = Path.Combine(_targetFolder, ifcFilename);
                            log("Making XML metadata file for view/model");
                            string xmlFilename = Path.ChangeExtension(pdfFullName, "xml");
                            View specificView = v as View;
                            List<View> incViews = new List<View> { specificView };
                            AssociateXml.CreateViewSheetXML(incViews, _doc, xmlFilename, _originalTitle, pdfFullName);
                        }

                        viewCounter++;
                    }

                    // Any success makes the task succeed. For example, 3 successes and 2 failures
                    // give isOK true, but the error is Serious with "2 views failed to export. 3
                    // were successful. See log."; zero successes give false.
                    if (successCounter > 0)
                    {
                        isOK = true;
                        if (failCounter > 0)
                        {
                            t.ErrorType = Task.TargetErrorType.Serious;
                            t.ErrorMessage = failCounter.ToString() + " views failed to export. " + successCounter.ToString() + " were successful. See log.";
                            log(t.ErrorMessage);
                        }
                        else
                        {
                            log("Successfully exported all views.");
                        }
                    }
                    else
                    {
                        isOK = false;
                        t.ErrorMessage = "No IFC Files were exported!";
                        t.ErrorType = Task.TargetErrorType.Serious;
                    }

                }

                if (isOK)
                {
                    // Collects every file in the target folder written since the start, across all
                    // views, including IFC log files and XML metadata.
                    var fileList = TaskUtilities.RetrieveFilesSince(_targetFolder, exportStartTime);

                    // "Ignore IFC Log File" defaults to false; when true, files ending in ".log",
                    // in any case, are dropped from the output list.
                    if (t.GetParameterBool("Ignore IFC Log File", false))
                    {
                        fileList.RemoveAll(f => f.ToUpper().EndsWith(".LOG")); // IFC log files - remove these.
                    }

                    t.OutputFiles = fileList;
                    log("Created " + t.OutputFiles.Count + " IFC file(s) for Model: " + _originalTitle);
                }
            }
            catch (ClarityException clarityEx)
            {
                t.ErrorMessage = clarityEx.Message;
                t.ErrorType = clarityEx.ErrorType;
                t.ErrorNumber = (int)clarityEx.ClarityErrorCode;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException rex)
            {
                t.ErrorType = Task.TargetErrorType.Serious;
                t.ErrorMessage = rex.Message;
            }
            catch (Exception ex)
            {
                t.ErrorMessage = ex.Message;
                t.ErrorType = Task.TargetErrorType.Critical;
            }
            finally
            {
                // Runs whether or not the export succeeded; the HasStarted check avoids rolling
                // back when the constructor or Start threw before the transaction opened.
                if ((ts != null) && (ts.HasStarted()))
                {
                    ts.RollBack();
                }
            }

            // An activity is created only on success, but the activity message is set in every
            // case that reaches here.
            t.CreateActivity = isOK;

            t.ActivityMessage = "Created an IFC for File: " + _originalTitle;

            return isOK;
        }

        /// <summary>
        /// Stores the document and derives the target folder, e.g. artifactFolder "work" gives
        /// "work/ifcs"; the folder itself is created later in Execute.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _targetFolder = Path.Combine(artifactFolder, "ifcs");
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        /// <summary>
        /// Writes each message to the Revit journal with a fixed prefix when a document is set, and
        /// to the current task's log; isPublic is passed through and defaults to true.
        /// </summary>
        private void log(string msg, bool isPublic = true)
        {
            if (_doc != null)
            {
                _doc.Application.WriteJournalComment("CLARITY:IFC:" + msg, false);
            }

            if (_currentTask != null)
            {
                _currentTask.AddToLog(msg, isPublic);
            }
        }

        /// <summary>
        /// Picks one lookup mode from the text of "Views To Export": a value containing "=" is read
        /// as an expression, one containing "*" as a wildcard on 3D view names, and anything else
        /// as a view set. "=" is tested first, so a value with both characters is treated as an
        /// expression. Results that are not View3D are logged and skipped.
        /// </summary>
        private IList<View3D> getViews(Task t)
        {
            List<View3D> returnValue = new List<View3D>();

            string viewReference = t.GetParameterValue("Views To Export");

            // Is it an expression?
            if (viewReference.Contains("="))
            {
                log("Retrieving views by expression...");
                var results = ViewSetFinder.GetViewsFromExpression(_doc, viewReference, null);
                log("Retrieved " + results.Count + " view results.");

                foreach (var r in results)
                {
                    if (r is View3D)
                    {
                        returnValue.Add(r as View3D);
                    }
                    else
                    {
                        log("View " + r.ViewType + " " + r.Name + " (Id: " + r.Id + ") is not a valid View3D for export. Skipping.");
                    }
                }
            }
            // is it a wild cards
            else if (viewReference.Contains("*"))
            {
                log("Retrieving views by wildcard");

                FilteredElementCollector col = new FilteredElementCollector(_doc);
                col.OfClass(typeof(View3D));

                // The collector holds only View3D elements, so the Cast matches what the wildcard
                // filter returns; view templates are then excluded.
                var results = RevitUtils.FilterByNameWithWildcard(col.ToElements(), new[] { viewReference }).Cast<View3D>();

                foreach (View3D v in results)
                {
                    if (!v.IsTemplate) // skip view templates...
                        returnValue.Add(v);
                }
            }
            else
            {
                log("Looking up views by viewset or similar", false);
                // Passes log as the callback, so messages from the finder reach both the journal
                // and the task log.
                ViewSetFinder vsf = new ViewSetFinder(_doc, _doc.Title, m => { log(m); });

                var results = vsf.GetSpecifiedViews(viewReference, true);
                foreach (var r in results)
                {
                    if (r is View3D)
                    {
                        returnValue.Add(r as View3D);
                    }
                    else
                    {
                        log("View " + r.ViewType + " " + r.Name + " (Id: " + r.Id + ") is not a valid View3D for export. Skipping.");
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Starts from fixed defaults, and each parameter that is present overrides one of them.
        /// Text values are matched exactly, so an unrecognised value leaves the default in place;
        /// for example, "File Version" = "ifc4" keeps IFCCOBIE.
        /// </summary>
        private IFCExportOptions getOptionsFromParameters(Task t)
        {
            IFCExportOptions opts = new IFCExportOptions
            {
                ExportBaseQuantities = true,
                FamilyMappingFile = "",
                FileVersion = IFCVersion.IFCCOBIE,
                FilterViewId = ElementId.InvalidElementId,
                SpaceBoundaryLevel = 1,
                WallAndColumnSplitting = true,
            };

            // view to Export
            string filterViewName = getTaskParameterValue(t, "Filter View");
            // The filter view applies only in single-view mode, with a non-empty name other than
            // "[NONE]" in any case; a name with no matching view throws from
            // getSpecificViewByName.
            if (t.GetParameterBool("Single View Export", true) && !string.IsNullOrEmpty(filterViewName))
            {
                if (filterViewName.ToUpper() != "[NONE]")
                {
                    View v = getSpecificViewByName(filterViewName);
                    opts.FilterViewId = v.Id;
                }
            }

            // Family mapping file
            string selectionFile = getTaskParameterValue(t, "Family Mapping File");
            // An absent parameter or "[NONE]" leaves the mapping file as the empty string set
            // above.
            if (selectionFile != null)
            {
                if (selectionFile.ToUpper() != "[NONE]")
                {
                    opts.FamilyMappingFile = selectionFile;
                }
            }

            // export base quantities
            string exportBaseQuantities = getTaskParameterValue(t, "Export Base Quantities");
            // "Yes" in any case gives true; any other value gives false, replacing the default of
            // true.
            opts.ExportBaseQuantities = exportBaseQuantities.ToUpper() == "YES";

            // space boundary level
            string spaceBoundaryLevel = getTaskParameterValue(t, "Space Boundary Level");
            // Case-sensitive: "None" gives 0, "1st Level" gives 1, "2nd Level" gives 2, and any
            // other value keeps 1.
            if (spaceBoundaryLevel == "None")
                opts.SpaceBoundaryLevel = 0;

            if (spaceBoundaryLevel == "1st Level")
                opts.SpaceBoundaryLevel = 1;

            if (spaceBoundaryLevel == "2nd Level")
                opts.SpaceBoundaryLevel = 2;

            // wall and column splitting 
            string wallAndColSplit = getTaskParameterValue(t, "Wall and Column Splitting");
            opts.WallAndColumnSplitting = wallAndColSplit.ToUpper() == "YES";

            // file version
            string fileVersion = getTaskParameterValue(t, "File Version");
            // The version strings are distinct, so at most one of these checks matches.
            if (fileVersion == "Default")
                opts.FileVersion = IFCVersion.Default;

            if (fileVersion == "IFCBCA")
                opts.FileVersion = IFCVersion.IFCBCA;

            if (fileVersion == "IFC2x2")
                opts.FileVersion = IFCVersion.IFC2x2;

            if (fileVersion == "IFC2x3")
                opts.FileVersion = IFCVersion.IFC2x3;

            if (fileVersion == "IFCCOBIE")
                opts.FileVersion = IFCVersion.IFCCOBIE;

            if (fileVersion == "IFC2x3CV2")
            {
                // The host version is compared as text here; the IFC4 check below parses it as an
                // integer and rejects values under 2014.
                if (_doc.Application.VersionNumber == "2012")
                    throw new System.ApplicationException("The IFC2x3CV2 option is not available in Revit 2012 - only 2013 and higher.");

                opts.FileVersion = IFCVersion.IFC2x3CV2;
            }

            if (fileVersion == "IFC4")
            {
                if (int.Parse(_doc.Application.VersionNumber) < 2014)
                    throw new System.ApplicationException("The IFC4 option is not available until 2014");

                opts.FileVersion = IFCVersion.IFC4;
            }

            if (fileVersion == "IFC2x3FM")
                opts.FileVersion = IFCVersion.IFC2x3FM;

            if (fileVersion == "IFC4RV")
                opts.FileVersion = IFCVersion.IFC4RV;

            if (fileVersion == "IFC4DTV")
                opts.FileVersion = IFCVersion.IFC4DTV;

            if (fileVersion == "IFC2x3BFM")
                opts.FileVersion = IFCVersion.IFC2x3BFM;

            string extraParams = getTaskParameterValue(t, "Extra Parameters");
            if (!string.IsNullOrEmpty(extraParams))
            {
                var ops = extraParams.Split(new char[] { ';' });
                if (ops != null && ops.Length > 0)
                {
                    foreach (var op in ops)
                    {
                        var onev = op.Split(new char[] { '=' });
                        if (onev != null && onev.Length == 2)
                        {
                            string param = onev[0].Trim();
                            string val = onev[1].Trim();
                        }
                    }
                }
            }

            // Defaults to false; Execute reads the flag only after this method returns.
            _makeXMLs = t.GetParameterBool("Include View/Model Metadata file", false);

            return opts;
        }

        /// <summary>
        /// Returns the value of the first parameter whose name matches exactly, case included, or
        /// null when none matches, so callers can tell "absent" from an empty value.
        /// </summary>
        private string getTaskParameterValue(Task t, string paramName)
        {
            TaskParameter tp = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            if (tp == null)
                return null;

            return tp.Value;
        }

        /// <summary>
        /// An empty value or "[ALL SHEETS]" selects all sheets, "[3D]" selects the default 3D view
        /// (both ignoring case), and any other value names a saved view/sheet set.
        /// </summary>
        private ViewSet getViewsToPrint(Task t)
        {
            string viewSheetSetToPrint = getTaskParameterValue(t, "View/Sheet Set To Print");

            if (string.IsNullOrEmpty(viewSheetSetToPrint) || viewSheetSetToPrint.ToUpper() == "[ALL SHEETS]")
            {
                return getAllSheets();
            }

            if (viewSheetSetToPrint.ToUpper() == "[3D]")
            {
                return getDefault3DView();
            }

            return getSpecificViewSheetSet(viewSheetSetToPrint);
        }

        /// <summary>
        /// Returns the first 3D view named "{3D}", ignoring case. Otherwise it creates an isometric
        /// view from the 3D view family type and regenerates the document, and it throws when no
        /// such type is found.
        /// </summary>
        ViewSet getDefault3DView()
        {
            ViewSet vs = new ViewSet();

            FilteredElementCollector col = new FilteredElementCollector(_doc);
            col.OfClass(typeof(View3D));
            List<View3D> views = col.ToElements().Cast<View3D>().ToList();

            foreach (View3D v in views)
            {
                if (v.Name.ToUpper() == "{3D}")
                {
                    vs.Insert(v);
                    return vs;
                }
            }

            RevitUtils utils = new RevitUtils(_doc);
            ElementId ViewFamilyTemplate = utils.LookupViewFamilyTemplate(ViewFamily.ThreeDimensional);
            if (ViewFamilyTemplate == null || ViewFamilyTemplate == ElementId.InvalidElementId)
                throw new System.ApplicationException("Unable to find the ViewFamilyTemplate for 3D!");

            View3D newDefault = View3D.CreateIsometric(_doc, ViewFamilyTemplate);
            _doc.Regenerate();
            vs.Insert(newDefault);

            return vs;
        }

        /// <summary>
        /// Matches against every View element, ignoring case, and returns the first hit; with no
        /// match it throws, naming the view and the model.
        /// </summary>
        View getSpecificViewByName(string name)
        {
            FilteredElementCollector col = new FilteredElementCollector(_doc);
            col.OfClass(typeof(View));
            IList<Element> saved = col.ToElements();

            if (saved == null)
                throw new System.ApplicationException("There are no views in the Revit model: " + _originalTitle);

            foreach (Element e in saved)
            {
                if (e.Name.ToUpper() == name.ToUpper())
                {
                    return e as View;
                }
            }

            throw new System.ApplicationException("There was no filter view named '" + name + "' in the Revit model: " + _originalTitle);
        }

        /// <summary>
        /// Finds a saved view/sheet set by name, ignoring case, and returns a copy of its views; a
        /// missing set raises an error with the NoViewSheetSet code and Serious type.
        /// </summary>
        ViewSet getSpecificViewSheetSet(string name)
        {
            FilteredElementCollector col = new FilteredElementCollector(_doc);
            col.OfClass(typeof(ViewSheetSet));
            IList<Element> saved = col.ToElements();

            if (saved == null)
                throw new System.ApplicationException("There are no saved View/Sheet Sets in the Revit model: " + _originalTitle);

            var result = saved.Where(e => e.Name.ToUpper() == name.ToUpper()).FirstOrDefault();

            if (result != null)
            {
                ViewSheetSet vss = result as ViewSheetSet;

                return RevitUtils.GetViewSetCopy(_doc, vss.Views);
            }

            throw new ClarityException("There is no saved View/Sheet set named '" + name + "' in model: " + _originalTitle, ClarityErrorCode.NoViewSheetSet, Task.TargetErrorType.Serious);
        }

        /// <summary>
        /// Collects printable sheets that are not placeholders. It returns null when the model has
        /// no sheets, and falls back to all printable views when sheets exist but none qualify.
        /// </summary>
        ViewSet getAllSheets()
        {
            FilteredElementCollector col = new FilteredElementCollector(_doc);
            col.OfCategory(BuiltInCategory.OST_Sheets);

            IList<Element> all = col.ToElements();
            if (all == null || all.Count == 0)
            {
                return null;
            }

            List<ViewSheet> sheets = all.Cast<ViewSheet>().ToList();

            ViewSet vs = new ViewSet();
            foreach (ViewSheet sheet in sheets)
            {
                if (sheet.CanBePrinted && !sheet.IsPlaceholder)
                {
                    vs.Insert(sheet as View);
                }
            }

            if (vs.IsEmpty)
            {
                return getAllPrintableViews();
            }

            return vs;
        }

        /// <summary>
        /// Returns null instead of an empty set when no view can be printed, so callers must check
        /// for null.
        /// </summary>
        ViewSet getAllPrintableViews()
        {
            // Get all printable views - which are sheets and any others that can be printed!
            FilteredElementCollector col = new FilteredElementCollector(_doc);
            col.OfClass(typeof(View));

            var all = col.ToElements();
            if (all == null || all.Count == 0)
            {
                return null;
            }

            List<View> views = all.Cast<View>().ToList();

            ViewSet vs = new ViewSet();
            foreach (View v in views)
            {
                if (v.CanBePrinted)
                {
                    vs.Insert(v);
                }
            }

            if (vs.IsEmpty)
            {
                return null;
            }

            return vs;
        }

        /// <summary>
        /// When the task's Server differs from this machine's name, ignoring case, it replaces
        /// OutputFiles with every file under the target folder, subfolders included; an empty
        /// folder leaves OutputFiles as it was.
        /// </summary>
        void processOutputFiles(Task t)
        {
            // this should only be done when the task is being processed by CloudWorker!!
            if (t.Server.ToUpper() != Environment.MachineName.ToUpper())
            {
                // we MUST be running on the cloudworker...

                // get the files in the target folder back into the task... so they can be uploaded.
                var files = Directory.GetFiles(_targetFolder, "*.*", SearchOption.AllDirectories);
                if (files == null || files.Length == 0)
                    return;

                t.OutputFiles = new List<string>(files);
            }
        }
    }
}
