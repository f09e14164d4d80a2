/*
 * Exports one or more Revit 3D views to Datasmith files by loading the separately installed
 * Datasmith exporter assembly at runtime and driving its export context through reflection.
 * Initialize must run first: it stores the document and the output folder that Execute later uses.
 * Execute resolves the exporter assembly with getDataSmithAsm, picks views with getViews, maps
 * each view id to a target file path, and runs a Revit CustomExporter over the views. It then
 * checks the disk for each expected file, turns the outcome and any exception into the task's
 * error fields, and deletes a temporary 3D view if getViews created one.
 */
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;


using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

using Clarity.PluginAPI.TaskErrorCodes;

using Telsavia.RevitPluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Export a 3D view to the Datasmith format for Unreal!
    /// </summary>
    public class DatasmithExport : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set by Initialize and read by every later step, including the journal fallback in log,
        /// so Initialize must run before Execute.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// The "Datasmith" subfolder of the artifact folder; Execute creates it and combines it
        /// with each generated file name.
        /// </summary>
        private String _targetFolder;
        private string _originalTitle;
        /// <summary>
        /// Kept so that log can write to the running task's log instead of the Revit journal.
        /// </summary>
        private Task _currentTask;
        /// <summary>
        /// Set only by the "[3D]" branch of getViews; when true, Execute deletes the exported views
        /// after the export.
        /// </summary>
        private bool _created3dView;
        private string _configXMLHeader = "Create a Datasmith Export File from Revit View(s). " +
            "Depending on the Revit version, may require the separate Datasmith Export addin installed on the task server(s).";
        /// <summary>
        /// Registers the task with the host platform and supplies the capability, configuration
        /// XML, scope, header text and help link from the methods below, plus an optional Worksets
        /// textbox parameter that defaults to "ALL".
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(GetCapabilities(), GetConfiguration(), GetSupportedScopes(), _configXMLHeader,
                GetHelpURL(), true,
                platformParams:
@"<PlatformParameters><PlatformParameter type=""Textbox""  name=""Worksets"" default=""ALL"" hintTip=""OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.""  />" +
"\u00A0 </PlatformParameters>",
                platforms: "",
                category: "Print/Export",
                displayName: "Datasmith Export",
                isSecurityAware: false, extensions: "RVT");
        }

        public string GetHelpURL()
        {
            return @"index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FDatasmith.htm";
        }

        public string[] GetCapabilities()
        {
            String[] caps = new String[1];
            caps[0] = "DatasmithExport";
            return caps;
        }

        public string GetSupportedScopes()
        {
            return "File";
        }

        /// <summary>
        /// Reads the embedded configuration XML; any exception is swallowed and null is returned.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                System.Reflection.Assembly exeAsm = System.Reflection.Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null for a missing resource, so the
                // StreamReader constructor then throws and the method returns null.
                Stream ins = exeAsm.GetManifestResourceStream("Telsavia.RevitTaskPlugins.DatasmithExport-Config.xml");
                string text = null;
                using (StreamReader sr = new StreamReader(ins))
                {
                    text = sr.ReadToEnd();
                }
                return text;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The comparison ignores case, so "datasmithexport" and "DatasmithExport" both match; a
        /// null taskType throws.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            if (taskType.ToUpper() == "DATASMITHEXPORT")
                return true;
            return false;
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }



        /// <summary>
        /// Returns true when at least one file was written. It returns false with the task's error
        /// fields filled when an exception is caught. A partial export returns true but still
        /// records a non-retryable error.
        /// </summary>
        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            _currentTask = t;
            try
            {
                // Used as the "[Document]" part of the file names built by
                // RevitUtils.ParseViewFileName below.
                _originalTitle = Path.GetFileName(t.OriginalPath);
                // If the scan of loaded assemblies fails, this also tries the addin folder, and a
                // failed load there yields null.
                var DataSmithAsm = getDataSmithAsm();
                if (DataSmithAsm == null)
                    throw new ClarityException("Unable to find the Datasmith addin info on " + Environment.MachineName + ". Please ensure that it is installed!", ClarityErrorCode.ResourceUnhandledError);
                log("Found Datasmith Exporter: " + DataSmithAsm.GetName().Version?.ToString());
                // The exporter is reached only through these three types looked up by name, so a
                // renamed type in another exporter build is caught by the null checks that follow.
                Type datasmithExportCtxType = DataSmithAsm.GetType("DatasmithRevitExporter.FDatasmithRevitExportContext");
                Type datasmithDocumentType = DataSmithAsm.GetType("DatasmithRevitExporter.FDocument");
                Type datasmithOptionsType = DataSmithAsm.GetType("DatasmithRevitExporter.DatasmithRevitExportOptions");

                if (datasmithExportCtxType == null)
                    throw new ClarityException("Unable to find the Datasmith Exporter Context class.", ClarityErrorCode.TargetWrongTypeDocument);
                if (datasmithDocumentType == null)
                    throw new ClarityException("Unable to find the Datasmith Exporter Document class", ClarityErrorCode.TargetWrongTypeDocument);
                if (datasmithOptionsType == null)
                    throw new ClarityException("Unable to find the Datasmith Export Options class", ClarityErrorCode.TargetWrongTypeDocument);

                //Part 1: Prepare the Context with values and Export Options
                log("Setting up the Datasmith Exporter...", false);
                // If GetMethod or GetProperty finds nothing, the chained call throws
                // NullReferenceException, which the general handler marks as retryable.
                datasmithDocumentType.GetMethod("SetActiveDocument", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { _doc });
                object datasmithDoc = datasmithDocumentType.GetProperty("ActiveDocument", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).GetValue(null, null);
                if (datasmithDoc == null)
                    throw new ClarityException("Unable to instantiate the Datasmith Document", ClarityErrorCode.TargetWrongTypeDocument);
                // These settings are passed to the export context constructor below.
                object datasmithSettings = datasmithDocumentType.GetProperty("Settings", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(datasmithDoc, null);
                if (datasmithSettings == null)
                    throw new ClarityException("Unable to get the Datasmith Settings", ClarityErrorCode.TargetWrongTypeDocument);

                log("Initializing Export Options...", false);
                // The options type must have a constructor taking the Revit Document.
                object exportOptions = Activator.CreateInstance(datasmithOptionsType, new object[] { _doc });
                log("Export Options Initialized: " + (exportOptions != null).ToString(), false);

                // CreateDirectory does nothing if the folder already exists, so reruns into the
                // same artifact folder are fine.
                Directory.CreateDirectory(_targetFolder);

                // The tokens are expanded per view, so with the default a view "East" in
                // "Tower.rvt" yields a file name built from the document title and "East".
                string fileNamesPrototype = t.GetParameterValue("Datasmith Filenames", "[Document]-[ViewName].udatasmith");
                IList<View3D> valid3dViews = getViews(t);
                // This is System.ApplicationException, not the Revit exception caught below, so an
                // empty view list reaches the general handler and is marked retryable with error
                // number 1.
                if (valid3dViews.Count == 0) throw new ApplicationException("There were no valid views specified to export");

                int v = 0;
                // Holds full output paths keyed by view id; the context receives it, and the check
                // after the export expects each file at exactly these paths.
                Dictionary<ElementId, string> viewIdToFileLookup = new Dictionary<ElementId, string>();
                foreach (View3D view3d in valid3dViews)
                {
                    var fileName3d = RevitUtils.ParseViewFileName(fileNamesPrototype, view3d, _doc, _originalTitle, t);
                    t.AddToLog($"Setting up View 3D ({v + 1}/{valid3dViews.Count}): {view3d.Name} to {fileName3d}");
                    // Dictionary.Add throws on a repeated view id, which would end the task
                    // through the general handler.
                    viewIdToFileLookup.Add(view3d.Id, Path.Combine(_targetFolder, fileName3d));
                    v++;
                }

                //Prepare the context
                log("Setting up Export Context...", false);
                // Arguments are matched by position to the exporter's constructor, so their order
                // must follow it.
                var exportContext = Activator.CreateInstance(
                    datasmithExportCtxType,
                    new object[] {
                        _doc.Application, //application
                        _doc,  // doc
                        datasmithSettings, //datasmithSettings
                        viewIdToFileLookup,  //ViewIds
                        exportOptions,  //options
                        null,  //documentPathNameOverride (option not implemented -- but we always have a file name here!)
                    }) as IExportContext;

                //Tessellation factor setting
                log("Setting Tessellation...", false);
                var tessProperty = datasmithExportCtxType.GetProperty("LevelOfTessellation", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (tessProperty == null)
                {
                    throw new ClarityException("Unable to get the Datasmith Tesselation property", ClarityErrorCode.ResourceUnhandledError);
                }
                // Clamps the "Tesselation" parameter to 1 through 15 and defaults to 1 when it is
                // missing, so 0 becomes 1, 20 becomes 15 and 8 stays 8.
                int tess = Math.Min(Math.Max(t.GetParameterInt("Tesselation", 1), 1), 15);
                tessProperty.SetValue(exportContext, tess, null);

                //Now export!
                log("Starting Export...", false);
                // One exporter and one context are reused for all views, so the tessellation and
                // file map set above apply to each export.
                using (CustomExporter customExporter = new Autodesk.Revit.DB.CustomExporter(_doc, exportContext))
                {
                    customExporter.IncludeGeometricObjects = true;
                    // With this set, an export error stops the export and surfaces as an exception
                    // to the handlers below.
                    customExporter.ShouldStopOnError = true;
                    int x = 0;
                    foreach (View3D view3d in valid3dViews)
                    {
                        x++;
                        t.AddToLog($"Exporting View ({x}/{valid3dViews.Count}): {view3d.Name}");
                        // Views are exported in the order getViews returned them.
                        customExporter.Export(view3d);
                    }
                }

                int found = 0;
                int notFound = 0;
                // Success is judged from disk only: each mapped path that exists is added to the
                // task's output files and each missing one is logged as a problem.
                foreach (var kvp in viewIdToFileLookup)
                {
                    if (!File.Exists(kvp.Value))
                    {
                        t.AddToLog("PROBLEM: Did not find the expected output file: " + kvp.Value, true);
                        notFound++;
                    }
                    else
                    {
                        found++;
                        t.OutputFiles.Add(kvp.Value);
                    }
                }

                if (viewIdToFileLookup.Count == found)
                    t.AddToLog($"All {viewIdToFileLookup.Count} files were successfully exported!");
                else
                {
                    t.AddToLog($"Expected Files: {viewIdToFileLookup.Count}, Successes: {found}, Failures: {notFound}");
                }

                // With no files the task fails through ClarityException; this throw comes before
                // the cleanup block, so the cleanup is skipped.
                if (found == 0)
                {
                    throw new ClarityException("No Datasmith Files were produced!", ClarityErrorCode.ResourceUnhandledError);
                }
                else if (found > 0 && notFound > 0)
                {
                    // Partial output: the task still returns true, but records error number 5 as
                    // non-retryable so the missing files are reported.
                    t.ErrorMessage = "Some Datasmith Files were not generated? See the log!";
                    t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.NonRetryable;
                    t.ErrorNumber = 5;
                }

                //Cleanup if needed..
                if (_created3dView)
                {
                    // A transaction is opened only when the document is not already modifiable;
                    // inside an open transaction the deletes join it and nothing is committed
                    // here.
                    Autodesk.Revit.DB.Transaction trans = null;
                    try
                    {
                        log("Deleting the temporary 3D View", true);
                        // In the "[3D]" case getViews returns exactly one view, so the loop
                        // deletes only that view.
                        if (!_doc.IsModifiable)
                        {
                            trans = new Autodesk.Revit.DB.Transaction(_doc, "Cleanup temp view");
                            trans.Start();
                        }

                        foreach (View3D view3d in valid3dViews)
                        {
                            _doc.Delete(view3d.Id);
                        }
                        trans?.Commit();
                        log("Cleanup completed.", false);
                    }
                    catch(Exception ex)
                    {
                        log("An error was encountered removing the temporary 3D View: " + ex.GetType().Name + ": " + ex.Message, true);
                        // Rolls back only a transaction this block started and that has not ended.
                        // A cleanup error is logged and does not change the task's result.
                        if (trans != null && trans.HasStarted() && !trans.HasEnded())
                            trans.RollBack();
                        log("Continuing...");
                    }
                    finally
                    {
                        trans?.Dispose();
                    }
                }

                // found is at least 1 here because found == 0 threw above, so this yields true,
                // including the partial case.
                return found > 0;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aex)
            {
                // Revit API exceptions are treated as non-retryable and leave ErrorNumber
                // unchanged.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.NonRetryable;
                t.ErrorMessage = aex.Message;
                return false;
            }
            catch (ClarityException cex)
            {
                // The exception's own code becomes the task's error number, so each failing check
                // in this method reports a distinct cause.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.NonRetryable;
                t.ErrorNumber = (int)cex.ClarityErrorCode;
                t.ErrorMessage = cex.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception is treated as retryable and logged with its inner exception
                // and stack trace; the stack trace goes to the log with visible set to false.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Retryable;
                t.ErrorMessage = "An unexpected error occurred: " + ex.GetType().Name + ": " + ex.Message;
                t.ErrorNumber = 1;
                t.AddToLog(t.ErrorMessage);
                if (ex.InnerException != null)
                    t.AddToLog(" Inner Exception: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                t.AddToLog(ex.StackTrace, false);
                return false;
            }
        }



        /// <summary>
        /// Writes to the current task's log when Execute has set one, otherwise to the Revit
        /// journal. With neither set, the message is dropped.
        /// </summary>
        private void log(string msg, bool visible = true)
        {
            if (_currentTask != null)
            {
                _currentTask.AddToLog(msg, visible);
            }
            else if (_doc != null)
            {
                _doc.Application.WriteJournalComment(msg, false);
            }
        }

        /// <summary>
        /// Chooses the views to export from a single text parameter in one of four forms, and drops
        /// any result that is not a View3D.
        /// </summary>
        private IList<View3D> getViews(Telsavia.PluginAPI.Task t)
        {
            var result = new List<View3D>();
            // "Views To Export" takes precedence; the value of "Views To Print" serves as its
            // default.
            var viewSpec = t.GetParameterValue("Views To Export", t.GetParameterValue("Views To Print"));
            // The match is case-insensitive and ignores surrounding spaces, so " [3d] " also
            // selects a default 3D view.
            if (viewSpec.ToUpper().Trim() == "[3D]")
            {
                //Special case -- we specified we want a 3d!
                log("Requested a default 3D View", true);
                var defView = RevitUtils.GetDefault3D(_doc, out _created3dView);
                result.Add(defView);
                if (_created3dView)
                    log("Created a new temporary 3D View", true);
                else
                    log("Using an existing 3D View: " + defView.Name, true);
                return result;
            }
            //We're being asked to use a ViewSet.
            if (viewSpec.Contains("="))
            {
                //Use the View Set Parser!
                log("Retrieving views by expression...", true);
                // An "=" anywhere in the spec routes it to the expression parser, ahead of the
                // wildcard check, so a spec with both "=" and "*" is parsed as an expression.
                var viewResults = ViewSetFinder.GetViewsFromExpression(_doc, viewSpec);
                log("Retrieved " + viewResults.Count.ToString() + " view results.", true);
                foreach (var view in viewResults)
                {
                    if (view is View3D)
                        result.Add(view as View3D);
                    else
                        log("View " + view.ViewType.ToString() + " " + view.Name + " (Id: " + view.Id?.ToString() + ") is not a valid View3D for export. Skipping.", true);
                }
            }
            else
            {
                // A "*" selects 3D views whose names match the pattern; templates are skipped
                // because they cannot be exported as views.
                if (viewSpec.Contains("*"))
                {
                    //find all 3D views with this name
                    log("Retrieving views by wildcard", true);
                    FilteredElementCollector collector = new FilteredElementCollector(_doc);
                    collector.OfClass(typeof(View3D));
                    // The Cast cannot fail because the collector was limited to View3D elements.
                    var found = RevitUtils.FilterByNameWithWildcard(collector.ToElements(), new[] { viewSpec }).Cast<View3D>();
                    foreach (var en in found)
                    {
                        if (!en.IsTemplate)
                            result.Add(en);
                    }
                }
                else
                {
                    log("Looking up views by viewset or similar", false);
                    // Any other spec, such as a view set name, goes to ViewSetFinder, whose
                    // messages are routed into this task's log.
                    ViewSetFinder vsf = new ViewSetFinder(_doc, _doc.Title, (m) => { log(m, true); });
                    var viewResults = vsf.GetSpecifiedViews(viewSpec, true);
                    foreach (var view in viewResults)
                    {
                        if (view is View3D)
                            result.Add(view as View3D);
                        else
                            log("View " + view.ViewType.ToString() + " " + view.Name + " (Id: " + view.Id?.ToString() + ") is not a valid View3D for export. Skipping.", true);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// See if we can find the Datasmith plugin in currently loaded assemblies:
        /// </summary>
        private Assembly getDataSmithAsm(bool considerAddinFolders = true)
        {
            // First looks for an already loaded assembly whose title starts with "DatasmithRevit",
            // ignoring case, and which contains the export context type; the first match wins.
            var currentAssemblies = System.AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in currentAssemblies)
            {
                var titleAttribute = Attribute.GetCustomAttribute(asm, typeof(System.Reflection.AssemblyTitleAttribute)) as System.Reflection.AssemblyTitleAttribute;
                // The title test alone is not trusted; the type lookup below confirms the
                // candidate before it is returned.
                if (titleAttribute != null && titleAttribute.Title.ToUpper().StartsWith("DATASMITHREVIT"))
                {
                    _doc.Application.WriteJournalComment("Looking at potential Datasmith Assembly: " + asm.FullName + " in " + asm.Location, false);
                    //this is probably what we're looking for, but lets test it a bit:
                    var t = asm.GetType("DatasmithRevitExporter.FDatasmithRevitExportContext");
                    if (t != null)
                    {
                        _doc.Application.WriteJournalComment(" => Confirmed.", false);
                        return asm;
                    }
                }
            }

            if (considerAddinFolders)
            {
                //We need to try to find and load the Datasmith assembly -- lets look in the usual location!
                string configuration = GetType().Assembly.GetCustomAttribute<System.Reflection.AssemblyConfigurationAttribute>().Configuration;
                // The path is built from this plugin's build configuration, so with a
                // configuration value R the expected file is the Addins\R\DatasmithRevitR folder
                // under common application data, holding DatasmithRevitR.dll. This plugin assembly
                // must carry an AssemblyConfiguration attribute for this to work.
                string addinFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                      "Autodesk",
                                      "Revit",
                                      "Addins",
                                      configuration,
                                      "DatasmithRevit" + configuration);
                // Each failure below is logged to the journal and returns null, which Execute
                // turns into a ClarityException.
                if (!Directory.Exists(addinFolder))
                {
                    _doc.Application.WriteJournalComment(" => Problem: expected addin folder does not exist: " + addinFolder, false);
                    return null;
                }
                var datasmithAsmFile = Path.Combine(addinFolder, "DatasmithRevit" + configuration + ".dll");
                if (!File.Exists(datasmithAsmFile))
                {
                    _doc.Application.WriteJournalComment(" => The targeted Datasmith DLL does not exist: " + datasmithAsmFile, false);
                    return null;
                }

                _doc.Application.WriteJournalComment(" => Loading Datasmith DLL from: " + datasmithAsmFile, false);
                try
                {
                    // The loaded assembly is not type-checked here; Execute's null checks on the
                    // three types cover that.
                    return Assembly.LoadFrom(datasmithAsmFile);
                }
                catch (Exception ex)
                {
                    _doc.Application.WriteJournalComment(" => Unable to load the Datasmith assembly because of issues: " + ex.GetType().Name + ": " + ex.Message, false);
                    //cannot really load this!
                    return null;
                }
            }


            // Reached only when considerAddinFolders is false and no loaded assembly matched.
            throw new ClarityException("Unable to find the Datasmith addin info on " + Environment.MachineName + ". Please ensure that it is installed!", ClarityErrorCode.ResourceUnhandledError);
        }

        /// <summary>
        /// Must be called before Execute; it stores the document and fixes the output folder to the
        /// "Datasmith" subfolder of the artifact folder.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _targetFolder = Path.Combine(artifactFolder, "Datasmith");
        }

        /// <summary>
        /// Uses the default opening options with ActivateView turned on.
        /// </summary>
        public OpeningOptions GetOpenOptions(Task t)
        {
            var o = RevitPluginAPI.OpeningOptions.DefaultOpeningOptions();
            o.ActivateView = true;
            return o;
        }
    }
}
