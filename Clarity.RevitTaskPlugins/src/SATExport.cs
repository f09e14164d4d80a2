/*
 * Exports 3D views of the loaded Revit document to ACIS/SAT files as a task plugin. The host calls
 * Initialize first to store the document and output folder, then Execute. Execute takes its views
 * from the "3D View(s) To Export" parameter, or creates a new isometric view when that parameter
 * is "[3D]", keeps only the 3D views and exports each one on its own. Per-view results are counted
 * to choose between full success, partial success with a serious error, and failure, and every
 * file written since the run began is reported as output. GetPlugInOptions and the small getters
 * describe the task type, scope, help page and embedded XML configuration to the host.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telsavia.RevitTaskPlugins
{
    public class SATExport : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set by Initialize; Execute refuses to run while it is null, and log skips the journal
        /// while it is null.
        /// </summary>
        private Document _doc = null;
        /// <summary>
        /// File name of the task's original path, passed to the view file name template when each
        /// export name is built.
        /// </summary>
        private string _originalTitle = null;
        /// <summary>
        /// Subfolder of the artifact folder, set by Initialize; Execute creates it before
        /// exporting, and its new files become the task outputs.
        /// </summary>
        private string _targetFolder = null;
        /// <summary>
        /// Remembered by Execute so that log can also write to this task's log.
        /// </summary>
        private PluginAPI.Task _currentTask = null;

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // The platform parameter XML adds one optional "Worksets" textbox that defaults to
            // ALL.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), "Create an ACIS/SAT File from the Revit model", GetHelpURL(), true, "", "<PlatformParameters>" +
                "<PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                "CLOUD, REVIT, HYBRID", "Print/Export", "", false, "RVT"
            );

        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FSAT.htm";
        }


        public string[] GetCapabilities()
        {
            return new string[] { "SAT" };
        }

        public string GetSupportedScopes()
        {
            return "File";
        }


        /// <summary>
        /// Reads the embedded XML resource as text. If anything fails, including a missing resource
        /// (GetManifestResourceStream then returns null and StreamReader throws), the method
        /// returns null instead of throwing.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                Stream configXml = Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.SATExport-Config.xml");
                String config = null;
                using (StreamReader sr = new StreamReader(configXml))
                {
                    config = sr.ReadToEnd();
                }
                return config;
            }
            catch 
            {
                return null;
            }
        }

        public bool CanProcess(string taskType)
        {
            // Matching is case-insensitive, so "sat" and "Sat" are accepted; a null task type
            // throws here.
            if (taskType.ToUpper() == "SAT")
            {
                return true;
            }

            return false;
        }

        public bool CanProcessTask(PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            string demoMode = System.Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            // Only the exact value "1" blocks the claim; an unset variable or any other value
            // falls through to the normal type check.
            if (!string.IsNullOrEmpty(demoMode))
            {
                if (demoMode == "1")
                {
                    log($"Unable to claim process the {t.TypeName} export task! We are running in demo mode!");
                    return false;
                }
            }
            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Returns true when at least one view exported, including partial success; returns false
        /// when none did or an exception was caught.
        /// </summary>
        public bool Execute(PluginAPI.Task t)
        {
            if (_doc == null)
            {
                throw new Exception("The plugin has not been initialized with a document!");
            }

            Transaction trans = null;
            bool success = false;
            _currentTask = t;

            try
            {
                SATExportOptions exportOptions = new SATExportOptions();
                // The default template "[Document].sat" is expanded separately for each view by
                // ParseViewFileName.
                string filename = t.GetParameterValue("SAT Filename", "[Document].sat");

                _originalTitle = Path.GetFileName(t.OriginalPath);
                ViewSetFinder vsf = new ViewSetFinder(_doc, t.OriginalPath, (m) => log(m));

                ViewSet viewsToExport = null;
                string viewLimit = t.GetParameterValue("3D View(s) To Export", "[3D]");

                // "[3D]" matches in any case and creates a new isometric view; any other value is
                // resolved through ViewSetFinder against the document.
                if (viewLimit.ToUpper() == "[3D]")
                {
                    viewsToExport = makeDefault3D();
                }
                else
                {
                    viewsToExport = vsf.GetSpecifiedViews(viewLimit, true);
                }

                // CreateDirectory does nothing if the folder already exists, so repeated runs into
                // the same artifact folder are fine.
                Directory.CreateDirectory(_targetFolder);
                List<View3D> onlyARVT3Dviews = new List<View3D>();
                // Views of other types that the name or expression matched are dropped without a
                // message; the task fails only if no 3D view remains.
                foreach (View v in viewsToExport)
                {
                    if (v.ViewType == ViewType.ThreeD)
                    {
                        onlyARVT3Dviews.Add((v as View3D));
                    }
                }

                if (onlyARVT3Dviews.Count == 0)
                {
                    throw new System.ApplicationException("There were no 3D Views that met the definition: " + viewLimit);
                }

                // Taken before the first export so that RetrieveFilesSince picks up exactly the
                // files this run writes.
                DateTime whenWeStarted = DateTime.Now;
                int exports = 0;
                int succeeded = 0;
                int failed = 0;

                foreach (View3D tDView in onlyARVT3Dviews)
                {
                    exports++;
                    string targetName = RevitUtils.ParseViewFileName(filename,tDView,_doc, _originalTitle, t);
                    log($"Exporting view {exports}/{onlyARVT3Dviews.Count}: {tDView.Name}: {targetName}");
                    // Each call gets a single view id, so every view produces its own file named
                    // by targetName; a false return is counted rather than thrown.
                    success = _doc.Export(_targetFolder, targetName, new ElementId[] { tDView.Id }, exportOptions);

                    if (!success)
                    {
                        log($"=> Failed Export!");
                        failed++;
                    }
                    else
                    {
                        succeeded++;
                    }
                }

                // Example: with 3 views, 2 succeeding and 1 failing, the task gets "1 of 3 views
                // failed...", Serious, error 201, but success stays true and outputs are still
                // reported. With 0 successes the method returns false before the activity fields
                // below are set.
                if (succeeded > 0)
                {
                    if (failed > 0)
                    {
                        t.ErrorMessage = $"{failed} of {onlyARVT3Dviews.Count} views failed to export to SAT. Check Logs/Journal.";
                        t.ErrorType = PluginAPI.Task.TargetErrorType.Serious;
                        t.ErrorNumber = 201;
                    }

                    t.OutputFolderRoot = _targetFolder;
                    t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, whenWeStarted);
                    success = true;
                }
                else 
                {
                    t.ErrorMessage = $"{failed} of {onlyARVT3Dviews.Count} views failed to export to SAT. Check Logs/Journal.";
                    t.ErrorType = PluginAPI.Task.TargetErrorType.Serious;
                    t.ErrorNumber = 201;
                    return false;
                }
                
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ae)
            {
                // Revit API exceptions are marked Serious. Everything else is marked Error,
                // including the System.ApplicationException thrown when no 3D view matched and the
                // InvalidOperationException from makeDefault3D when the document has no 3D view
                // type.
                t.ErrorType = PluginAPI.Task.TargetErrorType.Serious;
                t.ErrorMessage = ae.Message;
            }
            catch (Exception ex)
            {
                t.ErrorType = PluginAPI.Task.TargetErrorType.Error;
                t.ErrorMessage = ex.Message;
            }
            finally
            {
                if (trans != null && trans.HasStarted())
                {
                    trans.RollBack();
                }
            }

            // create a revit file activity
            t.CreateActivity = success;
            t.ActivityMessage = "Created a SAT Export for File: " + Path.GetFileName(t.OriginalPath);
            t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";

            return success;
        }

        /// <summary>
        /// Must run before Execute, which throws without a document.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;

            // Set the file locations of everything we will be writing
            _targetFolder = Path.Combine(artifactFolder, "stl");
        }

        public OpeningOptions GetOpenOptions(PluginAPI.Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        /// <summary>
        /// Opens its own transaction only when the document is not already modifiable, so it works
        /// both inside and outside an enclosing transaction. It takes the first ViewFamilyType of
        /// the three-dimensional family; First throws if there is none. After the commit the new
        /// view stays in the document and is returned as the only member of the set.
        /// </summary>
        private ViewSet makeDefault3D()
        {
            log("Creating default 3D View...");
            Transaction t = null;
            if (!_doc.IsModifiable)
            {
                t = new Transaction(_doc, "Make default 3d view");
                t.Start();
            }
            FilteredElementCollector fec = new FilteredElementCollector(_doc);
            List<ViewFamilyType> get3dViewFamilyTypes = fec.OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList().Where(v => v.ViewFamily == ViewFamily.ThreeDimensional).ToList();
            View3D defaultWorkingView = View3D.CreateIsometric(_doc,get3dViewFamilyTypes.First().Id);
            if (t != null)
            {
                t.Commit();
            }
            ViewSet viewsToExport = new ViewSet();
            viewsToExport.Insert(defaultWorkingView);
            return viewsToExport;
        }

        private void log(string msg, bool toTaskLog = false)
        {
            if (_doc != null)
            {
                // Every message goes to the Revit journal with a fixed prefix, which lets it be
                // found among the journal entries.
                _doc.Application.WriteJournalComment("CLARITY:STL:" + msg, false);
            }

            // The task log is written only when the caller passes true and a task is current;
            // every call in this class uses the default false.
            if (_currentTask != null && toTaskLog )
            {
                _currentTask.AddToLog(msg, true);
            }
        }

        /// <summary>
        /// Builds STL export options from the task parameters. A preset resolution such as the
        /// default Medium is passed to the constructor, gets only unit and binary settings, and
        /// returns early. Custom reads four doubles with defaults 1, 5, 15 and 1 and checks each
        /// with the matching STLExportOptions validator in a fixed order. The first out-of-range
        /// value throws an ApplicationException naming it, so later values are not checked and no
        /// option is set.
        /// </summary>
        private STLExportOptions getConfigFromTask(PluginAPI.Task t)
        {
            STLExportOptions exportOptions = null;
            ExportResolution exportResolution = t.GetParameterEnum("Export Resolution", ExportResolution.Medium);

            // for custom exports, we will be reading different items then we will set them after creating the custom
            // export options
            if (exportResolution != ExportResolution.Custom)
            {
                exportOptions = new STLExportOptions(exportResolution);
            }
            else 
            {
                exportOptions = new STLExportOptions();
            }
            
            exportOptions.TargetUnit = t.GetParameterEnum("Target Unit", ExportUnit.Default);
            exportOptions.ExportBinary = t.GetParameterBool("Export Binary", true);

            if (exportResolution != ExportResolution.Custom)
            {
                return exportOptions;
            }

            // these settings will only apply to custom resolutions, where we do not want to enforce the
            // CLI parameter defaults.
            double maxEdgeLength = 0d;
            double gridAspectRatio = 0d;
            double normalTolerance = 0d;
            double surfaceTolerance = 0d;
            maxEdgeLength = t.GetParameterDouble("Max Edge Length", 1d);
            gridAspectRatio = t.GetParameterDouble("Grid Aspect Ratio", 5d);
            normalTolerance = t.GetParameterDouble("Normal Tolerance", 15d);
            surfaceTolerance = t.GetParameterDouble("Surface Tolerance", 1d);

            // Validate the data
            if (!STLExportOptions.IsValidForMaxEdgeLength(maxEdgeLength))
            {
                throw new System.ApplicationException("The configuration for max edge length is not within the allowed range! See help.");
            }

            if (!STLExportOptions.IsValidForGridAspectRatio(gridAspectRatio))
            {
                throw new System.ApplicationException("The configuration for Grid Aspect Ratio is not within the allowed range! see help.");
            }

            if (!STLExportOptions.IsValidForNormalTolerance(normalTolerance))
            {
                throw new System.ApplicationException("The configuration for normal tolerance is not within the allowed range! see help.");
            }

            if (!STLExportOptions.IsValidForSurfaceTolerance(surfaceTolerance))
            {
                throw new System.ApplicationException("The configuration for surface tolerance is not within the allowed range! see help.");
            }


            // Assigned only after all four checks pass, so a throw never leaves the options half
            // configured.
            exportOptions.MaxEdgeLength = maxEdgeLength;
            exportOptions.GridAspectRatio = gridAspectRatio;
            exportOptions.NormalTolerance = normalTolerance;
            exportOptions.SurfaceTolerance = surfaceTolerance;

            return exportOptions;
        }

    }
}
