/*
 * Runs a Navisworks export task against a Revit document that is already open. Initialize stores
 * the document and the output folder, and it must be called before Execute, which throws while no
 * document is set. Execute turns the task's parameters into NavisworksExportOptions and resolves
 * the requested views. It then exports one NWC per resolved view, can write an XML metadata file
 * beside each one, and collects the files written since the exports began. CanProcessTask claims a
 * task only when the exporter is available and the process is not in demo mode.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Telsavia.RevitTaskPlugins.NavisworksViewGeometry;

namespace Telsavia.RevitTaskPlugins
{
    public partial class NavisworksExport : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set by Initialize. Execute refuses to run while this is null, and log skips the journal
        /// while it is null.
        /// </summary>
        Document _doc;
        string _originalTitle;
        /// <summary>
        /// The artifact folder plus "Navisworks". It is created just before each export and scanned
        /// afterwards for output files.
        /// </summary>
        string _targetFolder;
        /// <summary>
        /// The task being executed, kept so log can append to that task's log.
        /// </summary>
        Task _currentTask;
        private string _configXMLHeader = "This task requires that the Autodesk Navisworks Exporters for Revit are installed on your task server(s).";
        /// <summary>
        /// Static, so the flag is shared by every instance in the process and the missing-exporter
        /// message is logged at most once per process.
        /// </summary>
        private static bool _AlreadyToldThemWeCantDoIt = false;
        /// <summary>
        /// Read again from "Include Metadata file" at the start of each Execute.
        /// </summary>
        private bool _makeXMLs;

        /// <summary>
        /// Registers the capabilities, the embedded configuration XML, the file scope, the header
        /// text and the help link with the host. The platform parameter XML defines an optional
        /// "Worksets" textbox that defaults to ALL.
        /// </summary>
        public void GetPlugInOptions(Telsavia.PluginAPI.PlugIn plugIn)
        {
            plugIn.Set(this.GetCapabilities(),
                            this.GetConfiguration(),
                            this.GetSupportedScopes(),
                            _configXMLHeader,
                            this.GetHelpURL(),
                            true,  // supports Parameter-Only task
                            "", // Page have to set and enable this.
                            "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>",
                            "", "Print/Export", "", false, "RVT"
                            );
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPrint_%26_Export_Tasks%2FNavisworks.htm";
        }

        public string[] GetCapabilities()
        {
            return new string[] { "Navisworks" };
        }

        public string GetSupportedScopes()
        {
            return "File";
        }

        /// <summary>
        /// If the resource is missing, the stream is null and the StreamReader constructor throws.
        /// That exception, like any other failure here, is caught and turned into a null result.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                System.IO.Stream file = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.NavisworksExport-Config.xml");
                string _config = null;
                using (StreamReader sr = new StreamReader(file)) { _config = sr.ReadToEnd(); }
                return _config;
            }
            catch
            {
                return null;
            }
        }


        public bool CanProcess(string taskType)
        {
            // The comparison is case-insensitive, so "navisworks" and "NavisWorks" both match.
            if (taskType.ToUpper() == "NAVISWORKS")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            // The checks run in order: exporter availability, then demo mode, then the task type.
            // The first check that fails returns false.
            if (!OptionalFunctionalityUtils.IsNavisworksExporterAvailable())
            {
                // Only the first refusal in the process is written to a task log; later refusals
                // return false silently.
                if (!_AlreadyToldThemWeCantDoIt)
                {
                    t.AddToLog("Unable to claim Navisworks Task on " + Environment.MachineName + " - but Navisworks Exporter not installed or available?", true);
                    _AlreadyToldThemWeCantDoIt = true;
                }
                return false;
            }
            string isRevitDemo = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            // Only the exact value "1" counts as demo mode; an unset variable or any other value
            // lets the check continue.
            if (!string.IsNullOrEmpty(isRevitDemo) && isRevitDemo == "1")
            {
                log("Unable to claim process the Navisworks export task! We are running in demo mode!");
                return false;
            }
            return CanProcess(t.TypeName);
        }

        /// <summary>
        /// Returns true only when at least one file was exported and no exception was thrown. The
        /// activity fields are filled in on every path except an early return from the link check.
        /// </summary>
        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            if (_doc == null) throw new Exception("The plugin has not been initialized with a document!");
            _currentTask = t;
            bool createdAFile = false;
            int exportCount = 0;
            bool exportFailed = false;
            DateTime startTime = DateTime.Now;
            try
            {
                _originalTitle = Path.GetFileName(t.OriginalPath);
                log("Original Title: " + _originalTitle);

                // A failed link check returns straight out of the try block, so the activity and
                // output-file handling after the catch blocks is skipped.
                if (!MissingLinks.AreLinksOk(t, _doc)) return false;

                NavisworksExportOptions options = getOptionsFromParameters(t);

                // The same parameter is read again inside getOptionsFromParameters to choose
                // between model and view scope.
                string viewsToExport = getTaskParameterValue(t, "View(s) To Export");
                log("Views To Export: " + viewsToExport);

                _makeXMLs = t.GetParameterBool("Include Metadata file", false);

                ViewSetFinder getter = new ViewSetFinder(_doc, _doc.Title, msg => { log(msg); });
                ViewSet viewsToOutput = getter.GetSpecifiedViews(viewsToExport, true);
                log("Exporting " + viewsToOutput.Size + " view(s)...");
                var skippedDubToLackOfGeometry = new List<string>();
                // Resetting the time here means RetrieveFilesSince counts only files written from
                // the first export onwards, not during view resolution.
                startTime = DateTime.Now;

                int viewCounter = 0;
                foreach (View v in viewsToOutput)
                {
                    viewCounter++;
                    // Re-read on every pass because the token substitution below rewrites the name
                    // for each view.
                    string name = getTaskParameterValue(t, "NWC Filename");
                    // In view scope each view gets its own ViewId, and views without suitable
                    // geometry are skipped and recorded. In model scope the loop still exports
                    // once per resolved view, with whole-model options each time.
                    if (options.ExportScope == NavisworksExportScope.View)
                    {
                        log($"  Exporting View ({viewCounter}/{viewsToOutput.Size}: {v.ViewName(_doc)}");
                        options.ViewId = v.Id;
                        if (viewHasNoSuitableGeometry(v))
                        {
                            log($"  View: {v.ViewName(_doc)} has no suitable geometry? Skipping...");
                            skippedDubToLackOfGeometry.Add(v.ViewName(_doc));
                            continue;
                        }
                    }

                    // With no "NWC Filename" parameter, the name comes from the original path. For
                    // example, "Tower.rvt" becomes "Tower.nwc" and "Tower.bak" becomes
                    // "Tower.bak.nwc". The .RVT check ignores case.
                    if (name == null)
                    {
                        name = Path.GetFileName(t.OriginalPath);
                        if (name.ToUpper().EndsWith(".RVT"))
                        {
                            name = Path.ChangeExtension(name, ".nwc");
                        }
                        else
                        {
                            name += ".nwc";
                        }

                    }


                    // File-level tokens are resolved first. View-level tokens are resolved second,
                    // and only when the view has a name.
                    name = RevitUtils.ParseFileName(name, _doc, _originalTitle, (v == null || v.Name == null), t);
                    if (v != null && (v.Name != null))
                    {
                        name = RevitUtils.ParseViewFileName(name, v, _doc, _originalTitle, t);
                    }
                    // Handle [date] and [fulldate]


                    name = TextReplace.ReplaceKeyword(name, "[date]", DateTime.Now.ToString("yyyy-MM-dd")); // current date, 4 character year (lower case)
                    // [date] is replaced with year-month-day, and [fulldate] also adds the 24-hour
                    // time, all separated by hyphens.
                    name = TextReplace.ReplaceKeyword(name, "[fulldate]", DateTime.Now.ToString("yyyy-MM-dd-HH-mm")); // current date time, 4 character year (lower case)
                    log("  Exporting to Folder: " + _targetFolder + " Name: " + name);
                    // CreateDirectory does nothing when the folder already exists, so it is safe
                    // to call on every pass.
                    System.IO.Directory.CreateDirectory(_targetFolder);
                    _doc.Export(_targetFolder, name, options);
                    createdAFile = true;
                    exportCount++;
                    if (_makeXMLs)
                    {
                        log("Making document metadata file...");
                        // The metadata file sits beside the export with its extension replaced, so
                        // "Tower.nwc" gives "Tower.xml" in the same folder.
                        string mdFile = System.IO.Path.ChangeExtension(System.IO.Path.Combine(_targetFolder, name), "xml");
                        AssociateXml.CreateViewSheetXML(new Autodesk.Revit.DB.View[] { v }, _doc, mdFile, _originalTitle, "");
                    }

                }
                // Output files are everything in the target folder written since startTime. If
                // that is empty an error message is set, but Execute still returns true.
                if (createdAFile)
                {
                    t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, startTime);
                    if (t.OutputFiles == null || t.OutputFiles.Count == 0)
                    {
                        t.ErrorMessage = "The export process completed, but no files were produced?";
                    }
                }
                else
                {
                    // When nothing was exported, an error message lists the skipped views. If the
                    // view set was empty, no message is set and false is returned.
                    if (skippedDubToLackOfGeometry.Count > 0)
                    {
                        t.ErrorMessage = "Specifed " + viewsToOutput.Size + " view(s) to print, but these views had no suitable geometry: " + string.Join(",", skippedDubToLackOfGeometry);
                    }
                }
            }
            catch (ClarityException eop)
            {
                // Clarity errors carry their own number and error type, and also set the task
                // status to Error.
                t.ErrorMessage = eop.Message;
                t.Status = Task.TaskStatusEnum.Error;
                t.ErrorNumber = (int)eop.ClarityErrorCode;
                t.ErrorType = eop.ErrorType;
                exportFailed = true;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aeo)
            {
                // Revit API failures are classed as model errors.
                t.ErrorType = Task.TargetErrorType.Model;
                t.ErrorMessage = aeo.Message;
                exportFailed = true;
            }
            catch (Exception e)
            {
                t.ErrorMessage = e.Message;
                t.ErrorType = Task.TargetErrorType.Clarity;
                exportFailed = true;
                // Any other exception is classed as a Clarity error and logged with its stack
                // trace.
                log("Exception while processing Navisworks Export: " + e.GetType().Name + ": " + e.Message + " Trace: " + e.StackTrace);
            }

            // When an exception follows at least one export, the files already written are still
            // attached. createdAFile becomes false, so no activity is created and Execute returns
            // false.
            if (exportFailed && createdAFile)
            {
                t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, startTime);
                createdAFile = false;
            }
            t.CreateActivity = createdAFile;
            // exportCount counts exports that ran, even when the task later failed.
            t.ActivityMessage = "Created " + exportCount + " Navisworks NWC for File: " + System.IO.Path.GetFileName(t.OriginalPath);
            t.ActivityURL = "{Base}/RevitFile/More/{Project}/{ModelPath}";
            return createdAFile;
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            // Only the path is built here; the folder itself is created later by Execute.
            _targetFolder = Path.Combine(artifactFolder, "Navisworks");
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        void log(string msg)
        {
            // Each message goes to the Revit journal with a "CLARITY:Navisworks:" prefix and to
            // the current task's log. Either destination is skipped while it is unset.
            if (_doc != null) _doc.Application.WriteJournalComment("CLARITY:Navisworks:" + msg, false);
            if (_currentTask != null) _currentTask.AddToLog(msg, true);
        }

        /// <summary>
        /// A parameter that is missing leaves that NavisworksExportOptions setting at its default.
        /// Yes/no strings are compared case-insensitively to "YES", so any other text sets false.
        /// </summary>
        NavisworksExportOptions getOptionsFromParameters(Task t)
        {
            NavisworksExportOptions options = new NavisworksExportOptions();

            string viewsToExport = getTaskParameterValue(t, "View(s) To Export");
            // A missing value or "[WholeModel]", trimmed and in any case, selects model scope; any
            // other value selects view scope.
            if (viewsToExport == null || viewsToExport.ToUpper().Trim() == "[WHOLEMODEL]")
            {
                options.ExportScope = NavisworksExportScope.Model;
            }
            else
            {
                options.ExportScope = NavisworksExportScope.View;
            }

            string coordinates = getTaskParameterValue(t, "Coordinates");
            if (coordinates != null)
            {
                // Enum.Parse ignores case. A value that names no member throws, and Execute's
                // general handler reports it as a Clarity error.
                options.Coordinates = (NavisworksCoordinates)Enum.Parse(typeof(NavisworksCoordinates), coordinates, true);
            }

            string pOptions = getTaskParameterValue(t, "Parameter Option");
            if (pOptions != null)
            {
                switch (pOptions.ToUpper())
                {
                    case "NONE":
                        options.Parameters = NavisworksParameters.None;
                        break;
                    case "FOUND ELEMENTS":
                        options.Parameters = NavisworksParameters.FoundElements;
                        break;
                    case "ALL":
                        options.Parameters = NavisworksParameters.All;
                        break;
                    // An unrecognised value is logged and the default parameter setting is kept.
                    default:
                        log("Unexpected option for Parameter Option: " + pOptions);
                        break;
                }
            }

            string divideIntoLevels = getTaskParameterValue(t, "Divide File Into Levels");
            if (divideIntoLevels != null)
            {
                options.DivideFileIntoLevels = (divideIntoLevels.ToUpper() == "YES");
            }
            string convertElProps = getTaskParameterValue(t, "Convert Element Properties");
            if (convertElProps != null)
            {
                options.ConvertElementProperties = (convertElProps.ToUpper() == "YES");
            }

            // Lights are off unless requested; linked CAD formats are on unless turned off.
            options.ConvertLights = t.GetParameterBool("Convert Lights", false);
            options.ConvertLinkedCADFormats = t.GetParameterBool("Convert Linked CAD Formats", true);

            string exportElementIds = getTaskParameterValue(t, "Export ElementIds");
            if (exportElementIds != null)
            {
                options.ExportElementIds = (exportElementIds.ToUpper() == "YES");
            }

            string exportLinks = getTaskParameterValue(t, "Export Links");
            if (exportLinks != null)
            {
                options.ExportLinks = (exportLinks.ToUpper() == "YES");
            }

            string exportParts = getTaskParameterValue(t, "Export Parts");
            if (exportParts != null)
            {
                options.ExportParts = (exportParts.ToUpper() == "YES");
            }

            string exportRAA = getTaskParameterValue(t, "Export Room As Attribute");
            if (exportRAA != null)
            {
                options.ExportRoomAsAttribute = (exportRAA.ToUpper() == "YES");
            }

            string exportRG = getTaskParameterValue(t, "Export Room Geometry");
            if (exportRG != null)
            {
                options.ExportRoomGeometry = (exportRG.ToUpper() == "YES");
            }

            string exportUrls = getTaskParameterValue(t, "Export URLs");
            if (exportUrls != null)
            {
                options.ExportUrls = (exportUrls.ToUpper() == "YES");
            }

            string findMissing = getTaskParameterValue(t, "Find Missing Materials");
            if (findMissing != null)
            {
                options.FindMissingMaterials = (findMissing.ToUpper() == "YES");
            }

            // The faceting factor defaults to 1 when the parameter is absent.
            double ffactor = t.GetParameterDouble("Faceting Factor", 1);
            options.FacetingFactor = ffactor;
            return options;
        }

        string getTaskParameterValue(Task t, string paramName)
        {
            // Matches on the exact, case-sensitive name and takes the first match. The null result
            // for a missing parameter is what callers use to mean "keep the default".
            TaskParameter p = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            if (p == null) return null;
            return p.Value;
        }

        ElementId getSpecificView(string name)
        {
            FilteredElementCollector views = new FilteredElementCollector(_doc);
            views.OfClass(typeof(View));
            // View names are matched case-insensitively.
            List<Autodesk.Revit.DB.View> vws = views.ToElements().Where(e => e.Name.ToUpper() == name.ToUpper()).Cast<Autodesk.Revit.DB.View>().ToList();
            if (vws != null && vws.Count > 0)
            {
                // Among views with the same name, a 3D view is preferred; otherwise the first
                // match is returned.
                Autodesk.Revit.DB.View view3D = vws.FirstOrDefault<View>(v => v.ViewType == ViewType.ThreeD);
                if (view3D != null)
                {
                    return view3D.Id;
                }
                else
                {
                    return vws[0].Id;
                }
            }
            // Throws when no view has that name, and names the model from _originalTitle in the
            // message.
            throw new System.ApplicationException("No view named '" + name + "' was found in model: " + _originalTitle);
        }

        void processOutputFiles(Task t)
        {
            // Files are gathered only when the task's server name differs from this machine's
            // name, ignoring case.
            if (t.Server.ToUpper() != Environment.MachineName.ToUpper())
            {
                string[] files = Directory.GetFiles(_targetFolder, "*.*", SearchOption.AllDirectories);
                // When the folder tree holds no files, OutputFiles is left unchanged.
                if (files == null || files.Length == 0) return;
                t.OutputFiles = new List<string>(files);
            }
        }
    }
}
