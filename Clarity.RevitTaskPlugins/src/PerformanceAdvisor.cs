/*
 * Runs Revit's performance adviser rules on an opened model and rolls back the transaction it
 * opens, so the model is left unchanged. It writes an HTML report of the findings into a reports
 * sub-folder, zips that report as the task's output, and turns issue counts into metrics.
 * Initialize must be called first to supply the document and artifact folder. Execute then records
 * the task and picks the report name. It calls runPerformanceAdvisor, which selects rules from
 * task parameters, runs them, and then calls writeReport followed by sendInMetrics. A static map
 * of built-in performance failure ids to labels is built once, shared by all instances, and used
 * to name the counts.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Clarity.SysUtils;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.FileAccessor;
using Clarity.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Task = Telsavia.PluginAPI.Task;
using TaskParameter = Telsavia.PluginAPI.TaskParameter;

namespace Telsavia.RevitTaskPlugins
{
    /**
     * Plugin to run the Performance Adviser tool, log issues, and generate a report.
     */
    public class PerformanceAdvisor : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Set only by Initialize; Execute refuses to run while it is null, and log writes journal
        /// comments only when it is set.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// The artifact folder plus "reports"; the HTML report, the zip and metrics.json all land
        /// here.
        /// </summary>
        private string _targetFolder;
        /// <summary>
        /// File name taken from the task's original path; it is the default base for the report
        /// name and appears in the report header and activity message.
        /// </summary>
        private string _originalTitle;
        /// <summary>
        /// Full path of the HTML report: writeReport writes it, Execute zips it, and Execute's
        /// finally block deletes it.
        /// </summary>
        private string _outputHtmlFile;
        /// <summary>
        /// The current task; log dereferences it, so it must be assigned before anything is logged.
        /// </summary>
        private Task _t;
        /// <summary>
        /// Path of metrics.json, assigned only on the cloud or hybrid metrics path; Execute adds it
        /// to the task's output files when it is non-empty.
        /// </summary>
        private string _jsonResults;
        
        /// <summary>
        /// Static and lazily filled by setupFailureNames; maps each built-in performance
        /// FailureDefinitionId to its property name, which becomes a metric label.
        /// </summary>
        private static Dictionary<FailureDefinitionId, string> _fails;

        public void GetPlugInOptions(Telsavia.PluginAPI.PlugIn plugIn)
        {
            // Registers the one task type this processor handles, along with its configuration XML
            // and descriptive metadata; the type name matches the check in CanProcess.
            plugIn.Set(new[] { "PerformanceAdvisor" },
               TaskProcessorOptions.ReadTaskConfigXML("PerformanceAdvisor-Config.xml", "Telsavia.RevitTaskPlugins"),
               "FILE",
               "Seventeen criteria defined by Autodesk for why your Revit model is slow.",
                "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FData_-_Metrics_Tasks%2FPerformance_Advisor.htm",
               true, "", null, "CLOUD, REVIT, HYBRID", "ModelHealthMetrics", "Performance Advisor", false, "RVT"
           );
        }

        public bool CanProcess(string taskType)
        {
            // The comparison upper-cases the input, so any casing of the type name matches.
            if (taskType.ToUpper() == "PERFORMANCEADVISOR")
            {
                return true;
            }
            return false;
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return this.CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            // Initialize has to run before Execute, because every later step reads the document.
            if (this._doc == null)
            {
                throw new Exception("The plugin has not been initialized with a document!");
            }

            Transaction trans = null;
            
            bool success = false;
            try
            {
                this._t = t;

                // The transaction is never committed; the finally block rolls it back, so anything
                // the rules or the report steps change in the document is discarded.
                trans = new Transaction(_doc, "Performance Advisor");
                trans.Start();

                this._originalTitle = System.IO.Path.GetFileName(t.OriginalPath);

                // Retrieve what name we should use for the outputted report.
                string outputFilename = this.getTaskParameterValue(t, "Report Filename");
                // An explicit "Report Filename" parameter wins; otherwise the name comes from the
                // model file, e.g. "Tower.rvt" or "Tower.RVT" becomes "Tower.html", while
                // "Tower.ifc" becomes "Tower.ifc.html".
                if (outputFilename == null)
                {
                    // If not specified, add HTML to the end of the original model name.
                    outputFilename = this._originalTitle;
                    if (outputFilename.ToUpper().EndsWith(".RVT"))
                    {
                        outputFilename = Path.ChangeExtension(outputFilename, ".html");
                    }
                    else
                    {
                        outputFilename += ".html";
                    }
                }
                // Both supplied and derived names pass through ParseFileName, and its result is
                // the name used for both the HTML file and the zip.
                outputFilename = RevitUtils.ParseFileName(outputFilename, this._doc, this._originalTitle, true, t);

                log("Running Performance Advisor. Saving Report to Folder: " + this._targetFolder + " Name: " + outputFilename,
                    true);

                // To simplify folder management, we store the report in a sub-folder:
                Directory.CreateDirectory(this._targetFolder);
                this._outputHtmlFile = Path.Combine(this._targetFolder, outputFilename);

                // runPerformanceAdvisor returns true whenever it does not throw; anything it
                // throws is handled by the catch blocks below and leaves success false.
                success = runPerformanceAdvisor(t);

                // Now we want to zip this report up...
                if (success && File.Exists(this._outputHtmlFile))
                {
                    
                    // The zip takes the report's base name, e.g. "Tower.html" gives "Tower.zip".
                    string zipFilename = Path.GetFileNameWithoutExtension(outputFilename) + ".zip";

                    var options = ZipOptions.GetZipOptionsWithFileName(t, zipFilename, _targetFolder);
                    string outputZip = TaskOutputZip.CreateZip(options,
                            new[] { _outputHtmlFile }
                        );
                    this.log("Saving performance advisor to zip: " + outputZip, true);

                    // The output file list is replaced, not appended to, so the zip is its first
                    // entry.
                    t.OutputFiles = new List<string>
                    {
                        outputZip
                    };

                    // Set only when metrics were stashed as JSON for a cloud or hybrid run; on the
                    // direct-send path the metrics have already gone to the service.
                    if (String.IsNullOrEmpty(this._jsonResults) == false)
                    {
                        this.log("Adding metrics data for processing on-prem: " + this._jsonResults,true);
                        t.OutputFiles.Add(_jsonResults);
                    }

                }

            }
            catch (Autodesk.Revit.Exceptions.ApplicationException rae)
            {
                // Revit API exceptions are classed as target errors, and only the exception type
                // and stack trace go to the private log.
                t.ErrorType = Task.TargetErrorType.ERROR_TARGET;        //Sets Target ERROR
                t.ErrorMessage = rae.Message;
                this.log($"{rae.GetType().Name}: {rae.StackTrace}", false);
            }
            catch (Exception e)
            {
                // Any other exception is classed as a task error; when there is an inner
                // exception, its message is appended after a slash, e.g. "Outer failed/Inner
                // cause".
                t.ErrorMessage = e.Message;
                t.ErrorType = Task.TargetErrorType.ERROR_TASK;        //Assumes ERROR Unknown
                if (e.InnerException != null)
                {
                    t.ErrorMessage += "/" + e.InnerException.Message;
                }
                this.log($"Unexpected Exception: {e.GetType().Name} : {e.Message}", true);
                this.log(e.StackTrace, false);

            }
            finally
            {
                // Cleanup the output HTML file, which should also be zipped.
                this._outputHtmlFile.DeleteIfExists();

                // The rollback runs only if the transaction actually started, so an exception
                // thrown before Start does not cause a second failure here.
                if (trans != null && trans.HasStarted())
                {
                    trans.RollBack();
                }
            }


            // An activity is created only on success, but its message and URL placeholders are set
            // on every run that reaches this point.
            t.CreateActivity = success;
            t.ActivityMessage = "Updated the Performance Advisor Report: " + this._originalTitle;
            t.ActivityURL = "{Base}/RevitFile/Index/{Project}/{ModelPath}";
            return success;
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            // Artifacts are kept in a "reports" sub-folder, which Execute creates before writing
            // into it.
            this._doc = doc;

            // PerformanceAdvisor will store everything in the reports sub-folder.
            this._targetFolder = Path.Combine(artifactFolder, "reports");
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        private bool runPerformanceAdvisor(Task t)
        {

            // Gets the application's adviser and the ids of every rule it knows; task parameters
            // are matched against each rule's display name.
            PerformanceAdviser pa = PerformanceAdviser.GetPerformanceAdviser();
            IList<PerformanceAdviserRuleId> ruleIds = pa.GetAllRuleIds();

            List<PerformanceAdviserRuleId> toRun = new List<PerformanceAdviserRuleId>();

            // Stays true unless some parameter named after a rule holds a value other than YES. If
            // it stays true, every rule runs and toRun is ignored. Example: all matching
            // parameters set to YES, or no matching parameters at all, runs all rules; a single NO
            // runs only the rules marked YES.
            bool noSpecifiedChecks = true;
            List<string> runChecks = new List<string>();

            foreach (PerformanceAdviserRuleId rule in ruleIds)
            {
                string name = pa.GetRuleName(rule);

                bool paramFound = false;
                // Parameter names are compared exactly and case-sensitively against the rule name,
                // while the value check ignores case.
                foreach (TaskParameter tp in t.TaskParameters)
                {
                    if (tp.Name == name)
                    {
                        paramFound = true;
                        if (tp.Value.ToUpper() == "YES")
                        {
                            runChecks.Add(name);
                            toRun.Add(rule);
                        }
                        else
                        {
                            noSpecifiedChecks = false;
                        }
                    }

                }
                // A rule with no matching parameter is only noted in the log; it still runs when
                // every rule runs.
                if (!paramFound)
                {
                    log("NOTE: Did not find a config parameter for rule: " + name);
                }
            }

            log("Executing " + toRun.Count + " rule(s)...");
            log("Rules: " + String.Join(",", runChecks));

            IList<FailureMessage> advice = null;
            if (noSpecifiedChecks)
            {
                advice = pa.ExecuteAllRules(_doc);
            }
            else
            {
                advice = pa.ExecuteRules(_doc, toRun);
            }
            // The report is written before metrics are sent; sendInMetrics catches its own
            // exceptions, so a metrics failure never changes this method's result.
            writeReport(advice);

            sendInMetrics(t, pa, toRun, advice);

            return true; //always.
        }
        private void sendInMetrics(Task t, PerformanceAdviser pa, IList<PerformanceAdviserRuleId> ids, IList<FailureMessage> failures)
        {
            try
            {
                this.log("Summarizing Metrics...");
                // The file size is used only in the direct-send path, as an argument to
                // SendModelMetrics.
                long size = -1;
                // get the _doc file size, in white boxed function we hope handles multiple install paths of Revit.   
                size = RevitFileUtils.getFileSize(_doc, _t);

                // The label map must exist before counting, because every step below reads it.
                setupFailureNames();

                //setting up counts for all of our values... we'll want this in the CSV
                Dictionary<string, int> counts = new Dictionary<string, int>();
                // Every known performance failure label starts at zero, so the metrics report zero
                // counts as well; the overall total is stored under "Performance Advisor Issues".
                foreach (KeyValuePair<FailureDefinitionId, string> kvp in _fails)
                {
                    counts[kvp.Value] = 0;
                }
                counts.Add("Performance Advisor Issues", failures.Count);

                foreach (FailureMessage f in failures)
                {
                    // Matching runs in three stages: a direct key lookup, then a scan comparing
                    // Guids, and finally a label derived from the message text.
                    FailureDefinitionId id = f.GetFailureDefinitionId();

                    if (_fails.ContainsKey(id))
                    {
                        counts[_fails[id]] = counts[_fails[id]] + 1;
                    }
                    else
                    {
                        //It is possible that the version of Revit has results that can't be
                        //correlated to the failure definition ID. The GUID is what is unique
                        //to that value. Value "CLR_PERFORMANCE" vs "CPL_PEROFRMANCE"
                        bool found = false;
                        foreach (KeyValuePair<FailureDefinitionId, string> kvp in _fails)
                        {
                            if (id.Guid == kvp.Key.Guid)
                            {
                                found = true;
                                counts[kvp.Value] = counts[kvp.Value] + 1;
                                break;
                            }
                        }

                        if (!found)
                        {
                            //Get the shortened label for the message and track the others as counts in Others.
                            string newKey = "PA:" + f.GetDescriptionText();

                            //Try using Period... it splits PA messages into pieces.
                            int pos = newKey.IndexOfAny(new char[] { '.', ',' });
                            // Because of the "PA:" prefix, a found separator can never be at index
                            // 0, so a positive position means a separator was found.
                            if (pos > 0)
                                newKey = newKey.Substring(0, pos);
                            //If there wasn't a period use the - since that seems to be a shortened message separate from details.
                            pos = newKey.IndexOf(" - ");
                            if (pos > 0)
                                newKey = newKey.Substring(0, pos);
                            // The 50-character cut happens before the family check, so that check
                            // only sees the shortened label.
                            if (newKey.Length > 50)
                                newKey = newKey.Substring(0, 50);

                            //some families are memory intensive, don't ignore!
                            if (newKey.ToUpper().Contains("FAMILY OCCUPIES") && newKey.ToUpper().Contains("KILOBYTES"))
                            {
                                newKey = "PA: Family is memory-intensive.";
                            }

                            // Derived labels are created on first sight and then incremented, so
                            // repeated messages share one counter.
                            if (counts.ContainsKey(newKey) == false)
                            {
                                counts[newKey] = 0;
                            }
                            counts[newKey] = counts[newKey] + 1;
                        }
                    }
                }
              
                //For CSV file, we want to overwrite if a file with this name exists (useful for if re-running same model).
                string urlOrPath = t.AbsoluteTarget;
                // The model id defaults to the task's absolute target. Revit server targets use
                // the "Clarity.ModelExternalId" parameter, matched without regard to case.
                // Document-service targets use the same parameter with a prefix. The two checks
                // are independent, so if both apply, the later one wins.
                if (t.TargetType == "REVITSERVER")
                {
                    // use the Configured ModelId Ident if Task Param available
                    TaskParameter clarityModelExternalId = t.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                    if (clarityModelExternalId != null)
                    {
                        urlOrPath = clarityModelExternalId.Value;
                    }
                }
                // If TargetType is BIM360DOCS && we have a Clarity.ModelExternalId TaskParam, prepend "BIM360://" before sending in
                if (t.IsBIM360DocTarget())
                {
                    // use the Configured ModelId Ident if Task Param available
                    TaskParameter clarityModelExternalId = t.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                    if (clarityModelExternalId != null)
                    {
                        urlOrPath = "BIM360://" + clarityModelExternalId.Value;
                    }
                }
                //We need a Dictionary<string,float> we have a Dictionary<string, int>
                Dictionary<string, float> basicCounts = new Dictionary<string, float>();
                // The service call takes float values, so the integer counts are copied one by
                // one.
                foreach (KeyValuePair<string, int> kvp in counts)
                    basicCounts.Add(kvp.Key, kvp.Value);

                // Cloud or hybrid runs store metrics in a JSON file that travels with the task's
                // outputs; all other runs send them straight to the task manager.
                if (t.Environment == Task.EnvironmentType.CLOUD || t.HostServerLocation==Task.HostServerType.HYBRID)
                {
                    //Stash metrics in JSON and add back to Task.OutputFiles - will be sent in On-Prem.
                    log("Storing metrics for sending in when we get back...");

                    RevitMetricData perfAdvMetrics = new RevitMetricData
                    {
                        ModelId = urlOrPath
                    };

                    foreach (KeyValuePair<string, int> kvp in counts)
                        perfAdvMetrics.Metrics[kvp.Key] = kvp.Value;

                    // The version is the application's version number and build joined by a dot;
                    // the direct-send call builds the same string.
                    perfAdvMetrics.Version = _doc.Application.VersionNumber + "." + _doc.Application.VersionBuild;
                    // FileSize is filled only when the document's path exists on disk; otherwise
                    // it keeps its default.
                    if (File.Exists(_doc.PathName))
                    {
                        FileInfo fi = new FileInfo(_doc.PathName);
                        perfAdvMetrics.FileSize = fi.Length;
                    }
                    // The file name is fixed, and WriteAllText overwrites it, so a rerun in the
                    // same folder replaces the previous metrics.
                    string jsonMetricsFile = Path.Combine(_targetFolder, "metrics.json");

                    File.WriteAllText(jsonMetricsFile, JsonConvert.SerializeObject(perfAdvMetrics));

                    _jsonResults = jsonMetricsFile;
                }
                else
                {
                    log("Sending in " + basicCounts.Count + " Metrics...");

                    // Create a instance of the Distribute Task Service Manager
                    ITaskManager manager = DistributedTasksFactory.GetTaskManager(t.Server, "ClarityRevitTaskServer", (string msg) => { this.log(msg, false); });
                    // Without model-info support, this throws; the outer catch only logs the
                    // error, so the metrics are dropped but the task still succeeds.
                    if (!(manager is ILocalModelInfoTaskManager))
                    {
                        throw new ClarityException("Unable to cast task manager to ILocalMetricsTaskManager type!", ClarityErrorCode.LOGGING_UNAVAILABLE);
                    }
                    if (manager.TaskConfig != null)
                    {
                        log("Making sure that ModelId is in " + manager.TaskConfig.SendBIM360ModelIdentMethod + " format", false);
                        // In "CLD" mode, the task may rewrite the model id; if that lookup throws,
                        // the error is logged and the earlier id is kept.
                        if (manager.TaskConfig.SendBIM360ModelIdentMethod == "CLD")
                        {
                            try
                            {
                                var newId = t.GetModelIdentFromTask(urlOrPath);
                                if (newId != urlOrPath)
                                {
                                    log("Changed Model Id to: " + newId + " from " + urlOrPath, false);
                                    urlOrPath = newId;
                                }
                            }
                            catch (Exception ex)
                            {
                                log("Encountered an exception figuring out the new ModelIdentifier? " + ex.GetType().Name + ": " + ex.Message, true);
                            }
                        }

                    }

                    // Send Report Results to Model Info Service
                    (manager as ILocalModelInfoTaskManager).SendModelMetrics(urlOrPath, "TaskServer",
                        _doc.Application.VersionNumber + "." + _doc.Application.VersionBuild, basicCounts,
                        DateTime.UtcNow, size, t.ClarityProjectId);

                    this.log("Successfully sent in metrics...", true);
      
                }
                
            }
            catch (Exception e)
            {
                // Every metrics failure ends here and is only logged, so runPerformanceAdvisor
                // still reports success.
                this.log("Exception sending in metrics: " + e.GetType().Name + ": " + e.Message, true);
                this.log(e.StackTrace, false);
            }
        }

        /**
         * For now, we are going to write out something on our own...
         */
        private void writeReport(IList<FailureMessage> failures)
        {
            // Builds the whole page in memory: a header with model name, local time and total
            // issue count, then a summary table and a details table, each with one row per failure
            // definition.
            var sb = new StringBuilder();
            sb.AppendLine("<HTML><HEAD><meta charset=\"UTF-8\"></HEAD><BODY>");
            sb.AppendLine("<H2>Revit Performance Advisor Report [Executed By VelbeDor Clarity]</H2>");

            sb.AppendLine("<H4>Model Info</H4>");

            sb.AppendLine("Model Name: " + WebUtility.HtmlEncode(this._originalTitle) + "<br/>");
            sb.AppendLine("Date/Time: " + System.DateTime.Now + "<br/>");
            sb.AppendLine("# of issues: " + failures.Count + "<br/>");

            // Failures are grouped by definition Guid, so every message from the same definition
            // falls into one row of each table.
            var list = new Dictionary<Guid, List<FailureMessage>>();

            foreach (FailureMessage failure in failures)
            {
                var id = failure.GetFailureDefinitionId().Guid;

                if (!list.ContainsKey(id))
                {
                    list.Add(id, new List<FailureMessage>());
                }

                list[id].Add(failure);
            }

            sb.AppendLine("<p></p>");
            sb.AppendLine(
                "<table border='1'><tr><th>Check</th><th>Severity</th><th># of Issues</th></tr>");

            foreach (var kvp in list)
            {
                // The first message in a group supplies the name and severity; the link target is
                // the Guid, which matches the anchor name written in the details table.
                var failure = kvp.Value.First();
                
                sb.AppendLine("<tr><td><a href='#" + kvp.Key + "'>"
                    + WebUtility.HtmlEncode(getRuleName(failure)) + "</a></td><td>"
                    + failure.GetSeverity() + "</td><td>"
                    + kvp.Value.Count + "</td></tr>");
            }

            sb.AppendLine("</table>");


            sb.AppendLine("<p>Details:</p>");
            sb.AppendLine("<table border='1'><tr><th>Check</th><th>Failing Element(s)</th></tr>");

            foreach (var kvp in list)
            {
                var failure = kvp.Value.First();
                // The details row shows the first message's full description, HTML-encoded, along
                // with the failing elements of every message in the group.
                sb.AppendLine("<tr><td><a name='" + failure.GetFailureDefinitionId().Guid + "'>"
                    + WebUtility.HtmlEncode(failure.GetDescriptionText()) + "</a></td><td>"
                    + getFailingElements(_doc, kvp.Value) + "</td></tr>");

                var id = failure.GetFailureDefinitionId().Guid;

                if (!list.ContainsKey(id))
                {
                    list.Add(id, new List<FailureMessage>());
                }

                list[id].Add(failure);
            }

            sb.AppendLine("</BODY></HTML>");

            File.WriteAllText(this._outputHtmlFile, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Cuts at the first '.', then at the first '-', and trims. Example: "Too many elements -
        /// 1200 found." becomes "Too many elements - 1200 found", then "Too many elements". Unlike
        /// the metric labels, any hyphen counts here, with or without spaces.
        /// </summary>
        private string getRuleName(FailureMessage fm) {
            String ruleName = fm.GetDescriptionText();
            int pos = 0;
            pos = ruleName.IndexOf(".");
            if (pos > 0)
                ruleName = ruleName.Substring(0, pos);
            pos = ruleName.IndexOf("-");
            if (pos > 0)
                ruleName = ruleName.Substring(0, pos);
            return ruleName.Trim();
        }
        /// <summary>
        /// Returns a non-breaking space when the message offers no resolution; otherwise returns
        /// the default resolution caption.
        /// </summary>
        private string getResolution(FailureMessage fm)
        {
            if (!fm.HasResolutions())
            {
                return "&nbsp;";
            }
            return fm.GetDefaultResolutionCaption();
        }

        /// <summary>
        /// If every message has exactly one failing element, the group gets a single count (the
        /// number of messages) and one shared list. Example: three such messages give "# of
        /// element(s) failing: 3" over one list of three items. Otherwise each message writes its
        /// own count and list.
        /// </summary>
        private string getFailingElements(Document doc, List<FailureMessage> fms)
        {
            var sb = new StringBuilder();

            bool elementsOnly = false;

            if (fms.TrueForAll((f) => f.GetFailingElements().Count == 1))
            {
                sb.AppendLine("# of element(s) failing: " + fms.Count + "<br/>");
                sb.AppendLine("<ul>");
                elementsOnly = true;
            }

            foreach (FailureMessage fm in fms)
            {
                sb.AppendLine(getFailingElements(doc, fm, !elementsOnly));
            }

            if (elementsOnly)
            {
                sb.AppendLine("</ul>");
            }

            return sb.ToString();
        }
        /// <summary>
        /// A message with no failing elements renders as a non-breaking space. When includeSummary
        /// is true, the items are wrapped in their own count and list.
        /// </summary>
        private string getFailingElements(Document doc, FailureMessage fm, bool includeSummary)
        {
            var ids = fm.GetFailingElements();
            if (ids == null || ids.Count == 0)
            {
                return "&nbsp;";
            }

            var sb = new StringBuilder();

            if (includeSummary)
            {
                sb.AppendLine("# of element(s) failing: " + ids.Count + "<br/>");
                sb.AppendLine("<ul>");
            }

            foreach (ElementId id in ids)
            {
                var e = doc.GetElement(id);

                if (e == null)
                {
                    // Ids that no longer resolve to an element are still listed, so the count
                    // stays accurate.
                    sb.Append("<li>Unknown Element Id: " + id + "</li>");
                }
                else
                {
                    string cat = "";
                    // Families report the category of the family itself; other elements use their
                    // own category, or an empty string if they have none.
                    if (e is Family)
                    {
                        cat = (e as Family).FamilyCategory.Name;
                    }
                    else if (e.Category != null)
                    {
                        cat = e.Category.Name;
                    }

                    // Each item reads "Category: Name(id)", e.g. "Walls: Basic Wall(12345)", with
                    // the category and name HTML-encoded.
                    sb.AppendLine("<li>" + WebUtility.HtmlEncode(cat) + ": " + WebUtility.HtmlEncode(e.Name) + "(" + id + ")</li>");
                }
            }

            if (includeSummary)
            {
                sb.AppendLine("</ul>");
            }

            return sb.ToString();
        }
       
      
        /// <summary>
        /// Every message goes to the task log with its public flag. When a document is loaded, the
        /// message also goes to the Revit journal with a fixed prefix.
        /// </summary>
        private void log(string msg, bool isPublic = true)
        {
            if (this._doc != null)
            {
                this._doc.Application.WriteJournalComment("CLARITY:PerfAdvise:" + msg, false);
            }
            this._t.AddToLog(msg, isPublic);
        }


        private string getTaskParameterValue(Task t, string paramName)
        {
            // Takes the first parameter whose name matches exactly, case-sensitively, and returns
            // null when there is none.
            TaskParameter found = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            return found?.Value;
        }

        private void setupFailureNames()
        {
            // The map is built once and kept for later calls, because it lives in a static field.
            if (PerformanceAdvisor._fails !=null) return;
            
            PerformanceAdvisor._fails = new Dictionary<FailureDefinitionId, string>();
            // Reflection reads the public static properties of the built-in performance failures.
            // Only properties of type FailureDefinitionId are kept, keyed by their value and
            // labelled with the property name.
            var list = typeof(BuiltInFailures.PerformanceFailures).GetProperties(BindingFlags.Public | BindingFlags.Static);
            foreach (PropertyInfo pi in list)
            {
                if (pi.PropertyType == typeof(FailureDefinitionId))
                {
                    PerformanceAdvisor._fails.Add(pi.GetValue(null) as FailureDefinitionId, pi.Name);
                }
            }
        }

    }
}
