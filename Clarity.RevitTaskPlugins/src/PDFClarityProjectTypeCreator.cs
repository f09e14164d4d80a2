/*
 * Turns every Revit model of a project task into PDFs. execute picks the task's project files,
 * narrowed by optional filename wildcards, and opens each one. It finds the requested views or
 * sheets inside a transaction that is always rolled back, then prints them through printSingle or
 * printIndividuals, which add one PDFFileOutputResults entry per view to a shared list. After all
 * models, any Revit print failure aborts the task; otherwise checkAndWaitForFiles polls for the
 * files and postProcessFilesAll merges or collects them, zipping if configured. The fields _doc,
 * _printManager, _viewSetFinder and _originalTitle are reset for each model, while the static
 * print counter and the cached view table persist across models.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.FileAccessor;
using Clarity.PluginAPI;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using Telsavia.PluginAPI;
using Task = Telsavia.PluginAPI.Task;

namespace Telsavia.RevitTaskPlugins;

/// <summary>
/// A PDF creator for a Project-based task
/// </summary>
internal class PDFClarityProjectTypeCreator : PDFClarityCreatorBase
{
    #region Class Initialization
    /// <summary>
    /// A static variable to track the total number of PDFs to do for the job
    /// </summary>
    private static int _PrintCounter;
    /// <summary>
    /// A cache of the View Table being used to sort the set of views
    /// </summary>
    private DataTable? _viewTable;

    /// <summary>
    /// The Project File Accessors, a key-value pair of server ids to accessor(s)
    /// </summary>
    private readonly IDictionary<string, IProjectFileAccessor>? _projectFileAccessor;

    /// <summary>
    /// Passes the default driver name on to the base creator and keeps the accessor map used to
    /// open models; it must be non-null when the task targets PROJECTWISE.
    /// </summary>
    public PDFClarityProjectTypeCreator(PDFParam paramsIn, Task t, string defDriver,
        IDictionary<string, IProjectFileAccessor> projectFileAccessor) : base(paramsIn, t, defDriver)
    {
        _projectFileAccessor = projectFileAccessor;
    }

    /// <summary>
    /// Same as the other constructor, but calls the base constructor without a driver name.
    /// </summary>
    public PDFClarityProjectTypeCreator(PDFParam paramsIn, Task t,
        IDictionary<string, IProjectFileAccessor> projectFileAccessor) : base(paramsIn, t)
    {
        _projectFileAccessor = projectFileAccessor;
    }
    #endregion
    #region Class Execution
    /// <summary>
    /// Returns the overall success flag and records failures on the task (status, message, number,
    /// type) instead of rethrowing; only the missing-accessor check, which runs before the try
    /// block, escapes to the caller.
    /// </summary>
    public bool execute(Task t)
    {
        // Default classification for errors recorded later; the ClarityException handlers
        // overwrite it with the exception's own type.
        t.ErrorType = Task.TargetErrorType.EXTERNAL_ERROR;
        int fileNumber = 0;
        // Counts models whose printing reported success; within this method it only appears in log
        // messages.
        _pdfJobNumber = 0;
        if (t.TargetType == "PROJECTWISE")
        {
            // A PROJECTWISE task cannot open models without accessors; this throw sits outside the
            // try, so it is not stored on the task.
            if (_projectFileAccessor == null)
            {
                throw new Exception("The plugin has not been initialized with a " + t.TargetType + " file accessor!");
            }
        }

        DateTime execStart = DateTime.Now;
        bool success = true;
        var outResults = new List<PDFFileOutputResults>();
        // Per-task scratch folder, e.g. task id 42 gives PDFP_42 under the system temp path. Each
        // model gets a subfolder, and the whole tree is deleted in the outer finally, after
        // post-processing has used it.
        string tempDir = Path.GetTempPath().CombineAndCreate($"PDFP_{t.Id}");
        try
        {
            IList<ProjectTaskModelTargetEx> projectFiles = ProjectTaskModels.getProjectFiles(t);
            string filter = t.GetParameterValue("Filename Wildcards", "*");
            // An empty filter or "*" means every project file. Either branch throws a
            // ClarityException when no file is left, and the outer handler turns that into a
            // TERMINATE status.
            if (string.IsNullOrEmpty(filter) || filter == "*")
            {
                log("There are " + projectFiles.Count + " file(s) to create PDF from the project.", true);
                if (projectFiles.Count == 0)
                {
                    throw new ClarityException("There were no files to publish?",
                        ClarityErrorCode.NoResultsFromPostProcessCheck, Task.TargetErrorType.EXTERNAL_ERROR);
                }
            }
            else
            {
                IList<ProjectTaskModelTargetEx> filteredList = ProjectTaskModels.FilterList(projectFiles, filter);
                log("Filtered to create PDFs for " + filteredList.Count + " out of " + projectFiles.Count +
                    " files in the project.", true);
                projectFiles = filteredList;
                if (projectFiles.Count == 0)
                {
                    throw new ClarityException("There were no files meeting the file task filters to publish?",
                        ClarityErrorCode.NoResultsFromPostProcessCheck, Task.TargetErrorType.EXTERNAL_ERROR);
                }
            }

            RevitProjectTaskOpenUtils revitOpenUtils = new RevitProjectTaskOpenUtils(t, _app, _projectFileAccessor);
            // The factory may return null depending on the target type. A failed
            // PrepareToOpenDocument only adds a warning, and processing continues.
            DesktopConnectorManager? desktopConnectorMgr =
                DesktopConnectorManager.Factory.getTaskExecuteDesktopConnectorMgr(t.TargetType,
                    ReadTaskConfig.Read("Clarity.RevitTaskPlugins.dll.config", "DesktopConnectorChecks", true),
                    t.AddToLog);
            if (desktopConnectorMgr != null &&
                !desktopConnectorMgr.PrepareToOpenDocument())
            {
                t.AddToLog("Unable to launch a valid desktop connector instance for " +
                           System.Security.Principal.WindowsIdentity.GetCurrent().Name +
                           ". BIM360 links might not resolve correctly.");
            }
            // Each model is handled on its own: errors are caught per file so the loop moves on.
            // The finally block cleans up the driver, rolls back and closes the document,
            // including on the continue paths.
            foreach (ProjectTaskModelTargetEx projectFile in projectFiles)
            {
                log($"{++fileNumber}/{projectFiles.Count} creating PDF for {projectFile.Name}", true);
                Autodesk.Revit.DB.Transaction? revitTransaction = null;
                Document? projectDoc = null;
                bool commitTransaction = false;
                // Project paths use forward slashes; converting them lets Path pick out the file
                // name, e.g. "Site/Block A.rvt" opens into the tempDir subfolder "Block A".
                string filePath = projectFile.Name.Replace("/", "\\");
                string tempRevitOpenLocation = tempDir.CombineAndCreate(Path.GetFileNameWithoutExtension(filePath) ?? "");
                
                try
                {
                    // projectDoc is the local handle that the finally block checks and closes.
                    _doc = projectDoc = revitOpenUtils.Open(projectFile, tempRevitOpenLocation);
                    // A model whose links fail the check is skipped, and the finally block still
                    // closes it.
                    if (!MissingLinks.AreLinksOk(t, _doc))
                    {
                        continue;
                    }
                    // Everything done while preparing and printing runs inside this transaction.
                    // It is rolled back on every path and never committed, so commitTransaction
                    // only decides whether _pdfJobNumber advances.
                    revitTransaction = new Autodesk.Revit.DB.Transaction(_doc, "PDF Task");
                    revitTransaction.Start();
                    _viewSetFinder = new ViewSetFinder(_doc, _doc.Title, delegate (string m)
                    {
                        t.AddToLog(m, false);
                    });
                    // Output naming uses the file name of the path the model was opened from,
                    // falling back to the document title when that is empty.
                    _originalTitle = Path.GetFileName(revitOpenUtils.NewPath);
                    if (string.IsNullOrEmpty(_originalTitle))
                    {
                        _originalTitle = _doc.Title;
                    }

                    _printManager = PDFUtilities.GetPrintManager(_doc, PrinterName, t.TaskLogger);
                    // The last argument is true only for the first model in the list.
                    getOptionsFromParameters(t, "",
                        fileNumber <= 1);
                    // For the first model only, the print manager is fetched again, options are
                    // reread with the flag false, and the printer's height and width are logged.
                    // Later models get a single setup.
                    if (fileNumber <= 1)
                    {
                        log("re-doing parameter set up a second time, to avoid first time issue...");
                        _printManager = PDFUtilities.GetPrintManager(_doc, PrinterName, t.TaskLogger);
                        getOptionsFromParameters(t, "", false);
                        printPrinterHeightAndWidthForSize(t);

                    }

                    IList<View> viewsToPrint = null;
                    try
                    {
                        // Both a thrown System.ApplicationException and an empty result skip this
                        // model after rolling back and closing it.
                        viewsToPrint = _viewSetFinder.getViewsToPrint(t.GetParameterValue("View/Sheet Set To Print"));
                        if (viewsToPrint == null || viewsToPrint.Count == 0)
                        {
                            log("  File: " + _originalTitle + " : There were no printable views that matched the request.", true);
                            if (revitTransaction != null && revitTransaction.HasStarted())
                            {
                                revitTransaction.RollBack();
                            }
                            log("  Closing file: " + _originalTitle, false);
                            revitOpenUtils.CloseAndResetDocumentToOriginal(_doc, null, true);
                            continue;
                        }
                    }
                    catch (ApplicationException ex)
                    {
                        log(ex.Message, true);
                        if (revitTransaction != null && revitTransaction.HasStarted())
                        {
                            revitTransaction.RollBack();
                        }

                        log("  Closing the model: " + projectFile.Name);
                        // This path closes with Close(false) rather than the reset helper; the
                        // finally block closes again only if projectDoc is still a valid object.
                        _doc.Close(false);
                        continue;
                    }

                    log("  Found: " + viewsToPrint.Count + " view(s) to print", true);
                    PDFUtilities.CheckForceViewTemplate(_doc, t, viewsToPrint);

                    // Font checking is opt-in through a boolean task parameter that defaults to
                    // false; its messages go to the task log.
                    if (TaskParameterUtilities.GetTaskParameterBool(t, "Check for installed font", false))
                    {
                        FontChecker fontCheck = new FontChecker(_doc, t.AddToLog);
                        fontCheck.CheckInModel(viewsToPrint);
                    }

                    // The target folder is created before either print path runs; printSingle
                    // writes its per-view PDFs into the model's temporary folder instead.
                    createTargetDirectory(_targetFolder);
                    commitTransaction = true;
                    // _printSingle chooses between one merged PDF, made from numbered temp files
                    // combined after all models, and one PDF per view.
                    if (_printSingle)
                    {
                        log("Printing Single for Document (" + _pdfJobNumber + "): " + Path.GetFileName(projectFile.Name));
                        commitTransaction = printSingle(t, viewsToPrint, tempRevitOpenLocation, outResults);
                    }
                    else
                    {
                        log("Printing Individuals for Document (" + _pdfJobNumber + "): " + Path.GetFileName(projectFile.Name));
                        // commitTransaction goes in as true, and printIndividuals overwrites it
                        // for each view, so it comes back holding the last view's result.
                        commitTransaction = printIndividuals(t, commitTransaction, viewsToPrint, outResults);
                    }

                    if (commitTransaction)
                    {
                        _pdfJobNumber++;
                    }

                    if (revitTransaction != null && revitTransaction.HasStarted())
                    {
                        revitTransaction.RollBack();
                    }
                    log("Closing Document: " + Path.GetFileName(projectFile.Name));
                    revitOpenUtils.CloseAndResetDocumentToOriginal(_doc, null, true);
                }
                catch (ClarityException cex)
                {
                    // The task is marked TERMINATE with the exception's code and type, yet the
                    // loop still carries on with the next model.
                    log("Clarity Exception thrown:  (" + _pdfJobNumber + "): " + cex.Message, true);
                    t.ErrorMessage = cex.Message;
                    t.Status = Task.TaskStatusEnum.TERMINATE;
                    t.ErrorNumber = (int)cex.ClarityErrorCode;
                    t.ErrorType = cex.ErrorType;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException autoEx)
                {
                    log("Autodesk.Revit.Exceptions.ApplicationException thrown:  (" + _pdfJobNumber + "): " + autoEx.Message);
                    log("Autodesk error '" + autoEx.Message + "' occurred processing file: " + projectFile.Name, true);
                    // Revit API failures are recorded as external errors naming the model being
                    // processed.
                    t.SetErrorMessage("Autodesk error '" + autoEx.Message + "' occurred processing file: " + projectFile.Name, Task.TargetErrorType.EXTERNAL_ERROR, true);
                }
                catch (System.ApplicationException ex)
                {
                    if (_doc != null)
                    {
                        // When a document is open, the error is also written to the Revit journal
                        // before the stack trace is logged.
                        _doc.Application.WriteJournalComment("Exception! " + ex.GetType().Name + ": " + ex.Message, true);
                    }

                    log(ex.StackTrace);
                    log("Application error '" + ex.Message + "' occurred processing file: " + projectFile.Name, true);
                    t.SetErrorMessage(
                        "Application error '" + ex.Message + "' occurred processing file: " + projectFile.Name,
                        Task.TargetErrorType.EXTERNAL_ERROR, true);
                }
                catch (Exception ex)
                {
                    if (_doc != null)
                    {
                        _doc.Application.WriteJournalComment("Exception! " + ex.GetType().Name + ": " + ex.Message, true);
                    }

                    log(ex.StackTrace);
                    log("Unknown error '" + ex.Message + "' occurred processing file: " + projectFile.Name, true);
                    // Anything unexpected is classed as an internal error, with the stack trace
                    // appended to the message.
                    t.SetErrorMessage("Unknown error '" + ex.Message + "' occurred processing file: " + projectFile.Name +
                                      ".Trace: " + ex.StackTrace, Task.TargetErrorType.INTERNAL_ERROR, true);
                }
                finally
                {
                    // Driver cleanup runs after every model, including skipped and failed ones.
                    pdfDriver.PrintCleanup();
                    if (revitTransaction != null && revitTransaction.HasStarted())
                    {
                        revitTransaction.RollBack();
                    }
                    // The validity check stops a second close of a document that an earlier path
                    // already closed.
                    if (projectDoc != null && projectDoc.IsValidObject)
                    {
                        revitOpenUtils.CloseAndResetDocumentToOriginal(projectDoc, null, true);
                    }
                }
            }

            // The desktop connector mutex is released once, after all models.
            if (desktopConnectorMgr != null)
            {
                desktopConnectorMgr.releaseMutex();
            }

            // Any view recorded as a Revit print failure aborts the task here, before waiting or
            // post-processing. The message lists each failed entry, and the outer handler sets
            // TERMINATE.
            var failedPrints =
                outResults.Where(p => p.PrintResults == PDFFileOutputResults.EPrintResultType.RevitPrintFailure).ToList();
            if (failedPrints.Count > 0)
            {
                var msg = new System.Text.StringBuilder();

                msg.AppendLine($"Revit failed to print {failedPrints.Count} file(s).");
                foreach (var failedPrint in failedPrints)
                {
                    msg.AppendLine($" => {failedPrint.ToString()}");
                }

                throw new ClarityException(msg.ToString(), ClarityErrorCode.NoResultsFromPostProcessCheck,
                    Task.TargetErrorType.EXTERNAL_ERROR);
            }

            // The wait budget scales with the number of PDFs, e.g. the default 3.0 seconds for 12
            // files allows about 36 seconds. The result becomes this method's return value and
            // gates post-processing.
            success = checkAndWaitForFiles(outResults, t.GetParameterDouble("Maximum Wait Time Per Sheet", 3.0));
            log("Full Print Success: " + success, true);
            postProcessFilesAll(t, execStart, success, outResults);
            // The summary lists both the task outputs, which may be a single merged PDF or zip,
            // and every per-view PDF recorded, so the two counts can differ.
            var result = new System.Text.StringBuilder();
            result.AppendLine(
                $"Created {t.OutputFiles.Count} PDF output file(s) for the project.");
            foreach (var outputFile in t.OutputFiles)
            {
                result.AppendLine(" => " + outputFile);
            }

            result.AppendLine($"Created {outResults.Count} PDF files for the project.");
            foreach (var outputFile in outResults)
            {
                result.AppendLine($" => [{outputFile.Id}] {outputFile.DocumentName} {outputFile.ViewName}");
            }

            log(result.ToString(), true);
        }
        catch (ClarityException cex)
        {
            // Errors escaping the per-model loop are recorded on the task the same way as inside
            // it, without rethrowing.
            t.ErrorMessage = cex.Message;
            t.Status = Task.TaskStatusEnum.TERMINATE;
            t.ErrorNumber = (int)cex.ClarityErrorCode;
            t.ErrorType = cex.ErrorType;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException autoEx)
        {
            t.SetErrorMessage(autoEx.Message);
        }
        catch (System.ApplicationException ex)
        {
            t.AddToLog(ex.StackTrace);
            t.SetErrorMessage(ex.Message);
        }
        catch (Exception ex)
        {
            t.AddToLog(ex.StackTrace);
            t.SetErrorMessage(ex.Message + "Trace: " + ex.StackTrace, Task.TargetErrorType.INTERNAL_ERROR);
        }
        finally
        {
            try
            {
                // delete the folder we created
                log("Cleaning up " + tempDir, true);
                // A failure to delete is only logged, so it cannot replace an earlier task error.
                tempDir.DeleteDirectory();
            }
            catch (Exception ex)
            {
                t.AddToLog($"Error Attempting to delete the Temporary Revit download folder: {tempDir}: {ex.GetType().Name}: {ex.Message}", false);
            
            }
        }

        t.CreateActivity = success;
        t.ActivityMessage = "Created a PDF for Project: " + t.Project;
        // The {Base} and {Project} placeholders are stored as literal text.
        t.ActivityURL = "{Base}/Project/Artifacts/{Project}";
        return success;
    }

    /// <summary>
    /// Polls until every recorded PDF path exists or the deadline passes; an empty list returns
    /// true at once. The deadline is maxWaitPerSheet seconds per file, and each poll sleeps 10
    /// seconds, so the real wait can overshoot. For example, 2 files at 3.0 seconds give a 6-second
    /// budget, but the second check only comes after 10 seconds.
    /// </summary>
    private bool checkAndWaitForFiles(List<PDFFileOutputResults> pdfFiles, double maxWaitPerSheet)
    {
        // wait for the output files to show up
        DateTime maxWait = DateTime.Now.AddSeconds(maxWaitPerSheet * pdfFiles.Count);

        while (true)
        {
            var missing = new List<string>();
            foreach (var o in pdfFiles)
            {
                // if any file is missing, wait just a few more seconds
                if (!File.Exists(o.FullPath))
                    missing.Add(o.FullPath);
            }

            if (missing.Count == 0)
            {
                log($"All {pdfFiles.Count} file(s) present and accounted for.", false);
                return true;
            }

            // Missing paths are only logged; the caller learns of the failure through the false
            // return.
            if (DateTime.Now > maxWait)
            {
                log("Have waited for the maximum amount of time.");
                log($"Still missing {missing.Count} files:");
                foreach (var file in missing)
                {
                    log(" => " + file);
                }

                return false;
            }

            Thread.Sleep(10000);
        }
    }

    /// <summary>
    /// When doing a full project printing task, we wanted to output this in one of these ways:
    ///   - Output as individual PDF files and for each set, consolidate it into a single PDF, and then optionally compress the folder into a Zip file.
    ///   - In this case, the entire project will output a list of (one-to-one) PDFs and optional ZIPs
    ///   - Output as individual PDF files and compress them all into a single zip file.
    ///   - In this case, the entire project will output a list of PDFs and optional ZIP that has ALL the files
    /// </summary>
    /// <param name="t"></param>
    /// <param name="beforeExport"></param>
    /// <param name="fullSuccess"></param>
    /// <param name="pdfFiles"></param>
    private void postProcessFilesAll(Task t, DateTime beforeExport, bool fullSuccess, List<PDFFileOutputResults> pdfFiles)
    {
        // In single mode, merging happens only when every file appeared. The method returns here
        // whatever the outcome, so the collect-as-is branch below never runs in that mode.
        if (_printSingle)
        {
            if (fullSuccess)
            {
                if (pdfFiles.Count == 0)
                {
                    log("No PDF files were created to consolidate!", true);
                    return;
                }

                // No XML sidecars are produced in this mode; the flag only causes a warning.
                if (_makeXMLs)
                {
                    t.AddToLog("XML files are not supported for Single PDF Project-based tasks!", true);
                }

                log("Consolidating PDF", true);
                // setOutputFile fills _outputFile when no name is set. A relative name is placed
                // under _targetFolder, e.g. "Project.pdf" becomes _targetFolder\Project.pdf.
                if (string.IsNullOrEmpty(_outputFile))
                {
                    setOutputFile(t);
                }
                var fullFilename = _outputFile;
                if (!Path.IsPathRooted(fullFilename))
                {
                    fullFilename = Path.Combine(_targetFolder, fullFilename);
                }

                // sort them so that they're in the right order
                var sortedPdfs = sortPDFs(pdfFiles);

                try
                {
                    // The merge reads the per-view PDFs from the models' temporary folders. They
                    // still exist because execute deletes that tree only after this call returns.
                    PDFCombineRevitProjectOutput.CombineViewPDFs(sortedPdfs, fullFilename, t.TaskLogger, false, true);
                    if (_zipOptions != null)
                    {
                        log("Creating zip...", true);
                        // When zipping, the zip replaces the merged PDF as the task's only output.
                        string zipResult = TaskOutputZip.CreateZip(_zipOptions, new string[1] { fullFilename }, _doc);
                        t.OutputFiles = new string[1] { zipResult };
                    }
                    else
                    {
                        t.OutputFiles = new string[1] { fullFilename };
                    }
                }
                catch (Exception e)
                {
                    // A merge or zip failure is recorded on the task, and t.OutputFiles keeps
                    // whatever it held before.
                    t.SetErrorMessage("Failed to combine files!  Details: " + e.Message);
                }
            }
            else
            {
                // Nothing is merged when any expected file is missing.
                log("Do nothing because it wasn't perfect???", false);
            }

            return;
        }

        // All Files as is
        if (fullSuccess && PrintToFile)
        {
            // Collects whatever RetrieveFilesSince reports for the target folder since the
            // execution start. It then either zips those files into one output or lists them
            // directly as outputs.
            var newFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, beforeExport);
            if (_zipOptions != null)
            {
                log("Creating zip of " + newFiles.Count + " file(s)...", true);
                string zipFile = TaskOutputZip.CreateZip(_zipOptions, newFiles);
                t.OutputFiles = new string[1] { zipFile };
            }
            else
            {
                t.OutputFiles = newFiles;
            }
        }
    }

    /// <summary>
    /// Prints each view separately to a numbered PDF in the model's temporary folder and records
    /// one result per view; postProcessFilesAll merges them later. Returns false if any view's
    /// submit failed, but keeps printing the rest.
    /// </summary>
    private bool printSingle(Task t, IList<View> viewsToPrint, string tempDir, List<PDFFileOutputResults> outFiles)
    {
        _ = _printManager.ViewSheetSetting;
        // Uses the current-view print range instead of a view/sheet set, matching the
        // one-view-per-submit loop below.
        _printManager.PrintRange = PrintRange.Current;
        bool returnResult = true;
        // The sorted view table is built once, only when a sheet order parameter is set, from the
        // first model printed in single mode. PopulateViewTable then runs with every model's
        // views, including that first one.
        if (_viewTable == null && !string.IsNullOrEmpty(_sheetOrderParameter))
        {
            _viewTable = _viewSetFinder.GetSortedViewTable(viewsToPrint, _sheetOrderParameter);
        }
        if (_viewTable != null)
        {
            _viewSetFinder.PopulateViewTable(_viewTable, viewsToPrint);
        }

        int viewNumber = 0;
        foreach (View view in viewsToPrint)
        {
            viewNumber++;
            string viewName = view.Name;
            if (view is ViewSheet sheet)
            {
                viewName = sheet.SheetNumber + ": " + view.Name;
            }
            log("  Printing View/Sheet: " + viewName);
            t.AddToLog($"  Printing View ({viewNumber}/{viewsToPrint.Count}): {viewName}");

            // File names come from the static counter, which this code never resets, so numbering
            // continues across models and instances. For example, after five earlier views the
            // next file is 5.pdf. The counter advances even for failed views.
            string fileName = _PrintCounter + ".pdf";
            var printFile = Path.Combine(tempDir, fileName).Replace("/", "\\");
            pdfDriver.PrintSetup(printFile, tempDir);
            bool viewResult = printManagerSubmit(printFile, view, null);
            log("Print Success: View: " + view.Name + " success: " + viewResult, !viewResult);
            // _waitTimePerSheet is used as milliseconds, slept after every submit and before
            // PostSubmit runs.
            Thread.Sleep(Convert.ToInt32(_waitTimePerSheet));
            PostSubmit(printFile, view);
            if (!viewResult)
            {
                returnResult = false;
            }
            // Failures are recorded too, because execute aborts the task when any
            // RevitPrintFailure entry exists.
            outFiles.Add(new PDFFileOutputResults(printFile,
                _originalTitle, view, _doc,
                viewResult ? PDFFileOutputResults.EPrintResultType.Success : PDFFileOutputResults.EPrintResultType.RevitPrintFailure));

            _PrintCounter++;
        }

        _printSettingsMgr.OutputAllSizes();

        return returnResult;
    }


    /// <summary>
    /// Prints each view as its own PDF by narrowing the current view/sheet set to that single view
    /// before each submit. Every view adds a result entry, success or failure, and an exception on
    /// one view is logged while the loop moves on. The returned flag is overwritten per view, so it
    /// reflects the last view handled, or the incoming value when there are none.
    /// </summary>
    private bool printIndividuals(Task t, bool success, IList<View> viewsToPrint, List<PDFFileOutputResults> outFiles)
    {
        log("Printing individual files");
        // make the view set
        var viewSet = new ViewSet();
        // Views are copied into a Revit ViewSet and printed in that set's enumeration order.
        foreach (var v in viewsToPrint)
        {
            viewSet.Insert(v);
        }

        ViewSheetSetting viewSheetSetting = _printManager.ViewSheetSetting;
        int viewNumber = 0;
        List<string> outputForEachFile = new List<string>();
        foreach (View wrapme in viewSet)
        {
            viewNumber++;
            t.AddToLog($"  Printing View ({viewNumber}/{viewSet.Size}): {wrapme.Name}");
            var vSet = new ViewSet();
            vSet.Insert(wrapme);
            // An in-session set is saved under a new name built from the current ticks; any other
            // set is saved in place. Save errors are swallowed and printing goes ahead.
            viewSheetSetting.CurrentViewSheetSet.Views = vSet;
            try
            {
                if (viewSheetSetting.CurrentViewSheetSet is InSessionViewSheetSet)
                {
                    viewSheetSetting.SaveAs($"Temp{DateTime.Now.Ticks}");
                }
                else
                {
                    viewSheetSetting.Save();
                }
            }
            catch { }
            // name the file appropriately
            var finalPrintFile = setPrintFile(t, wrapme).Replace("/", "\\");
            try
            {
                success = printManagerSubmit(finalPrintFile, wrapme, null);
                PostSubmit(finalPrintFile, wrapme);
                outFiles.Add(new PDFFileOutputResults(finalPrintFile,
                    wrapme.Document.Title, wrapme, wrapme.Document,
                    success ? PDFFileOutputResults.EPrintResultType.Success : 
                        PDFFileOutputResults.EPrintResultType.RevitPrintFailure));
                // Only successful prints advance the static counter. They may also get an XML
                // metadata file with the same base name, e.g. A101.pdf gets A101.xml, which is
                // kept only if it was written.
                if (success)
                {
                    outputForEachFile.Add(finalPrintFile);
                    _PrintCounter++;
                    if (_makeXMLs)
                    {
                        t.AddToLog("Making XML metadata file for view/sheet");
                        string xmlPath = Path.ChangeExtension(finalPrintFile, "xml");
                        AssociateXml.CreateViewSheetXML(new View[1] { wrapme }, _doc, xmlPath);
                        if (File.Exists(xmlPath))
                        {
                            outputForEachFile.Add(xmlPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is recorded as a print failure for this view, which later
                // makes execute abort the task.
                log("Exception printing view: " + wrapme.ViewName(_doc) + " Error: " + ex.GetType().Name + ": " +
                    ex.Message);
                // just pop it out
                success = false;
                outFiles.Add(new PDFFileOutputResults(finalPrintFile, wrapme.Document.Title, wrapme, wrapme.Document,
                    PDFFileOutputResults.EPrintResultType.RevitPrintFailure));
            }
        }

        _printSettingsMgr.OutputAllSizes();
        return success;
    }

    /// <summary>
    /// Reorders the recorded PDFs to match the view table, sorted naturally by every column except
    /// ElementId. For each sorted row it takes the first PDF whose Id equals that row's ElementId,
    /// so PDFs with no matching row are dropped. With no sort parameter the input list is returned
    /// unchanged.
    /// </summary>
    protected IList<PDFFileOutputResults> sortPDFs(IList<PDFFileOutputResults> pdfs)
    {
        if (string.IsNullOrEmpty(_sheetOrderParameter))
        {
            // no sorting needed!
            return pdfs;
        }
        // A sort parameter is set, but printSingle never built the table, so no order can be
        // derived.
        if (_viewTable == null)
        {
            throw new SystemException("Cannot Sort PDFs without initializing the view table first!");
        }
        // this requires setting up a good method of sorting
        var headers = new List<string>(_viewTable.Columns.Count);
        // Every column other than ElementId becomes a sort key, in column order.
        foreach (DataColumn dc in _viewTable.Columns)
        {
            if(dc.ColumnName != "ElementId")
                headers.Add(dc.ColumnName);
        }

        // use the NaturalSortRowComparer to compare the values
        var comparer = new NaturalSortRowComparer(headers);
        var worklist = new List<DataRow>(_viewTable.Rows.Count);
        foreach (DataRow dr in _viewTable.Rows)
        {
            worklist.Add(dr);
        }
        worklist.Sort(comparer);
        // now we have a resorted table, sort the PDF List by the previous sorting algorithm
        var result = new List<PDFFileOutputResults>();
        log("Re-sorted by " + string.Join(",", headers), false);
        foreach (var dr in worklist)
        {
            var inputs = new List<string>(headers.Count);
            foreach (var h in headers)
            {
                // Each row's key values are logged before matching; non-null values appear as
                // their string form.
                inputs.Add(dr[h] != null ? dr[h].ToString() : "(null)");
            }
            log("=> " + string.Join(",", inputs), false);
            // The cast requires the ElementId column to hold boxed long values; a row with no
            // matching PDF adds nothing.
            var ans = pdfs.FirstOrDefault(p => (long)dr["ElementId"] == p.Id);
            if (ans != null)
            {
                result.Add(ans);
            }
        }

        return result;
    }
    #endregion
}
