/*
 * Runs an FBX export task on a Revit document passed in through Initialize, which also sets the
 * output folder to an "fbx" subfolder of the artifact folder. Execute refuses to run before
 * Initialize has been called. Execute turns task parameters into export options and a set of
 * views, builds the output file name, then exports the views either into one file or each into its
 * own file. All of this runs inside a transaction that the finally block rolls back, so any view
 * created along the way is not kept in the model. Output files, error type and message, and
 * activity fields are reported back on the task object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telsavia.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.TaskPlugInUtility;
using Telsavia.RevitPluginAPI;

using Autodesk.Revit.DB;
using System.IO;

namespace Telsavia.RevitTaskPlugins
{
    public class FBXExport : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Document to export. It is set by Initialize and checked at the top of Execute, and log
        /// writes nothing while it is null.
        /// </summary>
        Document _doc;
        /// <summary>
        /// File name of the task's original path. Execute sets it first, and the file name parsing
        /// and the error messages of the view lookup read it.
        /// </summary>
        string _originalTitle;
        /// <summary>
        /// Output directory, the artifact folder plus "fbx". Execute creates it just before the
        /// first export.
        /// </summary>
        string _targetFolder;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), "Create FBX file(s) from the Revit model.", GetHelpURL(), true, "", "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>", "CLOUD, REVIT, HYBRID", "Print/Export", "", false, "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FFBX.htm";
        }

        public string[] GetCapabilities()
        {
            return new string[]{"FBX"};
        }

        public string GetSupportedScopes()
        {
            return "File";
        }

        public string GetConfiguration()
        {
            try {
                // The config is an embedded resource named after the namespace and class, here
                // Telsavia.RevitTaskPlugins.FBXExport-Config.xml. If the resource is absent the
                // stream is null and the StreamReader constructor throws, which the catch turns
                // into a null result.
                System.IO.Stream configStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetType().Namespace + "." + this.GetType().Name + "-Config.xml");
                string conf = null;
                using (StreamReader srConf = new StreamReader(configStream)) {
                    conf = srConf.ReadToEnd();
                }
                return conf;
            } catch (Exception) {
                return null;
            }
        }

        public bool CanProcess(string taskType)
        {
            if (taskType.ToUpper() == "FBX") return true;
            return false;
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // The demo-mode variable only adds a log line; the answer depends only on the task
            // type.
            string testMode = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            if (!string.IsNullOrEmpty(testMode) && testMode == "1") {
                t.AddToLog("We are running in demo mode!", false);
            }
            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            if (null == _doc) throw new Exception("The plugin has not been initialized with a document!");
            Transaction trans = null;
            bool exportResult = false;
            try {
                // A transaction is needed because getDefault3DView may create a view. It is rolled
                // back in the finally block, even on the early return below.
                trans = new Transaction(_doc, "FBX Task");
                trans.Start();
                // Must be set before the view lookup and file name parsing below, which both read
                // it.
                _originalTitle = Path.GetFileName(t.OriginalPath);
                FBXExportOptions options = getOptionsFromParameters(t);
                log("Retrieving view(s) to export");
                ViewSet viewsToExport = getViewsToPrint(t);
                // Null means the model had neither printable sheets nor printable views. In that
                // case the activity fields at the end are left unset.
                if (null == viewsToExport) {
                    t.ErrorMessage = "NOTE: No views/sheets existed that matched your request.";
                    log(t.ErrorMessage);
                    t.ErrorType = Task.TargetErrorType.Application;
                    return false;
                }
                log("Preparing to make FBX for " + viewsToExport.Size + " view(s)...");
                // An explicit "FBX Filename" parameter wins. Otherwise the name comes from the
                // original file, so Tower.rvt becomes Tower.fbx and Tower.ifc becomes
                // Tower.ifc.fbx.
                string fileName = getTaskParameterValue(t, "FBX Filename");
                if (fileName == null) {
                    fileName = Path.GetFileName(t.OriginalPath);
                    if (fileName.ToUpper().EndsWith(".RVT")) {
                        fileName = Path.ChangeExtension(fileName, ".fbx");
                    } else {
                        fileName = fileName + ".fbx";
                    }
                }
                bool individually = TaskParameterUtilities.GetTaskParameterBool(t, "Export Individually", false);
                fileName = RevitUtils.ParseFileName(fileName, _doc, _originalTitle, !individually,t);
                log("Exporting to Folder: " + _targetFolder + " Name: " + fileName);
                Directory.CreateDirectory(_targetFolder);
                // The timestamp is taken before exporting so that RetrieveFilesSince later
                // collects only files written after it.
                DateTime startTimeStamp = DateTime.Now;
                if (individually) {
                    // The parsed name is kept as a template, and ParseViewFileName derives each
                    // view's own name from it.
                    string orginalFileName = fileName;
                    log("Exporting single views individually...");
                    int i = 0;
                    foreach (View currentView in viewsToExport) {
                        i++;
                        fileName = RevitUtils.ParseViewFileName(orginalFileName, currentView, _doc, _originalTitle,t);
                        t.AddToLog(string.Format("Exporting View to FBX ({0}/{1}): {2} Filename:{3}", i, viewsToExport.Size, currentView.Name, fileName), true);
                        log("Exporting View: " + currentView.Name + " to file: " + fileName);
                        ViewSet singularViewSet = new ViewSet();
                        singularViewSet.Insert(currentView);
                        // Export is the left operand, so every view is exported even after an
                        // earlier failure, while the right side keeps a running AND. For results
                        // true, false, true this gives true after view 1, false after view 2, and
                        // true && (false || false) = false after view 3.
                        exportResult = _doc.Export(_targetFolder, fileName, singularViewSet, options) && (i == 1 || exportResult);
                        string outputPath = Path.Combine(_targetFolder, fileName);
                        // Only files that actually appeared are recorded. The list is replaced
                        // below if all exports succeeded.
                        if (File.Exists(outputPath)) {
                            t.OutputFiles.Add(outputPath);
                        }
                    }
                } else {
                    exportResult = _doc.Export(_targetFolder, fileName, viewsToExport, options);
                }
                if (exportResult) {
                    // On success the output list is rebuilt from every file written to the target
                    // folder since the start, replacing the per-view list.
                    t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, startTimeStamp);
                }
            } catch (Autodesk.Revit.Exceptions.ApplicationException appEx) {
                t.ErrorType = Task.TargetErrorType.Application;
                t.ErrorMessage = appEx.Message;
            } catch (Exception e) {
                t.ErrorType = Task.TargetErrorType.ProjectGenerator;
                t.ErrorMessage = e.Message;
            } finally {
                if (null != trans && trans.HasStarted()) {
                    trans.RollBack();
                }
            }
            // These activity fields are set on both success and failure; only CreateActivity
            // follows the export result.
            t.CreateActivity = exportResult;
            t.ActivityMessage = "Created an FBX for File: " + Path.GetFileName(t.OriginalPath);
            t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";
            return exportResult;
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _targetFolder = Path.Combine(artifactFolder, "fbx");
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        private void log(string msg)
        {
            if (null != _doc) _doc.Application.WriteJournalComment("CLARITY:FBX:" + msg, false);
        }

        private FBXExportOptions getOptionsFromParameters(Task t)
        {
            // Defaults when a parameter is absent: stop on error, dynamic level of detail, and
            // boundary edges included.
            FBXExportOptions options = new FBXExportOptions();
            options.StopOnError = true;
            options.UseLevelsOfDetail = true;
            options.WithoutBoundaryEdges = false;
            string lodText = getTaskParameterValue(t, "Level Of Detail");
            if (null != lodText) {
                // DYNAMIC turns on automatic detail. A number such as "8" sets LevelsOfDetailValue
                // to 8 and keeps levels on, while other text such as "high" leaves
                // UseLevelsOfDetail false.
                options.UseLevelsOfDetail = (lodText.ToUpper() == "DYNAMIC");
                if (!options.UseLevelsOfDetail) {
                    int lod = 1;
                    if (int.TryParse(lodText, out lod)) {
                        options.LevelsOfDetailValue = lod;
                        options.UseLevelsOfDetail = true;
                    }
                }
            }
            string includeBoundaryEdges = getTaskParameterValue(t, "Include Boundary Edges");
            if (null != includeBoundaryEdges) {
                // Only NO, in any case, drops boundary edges; any other value keeps them.
                options.WithoutBoundaryEdges = (includeBoundaryEdges.ToUpper() == "NO");
            }
            string stopOnErr = getTaskParameterValue(t, "Stop On Error");
            if (null != stopOnErr) {
                // Only YES, in any case, keeps stop-on-error; any other value turns it off.
                options.StopOnError = (stopOnErr.ToUpper() == "YES");
            }
            return options;
        }

        private string getTaskParameterValue(Task t, string paramName)
        {
            // Names are matched exactly and case-sensitively, and the first match wins. Its value
            // is trimmed, and a missing parameter gives null so callers can fall back to defaults.
            TaskParameter param = t.TaskParameters.FirstOrDefault(tp => tp.Name == paramName);
            if (null == param) return null;
            return param.Value.Trim();
        }

        private ViewSet getViewsToPrint(Task t)
        {
            string vs2p = getTaskParameterValue(t, "View(s) To Print");
            // An empty or missing parameter and [ALL SHEETS] both select all sheets, and [3D]
            // selects the default 3D view. Anything else is taken as the name of a saved
            // View/Sheet Set. Keywords are compared case-insensitively.
            if (string.IsNullOrEmpty(vs2p) || vs2p.ToUpper() == "[ALL SHEETS]") {
                return getAllSheets();
            } else if (vs2p.ToUpper() == "[3D]") {
                return getDefault3DView();
            } else {
                return getSpecificViewSheetSet(vs2p);
            }
        }

        private ViewSet getDefault3DView()
        {
            ViewSet viewSet = new ViewSet();
            FilteredElementCollector viewCollector = new FilteredElementCollector(_doc);
            viewCollector.OfClass(typeof(View3D));
            // The view named {3D} is reused if it exists. Otherwise an isometric view is created
            // from the 3D view family type inside Execute's transaction, and the document is
            // regenerated so the view can be exported.
            foreach (View3D current3DView in viewCollector.ToElements().Cast<View3D>().ToList()) {
                if (current3DView.Name.ToUpper() == "{3D}") {
                    viewSet.Insert(current3DView);
                    return viewSet;
                }
            }
            RevitUtils revitUtils = new RevitUtils(_doc);
            ElementId template3DFamilyId = revitUtils.LookupViewFamilyTemplate(ViewFamily.ThreeDimensional);
            if (null == template3DFamilyId || template3DFamilyId == ElementId.InvalidElementId) throw new ApplicationException("Unable to find the ViewFamilyTemplate for 3D!");
            View3D new3DView = View3D.CreateIsometric(_doc, template3DFamilyId);
            _doc.Regenerate();
            viewSet.Insert(new3DView);
            return viewSet;
        }


        private ViewSet getSpecificViewSheetSet(string name)
        {
            FilteredElementCollector viewCollector = new FilteredElementCollector(_doc);
            viewCollector.OfClass(typeof(ViewSheetSet));
            IList<Element> vss = viewCollector.ToElements();
            if (null == vss) {
                throw new ApplicationException("There are no saved View/Sheet Sets in the Revit model: " + _originalTitle);
            }
            // Set names are compared case-insensitively, so "Export Set" matches "EXPORT SET".
            Element vSetToUse = vss.FirstOrDefault(vs => vs.Name.ToUpper() == name.ToUpper());
            ViewSet viewsToReturn = null;
            if (null != vSetToUse) {
                ViewSheetSet sheetViewSet = vSetToUse as ViewSheetSet;
                if (null != sheetViewSet) {
                    return RevitUtils.GetViewSetCopy(_doc, sheetViewSet.Views);
                }
            }
            // The existing set names go into the error message as a comma-separated list, such as
            // "Set A,Set B", so a valid name can be chosen.
            string vsCSV = string.Join(",", vss.Select(vs => vs.Name).ToArray());
            if (null != viewsToReturn) {
                return viewsToReturn;
            } else {
                throw new ClarityException("There is no saved View/Sheet set named '" + name + "' in model: " + _originalTitle + "  NOTE: Existing ViewSets are: " + vsCSV,ClarityErrorCode.RevitApplication,Task.TargetErrorType.Application);
            }
        }

        private ViewSet getAllSheets()
        {
            FilteredElementCollector sheetCollector = new FilteredElementCollector(_doc);
            sheetCollector.OfCategory(BuiltInCategory.OST_Sheets);
            IList<Element> allSheetElements = sheetCollector.ToElements();
            if (null == allSheetElements || allSheetElements.Count == 0) return null;
            List<ViewSheet> allSheets = allSheetElements.Cast<ViewSheet>().ToList();
            ViewSet allSheetsSet = new ViewSet();
            foreach (ViewSheet vs in allSheets) {
                // Placeholder sheets and sheets that cannot be printed are left out. If none
                // remain, all printable views are used instead.
                if (vs.CanBePrinted && !vs.IsPlaceholder) {
                    allSheetsSet.Insert(vs);
                }
            }
            if (allSheetsSet.IsEmpty) {
                return getAllPrintableViews();
            } else {
                return allSheetsSet;
            }
        }

        private ViewSet getAllPrintableViews()
        {
            FilteredElementCollector viewCollector = new FilteredElementCollector(_doc);
            viewCollector.OfClass(typeof(View));
            IList<Element> allViewElements = viewCollector.ToElements();
            // Null here, or for an empty set below, is reported by Execute as no matching views.
            if (null == allViewElements || allViewElements.Count == 0) return null;
            List<View> allViews = allViewElements.Cast<View>().ToList();
            ViewSet allViewsSet = new ViewSet();
            foreach (View v in allViews) {
                if (v.CanBePrinted) {
                    allViewsSet.Insert(v);
                }
            }
            if (allViewsSet.IsEmpty) {
                return null;
            }
            return allViewsSet;
        }

        private void processOutputFiles(Task t)
        {
            // The output list is replaced only when the task's server name differs from this
            // machine, compared case-insensitively. The new list holds every file under the target
            // folder, subfolders included, and an empty folder leaves the list as it was.
            if (t.Server.ToUpper() != System.Environment.MachineName.ToUpper()) {
                string[] outFiles = Directory.GetFiles(_targetFolder, "*.*", SearchOption.AllDirectories);
                if (null == outFiles || outFiles.Length == 0) return;
                //we need to make an assumption that all the files in that folder are the ones we making. Otherwise there is no way to know which ones to get.
                t.OutputFiles = new List<string>(outFiles);
            }
        }

    }
}
