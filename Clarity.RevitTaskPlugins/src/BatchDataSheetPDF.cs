/*
 * Runs a Revit task that prints every datasheet of one project category into a single PDF book and
 * reports the result on the task. Initialize must run first: it sets the output folders and the
 * Revit application used for journal logging. Execute then reads task parameters, builds a
 * DataSheetConfig and passes it with a Controller to PrintDataSheets. While Execute runs, an
 * assembly resolver loads libraries from a nearby Libs folder, and it is removed when Execute
 * ends. GetConfiguration returns the task's XML parameter definition with the available paper
 * sizes added, and CanProcessTask checks that the PDF printer is installed.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using log4net;
using System.Xml;
using PrintHelper = Telsavia.RevitTaskPlugins.Print_Helpers;
using Margins = Clarity.DatasheetBatch.Margins;
using Clarity.TaskPlugInUtility;
using Clarity.SysUtils;
using Clarity.DatasheetBatch;
using System.Drawing.Printing;
using System.Threading;

namespace Telsavia.RevitTaskPlugins
{

    public class BatchDataSheetPDF : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Printer name that CanProcessTask looks up among the installed printers; the match
        /// ignores case.
        /// </summary>
        const string DRIVERNAME = "ClarityPDF";
        /// <summary>
        /// Task currently running, set at the start of Execute; setupPaperSizes reads parameters
        /// from it and log writes public messages to it.
        /// </summary>
        private Telsavia.PluginAPI.Task _currentTask;
        /// <summary>
        /// Output folder for the PDF, the Data_Sheets folder under _ProjectArtifacts, set by
        /// Initialize; the task's filename is combined with it.
        /// </summary>
        private string _artifactFolder;
        /// <summary>
        /// The _ProjectArtifacts folder itself; it replaces [ProjectArtifacts] in the footer and is
        /// the base folder when the footer is parsed.
        /// </summary>
        private string _mainArtifactFolder;

        /// <summary>
        /// Set by Initialize; while it is null, log writes nothing to the Revit journal and the
        /// exception overload of log writes nothing at all.
        /// </summary>
        private Autodesk.Revit.ApplicationServices.Application _app = null;
        /// <summary>
        /// Libs folder found by initializeLibsDirectory; while it is null, the resolver looks only
        /// in the assembly's own folder.
        /// </summary>
        private string _libsDir = null;

        /// <summary>
        /// Named margin presets keyed by the name that comes before '(' in the Margin task
        /// parameter. Lookups are case-sensitive, so 'narrow' finds nothing and no margin is set.
        /// </summary>
        private Dictionary<string, Margins> _margins = new Dictionary<string, Margins>()
        {
            {"None", new Margins()
                { Top = 0.01, Bottom = 0.01, Left = 0.01, Right = 0.01 } },
            {"Mini", new Margins()
                    { Top = 0.125, Bottom = 0.125, Left = 0.125, Right = 0.125 } },
            {"Normal", new Margins()
                    { Top = 1, Bottom = 1, Left = 1, Right = 1 } },
            {"Narrow", new Margins()
                    { Top = 0.5, Bottom = 0.5, Left = 0.5, Right = 0.5 } },
            {"NoSides", new Margins()
                    { Top = 0.5, Bottom = 0.5, Left = 0, Right = 0 } },
            {"Moderate", new Margins()
                    { Top = 1, Bottom = 1, Left = 0.75, Right = 0.75 } },
            {"Wide", new Margins()
                    { Top = 1, Bottom = 1, Left = 2, Right = 2 } },
            {"HolePunch", new Margins()
                    { Top = 0.5, Bottom = 0.5, Left = 1, Right = 0.5 } },
            {"Normal Metric", new Margins()
                { Top = 0.984252, Bottom = 0.984252, Left = 0.984252, Right = 0.984252 } },
            {"Narrow Metric", new Margins()
                { Top = 0.492126, Bottom = 0.492126, Left = 0.492126, Right = 0.492126 } },
            {"Moderate Metric", new Margins()
                { Top = 0.984252, Bottom = 0.984252, Left = 0.73818898, Right = 0.73818898 } },
            {"Wide Metric", new Margins()
                { Top = 0.984252, Bottom = 0.984252, Left = 1.9685, Right = 1.9685 } }
        };

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Registers the capabilities, the configuration with paper sizes for this host, the
            // Project scope, the description and the help page with the plug-in host.
            plugIn.Set(GetCapabilities(), GetConfiguration(plugIn.HostName), GetSupportedScopes(),
                "Produce a PDF of each individual datasheet, and consolidate into a PDF book.",
                GetHelpURL(), true, "", null, "REVIT", "Print/Export", "", false, "RVT");
            // Stored in a static field, so the latest host name is shared by every instance and is
            // the one setupPaperSizes uses to look up paper dimensions.
            _hostName = plugIn.HostName;
        }

        public string GetHelpURL()
        {
            // Help page path relative to the help system root; the fragment is percent-encoded so
            // its folder separators survive.
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FDatasheet_tasks%2FDatasheetBatchPDF.htm";
        }

        public string[] GetCapabilities()
        {
            return new string[] { "DatasheetBatchPDF" };
        }

        public string GetSupportedScopes()
        {
            return "Project";
        }

        public string GetConfiguration(string hostName) //used to return xml configuration
        {
            // No task is available here, so progress and errors go to a file log.
            LogToFile ltf = new LogToFile("BatchDataSheetPDF");

            try
            {
                const string RESOURCE = "Telsavia.RevitTaskPlugins.BatchDataSheetPDF-Config.xml";
                // Reads the parameter definition embedded in this assembly; if the resource is
                // missing, the stream is null, the StreamReader constructor throws, and the catch
                // below returns null.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RESOURCE);
                string result = null;

                using (StreamReader sr = new StreamReader(stream))
                {
                    result = sr.ReadToEnd();
                }

                XmlDocument xml = new XmlDocument();
                xml.LoadXml(result);

                // Only a configuration that defines a 'Paper Size' parameter gets size items;
                // otherwise the resource text is returned unchanged.
                XmlNode parperSize = xml.SelectSingleNode("/TaskParameters/TaskParameter[@name='Paper Size']");
                if (parperSize != null)
                {
                    ltf.Log("Updating config based on printer settings...");

                    // Sizes are read from the printer settings of the given host, with progress
                    // written to the file log.
                    string[] name = ClaritySizeUtils.GetClaritySizes(hostName, x => ltf.Log(x));

                    List<string> names = new List<string>();
                    List<string> realNames = new List<string>();

                    if (name != null && name.Length > 0)
                    {
                        foreach (string n in name)
                        {
                            realNames.Add(n);
                        }
                        // Sorted ascending here, then reversed by inserting each name at index 0
                        // below; for example, sizes B, A, C become A, B, C and then C, B, A.
                        realNames.Sort();
                    }

                    foreach (string n in realNames)
                    {
                        names.Insert(0, n);
                    }
                    // Default always comes first, so the example gives Default, C, B, A; a null or
                    // empty size list still gives the single Default item.
                    names.Insert(0, "Default");

                    foreach (string n in names)
                    {
                        // Each name becomes an Item element with a name attribute, appended after
                        // any items the resource already lists under Paper Size.
                        XmlElement item = xml.CreateElement("Item");
                        XmlAttribute name1 = xml.CreateAttribute("name");
                        name1.Value = n;
                        item.Attributes.Append(name1);

                        parperSize.AppendChild(item);
                    }

                    // The edited document is serialized back to text and replaces the resource
                    // text as the result.
                    StringWriter writer = new StringWriter();
                    xml.Save(writer);

                    result = writer.ToString();
                }

                ltf.Log("Returned config info:");
                ltf.Log(result);

                return result;
            } catch (Exception ex)
            {
                // Any failure, including malformed XML, is logged and produces a null
                // configuration instead of an exception.
                ltf.Log("Unable to build config info: " + ex.ToString());
                return null;
            }
        }

        public bool CanProcess(string taskType)
        {
            // Case-insensitive: 'DatasheetBatchPDF' and 'datasheetbatchpdf' both match.
            return (taskType.ToUpper() == "DATASHEETBATCHPDF");

        }

        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            try
            {
                // Called only for its checks. A missing or invalid printer throws and rejects the
                // task, while a host that cannot query printers gets null back and lets the task
                // through.
                PrinterSettings psettings = getPrinterSettings(DRIVERNAME);
            }
            catch (Exception)
            {
                t.AddToLog("Unable to get Printer Driver Settings for: ClarityPDF and thus unable to do PDFs.", true);
                return false;
            }

            return CanProcess(t.TypeName);
        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            ResolveEventHandler handler = null;
            try
            {
                // Stored first so that log and setupPaperSizes can reach the task.
                _currentTask = t;
                // Searched on every run, and before the resolver is hooked because the resolver
                // reads _libsDir.
                initializeLibsDirectory();

                handler = new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                // Hooked for the whole run so that assemblies the runtime cannot find are looked
                // up in the Libs folder; the finally block unhooks it even when an exception
                // escapes.
                System.AppDomain.CurrentDomain.AssemblyResolve += handler;

                // Parse out the filename if needed.
                string filename = TaskParameterUtilities.GetTaskParameterValue(t, "Filename");
                // Names with bracketed tokens are expanded by ParseFolder relative to the output
                // folder; plain names are used as given.
                if (filename.Contains("["))
                {
                    filename = TaskUtilities.ParseFolder(filename, t, _artifactFolder);
                }

                // Needs Initialize to have run; with a null folder, Path.Combine throws.
                string targetPDF = Path.Combine(_artifactFolder, filename);

                string category = TaskParameterUtilities.GetTaskParameterValue(t, "Category");
                string template = TaskParameterUtilities.GetTaskParameterValue(t, "Template");
                // An empty Template falls back to the category, with 'Rooms' changed to 'Room'.
                // This runs before the category check, so an empty category still reaches the
                // exception below.
                if (string.IsNullOrEmpty(template))
                {
                    template = category;
                    if (template == "Rooms")
                    {
                        template = "Room";
                    }
                }
                if (string.IsNullOrEmpty(category))
                {
                    throw new ApplicationException("No Category was specified?");
                }
                // Singular names map to plural regardless of case, so 'room' or 'ROOM' becomes
                // 'Rooms'; other values pass through unchanged. The template was derived earlier,
                // so a template taken from 'Room' stays 'Room'.
                if (category.ToUpper() == "ROOM") { category = "Rooms"; }
                if (category.ToUpper() == "AREA") { category = "Areas"; }
                if (category.ToUpper() == "SPACE") { category = "Spaces"; }

                string projectId = t.GetClarityProjectId();
                // A missing project id ends the run through the ApplicationException handler,
                // which sets the task's error type to transient.
                if (string.IsNullOrEmpty(projectId))
                {
                    throw new ApplicationException("The ProjectId was not set???");
                }

                // The Controller carries the server, the project and the target path; its
                // TargetFile later names the output in the activity link and in OutputFiles.
                Controller dsb = new Controller(t.Server, projectId, targetPDF);

                // Create a DataSheetConfig, and set its properties.
                DataSheetConfig dsconfig = new DataSheetConfig(category);

                // The Item Name label or number label can contain formatting. The task should support that
                // notation which would pass it into the configs ItemNameFields property see [name] as an example.
                string itemNameFields = TaskParameterUtilities.GetTaskParameterValue(t, "Item Name/Number Label");
                // Defaults: rooms are labelled '[Number]:[Name]' and every other category
                // '[TypeMark]'. A label supplied by the task is run through ParseFolder with an
                // empty base folder.
                if (string.IsNullOrEmpty(itemNameFields))
                {
                    if (category.ToUpper() == "ROOMS")
                    {
                        itemNameFields = "[Number]:[Name]";
                    }
                    else
                    {
                        itemNameFields = "[TypeMark]";
                    }
                }
                else
                {
                    itemNameFields = TaskUtilities.ParseFolder(itemNameFields, t, string.Empty);
                }

                dsconfig.ItemNameFields = itemNameFields;
                dsconfig.ReportHeaderFile = TaskParameterUtilities.GetTaskParameterValue(t, "Report Header File");
                dsconfig.Filter = TaskParameterUtilities.GetTaskParameterValue(t, "Query");
                // Sort defaults to an empty string when the parameter is absent, unlike Filter and
                // the header file, which take GetTaskParameterValue's own default.
                dsconfig.Sort = TaskParameterUtilities.GetTaskParameterValue(t, "Sort", string.Empty);
                dsconfig.Template = template;
                // The table of contents is on unless the task turns it off; its title and
                // continued text come from the registry, with the given fallbacks.
                dsconfig.IncludeTOC = TaskParameterUtilities.GetTaskParameterBool(t, "Include TOC", true);
                dsconfig.TOCTitle = WindowsUtilities.GetPDFRegistry<string>(@"Software\IMAGINiT\Clarity", @"TOCTitle", "[Category]: Table of Contents");
                dsconfig.TOCContinuedText = WindowsUtilities.GetPDFRegistry<string>(@"Software\IMAGINiT\Clarity", @"TOCContinued", "(con't)");

                // Report values by key: project, dates, task type, category and template. Both
                // dates come from the local clock and use the current culture's format.
                dsconfig.Data.Add("Project", t.Target);
                dsconfig.Data.Add("DateTime", DateTime.Now.ToString());
                dsconfig.Data.Add("Date", DateTime.Now.ToShortDateString());
                dsconfig.Data.Add("TaskName", t.TypeName);
                dsconfig.Data.Add("Category", category);
                dsconfig.Data.Add("Template", template);
                dsconfig.Footer = TaskParameterUtilities.GetTaskParameterValue(t, "Footer");
                // Only a null footer gets the '[Clarity]' default; an empty footer stays empty and
                // skips token expansion.
                if (dsconfig.Footer == null)
                {
                    dsconfig.Footer = "[Clarity]";
                }

                if (dsconfig.Footer.Contains("["))
                {
                    // [ProjectArtifacts] is replaced first with the main artifacts folder;
                    // ParseFolder then expands the remaining tokens with that folder as base.
                    dsconfig.Footer = TextReplace.ReplaceKeyword(dsconfig.Footer, "[ProjectArtifacts]", _mainArtifactFolder);
                    dsconfig.Footer = TaskUtilities.ParseFolder(dsconfig.Footer, t, _mainArtifactFolder);
                }

                // Create a Datasheet print engine and print to pdf.
                PrintDataSheets pr = new PrintDataSheets(dsb, dsconfig);
                pr.LogFunction = log;
                // Margins and paper size from the task parameters are applied before printing; an
                // unknown size leaves the printer default in place.
                setupPaperSizes(pr);
                // A [DEBUG] token in the expanded footer, in any letter case, turns on debug mode.
                if (dsconfig.Footer.ToUpper().Contains("[DEBUG]"))
                {
                    pr.DebugMode = true;
                }

                // A false result returns false without setting a status or an error message on the
                // task.
                if (pr.PrintAll())
                {
                    // A true result with Timeout status is turned into an ApplicationException
                    // that carries the status and the print count.
                    if (pr.Status == DataSheetConst.StatusEnum.Timeout)
                    {
                        t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Critical;
                        throw new System.ApplicationException("The Task has timed out with no progress. Status: " + pr.Status.ToString() + ". Print Count: " + pr.PrintCount.ToString());
                    }
                    else
                    {
                        log("Completed!", true);
                        t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Completed;
                        t.CreateActivity = true;
                        t.ActivityMessage = "Created a new Data Sheet PDF for " + category;
                        // Download link built from the target name and the _ProjectArtifacts and
                        // Data_Sheets segments, separated by '#' and ending with the file name of
                        // the Controller's TargetFile.
                        t.ActivityURL = "{Base}/RevitFile/DownloadFile/{Project}/Projects#" + t.Target + "#_ProjectArtifacts#Data_Sheets#" + Path.GetFileName(dsb.TargetFile);
                        // The printed PDF is the single output file handed back to the task.
                        t.OutputFiles = new List<string>() { dsb.TargetFile };
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aex)
            {
                // Revit API errors leave the task status unchanged and are marked transient.
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Transient;
                t.ErrorMessage = aex.Message;
                log("Revit Error: " + aex.Message, true);
                return false;
            }
            catch (System.Reflection.TargetInvocationException tex)
            {
                // Reflection wraps the real error, so the inner exception, when present, supplies
                // the type, message and stack trace.
                t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Failed;
                Exception exx = tex;
                if (tex.InnerException != null)
                {
                    exx = tex.InnerException;
                }
                t.ErrorMessage = "Unexpected Error: " + exx.GetType().Name + ": " + exx.Message + Environment.NewLine + "Trace: " + exx.StackTrace;
                log("Error", tex);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Critical;
                return false;
            }
            catch (NotSupportedException ex)
            {
                // Unsupported operations are treated as critical failures.
                t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Failed;
                t.ErrorMessage = ex.Message;
                log(ex.Message, true);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Critical;
                return false;
            }
            catch (ApplicationException ex)
            {
                // Covers the validation throws above, such as a missing category or project id,
                // and marks them transient.
                t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Failed;
                t.ErrorMessage = ex.Message;
                log(ex.Message, true);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Transient;
                return false;
            }
            catch (Exception ex)
            {
                Exception exx = ex;
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    exx = ex.InnerException;
                }
                t.Status = Telsavia.PluginAPI.Task.TaskStatusEnum.Failed;
                // The message uses the unwrapped exception's type and text but the outer
                // exception's stack trace.
                t.ErrorMessage = "Unexpected Error: " + exx.GetType().Name + ": " + exx.Message + Environment.NewLine + "Trace: " + ex.StackTrace;
                log("Error", ex);
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Critical;
                return false;
            }
            finally
            {
                // The handler is null only when something failed before it was created; otherwise
                // it is always unhooked so it does not outlive this run.
                if (handler != null)
                {
                    System.AppDomain.CurrentDomain.AssemblyResolve -= handler;
                }
            }
        }

        private void setupPaperSizes(PrintDataSheets printDataSheets)
        {
            // margin
            string marginValue = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Margin (Top,Bottom,Left,Right)", "");
            // paper size
            string psValue = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Paper Size", "");
            // orientation
            string orientation = TaskParameterUtilities.GetTaskParameterValue(_currentTask, "Orientation", "");

            // Margins apply only when the preset name is found; an unknown name logs a message and
            // keeps the engine's margins.
            if (!string.IsNullOrEmpty(marginValue))
            {
                Margins values = new Margins();
                if (getMarginValues(marginValue, ref values))
                {
                    printDataSheets.SetMargin(values.Top, values.Bottom, values.Left, values.Right);
                    log("Margins: " + marginValue, true);
                }
            }

            log("PaperSize: " + psValue, true);
            // An empty or 'Default' paper size, in any case, leaves PrintDataSheets on its default
            // size.
            if (!string.IsNullOrEmpty(psValue))
            {
                if (psValue.ToUpper() == "DEFAULT")
                {
                    // don't have to do anything the default will be used.
                }
                else
                {
                    double w = 0;
                    double h = 0;
                    string unit = string.Empty;
                    if (!string.IsNullOrEmpty(psValue))
                    {
                        // Looks up width, height and unit for the named size on the current host;
                        // on failure the method returns here, after the margins were already set.
                        if (PrintHelper.ClaritySizeDimensions.GetClaritySizeDimensions(_hostName, psValue, ref w, ref h, ref unit))
                        {
                            log("Found Clarity Size dimensions: " + w.ToString() + "w X " + h.ToString() + "h : " + orientation.ToString() + " orientation, units: " + unit.ToString(), true);
                        }
                        else
                        {
                            log("Unable to find Clarity Size dimensions for: " + psValue + ", the default will be used.", true);
                            return;
                        }
                    }

                    // check the proper orientation
                    double width = w;
                    double height = h;
                    // Landscape makes width the longer side, and any other value is treated as
                    // portrait with width the shorter side. For example, 8.5 x 11 in landscape
                    // becomes 11 x 8.5, and 11 x 8.5 in portrait becomes 8.5 x 11; square sizes
                    // are unchanged.
                    if (orientation.ToLower() == "landscape")
                    {
                        if (w < h)
                        {
                            width = h;
                            height = w;
                        }
                    }
                    else
                    {
                        // portrait
                        if (w > h)
                        {
                            width = h;
                            height = w;
                        }
                    }

                    float top, left;
                    SizeF size;
                    // Only 'CM' in any case is converted; other units pass through unchanged. For
                    // example, 21 x 29.7 in portrait becomes about 8.27 x 11.69.
                    if (unit.ToUpper() == "CM")
                    {
                        double cmToInch = 0.393700787;
                        width = width * cmToInch;
                        height = height * cmToInch;
                    }

                    // Despite their names, top holds the width and left holds the height, so SizeF
                    // receives (width, height).
                    top = (float)width;
                    left = (float)height;

                    size = new SizeF(top, left);
                    printDataSheets.SetPaperSize(size);
                }
            }
        }

        private bool getMarginValues(string margin, ref Margins values)
        {
            // Takes the text before the first '(' and trims trailing spaces, so 'Narrow
            // (0.5,0.5,0.5,0.5)' gives 'Narrow' and 0.5 on every side. A value without '(' makes
            // Substring throw, and Execute reports that as an unexpected error.
            string value = margin.Substring(0, margin.IndexOf("(")).TrimEnd();
            if (!_margins.TryGetValue(value, out values))
            {
                // The message shows both the full parameter and the extracted name.
                log("Unable to find specified margins: " + margin + " by type " + value, true);
                return false;
            }
            return true;
        }

        private void initializeLibsDirectory()
        {

            // Starts in the folder that holds this assembly and climbs one parent per pass,
            // stopping at the first level that has a Libs subfolder.
            DirectoryInfo info = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            bool found = false;

            do
            {
                string name = Path.Combine(info.FullName, "Libs");
                if (Directory.Exists(name))
                {
                    _libsDir = name;
                    log("Found Libs Folder: " + name, false);
                    found = true;
                }
                if (info.Parent != null)
                {
                    info = info.Parent;
                }
                else
                {
                    // Reaching the root without a match leaves _libsDir as it was.
                    return;
                }
            } while (!found);
        }

        /// <summary>
        /// Handles resolving the assemblies from the Libs folder.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string fileDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string assy = args.Name.Substring(0, args.Name.IndexOf(","));
            // The Libs folder is tried first, then the assembly's own folder.
            string file = Path.Combine(_libsDir ?? fileDir, assy + ".dll");
            log("Handling Lib Loading   => " + file, false);
            if (!File.Exists(file))
            {
                file = Path.Combine(fileDir, assy + ".dll");
                log("Handling Lib Loading Fallback 2   => " + file, false);
            }
            if (File.Exists(file))
            {
                log("Assembly Resolve Lib: " + assy + " from " + file, false);
                return Assembly.LoadFrom(file);
            }
            else
            {
                // Returning null lets the runtime report the load failure as usual.
                return null;
            }
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _artifactFolder = artifactFolder;
            // Output goes to _ProjectArtifacts\Data_Sheets under the given folder, which is
            // created when missing; the application is kept for journal logging.
            _mainArtifactFolder = Path.Combine(artifactFolder, "_ProjectArtifacts");
            _artifactFolder = Path.Combine(artifactFolder, @"_ProjectArtifacts\Data_Sheets");
            _app = doc.Application;
            if (!Directory.Exists(_artifactFolder))
            {
                Directory.CreateDirectory(_artifactFolder);
            }
        }

        private PrinterSettings getPrinterSettings(string name)
        {
            string driverName = name;
            bool found = false;

            // If the installed printers cannot be queried, null is returned without any check.
            if (!PrintHelper.PrinterSettingsUtils.CanQueryInstalledPrinters())
                return null;

            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                // Case-insensitive match; the installed name's own casing is used for the
                // settings, and if several names match, the last one wins.
                if (printer.ToUpper() == name.ToUpper())
                {
                    driverName = printer;
                    found = true;
                }
            }
            if (!found)
            {
                throw new ApplicationException("The specified printer: " + name + " was not found on this computer.");
            }
            PrinterSettings ps = new PrinterSettings();
            ps.PrinterName = driverName;
            // A printer that PrinterSettings does not report as valid raises an exception instead
            // of returning settings.
            if (!ps.IsValid)
            {
                throw new ApplicationException("The specified printer: " + name + " is not valid on this computer.");
            }

            return ps;
        }

        private void log(string msg, bool isPublic)
        {
            // Every message goes to the Revit journal when an application is set; only public ones
            // also reach the task log.
            if (_app != null)
            {
                _app.WriteJournalComment(msg, true);
            }
            if ((_currentTask != null) & isPublic)
            {
                _currentTask.AddToLog(msg, true);
            }
        }

        private void log(string msg, Exception ex)
        {
            // Does nothing until Initialize has set the application. The headline and the
            // exception summary are public, while the inner exception and the stack trace go only
            // to the journal.
            if (_app != null)
            {
                log(msg, true);
                log("Exception Info: " + ex.GetType().Name + ": " + ex.Message, true);
                if (ex.InnerException != null)
                {
                    log("  ==> Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, false);
                }

                log("StackTrace: " + ex.StackTrace, false);
            }
        }

        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {
            // Documents are opened with the default options for every task.
            return OpeningOptions.DefaultOpeningOptions();
        }


        /// <summary>
        /// Static, so it is shared by every instance and holds the host name from the most recent
        /// GetPlugInOptions call; it stays null until that call.
        /// </summary>
        private static string _hostName;

    }

}
