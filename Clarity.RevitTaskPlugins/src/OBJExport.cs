/*
 * Exports 3D views of an opened Revit document to OBJ files as a queued task. The host first calls
 * Initialize to supply the document and artifact folder, and Execute refuses to run without it.
 * Execute reads the task's parameters: getConfigFromTask builds one OBJExportOptions from the
 * resolution, unit and tessellation values, and the views are either a new isometric view from
 * makeDefault3D or the views matched by the task's view definition. Each 3D view is exported in
 * turn into the OBJ subfolder with those shared options. The counts of successes and failures
 * decide whether the task gets output files, an error, or both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;
using System.Reflection;
using Clarity.TaskPlugInUtility;
using System.Linq;

namespace Telsavia.RevitTaskPlugins
{
    public class OBJExport : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set by Initialize and read by Execute and log; _currentTask is only assigned once
        /// Execute starts, so log calls made before that never reach a task log.
        /// </summary>
        private Document _doc;
        private string _originalTitle;
        private string _targetFolder;
        private Task _currentTask;
        

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the task with the host, including a platform parameter block that offers a
            // Worksets textbox defaulting to ALL for choosing which worksets open with the model.
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(),
          "Create an OBJ File from the Revit model",
          GetHelpURL(), true, "",
              "<PlatformParameters>" +
              "<PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 " +
              "</PlatformParameters>", "CLOUD, REVIT, HYBRID", "Print/Export", "", false, "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FOBJ.htm";
        }

        public string[] GetCapabilities()
        {
             return new string[] { "OBJ" };
        }

        public string GetSupportedScopes()
        {
            return "File";
        }


        public string GetConfiguration()
        {
            try
            {
                // Reads a manifest resource as text; if the name is not embedded, the stream is
                // null, the StreamReader constructor throws, and the outer catch turns that into a
                // null configuration.
                static string GetResourceText(string name)
                {
                    System.IO.Stream stream =  Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

                    string result;
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        result = streamReader.ReadToEnd();
                    }
                    return result;
                }
            return GetResourceText("Telsavia.RevitTaskPlugins.OBJExport-Config.xml");
        }
            catch
            {
                return null;

            }

        }


        public bool CanProcess(string taskType)
        {
            // The comparison ignores case, so "obj" and "Obj" are accepted; a null taskType throws
            // instead of returning false.
            if (taskType.ToUpper() == "OBJ")
                return true;
            else
                return false;
        }

        // tell the queue server whether this host is allowed to process this process.
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            string demoMode = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            // Only the exact value "1" blocks claiming the task; any other value, or an unset
            // variable, falls through to the type check.
            if (!string.IsNullOrEmpty(demoMode) && demoMode == "1")
            {
                log("Unable to claim process the " + t.TypeName + " export task! We are running in demo mode!");
                return false;
            }

            return CanProcess(t.TypeName);
        }


        // Process the Task!
        public bool Execute(Task t)
        {
            // Initialize must run before Execute, because both _doc and _targetFolder come from
            // it.
            if (_doc == null) throw new Exception("The plugin has not been initialized with a document!");
            _currentTask = t;
            Transaction trans = null;
            bool ret = false;
            try
            {
                string targetFilename = t.GetParameterValue("OBJ Filename", "[Document].OBJ");

                var options = this.getConfigFromTask(t);


                _originalTitle = Path.GetFileName(t.OriginalPath);

                var viewFinder = new ViewSetFinder(_doc, t.OriginalPath, (msg) => { this.log(msg); });
                ViewSet exportSets = null;

                var views3DToExport = t.GetParameterValue("3D View(s) To Export", "[3D]");

                // "[3D]" in any letter case selects a newly created isometric view; any other text
                // is handed to the view finder as a view definition.
                if ((views3DToExport.ToUpper().Equals("[3D]")))
                {
                    exportSets = this.makeDefault3D();
                }
                
                else
                {
                    exportSets = viewFinder.GetSpecifiedViews(views3DToExport, true); 
                }

                // Creates the OBJ subfolder, or does nothing if it already exists, so the exports
                // below have somewhere to write.
                Directory.CreateDirectory(_targetFolder);

                List<View3D> to3Dexport = new List<View3D>();

                // The matched set may hold plans, sheets or other views; only 3D views are kept,
                // because OBJ export here is driven by a View3D id.
                foreach (View view in exportSets)
                {
                    if (view.ViewType == ViewType.ThreeD)
                    {
                        to3Dexport.Add(view as View3D);
                    }
                }
                if (to3Dexport.Count == 0) {
                    // This ApplicationException is System's, not Revit's, so it lands in the
                    // general catch below and is recorded as a SystemError.
                    throw new ApplicationException("There were no 3D Views that met the definition: "+ views3DToExport);
                }

                // Taken just before the first export and passed with the folder to
                // RetrieveFilesSince to build the task's output list.
                DateTime startTime = DateTime.Now;
                int i = 0;
                int numOK = 0;
                int numFail = 0;
                foreach (View3D view3D in to3Dexport)
                {
                    i++;


                    var thisfile = RevitUtils.ParseViewFileName(targetFilename, view3D, _doc, _originalTitle, t);
                    log($"Exporting view {i}/{to3Dexport.Count}: {view3D.Name}: {thisfile}");
                    // One options object is reused for every view, so only ViewId changes between
                    // exports and the resolution and tessellation settings stay the same.
                    options.ViewId = view3D.Id;
                    ret = _doc.Export(_targetFolder, thisfile, options);
                    if (!ret)
                    {
                        log("=> Failed Export!"); ;
                        numFail++;
                    }
                    else
                    {
                        numOK++;
                    }
                }

                // Example: with 3 views and 1 failure, numOK is 2, so the task records "1 of 3
                // views failed" as an error, still lists the output files, and returns true.
                if (numOK > 0)
                {
                    if (numFail > 0)
                    {
                        t.ErrorMessage = $"{numFail} of {to3Dexport.Count} views failed to export to OBJ. Check Logs/Journal.";
                        t.ErrorType = Task.TargetErrorType.TaskError;
                        t.ErrorNumber = 201;

                    }
                    t.OutputFolderRoot = _targetFolder;
                    t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, startTime);


                    return true;
                }
                else
                {
                    // Reached only when every view failed, such as 0 of 2 exported; no output
                    // folder or files are recorded, and the task reports failure.
                    t.ErrorMessage = $"{numFail} of {to3Dexport.Count} views failed to export to OBJ. Check Logs/Journal.";
                    t.ErrorType = Task.TargetErrorType.TaskError;
                    t.ErrorNumber = 201;
                    return false;
                }

                
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException e)
            {
                // Revit API exceptions are classed as task errors, while every other exception
                // below is classed as a system error; both use error number 201.
                t.ErrorType = Task.TargetErrorType.TaskError;
                t.ErrorMessage = e.Message;
                t.ErrorNumber = 201;
                log("Exception: " + e.GetType().Name + ": " + e.Message + ": " + e.StackTrace);
            }
            catch (Exception applicationException)
            {
                t.ErrorType = Task.TargetErrorType.SystemError;
                t.ErrorMessage = applicationException.Message;
                t.ErrorNumber = 201;
                log("Exception: " + applicationException.GetType().Name + ": " + applicationException.Message + ": " + applicationException.StackTrace);
            }
            finally
            {
                if (trans != null && trans.HasStarted())
                    trans.RollBack();
            }

           

            // Only reached after an exception was caught, since both result paths above return
            // early; ret then holds the result of the last export attempted, or false if none ran.
            t.CreateActivity = ret;
            t.ActivityMessage = "Created an OBJ for File: " + Path.GetFileName(t.OriginalPath);
            t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";
            return ret;
        }


        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            // Outputs always go into an "OBJ" subfolder of the artifact folder, not the artifact
            // folder itself.
            _targetFolder = Path.Combine(artifactFolder, "OBJ"); // always create subfolder
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        /// <summary>
        /// Create a default Revit 3D view so we can run the export without specifying a view
        /// </summary>
        private ViewSet makeDefault3D()
        {
            this.log("Creating default 3D View...");
            ViewSet ret = new ViewSet();
            Transaction t = null;
            // Opens a transaction only when none is already open; when the document is already
            // modifiable, the view is created inside the caller's transaction, which is left to
            // commit it.
            if (!_doc.IsModifiable)
            {
                t = new Transaction(_doc, "Make default 3d view");
                t.Start();
            }

            View3D view = null;
            try
            {
                var threeD = new FilteredElementCollector(_doc);
                var types = threeD.OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
                var families = types.Where(v => v.ViewFamily == ViewFamily.ThreeDimensional).ToList();
                // Uses the first 3D view family type found; a model without one makes First throw,
                // which Execute reports as a system error.
                view = View3D.CreateIsometric(_doc, families.First().Id);


                if (t != null) t.Commit();
            }
            catch
            {
                if (t != null && t.HasStarted()) t.RollBack();
                throw;
            }
            finally
            {
                if (t != null) t.Dispose();
            }

            ret.Insert(view);

            return ret;
        }

        /// <summary>
        /// With the default toTaskLog of false, which every call here uses, messages go only to the
        /// Revit journal with a fixed prefix.
        /// </summary>
        private void log(string msg, bool toTaskLog = false)
        {
            if (_doc != null)
            {
                _doc.Application.WriteJournalComment("DALRAFEN:OBJ:" + msg, false);
            }
            if (_currentTask != null && toTaskLog)
                _currentTask.AddToLog(msg);
        }

        /// <summary>
        /// Builds the export options from task parameters and throws before any export runs if a
        /// custom tessellation value is out of range.
        /// </summary>
        OBJExportOptions getConfigFromTask(Task t)
        {
            OBJExportOptions options = null;
            var res = t.GetParameterEnum<ExportResolution>("Export Resolution", ExportResolution.Level1);
            // A preset resolution fixes the tessellation through the constructor, so only the
            // target unit is applied and the four custom values are never read.
            if (res != ExportResolution.Custom)
                options = new OBJExportOptions(res);
            else
            {
                options = new OBJExportOptions();
            }
            options.TargetUnit = t.GetParameterEnum<ExportUnit>("Target Unit", ExportUnit.Default);
            if (res != ExportResolution.Custom) return options;

            double max = 1;
            double grid = 5;
            double norm = 15;
            double surf = 1;

            // Defaults apply when a parameter is absent: edge length 1, grid aspect ratio 5,
            // normal tolerance 15, surface tolerance 1.
            max = t.GetParameterDouble("Max Edge Length", 1d);
            grid = t.GetParameterDouble("Grid Aspect Ratio", 5d);
            norm = t.GetParameterDouble("Normal Tolerance", 15d);
            surf = t.GetParameterDouble("Surface Tolerance", 1d);


            // Each value is checked with the API's own range test, so an out-of-range value fails
            // the task with a named message.
            if (!OBJExportOptions.IsValidForMaxEdgeLength(max))
                throw new ApplicationException("The configuration for max edge length is not within the allowed range! See help.");
            if (!OBJExportOptions.IsValidForGridAspectRatio(grid))
                throw new ApplicationException("The configuration for Grid Aspect Ratio is not within the allowed range! see help.");
            if (!OBJExportOptions.IsValidForNormalTolerance(norm))
                throw new ApplicationException("The configuration for normal tolerance is not within the allowed range! see help.");
            if (!OBJExportOptions.IsValidForSurfaceTolerance(surf))
                throw new ApplicationException("The configuration for surface tolerance is not within the allowed range! see help.");

            options.MaxEdgeLength = max;
            options.GridAspectRatio = grid;
            options.NormalTolerance = norm;
            options.SurfaceTolerance = surf;
            return options;
        }
    }
}
