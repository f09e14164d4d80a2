/*
 * Runs the Autodesk model checker against an open Revit document as a distributed task, then
 * optionally sends a failed-check count as a model metric, stores the run in the model, and
 * exports HTML and Excel reports. CanProcessTask decides whether a usable checker assembly is
 * loaded in this process, and GetOpenOptions picks read-only or writable opening depending on
 * whether results are stored in the model. Initialize supplies the document and artifact folder,
 * and Execute then reads task parameters into instance fields that the checkset lookup, exports
 * and logging all rely on. Metric and in-model storage failures are only logged, while export
 * failures rethrow and fail the task.
 */
using ADSK.AIT.Common.API.Services;
using ADSK.AIT.Common.API.Services.Implementation;
using ADSK.AIT.ModelChecker.API.DataModel;
using ADSK.AIT.ModelChecker.API.Services;

using ADSK.AIT.ModelChecker.API.Services.Implementation;

using ADSK.AIT.ModelChecker.Revit.API.Services.Implementation;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Telsavia.RevitTaskPlugins;

using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace Telsavia.RevitTaskPlugins
{
    public class ModelChecker : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set by Initialize. Every log call dereferences it, so logging before Initialize throws a
        /// NullReferenceException.
        /// </summary>
        Document _doc = null;
        /// <summary>
        /// Assigned at the start of Execute. Public log entries reach the task log only once this
        /// is set, and metrics, model id and output-file tracking all read from it.
        /// </summary>
        Telsavia.PluginAPI.Task _currentTask = null;

        /// <summary>
        /// The "ModelChecker" subfolder of the host artifact folder. Bracket tokens in paths
        /// resolve against it, and a relative Excel path is rooted in it.
        /// </summary>
        string _artifactPath = "";
        string _originalArtifacts = "";

        /// <summary>
        /// This field and the ones below are filled by getConfiguration from task parameters, and
        /// that method holds their defaults.
        /// </summary>
        string _checksetFile = "";
        bool _checkAllLinks = false;
        bool _sendMetrics = false;
        bool _storeInModel = false;

        bool _outputHTML = false;
        string _htmlFilename = "";
        bool _htmlElements = false;
        string _htmlPath = "";


        bool _outputExcel = false;
        bool _outputExcelElements = false;
        string _excelPath = "";

        /// <summary>
        /// Static, so it is shared by all instances in the process. It is never reset here, so the
        /// "not installed" message is logged only the first time a task is refused.
        /// </summary>
        static bool _AlreadyFoundOutWeCantRun = false;

        /// <summary>
        /// The comparison ignores case through ToUpper, so "ModelChecker" and "modelchecker" both
        /// match.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "MODELCHECKER";
        }

        /// <summary>
        /// Probes the loaded assemblies in a fixed order: current AIT, then the older BIT build,
        /// then RMC. The first one present decides the result.
        /// </summary>
        public bool CanProcessTask(Telsavia.PluginAPI.Task t, PluginExtraData pluginExtraData)
        {
            //We will see if we can run MC remotely
            bool haveAIT = ReflectionUtils.IsDomainLoadedAssembly("AIT.ModelChecker.App");
            bool haveOldAIT = ReflectionUtils.IsDomainLoadedAssembly("BIT.ModelChecker.App");
            bool haveRMC = ReflectionUtils.IsDomainLoadedAssembly("RMCApp");
            if (haveAIT)
            {

                //We need to know if we support remote running of the latest AIT ModelChecker
                Version mcVersion = new Version("10.0.3.13482");
                Version mcInstalledVersion;
                if (!ReflectionUtils.IsAssemblyFileVersionAtLeast("AIT.ModelChecker.App", mcVersion, out mcInstalledVersion))
                {
                    t.AddToLog("Cannot attempt to run ModelChecker on " + Environment.MachineName + ", changes to ModelChecker require a newer version: 10.0.3.13482 or higher.", true);
                    return false;
                }
                else
                {
                    return this.CanProcess(t.TypeName);
                }
            }
            else if (haveOldAIT)
            {
                return this.CanProcess(t.TypeName);
            }
            else if (haveRMC)
            {
                // RMC is accepted anyway, with only a warning written to the task log.
                t.AddToLog("Will attempt to run ModelChecker on " + Environment.MachineName + ", but changes to ModelChecker likely require a newer version: 7.2.7691 or higher", true);
                return this.CanProcess(t.TypeName);
            }
            else
            {
                if (!_AlreadyFoundOutWeCantRun)
                {
                    t.AddToLog("Trying to run ModelChecker on " + Environment.MachineName + " but ModelChecker not installed (at least for this Revit version)?", true);
                }
                _AlreadyFoundOutWeCantRun = true;
                return false;
            }
        }


        /// <summary>
        /// Reads the same "Store Results in Model" parameter that getConfiguration reads later.
        /// Only storing results needs a writable, non-detached model, so every other case uses the
        /// default options.
        /// </summary>
        public OpeningOptions GetOpenOptions(Telsavia.PluginAPI.Task t)
        {

            //if were not saving to the model, open in read only mode
            if (t.GetParameterBool("Store Results in Model", false) == false)
            {
                return OpeningOptions.DefaultOpeningOptions();

            }

            //be default, we need to save to the model, so dont open in detach, and changes the model
            var TaskOptions = new OpeningOptions
            {
                ChangesTheModel = true,
                DetachModel = false
            };
            return TaskOptions;

        }

        public bool Execute(Telsavia.PluginAPI.Task t)
        {
            try
            {
                // This line runs before _currentTask is assigned for this task, so the version can
                // appear in the task log only if a task was already set.
                Version aitVersion = typeof(ADSK.AIT.ModelChecker.Revit.API.Services.Implementation.DocCheckRunner).Assembly.GetName().Version;
                log("Autodesk ModelChecker v" + aitVersion?.ToString(), true);

                _currentTask = t;
                // This must run before figureOutCheckSet because it fills _checksetFile. It also
                // relies on _artifactPath, which Initialize sets.
                this.getConfiguration(t);

                CheckSet checkset = figureOutCheckSet();

                log("Checkset info: " + checkset.Author + ": " + checkset.Description);


                // VersionNumber is parsed as an integer, for example "2023" gives 2023. A
                // non-numeric value throws FormatException, which the general catch below reports.
                var revitIniService = new RevitIniService(new IniService(), Int32.Parse(_doc.Application.VersionNumber));


                var runner = new DocCheckRunner(_doc, revitIniService);
                // Forwards checker progress to the public log through runner_ProgressChanged.
                runner.ProgressChanged += new ProgressChangedDelegate(runner_ProgressChanged);
                log("Starting Model Checker...", true);
                ReportRun report = runner.Run(_checkAllLinks, checkset);
                log("Model Checker Completed.", true);

                // sendMetrics catches its own errors, so a metric failure never fails the task.
                if (_sendMetrics == true)
                {
                    sendMetrics(report);
                }

                //we will store all the resutls in the model if thats what the task config says

                if (_storeInModel)
                {
                    // Storage errors are only logged, so the HTML and Excel exports still run.
                    try
                    {
                        log("Storing results in the model", true);
                        var repo = new ReportRunRepository(_doc);
                        repo.SaveRun(report);
                    }
                    catch (Exception ex)
                    {
                        log("An error occurred trying to store the results in the model: " + ex.GetType().Name + ": " + ex.Message, true);
                    }
                }


                // saveHTML and saveExcel both rethrow. Because HTML runs first, an HTML failure
                // skips the Excel export and ends in a catch block that returns false.
                if (_outputHTML == true)
                {
                    log("Saving HTML file(s)", true);
                    saveHTML(report);
                }

                if (_outputExcel == true)
                {
                    log("Saving Excel file...", true);
                    saveExcel(report);
                }

                log("Completed.", true);
                return true;
            }
            catch (System.Reflection.TargetInvocationException tex)
            {
                t.ErrorNumber = 501;
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Unknown;
                if (tex.InnerException != null)
                    t.ErrorMessage = "Unexpected ModelChecker Error: " + tex.InnerException.GetType().Name + ": " + tex.InnerException.Message;
                else
                    t.ErrorMessage = "Unexpected ModelChecker Error: " + tex.GetType().Name + ": " + tex.Message;

                log("Stacktrace: " + tex.StackTrace);
                return false;


            }
            catch (ApplicationException ax)
            {
                t.ErrorNumber = 1;
                t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Unknown;
                t.ErrorMessage = ax.Message;
                return false;
            }
            catch (Exception e)
            {
                t.ErrorNumber = 1;
                t.ErrorMessage = "Unexpected Error: " + e.GetType().Name + ": " + e.Message;
                // Revit API exceptions are classed as Unknown, and any other unexpected exception
                // is classed as an Environment problem.
                if (e is Autodesk.Revit.Exceptions.ApplicationException)
                    t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Unknown;
                else
                    t.ErrorType = Telsavia.PluginAPI.Task.TargetErrorType.Environment;

                log("StackTrace: " + e.StackTrace);
                return false;
            }


        }

        /// <summary>
        /// Registers the plugin with the host. If the embedded config cannot be read, the catch
        /// leaves configfile empty and registration still goes ahead.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)


        {
            string configfile = "";
            try

            {
                

                // The resource name must match the embedded resource exactly. A missing resource
                // gives a null stream, the StreamReader constructor then throws, and the empty
                // catch swallows it.
                using (var reader = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.ModelChecker-Config.xml")))
                {
                    configfile = reader.ReadToEnd();
                }



            }
            catch { }

            plugIn.Set(new string[] { "ModelChecker" }, configfile, "FILE", "Check the model against the defined CheckSet using the BIM Interoperability Tools Model Checker", "index.htm#t=Admin___Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FData_-_Metrics_Tasks%2FModel_Checker.htm", true, "",

                "<PlatformParameters><PlatformParameter type=\"Textbox\"  name=\"Worksets\" default=\"ALL\" hintTip=\"OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.\"  />\u00A0 </PlatformParameters>","",

                "Data", "Model Checker", false, "RVT");
        }

        /// <summary>
        /// Creates the "ModelChecker" artifact subfolder up front so later path resolution and
        /// exports have a place to write.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _originalArtifacts = artifactFolder;
            _artifactPath = System.IO.Path.Combine(artifactFolder, "ModelChecker");

            if (!System.IO.Directory.Exists(_artifactPath))
                System.IO.Directory.CreateDirectory(_artifactPath);
        }



        /// <summary>
        /// Resolves bracket tokens in the configured checkset path. When the raw value is
        /// "[DEFAULT]" or empty, the resolved value is replaced by the location stored in the
        /// model. For example, "C:\cs.xml" is loaded as given, while "[DEFAULT]" first goes through
        /// ParseFolder and then gets overwritten by the model's stored location.
        /// </summary>
        private CheckSet figureOutCheckSet()
        {
            string c = _checksetFile;
            if (c != null && c.Contains("["))
            {
                c = TaskUtilities.ParseFolder(c, _currentTask, _artifactPath);
            }

           
            // The test uses the raw _checksetFile rather than c, so "[DEFAULT]" is recognised even
            // though ParseFolder has already rewritten c.
            if (_checksetFile.ToUpper() == "[DEFAULT]" || string.IsNullOrEmpty(_checksetFile))

            {

                log("Reading checkset location from the model...", true);
                var repo = new FileLocationRepository(_doc);
                c = repo.GetCurrentFileLocation();
                // Thrown as ApplicationException so that Execute reports this message verbatim.
                if (string.IsNullOrEmpty(c))
                    throw new ApplicationException("There is no default checkset stored within this model.");

                log("Read Checkset location from the model: " + c, true);

            }
 
            log("Loading Checkset " + c, false);


            var csps = new CheckSetProviderService( new PreBuiltOptionsService());
            
            return csps.GetCheckSet(c);
        }

        /// <summary>
        /// Sends one metric: the fail count of the first file result, tagged with the Revit version
        /// and build, the UTC time and the file size. An empty result list makes First throw
        /// InvalidOperationException, which the catch below logs together with every other error.
        /// </summary>
        private void sendMetrics(ReportRun run)
        {
            try
            {
                log("Sending Metrics back to " + _currentTask.Server, true);

                var tm = DistributedTasksFactory.GetTaskManager(_currentTask.Server, TaskManagerConsts.TaskServerProcessingTypes.Local.ToString(), (msg) => log(msg));

                var metricType = "Model Checker Failed Checks";

                var fileResult = run.FileResults.First();

                var check = fileResult.GetAllChecks().First();
                var modelId = getModelId();
                var fileSize = RevitFileUtils.getFileSize(_doc, _currentTask);

                // Explicit type check, so a task manager without model-metric support produces a
                // ClarityException that the catch below logs.
                if (!(tm is ILocalModelInfoTaskManager))
                    throw new ClarityException("Unable to cast task manager to ILocalMetricsTaskManager type!", ClarityErrorCode.TASKPLUGIN_FAILURE);

                (tm as ILocalModelInfoTaskManager)?.SendModelMetric(modelId, "TaskServer",
                    _doc.Application.VersionNumber + "." + _doc.Application.VersionBuild,
                    metricType, fileResult.FailCount, DateTime.UtcNow, fileSize, _currentTask.ClarityProjectId);
            }
            catch (Exception e)
            {
                log("An error occurred trying to report the results as a metric. " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace);
            }
        }

        private string getModelId()
        {
            string modelId = _currentTask.AbsoluteTarget;

            if (_currentTask.TargetType == "REVITSERVER")
            {
                var param = _currentTask.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                if (param != null)
                    modelId = param.Value;
            }

            if (_currentTask.IsBIM360DocTarget())
            {
                var modelIdParam = _currentTask.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                if (modelIdParam != null)
                    modelId = "BIM360://" + modelIdParam.Value;
            }

            return modelId;
        }


        /// <summary>
        /// Each task parameter has a default, so a task with no parameters checks the model's
        /// stored checkset, skips links and produces no outputs.
        /// </summary>
        private void getConfiguration(Telsavia.PluginAPI.Task t)
        {
            _checksetFile = t.GetParameterValue("Checkset File", "[DEFAULT]");
            _checkAllLinks = t.GetParameterBool("Check All Links", false);

            _sendMetrics = t.GetParameterBool("Send Results as Model Metrics", false);
            _storeInModel = t.GetParameterBool("Store Results in Model", false);

            _outputHTML = t.GetParameterBool("Output to HTML File", false);
            // The file-name template is resolved per exported file during renaming, not here.
            _htmlFilename = t.GetParameterValue("HTML FileName", "[Document].html");
            _htmlPath = t.GetParameterValue("HTML Folder", "[ArtifactFolder]");
            _htmlElements = t.GetParameterBool("HTML: Export List Elements", false);

            _outputExcel = t.GetParameterBool("Output to Excel File", false);
            _outputExcelElements = t.GetParameterBool("Excel: Export List Elements", false);
            _excelPath = t.GetParameterValue("Excel Filename", "[Document]-ModelCheck-[Date].xlsx");

            if (_outputHTML == true)
            {
                log("Output HTML Path: " + _htmlPath);
                // Tokens such as "[ArtifactFolder]" resolve against _artifactPath, and the value
                // is logged before and after resolution.
                _htmlPath = TaskUtilities.ParseFolder(_htmlPath, t, _artifactPath);
                log("Output HTML Path: " + _htmlPath);
            }


            if (_outputExcel == true)
            {
                log("Output Excel Path: " + _excelPath);
                // The template is expanded using the document and the target's file name. A
                // relative result such as "report.xlsx" then becomes "<artifact
                // folder>\ModelChecker\report.xlsx".
                _excelPath
                    = RevitUtils.ParseFileName(_excelPath, _doc, System.IO.Path.GetFileName(t.AbsoluteTarget), false, t);
                //if the final file path is not rooted, root it
                if (System.IO.Path.IsPathRooted(_excelPath) == false)
                    _excelPath = System.IO.Path.Combine(_artifactPath, _excelPath);

                log("Output Excel Path: " + _excelPath);

            }
        }

        private void saveHTML(ReportRun run)
        {
            try
            {
                var dir = _htmlPath;
                if (System.IO.Directory.Exists(dir) == false)
                {
                    log("Trying to create HTML folder: " + _htmlPath);
                    System.IO.Directory.CreateDirectory(dir);
                }


                // The time is taken before the export so that RetrieveFilesSince can pick out the
                // files this export writes.
                DateTime now = DateTime.Now;
                // Output current results to HTML

                var exporter = new ReportExporterHtml();
                var exportOptions = new ExportOptions()
                {
                    ExportLocation = _htmlPath,
                    ExportLists = _htmlElements
                };
                exporter.Export(run, exportOptions);

                log("Exporting HTML to folder: " + _htmlPath);

                //look for output files
                var files = TaskUtilities.RetrieveFilesSince(_htmlPath, now);

                log($"Found {files.Count} output HTML files.", true);

                if (files.Count > 0)
                {
                    log("Attempting to rename HTML files...");

                    // The renamed paths, not the exporter's originals, are what get recorded as
                    // task output files.
                    files = RenameHTMLFiles(files);

                    foreach (string outputFile in files)
                        _currentTask.OutputFiles.Add(outputFile);

                }



            }
            catch (Exception e)
            {
                log("An error occurred while trying to save the HTML results: " + e.GetType().Name + ": " + e.Message, true);
                log("Stacktrace: " + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Builds the complete old-to-new name map before moving anything, so each file's links can
        /// be rewritten to every new name. Names that differ only in case are left in place, and
        /// the returned list holds the target paths whether or not a move happened.
        /// </summary>
        private List<string> RenameHTMLFiles(List<string> outFiles)
        {
            var names = new Dictionary<string, string>();
            foreach (string s in outFiles)
            {
                string newname = RevitUtils.ParseFileName(_htmlFilename, _doc, System.IO.Path.GetFileName(s), true, _currentTask);
                names.Add(s, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(s), newname));
            }

            foreach (string k in names.Keys)
            {
                var newpath = names[k];
                if (newpath.ToUpper() != k.ToUpper())
                    RenameHTMLFile(k, newpath, names);
            }
            return names.Values.ToList<string>();
        }

        /// <summary>
        /// Rewrites every old file name in the page's text to its new name, because the exported
        /// pages link to each other by file name. The text is saved before the move, and an
        /// existing target file is deleted first because File.Move will not overwrite. Source paths
        /// that no longer exist are skipped.
        /// </summary>
        private void RenameHTMLFile(string oldPath, string newPath, Dictionary<string, string> names)
        {
            if (System.IO.File.Exists(oldPath))
            {
                //first update all teh html files
                var contents = System.IO.File.ReadAllText(oldPath);
                foreach (string oname in names.Keys)
                {
                    var nname = names[oname];
                    // Plain substring replacement, so an old name is replaced wherever it appears
                    // in the text, not only inside links.
                    contents = contents.Replace(System.IO.Path.GetFileName(oname), System.IO.Path.GetFileName(nname));
                }
                System.IO.File.WriteAllText(oldPath, contents);

                //then rename it
                if (System.IO.File.Exists(newPath))
                    System.IO.File.Delete(newPath);
                System.IO.File.Move(oldPath, newPath);
            }
        }

        /// <summary>
        /// Creates the folder of the resolved Excel path if needed, exports, and records the file
        /// as a task output only if it exists afterwards.
        /// </summary>
        private void saveExcel(ReportRun run)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_excelPath);
                if (System.IO.Directory.Exists(dir) == false)
                {
                    log("Trying to create Excel File Folder: " + dir);
                    System.IO.Directory.CreateDirectory(dir);
                }


                
                // Output current results to Excel

                var exporter = new ReportExporterExcel();

                var exportOptions = new ExportOptions()
                {
                    ExportLocation = _excelPath,
                    ExportLists = _outputExcelElements
                };
                exporter.Export(run, exportOptions);

                if (System.IO.File.Exists(_excelPath))
                    _currentTask.OutputFiles.Add(_excelPath);



            }
            catch (Exception e)
            {
                log("An error occurred while trying to save the HTML results: " + e.GetType().Name + ": " + e.Message,true);
                log("Stacktrace: " + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// The percentage is formatted with two decimals, for example 45.5 becomes "45.50%".
        /// </summary>
        private void runner_ProgressChanged(ProgressData progress)
        {
            log($"{progress.FileDescription}: {progress.StepDescription}: {progress.StepPercent.ToString("F2")}%", true);
        }

        /// <summary>
        /// Every message goes to the Revit journal. A message also goes to the task log only when
        /// it is marked public and a current task is set.
        /// </summary>
        private void log(string msg, bool isPublic)
        {
            _doc.Application.WriteJournalComment(msg, false);
            if (isPublic && _currentTask != null)
                _currentTask.AddToLog(msg, true);

        }
        private void log(string msg)
        {
            log(msg, false);

        }


    }
}
