/*
 * Prints a set of Revit views or sheets to PDF through a print driver, either as one collated file
 * or as one file per view, and returns the paths it produced on the task. execute is the entry
 * point: it picks the views (or this subtask's share of them), opens a transaction that is always
 * rolled back, and then takes one of four routes: combine per-view temporary PDFs, print
 * everything in one submit, print per view through Revit's own loop, or print per view in a loop
 * of its own. The print helpers report back through a ref flag, returned lists and t.ErrorMessage.
 * validateFilesExist removes from the caller's list any file that never appeared on disk. The
 * event handlers and the folder watcher only write log lines, and they are detached in finally
 * blocks so they do not stay attached after the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Telsavia.PluginAPI;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

using Clarity.PluginAPI.DivideTasks;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using static Telsavia.PluginAPI.PluginExtraData;
using Telsavia.RevitPluginAPI;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;

namespace Telsavia.RevitTaskPlugins { 
    /// <summary>
    /// Specialisation of the PDF creator base that holds the whole print run in execute; the base
    /// class supplies shared state such as _doc, _printManager, _targetFolder, _outputFile,
    /// pdfDriver and the parsed task options.
    /// </summary>
    internal class PDFClarityFileTypeCreator : PDFClarityCreatorBase
    {
        /// <summary>
        /// Watcher on the driver's local output folder; it is non-null only while a run whose
        /// printer name matches is in progress, and execute's finally block disposes it and resets
        /// it to null.
        /// </summary>
        private FileSystemWatcher _outputWatcherClarityPDF;

        internal PDFClarityFileTypeCreator(PDFParam paramsIn, Task t, string defDriver,
            ITaskProgressCallback progressCallback = null)
            : base(paramsIn, t, defDriver)
        {
            // Starts with no watcher, so the cleanup in execute can tell whether
            // watchForCreatedFileByClarityPDF actually attached one.
            _outputWatcherClarityPDF = null;
            // Replaces the progress tracker set up by the base constructor with one bound to this
            // caller's callback; when progress is unsupported, the base value stays in place and
            // every progress call below is skipped by its own _supportsProgress check.
            if (_supportsProgress)
            {
                //override from the base class
                _progressStatus = TaskProgressStats.Get(progressCallback);
            }
        }

        /// <summary>
        /// The print driver creates a folder in Local Settings, in AppData, that it is monitoring for output. We want to 
        /// watch this same folder. We have been FOLDER watching, but not file watching.
        /// <para>So, we need to find the actual folder being monitored.
        /// Example: C:\Documents and Settings\<myUserName>\Local Settings\CUSTPDF Writer\
        /// </para>
        /// </summary>
        private void watchForCreatedFileByClarityPDF()
        {
            // Looks first for the fixed subfolder name under the per-user local application data
            // folder.
            string folderName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            folderName = Path.Combine(folderName, "CUSTPDF Writer\\");

            // If the fixed name is absent, falls back to the first subfolder of local application
            // data whose lower-cased name contains "custpdf"; for example, a folder named "CustPDF
            // Writer 2" would match.
            if ( !Directory.Exists(folderName)) {
                // The directories are listed from the local application data root, not from the
                // failed candidate path.
                IList<string> cFolders = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                                            .Where(s => s.ToLower().Contains("custpdf")).ToList();
                log($"Found {cFolders.Count} ClarityPDF Folders.");
                foreach (string clarityCustomFolder in cFolders) {
                    log($"Found ClarityPDF Folder: {clarityCustomFolder}.");
                    // Re-checks existence because the folder can disappear between the listing and
                    // this test; folders that are gone are logged and skipped.
                    if (Directory.Exists(clarityCustomFolder)) {
                        folderName = clarityCustomFolder;
                        break;
                    }
                    else
                    {
                        log($"Unable to watch ClarityPDF Folder: {clarityCustomFolder}.");
                    }
                }
                // No candidate survived, so the method returns without creating a watcher and the
                // field stays null; printing still proceeds, just without the creation log.
                if (!Directory.Exists(folderName)) {
                    // unable to locate the watch folder.
                    return;
                }

            }

            log("Watching Clarity Collation Folder: " + folderName + ".");

            // Watches every file name in that folder, but only Created events are wired up, so
            // renames and changes are not logged.
            _outputWatcherClarityPDF = new FileSystemWatcher(folderName, "*.*");
            _outputWatcherClarityPDF.Created += _outputWatcher_CreatedViaClarityPDF;
            // Events start flowing only after this flag is set; execute clears it again before
            // disposing the watcher.
            _outputWatcherClarityPDF.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Diagnostic only: writes a time-stamped line to the journal for each file the driver
        /// creates and changes no state.
        /// </summary>
        private void _outputWatcher_CreatedViaClarityPDF(object sender, FileSystemEventArgs e)
        {
            logToJournal(DateTime.Now.ToString() + " : Detected Creation of file by ClarityPDF: " + e.FullPath + ".");
        }

        /// <summary>
        /// Logging-only handler for ViewPrinted, attached around the combine route and the own-loop
        /// per-view route so the journal shows which view Revit finished.
        /// </summary>
        private void _app_ViewPrintedGenericLogging(object sender, ViewPrintedEventArgs e)
        {
            logToJournal("Printed Clarity Collation view: " + e.View.Name);
        }
 
        /// <summary>
        /// Logging-only counterpart for ViewPrinting, attached and detached together with the
        /// ViewPrinted handler above.
        /// </summary>
        private void _app_ViewPrintingGenericLogging(object sender, ViewPrintingEventArgs e)
        {
            logToJournal("Printing Clarity Collation view: " + e.View.Name);
        }

        /// <summary>
        /// Journal logger for file exports; no shown code attaches it.
        /// </summary>
        private void _app_FileExported(object sender, FileExportedEventArgs e)
        {
            logToJournal("File Exported: " + e.Document.Title);
        }


        private int _count;
        /// <summary>
        /// Runs before Revit prints each view on the Revit-loop route, and points the driver at a
        /// per-view file name in the target folder so each view lands in its own PDF instead of one
        /// shared file.
        /// </summary>
        private void _app_ViewPrinting(object sender, ViewPrintingEventArgs e)
        {
            // Builds the name from the base name and the view, e.g. "Tower - <type name> - A101 -
            // Level 1.pdf", using the same helper as _app_ViewPrinted so both events agree on the
            // file.
            string outputFile = getStandardRevitFilename(_baseName, e.View) + ".pdf";
            string newFullFileName = Path.Combine(_targetFolder, outputFile);
            // The driver setup has to happen inside this event, before Revit renders the view;
            // setting it afterwards would name the next view's output instead.
            pdfDriver.PrintSetup(newFullFileName, _targetFolder);
            _count++;
            // e.Index is zero-based, so the third view of ten is shown as "3/10".
            log($"Printing view: {e.Index + 1}/{e.TotalViews}: {RevitUtils.GetViewDescription(e.View, _doc)}: {outputFile}", true);
        }

        /// <summary>
        /// Paired with _app_ViewPrinting on the Revit-loop route; it rebuilds the same file name
        /// only to log it and advances progress by one of the two steps reserved for each view.
        /// </summary>
        private void _app_ViewPrinted(object sender, ViewPrintedEventArgs e)
        {
            string outputFile = getStandardRevitFilename(_baseName, e.View) + ".pdf";
            logToJournal($"Printed view: {e.Index + 1}/{e.TotalViews}: {outputFile}");
            if (_supportsProgress)
            {
                _progressStatus.OnProgress($"Printed View ({e.Index+1}/{e.TotalViews})  - {e.View.Name})");
            }
        }

        /// <summary>
        /// Runs one PDF task and returns whether printing succeeded; errors are recorded on t
        /// (status, message, number, type) rather than thrown, and the transaction plus any temp
        /// folder, watcher and driver settings are cleaned up in the finally block whatever the
        /// path.
        /// </summary>
        public bool execute(Task t)
        {
            // Resets the error type first so a value left over from an earlier run of the same
            // task object does not carry through a successful run.
            t.ErrorType = Task.TargetErrorType.None;
            // Kept outside the try so the finally block can log subtask statuses when this run
            // launched other tasks.
            TaskDivider<View> subTasker = null;  
            Transaction tr = null;
            bool result = false;
            // Non-null only once the temp folder has been created; the finally block uses it to
            // delete the folder even when an exception skips the route's own delete.
            string createdTempDir = null;
            try
            {
                if (_doc == null)
                {
                    // An uninitialised document is treated like any other failure: the generic
                    // handler below marks the task as an application error.
                    throw new Exception("The plugin has not been initialized with a document!");
                }

                // Returns false before any transaction or printing starts; because this return
                // happens inside the try, the finally block still runs, but the activity fields
                // set after it are not.
                if ( ! MissingLinks.AreLinksOk(t, _doc)) {
                    return false;
                }
                DateTime startTime = DateTime.Now;

                // The job counter lives on the base class and is shared by every instance, so the
                // first run in the process sees 1 here; that value is tested further down to
                // repeat the printer setup.
                _pdfJobNumber++;
                tr = new Transaction(_doc, "PDF Task");
                // Every view change made for printing happens inside this transaction, and the
                // finally block rolls it back so the model is left unchanged.
                tr.Start();

                _printManager = PDFUtilities.GetPrintManager(_doc, PrinterName, t.TaskLogger);

                // Enrich the parameters to provide information needed for using in a sub-task
                string filenameSuffix = string.Empty;
                IList<View> viewsToPrint = null;
                // Tells whether this run is a subtask spawned by an earlier split, and supplies
                // the batch size used when this run is the one that splits.
                IDividerTaskParameters divTaskParams = DividerTasksParameters.CreateDefault(t);
                bool divideIsCalled = false;
                // A subtask already knows its item ids, so it rebuilds just those views and
                // suffixes the file name with its own combined suffix, which keeps sibling
                // subtasks from writing the same file.
                if (divTaskParams.IsSubTask)
                {
                    // We already have the list of items as targets - get the items
                    log("Retrieving the views to process from our subtask list...", false);
                    viewsToPrint = DividerSetOfViews.GetSubSet(_doc, divTaskParams.SubTaskItemIds);
                    filenameSuffix = "-" + divTaskParams.SubTaskItemCombinedSuffix;
                }
                else
                {
                    // A top-level run resolves the views from the "View/Sheet Set To Print"
                    // parameter and may then split them across several tasks.
                    viewsToPrint = _viewSetFinder.getViewsToPrint(t.GetParameterValue("View/Sheet Set To Print"));
                    if (viewsToPrint != null && viewsToPrint.Count>0) {
                        // We have submitted the complete job, and will be splitting the list of items
                        // across several tasks.
                        subTasker = new TaskDivider<View>(t, new DividerSetOfViews(
                            divTaskParams.BatchSize,
                            viewsToPrint.ToArray<View>()));

                        divideIsCalled = subTasker.ShouldDivide();
                        // Zip output and dividing are not combined: dividing is turned off so the
                        // whole zip is produced by one task.
                        if (this.ProducesAZip() & divideIsCalled)
                        {
                            t.AddToLog("Print single/Zipping is not supported when dividing tasks. The task will run without dividing into sub tasks.", true);
                            divideIsCalled = false;
                        }

                        if (divideIsCalled)
                        {
                            t.AddToLog("Dividing and Conquering: " + viewsToPrint.Count + " views.", true);
                            // Note: Main task will process and remove from THIS task anything in self tasks first (Dividing up work).
                            // and this one will remain behind with ONLY the items IT is responsible for.
                            viewsToPrint = subTasker.Divide();

                            // Similar logic to the FilterTaskName from the task creator.
                            filenameSuffix = $"-Set_[1]_of_[{subTasker.ChunkCount}]";
                            t.AddToLog($" => Resetting to process {viewsToPrint.Count} views in THIS task.", true);
                        }
                    }
                }

                // No views is reported as an error status with error number 102 but still returns
                // true, because an empty match is an expected outcome rather than a failure of the
                // run.
                if (viewsToPrint == null || viewsToPrint.Count == 0)
                {
                    t.Status = Task.TaskStatusEnum.Error;
                    t.ErrorType = Task.TargetErrorType.None;
                    t.ErrorMessage = "NOTE: There were no printable views that matched the request";
                    t.ErrorNumber = 102;
                    log("NOTE: There were no printable views that matched the request");
                    return true;   // this is expected
                }

                log("Found: " + viewsToPrint.Count + " view(s) to print");
                // Runs after the suffix is settled, so a subtask or set suffix chosen above
                // reaches the option parsing.
                getOptionsFromParameters(t, filenameSuffix);

                // On the first job of the process the print manager and the options are fetched a
                // second time, this time without writing to the task output, to work around a
                // first-run setup issue.
                if (PDFClarityCreatorBase._pdfJobNumber <= 1) {
                    log("re-doing parameter set up a second time, to avoid first time issue...");
                    _printManager = PDFUtilities.GetPrintManager(_doc, PrinterName, t.TaskLogger);
                    getOptionsFromParameters(t, filenameSuffix, outputToTask: false);
                }


                // This is needed to address an issue with the sheet size being incorrect - see ID 672402090
                printPrinterHeightAndWidthForSize(t);

                // Checks for a forced view template on the chosen views before printing; any
                // changes it makes are undone by the rollback.
                PDFUtilities.CheckForceViewTemplate(_doc, t, viewsToPrint);

                if (_supportsProgress)
                {
                    // Reserves two steps per view, one for the start and one for the finish of its
                    // print, so 12 views give 24 steps.
                    _progressStatus.InitCount(viewsToPrint.Count * 2);   // The 2 is for count in and count out!
                    _progressStatus.SetProgressMessage("Found: " + viewsToPrint.Count + " view(s) to print");
                }

                // only create the target directory if we decide to print
                createTargetDirectory(_targetFolder);
                string tempDir = Path.GetTempPath();
                string tempTarget = "ClarityPDF";

                // Adds the current tick count to a fixed prefix so concurrent or repeated runs get
                // separate temp folders.
                tempDir = tempDir.CombineAndCreate(tempTarget + DateTime.Now.Ticks);
                // Recorded straight away so the finally block can delete the folder even if a
                // later step throws.
                createdTempDir = tempDir;

                log("Uses Named SheetSet: " + _viewSetFinder.UsesNamedSet);

                string xmlFile = "";

                // Optional pre-flight that checks the fonts used by the chosen views and writes
                // what it finds to the task log.
                if (t.GetParameterBool("Check for installed font", false))
                {
                    FontChecker check = new FontChecker(_doc, t.AddToLog);
                    check.CheckInModel(viewsToPrint);
                }

                // Starts as success; each route below may lower it, and the catch blocks set it to
                // false.
                result = true;
                var collationList = new List<string>();
                // Becomes true only on the per-view route when no zip is produced; in that case
                // the collated list itself is returned as the output files instead of a folder
                // scan.
                bool noExtraAction = false;

                // The folder watcher is started only for the printer whose lower-cased name
                // matches this literal; other drivers print without it.
                if (PrinterName.ToLower() == "claritypdf")
                {
                    // For the case where we are 'standard printing' or PrintMultipleSheets filenames are produced to a single folder.
                    watchForCreatedFileByClarityPDF();
                }

                if (_supportsProgress)
                {
                    // Pins the progress display at 5 with a status message while the chosen route
                    // runs.
                    _progressStatus.SetProgressConstant(5, $"Printing {viewsToPrint.Count} views");
                }


                string fileToZip;
                string outputFileToZip;
                IList<string> allfilestozip;

                #region singlePDFPrinting

                // Single-file output: either each view is printed to its own temp PDF and the PDFs
                // are combined, or everything is printed in one submit.
                if (_printSingle)
                {
                    if (_printAndCombine)
                    {
                        // Handlers are attached just for the duration of the combine call and
                        // detached in finally, so an exception cannot leave them attached to the
                        // application.
                        _app.ViewPrinting += _app_ViewPrintingGenericLogging;
                        _app.ViewPrinted += _app_ViewPrintedGenericLogging;
                        try
                        {
                            result = printAndCombineClarity(t, tempDir, viewsToPrint);
                        }
                        finally
                        {
                            _app.ViewPrinting -= _app_ViewPrintingGenericLogging;
                            _app.ViewPrinted -= _app_ViewPrintedGenericLogging;
                        }
                    }
                    else
                    {
                        result = printInASingleFellSwoop(t, tempDir, viewsToPrint);
                    }

                    // A helper reporting success is not enough: the driver may still be merging or
                    // renaming, so the final file must exist at _outputFile for the run to count
                    // as succeeded.
                    if (result)
                    {
                        // Regarding the ClarityPDF rendering -- Although the processing is complete, clarityPDF will be some additional time to merge/consolidate/rename the PDFs into 
                        // the collated output. Just because we get a result here doesn't mean the items are there yet. Then make sure the custom  printed file previously given
                        // to clarityPDF exists
                        result = File.Exists(_outputFile);
                    }

                    if (result)
                    {
                        // make an XML file for associating with this print run
                        if (_makeXMLs)
                        {
                            if (_supportsProgress)
                            {
                                _progressStatus.SetProgressMessage("Making XML metadata file for view/sheet(s)");
                            }
                            log("Making XML metadata file for view/sheet(s)");

                            // The metadata file sits next to the PDF and shares its name, e.g.
                            // "Set.pdf" gives "Set.xml".
                            xmlFile = Path.ChangeExtension(_outputFile, "xml");
                            //Associate the resulting PDFs with each corresponding sheet and view
                            AssociateXml.CreateViewSheetXML(viewsToPrint, _doc, xmlFile, "", "");
                        }

                        //Zip the pdfs and xmls
                        if (_zipOptions != null)
                        {
                            // Expands the zip file name pattern using the document and its
                            // original title.
                            fileToZip = RevitUtils.ParseFileName(_zipOptions.ZipFilename, _doc, _originalTitle, true, t);
                            // The zip is placed in the same folder as the single PDF rather than
                            // in _targetFolder.
                            outputFileToZip = Path.Combine(Path.GetDirectoryName(_outputFile), fileToZip);

                            log("Creating Zip file: " + fileToZip, true);
                            if (_supportsProgress)
                            {
                                _progressStatus.SetProgressMessage("Creating Zip file: " + fileToZip);
                            }
                            // Removes an older zip of the same name first; the impersonation flag
                            // is set when the driver was configured with a Windows user SID.
                            outputFileToZip.DeleteFileImpersonating(@"pre-existing zip file", t.AddToLog, wasHavingIssues: !string.IsNullOrEmpty(pdfDriver.WindowsUserSid));

                            // don't know the full file names for single view/sheet prints!
                            allfilestozip = new List<string> { _outputFile };
                            if(!string.IsNullOrEmpty(xmlFile) && File.Exists(xmlFile))
                                allfilestozip.Add(xmlFile);

                            ZipTask.ZipFiles(allfilestozip, outputFileToZip, $"PDF of {t.Target} from Clarity at {DateTime.Now.ToString("G")}");

                            // Short pause after zipping before the source PDF is deleted.
                            Thread.Sleep(100);
                            _outputFile.DeleteFileImpersonating(@"Existing Output File", t.AddToLog, wasHavingIssues: !string.IsNullOrEmpty(pdfDriver.WindowsUserSid));
                            // From here on _outputFile refers to the zip, so later steps see the
                            // zip and not the deleted PDF.
                            _outputFile = outputFileToZip;
                        }
                    }

                    try
                    {
                        // The route deletes its own temp folder; if this fails it is only logged,
                        // and the finally block tries again.
                        Directory.Delete(tempDir, true);
                    }
                    catch (Exception E)
                    {
                        log("Exception while deleting the temp directory: " + tempDir + " : " + E.GetType().Name + ": " + E.Message);
                    }
                }
                #endregion

                #region processMultiplePDFPrinting

                else
                {
                    // Number of files the print produced before validateFilesExist removes missing
                    // ones; comparing it with the list's count afterwards shows a partial result.
                    int groupAbsoluteCount = 0;

                    log("Printing individual files");

                    // Revit loops over the views itself and fires ViewPrinting for each one, and
                    // _app_ViewPrinting points the driver at a per-view file just in time.
                    if (_printMultiViaRevit)
                    {
                        _app.ViewPrinting += _app_ViewPrinting;
                        _app.ViewPrinted += _app_ViewPrinted;
                        try
                        {
                            // result is passed by ref and is overwritten with the Revit submit
                            // outcome.
                            collationList = printIndividualViaRevit(t, ref result, viewsToPrint, tempDir, _app);
                        }
                        finally
                        {
                            _app.ViewPrinting -= _app_ViewPrinting;
                            _app.ViewPrinted -= _app_ViewPrinted;
                        }

                        groupAbsoluteCount = collationList.Count;
                        // Only checked when printing to file; when printing to a printer, nothing
                        // appears on disk to wait for.
                        if (PrintToFile)
                        {
                            // Gives the files the per-sheet wait times the number of files, e.g. 3
                            // s × 20 = 60 s; files that never appear are removed from
                            // collationList.
                            validateFilesExist(t, _targetFolder, collationList, 10, _waitTimePerSheet * collationList.Count);
                        }
                    }
                    else
                    {
                        // Watches the output file's folder for PDFs while the per-view loop runs.
                        using (var outputs = new OutputTypeFileWatcher( (_outputFile).PathGetDirectoryNameLongPath(), logToJournal, "*.pdf"))
                        {
                            _app.ViewPrinting += _app_ViewPrintingGenericLogging;
                            _app.ViewPrinted += _app_ViewPrintedGenericLogging;

                            try
                            {
                                // Throws when not printing to file, so this route implies
                                // PrintToFile.
                                collationList = printIndividualViaClarity(t, ref result, viewsToPrint);
                            }
                            finally
                            {
                                _app.ViewPrinting -= _app_ViewPrintingGenericLogging;
                                _app.ViewPrinted -= _app_ViewPrintedGenericLogging;
                            }

                            groupAbsoluteCount = collationList.Count;
                            // Unlike the Revit-loop route this check is unconditional, which is
                            // consistent because this route already requires printing to file.
                            validateFilesExist(t, _targetFolder, collationList, 10 , _waitTimePerSheet * collationList.Count);

                            // Validate the list - is the list of sheets/pages unique or should we simply warn the end user and rename the files?
                            List<string> uniqueCollationFiles = new HashSet<string>(collationList).ToList();
                            if (uniqueCollationFiles.Count < collationList.Count)
                            {
                                t.ErrorMessage = $"Found {collationList.Count - uniqueCollationFiles.Count}/{collationList.Count} duplicates in the original file list.  Check the task PDF FileName settings to verify it will not produce the same file with different sheets.  Clarity will skip the duplicate values as output.";
                                collationList = uniqueCollationFiles;
                            }
                        }
                    }

                    _printSettingsMgr.OutputAllSizes();

                    // Without a zip the per-view files are the final outputs, so the list itself
                    // is handed back below.
                    if (!ProducesAZip())
                    {
                        noExtraAction = true;
                    }

                    // Zips every collected file, PDFs and any XMLs, into one archive in the target
                    // folder, then deletes the originals so only the zip is left.
                    if (ProducesAZip() && collationList.Count > 0)
                    {
                        string fileToZip1 = RevitUtils.ParseFileName(_zipOptions.ZipFilename, _doc, _originalTitle, true, t);
                        log("Creating zip file: " + fileToZip1, true);
                        if (_supportsProgress)
                        {
                            _progressStatus.SetProgressMessage("Creating zip file: " + fileToZip1);
                        }
                        string ZipOutputFile = Path.Combine(_targetFolder, fileToZip1);
                        ZipOutputFile.DeleteFileImpersonating(@"pre-existing zip file", t.AddToLog, wasHavingIssues: !string.IsNullOrEmpty(pdfDriver.WindowsUserSid));
                        ZipTask.ZipFiles(collationList, ZipOutputFile, "PDF of " + t.Target + " from Clarity at " + DateTime.Now.ToString("G"));

                        // Short pause after zipping before the zipped originals are deleted.
                        Thread.Sleep(100);
                        foreach (string f in collationList)
                        {
                            f.DeleteFileImpersonating(@"Created PDF", t.AddToLog, wasHavingIssues: !string.IsNullOrEmpty(pdfDriver.WindowsUserSid));
                        }
                    }

                    if (PrintToFile)
                    {
                        // Failure only when nothing at all was produced; a shortfall, e.g. 18
                        // files left out of 20, is logged but still counts as success.
                        if (collationList.Count == 0)
                        {
                            log("No output files printed!", true);
                            result = false;
                        }
                        else if (collationList.Count < groupAbsoluteCount)
                        {
                            log($"{collationList.Count}/{groupAbsoluteCount} PDF files were printed successfully", true);
                        }
                    }
                }
                #endregion

                log("Print Success: " + result);
                // Output files are reported only on success and only when printing to file.
                if (result && PrintToFile)
                {
                    if (noExtraAction)
                    {
                        if (collationList.Count > 0)
                        {
                            // An empty list is not assigned, so whatever t.OutputFiles already
                            // held is what gets logged and returned.
                            t.OutputFiles = collationList;
                        }
                        log("Passing back " + t.OutputFiles.Count + " output files.", true);
                    }
                    else
                    {
                        // Otherwise the output is found by scanning the target folder for files
                        // newer than the start of the run, which picks up a zip or a single PDF
                        // whose final name this method did not track.
                        t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, startTime);
                        log("Found " + t.OutputFiles.Count + " new files in the target folder : " + _targetFolder);
                    }
                }
            }
            catch (ClarityException ce)
            {
                // Errors with their own code carry their number and error type straight onto the
                // task.
                t.ErrorMessage = ce.Message;
                t.Status = Task.TaskStatusEnum.Error;
                t.ErrorNumber = (int)ce.ClarityErrorCode;
                t.ErrorType = ce.ErrorType;
                result = false;
            }
            catch (ApplicationException ae)
            {
                if (_doc != null)
                {
                    // Writes the exception to the Revit journal before recording it on the task.
                    _doc.Application.WriteJournalComment("Exception! " +  ae.GetType().Name + ": " + ae.Message, true);
                }
                log(ae.StackTrace);
                t.ErrorMessage = ae.Message;
                t.ErrorType = Task.TargetErrorType.None;
                t.Status = Task.TaskStatusEnum.Error;
                result = false;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ae)
            {
                t.ErrorType = Task.TargetErrorType.None;
                if (_doc != null)
                {
                    _doc.Application.WriteJournalComment("Exception! " + ae.GetType().Name + ": " + ae.Message, true);
                    if (ae.FunctionId != null)
                    {
                        _doc.Application.WriteJournalComment("Exception Detail: Func: "
                            + ae.FunctionId.Function + " File: " + ae.FunctionId.File + " Line: " + ae.FunctionId.Line.ToString()
                            , false);
                    }
                }

                log(ae.StackTrace);
                // The stack trace is appended to the task message here, unlike the
                // System.ApplicationException case above.
                t.ErrorMessage = ae.Message + "Trace: " + ae.StackTrace;
                t.ErrorType = Task.TargetErrorType.None;
                t.Status = Task.TaskStatusEnum.Error;
                result = false;
            }
            catch (Exception ex)
            {
                // attempt to target the blame if we encounter exceptions
                t.ErrorType = Task.TargetErrorType.App;
                if (_doc != null)
                {
                    _doc.Application.WriteJournalComment("Exception! " + ex.GetType().Name + ": " + ex.Message, true);
                }
                log(ex.StackTrace);
                t.ErrorMessage = ex.Message + "Trace: " + ex.StackTrace;
                t.ErrorType = Task.TargetErrorType.App;
                t.Status = Task.TaskStatusEnum.Error;
                result = false;
            }
            finally
            {
                log("Cleaning up registry");
                // This is important! Be sure that the things below cannot throw an exception!
                pdfDriver.PrintCleanup();
                // Only the run that actually launched sibling tasks logs their statuses.
                if ((subTasker != null) && subTasker.LaunchedOtherTasks)
                {
                    subTasker.LogAllSubTasksCurrentStatuses();
                }

                if (_outputWatcherClarityPDF != null)
                {
                    // Events are turned off and the handler detached before disposal, and the
                    // field is set back to null so a later run on this instance starts clean.
                    _outputWatcherClarityPDF.EnableRaisingEvents = false;
                    _outputWatcherClarityPDF.Created -= _outputWatcher_CreatedViaClarityPDF;
                    _outputWatcherClarityPDF.Dispose();
                    _outputWatcherClarityPDF = null;
                }

                // Second chance to remove the temp folder, needed when an exception skipped the
                // single-file delete or when the per-view route, which does not delete it itself,
                // ran.
                if (createdTempDir != null && Directory.Exists(createdTempDir))
                {
                    try
                    {
                        Directory.Delete(createdTempDir, true);
                    }
                    catch (Exception E)
                    {
                        log("Exception while deleting the temp directory: " + createdTempDir + " : " + E.GetType().Name + ": " + E.Message);
                    }
                }

                // Notice that we rollback the transaction in all cases because
                // we never keep changes made to the model across executions.
                // Note: The view has been modified in order to print it
                // correctly (for certain settings) but there is no reason to
                // save those changes.
                if (tr != null && tr.HasStarted())
                {
                    tr.RollBack();
                }
            }

                // Reached only when the try block ran to its end or a catch handled the error; the
                // early returns inside the try skip these activity fields.
                t.CreateActivity = result;
                t.ActivityMessage = "Created a PDF for File: " + _originalTitle;

                // FOR AIT: Pass back the URL Code that corresponds to this type of operation to provide a 
                // direct link to the operation result
                t.ActivityURL = "{Base}/RevitFile/PDF/{Project}/{ModelPath}";

                return result;
        }

        /// <summary>
        /// A zip is made whenever zip options were parsed from the task.
        /// </summary>
        private bool ProducesAZip()
        {
            return _zipOptions != null;
        }

        /// <summary>
        /// Polls the given files until each existing one has a non-zero length or maxWait seconds
        /// pass, checking every 2 s, and returns the total size seen in the last pass; files that
        /// do not exist are skipped and do not hold up the wait.
        /// </summary>
        private long validateNonZeroFileSize(IList<string> filenames, double maxWait = 15)
        {
            DateTime endTime = DateTime.Now.AddSeconds(maxWait);
            bool allNonZero = false;
            long sumLengths = 0;
            
            while (!allNonZero && (DateTime.Now < endTime))
            {
                int countOfZero = 0;
                // Both counters are reset on each pass, so the returned sum reflects only the
                // final check; comparing two calls shows whether files are still growing.
                sumLengths = 0;
                allNonZero = true;
                log("Checking to make sure that no zero-size PDFs exist.", false);
                foreach (string f in filenames)
                {
                    FileInfo info = new FileInfo(f);
                    if (info.Exists)
                    {
                        sumLengths += info.Length;
                        if (info.Length == 0)
                        {
                            allNonZero = false;
                            log($"File: { f } still has zero size. Waiting.");
                            countOfZero++;
                        }
                    }
                }
                if (countOfZero > 0)
                {
                    log($"{countOfZero} file(s) have a zero-size. May still be writing. We will wait until {endTime.ToString()}", false);
                    // Sleeps only while some file is still empty; once all are non-empty the loop
                    // ends on its condition.
                    Thread.Sleep(2 * 1000);
                }
                if (countOfZero == 0)
                {
                    log($"All files have non-zero sizes.", false);
                }
            }

            // A timeout here is only logged as a hint to raise the per-sheet wait; the caller
            // continues anyway.
            if (!allNonZero)
            {
                log("Some of the printed files still have zero filesize. Consider increasing the Max Wait Time Per Sheet?", true);
            }
            return sumLengths;
        }

        /// <summary>
        /// Waits up to maxWait seconds for the files to exist, then removes every still-missing
        /// path from the caller's list in place and sets a task message that tells a partial loss
        /// from a total loss.
        /// </summary>
        private void validateFilesExist(Task t, string outFolder, IList<string> filenames, int numTest = 10, double maxWait = 15 ) {
            IList<string> shortList = null;
            // On UNC paths, polling is limited to the last numTest names, e.g. files 16 to 25 out
            // of 25, in their original order, on the basis that later files are written last.
            if (outFolder.StartsWith(@"\\"))
            {
                log("Because we are writing to a UNC path, we will only check a maximum of " + numTest);
                shortList = filenames.Reverse().Take(numTest).Reverse().ToList();
                log($"Validating that a subset of {shortList.Count} out of {filenames.Count} files have been written...", false);
            }
            else
            {
                log($"Validating that all of the {filenames.Count} files have been written...", false);
                shortList = filenames;
            }

            bool allWritten = false;
            int numWaiting = 0;
            int prevWaiting = 0;
            // The deadline can be pushed back during the loop, so maxWait is a starting budget,
            // not a hard limit.
            DateTime endTime = DateTime.Now.AddSeconds(maxWait);
            while (!allWritten && (DateTime.Now < endTime))
            {
                log($"Validating the last {shortList.Count} files.", false);
                numWaiting = 0;
                foreach (string f in shortList)
                {
                    if (!File.Exists(f))
                    {
                        numWaiting++;
                        log("  => File not yet present: " + f, false);
                    }
                }
                if (numWaiting == 0) allWritten = true;

                if (allWritten) break;

                // Each time the number of missing files drops, the deadline is extended by a
                // quarter of maxWait; on the first pass prevWaiting is 0, so no extension can
                // happen there.
                if (numWaiting < prevWaiting)
                {   
                    int fileDiff = prevWaiting - numWaiting;
                    double extra = maxWait / 4;
                    log("Getting closer (have " + fileDiff + " more than last time), so we'll push the timeout back by " + extra + " secs");
                    endTime = endTime.AddSeconds(extra);
                }
                prevWaiting = numWaiting;
                // The poll interval is a quarter of maxWait, capped at 5 s; e.g. maxWait 8 s gives
                // 2 s and maxWait 60 s gives 5 s.
                double extraWait = Math.Min(5,maxWait/4);
                log("Sleeping for " + extraWait +" second(s) before looking again");
                Thread.Sleep((int)(extraWait*1000));
            }

            if (!allWritten) {
                int numFound = 0;
                numWaiting = 0;
                string missingFiles = "    Missing Files: ";
                // After a timeout the whole list is checked, not just the polled subset, and it is
                // walked backwards so RemoveAt does not shift indices that are still to be
                // visited.
                for (int i = filenames.Count - 1; i >= 0; i--)
                {
                    if (!File.Exists(filenames[i]))
                    {
                        missingFiles += string.Format("{0}    {1}:  {2}", Environment.NewLine, ++numWaiting, filenames[i]);
                        filenames.RemoveAt(i);
                    }
                    else
                    {
                        numFound++;
                    }
                }
                log("==> After waiting " + maxWait + " seconds, there were " + numWaiting + " files that had not appeared?", true);
                log(missingFiles, false);
                // Some files found sets a partial-loss message and returns; none found falls
                // through to the total-loss message.
                if (numFound > 0)
                {
                    t.ErrorMessage = "Some PDF files not being created? See Log.";
                    return;
                }
                t.ErrorMessage = "No PDF Files were actually created! See Log.";
            }
        }

        /// <summary>
        /// Builds the per-view file stem used on the Revit-loop route: base name, view type name,
        /// then sheet number and name for sheets or just the view name otherwise.
        /// </summary>
        private string getStandardRevitFilename(string baseName, View v)
        {
            string result = baseName + " - " + RevitUtils.getViewTypeName(v, log);
            if (v.ViewType == ViewType.DrawingSheet)
            {
                // Capture the Revit sheet number and view name (separated by a "-" in case they differ only by case)
                var s = v as Autodesk.Revit.DB.ViewSheet;
                // Sheets add their number ahead of the name, e.g. "Tower - <type name> - A1.01 -
                // Plan", so sheets whose names differ only in case still get distinct files.
                result = result + " - " + s.SheetNumber + " - " + s.ViewName(_doc);
            }
            else
            {
                result = result + " - " + v.ViewName(_doc);
            }

            // Revit PDF printing change has different behavior than the original task for dots and retains forward slashes
            // Okay - see ID 186831964 for task to change!
            result = result.Replace('.', '-');
            result = result.Replace('/', '-');

            return result;
        }


        /// <summary>
        /// Produces a list of output filenames or an empty list if no output is possible.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="success"></param>
        /// <returns></returns>
        private List<string> printIndividualViaClarity(Task t, ref bool success, IList<View> viewsToPrint)
        {
            if ( ! PrintToFile )
            {
                throw new ApplicationException("Print Multiple via Clarity collation must print to a file not a printer!");
            }

            // The views are copied into a Revit ViewSet only to be enumerated; each print below
            // uses a separate one-view set.
            ViewSet allViews = new ViewSet();

            foreach (View v in viewsToPrint)
            {
                allViews.Insert(v);
            }

            int maxWaitMilliseconds = Convert.ToInt32(_waitTimePerSheet * 1000);

            // The same sheet setting object is reused for each view, and its current set is
            // replaced on every pass.
            ViewSheetSetting viewSet = _printManager.ViewSheetSetting;

            int viewNum = 0;
            var outFilenames = new List<string>();

            foreach (View v in allViews)
            {
                viewNum++;
                log(viewNum + ": Printing View :" + v.Name);

                if (_supportsProgress)
                {
                    _progressStatus.OnProgress($"Printing View ({viewNum}/{viewsToPrint.Count}): {v.Name}");
                }


                ViewSet tSet = new ViewSet();
                tSet.Insert(v);
                // Narrows the current set to this single view, so the submit prints only it.
                viewSet.CurrentViewSheetSet.Views = tSet;

                try
                {
                    // An in-session set must be saved under a new, tick-stamped name, while a
                    // named set can be saved in place; save errors are ignored and printing goes
                    // ahead.
                    if (viewSet.CurrentViewSheetSet is InSessionViewSheetSet)
                    {
                        viewSet.SaveAs("Temp" + DateTime.Now.Ticks);
                    }
                    else
                    {
                        viewSet.Save();
                    }
                }
                catch { }


                // The base class works out this view's output path.
                string fullFile = setPrintFile(t, v);
                string fileName = Path.GetFileName(fullFile);

                t.AddToLog($"Printing View ({viewNum}/{allViews.Size}): {RevitUtils.GetViewDescription(v,_doc)}: {fileName}", true);
                // Paths longer than 256 characters are only warned about; printing is still
                // attempted.
                if (fullFile.Length > 256)
                {
                    log("WARNING: Full filename is more than 256 characters - may exceed maximum path length. Consider changing PDF filename or the underlying data", true);
                }
                bool made = printManagerSubmit(fullFile, v, null, false);
                // Once any file has been collected, one failed submit does not turn success back
                // to false; e.g. fail, ok, fail gives false, true, true.
                success = made || outFilenames.Count > 0;


                if (!made)
                {
                    log("Note: Print did not return success from Revit submit for : " + _printManager.PrintToFileName, true);
                }
                PostSubmit(fullFile, v);
                log("Post Submit Printed View: " + v.Name + " to " + fullFile, false);

                if (made)
                {
                    // Polls for this view's file for up to the per-sheet wait; e.g. 3 s gives a
                    // 3000 ms limit.
                    Clarity.SysUtils.ProgressiveWait.Wait(maxWaitMilliseconds, () => { return File.Exists(fullFile); }, (a) => log(a),"files to appear on disk");

                    if (!File.Exists(fullFile))
                    {
                        log($"WARNING: Waited 'Max wait time per sheet ({_waitTimePerSheet})' for view #{viewNum}/{allViews.Size}:{RevitUtils.GetViewDescription(v,_doc)} to create file : {fileName} on disk but never saw it. Verify that all sheets after this one are valid.  Proceeding with PDF print.", true);
                        if (_supportsProgress)
                        {
                            _progressStatus.OnProgress("Failure printing view: " + v.Name);
                        }
                    }

                    if (_supportsProgress)
                    {
                        _progressStatus.OnProgress("Printed View: " + v.Name);
                    }
                    // A submitted file is added even if it was not seen within the wait; the later
                    // validateFilesExist call in execute removes it if it still never appears.
                    outFilenames.Add(fullFile);

                    if (_makeXMLs)
                    {
                        // make an XML file for associating with this print run
                        log("Making XML metadata file for view/sheet");
                        // The XML shares the PDF's name and is added only if it was actually
                        // written, so the zip and output list include it.
                        string xmlFile = Path.ChangeExtension(fullFile, "xml");
                        AssociateXml.CreateViewSheetXML(new View[] { v }, _doc, xmlFile, "", "");
                        if (File.Exists(xmlFile))
                        {
                            outFilenames.Add(xmlFile);
                        }
                    }
                }
            }
            return outFilenames;
        }

        /// <summary>
        /// Submits every view in one Revit print, with the per-view file names supplied by the
        /// ViewPrinting handler, then waits until as many new files as views show up in the target
        /// folder and returns them.
        /// </summary>
        private List<string> printIndividualViaRevit(Task t, ref bool success, IList<View> viewsToPrint, string tempDir, Autodesk.Revit.ApplicationServices.Application _app)
        {
            // Taken before submitting, so that files newer than this moment are the ones this
            // print produced.
            DateTime before = DateTime.Now;
            ViewSet allViews = new ViewSet();

            foreach (View v in viewsToPrint)
            {
                allViews.Insert(v);
            }

            int maxWait = Convert.ToInt32(_waitTimePerSheet * 1000);

            // With a named set, the set's own views replace the chosen list, so the expected file
            // count is the named set's size.
            if (_viewSetFinder.UsesNamedSet)
            {
                allViews = _viewSetFinder.NamedSet;
            }

            ViewSheetSetting viewSet = _printManager.ViewSheetSetting;

            var outFilenames = new List<string>();

            t.AddToLog("Printing all " + allViews.Size + " view(s) via Revit...", true);
            if (_viewSetFinder.UsesNamedSet)
            {
                viewSet.CurrentViewSheetSet = _viewSetFinder.NamedSheetSet;
            }
            else
            {
                viewSet.CurrentViewSheetSet.Views = allViews;
            }

            // Saving the set is best effort; a failure is logged and the print still goes ahead
            // with the current set.
            try
            {
                bool outcome = false;
                if (viewSet.CurrentViewSheetSet is InSessionViewSheetSet)
                {
                    outcome = viewSet.SaveAs("Temp" + DateTime.Now.Ticks);
                }
                else
                {
                    outcome = viewSet.Save();
                }
                log("Temporary Sheet Set Save: " + outcome);
            }
            catch (Exception x)
            {
                log("Possible Issue: Unable to save sheet set temporarily... " + x.GetType().Name + ": " + x.Message, false);
            }
            // One submit covers the whole set; the first view and the temp folder are passed along
            // for the base class's print setup.
            success = printManagerSubmit(_outputFile, viewsToPrint.FirstOrDefault(), tempDir, true);
            PostSubmit(_outputFile, (Autodesk.Revit.DB.View)null);

            log("Revit print success: " + success);

            if (success)
            {
                if (PrintToFile)
                {
                    // Instead of using TaskUtilities.RetrieveFilesSince (which rarely works the first time
                    // it is asked), we use Waits underneath and call RetrieveFilesSince() once with the agreed
                    // files we expect...
                    
                    Clarity.SysUtils.ProgressiveWait.Wait(maxWait, () => {  return TaskUtilities.RetrieveFilesSince(_targetFolder, before).Count == allViews.Size; },
                                    (a) => log(a), "files to appear on disk");

                    // Scans once more after the wait, so a timeout still returns whatever files
                    // did appear.
                    outFilenames = TaskUtilities.RetrieveFilesSince(_targetFolder, before);
                    log("Found " + outFilenames.Count + " new files in the target folder : " + _targetFolder);

                }
                else
                {
                    log("Printed " + allViews.Size + " files to the printer");
                }

            }

            // XML metadata is not produced on this route; asking for it only leads to a log
            // message.
            if (_makeXMLs)
            {
                log("XML metadata file creation for view/sheet is not supported for Revit Collation with Multiple output files.", true);
            }
            return outFilenames;
        }

        /// <summary>
        /// Prints each view to a numbered PDF in the temp folder, waits until the files exist and
        /// stop changing size, combines them into one PDF and moves that PDF to _outputFile; failed
        /// views are reported on t.ErrorMessage and the method itself returns true.
        /// </summary>
        private bool printAndCombineClarity(Task t, string tempDir, IList<View> viewsToPrint)
        {
            if (!PrintToFile)
            {
                throw new ApplicationException("Print Multiple via Revit collation must print to a file not a printer!");
            }
            bool result = true;
            int viewNum = 0;

            var viewSet = _printManager.ViewSheetSetting;
            // Each submit prints only the view it is given.
            _printManager.PrintRange = PrintRange.Current;

            int maxWaitMilliseconds = Convert.ToInt32(_waitTimePerSheet * 1000);

            int printsSuccessful = 0;
            var outputFiles = new List<string>();
            foreach (View v in viewsToPrint)
            {
                log("Printing View: " + v.Name);
                if (v is ViewSheet)
                {
                    var sheet = v as ViewSheet;
                    t.AddToLog($"Printing view ({viewNum+1}/{viewsToPrint.Count}): {sheet.SheetNumber}: {v.Name}", true);
                    if (_supportsProgress)
                    {
                        _progressStatus.OnProgress($"Printing View ({viewNum + 1}/{viewsToPrint.Count}): {sheet.SheetNumber}: {v.Name}");
                    }

                }
                else
                {
                    t.AddToLog($"Printing View ({viewNum+1}/{viewsToPrint.Count}): {v.Name}", true);
                    if (_supportsProgress)
                    {
                        _progressStatus.OnProgress($"Printing View ({viewNum + 1}/{viewsToPrint.Count}): {v.Name}");
                    }
                }
                // Temp names follow view order, 0.pdf, 1.pdf and so on, and viewNum advances even
                // for failed views, so the numbers stay lined up with positions in viewsToPrint.
                string title = viewNum + ".pdf";
                string fullFileName = Path.Combine(tempDir, title);

                // Points the driver at this view's temp file before the submit.
                pdfDriver.PrintSetup(fullFileName, tempDir);

                bool made = printManagerSubmit(fullFileName, v, null, false);
                log("Print Success: View: " + v.Name + " success: " + made);

                // Fixed 1 s pause after each submit, before polling for the file.
                Thread.Sleep(1000);

                ProgressiveWait.Wait(maxWaitMilliseconds, () => File.Exists(fullFileName), (a) => log(a), "files to appear on disk");
                if (!File.Exists(fullFileName))
                {
                    log($"File on disk was never found for view {viewNum} - {v.Name} after maximum wait time ({maxWaitMilliseconds}). Continuing to process the next view!");
                }
                // Only views whose submit succeeded are added to the list for validation; a
                // missing file is only logged and the loop carries on to the next view.
                if (made)
                {
                    if (_supportsProgress)
                    {
                        _progressStatus.OnProgress("Printed View: " + v.Name);
                    }
                    outputFiles.Add(fullFileName);
                    printsSuccessful++;
                }
                else
                {
                    if (_supportsProgress)
                    {
                        _progressStatus.OnProgress("Failure printing view: " + v.Name);
                    }
                }

                viewNum++;
            }
            // Called once with the temp folder and the whole view list, after all views have been
            // submitted.
            PostSubmit(tempDir,  viewsToPrint);
            if (printsSuccessful < viewsToPrint.Count)
            {
                // Everything was not printed successfully!
                t.ErrorMessage = $"{printsSuccessful}/{viewsToPrint.Count} PDF Files were actually created! See Log";
            }
            // The wait budget scales with the number of views, e.g. 2 s × 15 = 30 s; missing files
            // are removed from outputFiles before the size checks.
            validateFilesExist(t, tempDir, outputFiles, 10, _waitTimePerSheet * viewsToPrint.Count);
            // I added the validateNonZeroFileSize because I was seeing some zero file size files created via print setup
            // but then they were rewritten with non-zero filesizes sometime later...I was getting complaints about not
            // being able to combine non-zero sized PDFs :)
            long filesizesum = validateNonZeroFileSize(outputFiles, _waitTimePerSheet * viewsToPrint.Count);

            // When files are printing directly to a network drive & a laptop has to go through the VPN...issues.
            // Add this extra wait to try to avoid crashing...
            t.TaskLogger.Log("Wait extra");
            Thread.Sleep(2*1000);
            // A second size check after a 2 s pause; if the total has changed, files are still
            // growing, so one more 2 s pause is given before combining.
            if (filesizesum != validateNonZeroFileSize(outputFiles, _waitTimePerSheet * viewsToPrint.Count))
            {
                t.TaskLogger.Log("File Sizes are still changing. Wait extra.");
                Thread.Sleep(2 * 1000);
            }
            if (_supportsProgress)
            {
                _progressStatus.SetProgressConstant(85, "Consolidating views");
            }
            t.AddToLog("Consolidating PDF Files in " + tempDir, true);
            string outFile = "";
            try
            {
                // The combine step gets the views and the folder and returns the path of the
                // merged file.
                outFile = PDFCombineRevitProjectOutput.CombineViewPDFs(viewsToPrint, tempDir, t.TaskLogger);
            }
            catch
            {
                // Any failure of the first combine attempt leads to a 2 s pause and one retry; a
                // second failure goes up to execute's handlers.
                t.TaskLogger.Log("Consolidating, not ready. Wait a bit.");
                Thread.Sleep(2 * 1000);
                outFile = PDFCombineRevitProjectOutput.CombineViewPDFs(viewsToPrint, tempDir, t.TaskLogger);
            }

            // Any old output is removed first, because File.Move throws when the destination file
            // already exists.
            _outputFile.DeleteFileImpersonating(@"existing output file", t.AddToLog, wasHavingIssues: !string.IsNullOrEmpty(pdfDriver.WindowsUserSid));
            File.Move(outFile, _outputFile);
            if (_supportsProgress)
            {
                _progressStatus.SetProgressConstant(90, "Consolidated views");
            }
            _printSettingsMgr.OutputAllSizes();

            return result;
        }

        /// <summary>
        /// Prints all of the views to the single output file and waits for the file to appear.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="tempDir"></param>
        /// <param name="viewsToPrint"></param>
        /// <returns></returns>
        private bool printInASingleFellSwoop(Task t, string tempDir, IList<View> viewsToPrint)
        {
            if (!PrintToFile)
            {
                throw new ApplicationException("Print Multiple via Revit collation must print to a file not a printer!");
            }

            log("Uses Named SheetSet: " + _viewSetFinder.UsesNamedSet);

            // The sheet setting is disposed at the end of the block, including on the early
            // returns below.
            using (var viewset = _printManager.ViewSheetSetting)
            {
                // A named set from the task is used as is; otherwise a new set is built from the
                // chosen views.
                if (_viewSetFinder.UsesNamedSet)
                {
                    viewset.CurrentViewSheetSet = _viewSetFinder.NamedSheetSet;

                }
                else
                {
                    viewset.CurrentViewSheetSet = viewset.InSession;
                    ViewSet tempSet = new ViewSet();
                    foreach(View v in viewsToPrint)
                    {
                        // Views that cannot be printed are left out, so the set may hold fewer
                        // views than requested.
                        if (v.CanBePrinted)
                        {
                            tempSet.Insert(v);
                        }
                    }

                    log("Attempting to set in-session views to list of: " + tempSet.Size);
                    // A failure to set the in-session views is only logged; the steps below try
                    // again by other means.
                    try
                    {
                        viewset.InSession.Views = tempSet;
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException are)
                    {
                        log("Exception attempting to update in-session: " + are.GetType().Name + ": " + are.Message);
                        log("Function: " + are.FunctionId.Function + " Line: " + are.FunctionId.Line);

                    }

                    // The in-session set is saved under a new tick-stamped name, after which the
                    // document is regenerated before the saved set is looked up again.
                    string newViewsetName = "CPS" + DateTime.Now.Ticks;
                    bool outcome = viewset.SaveAs(newViewsetName);

                    log("Saved ViewSheetSettings: " + outcome);

                    _doc.Regenerate();

                    log("Retrieving saved sheet set: " + newViewsetName);
                    // When the saved set is found, it becomes current, is given the views
                    // explicitly and is saved again; when it is not found, the views are put on
                    // the in-session set directly.
                    var gotView = _viewSetFinder.GetSpecificViewSheetSets(newViewsetName, true);
                    if (gotView != null)
                    {
                        log("Found it");
                        viewset.CurrentViewSheetSet = (Autodesk.Revit.DB.IViewSheetSet)gotView;
                        log("Checking it for views " + gotView.Views.Size);
                        gotView.Views = tempSet;
                        log("re-saving");
                        try
                        {
                            viewset.Save();

                        }
                        catch (Autodesk.Revit.Exceptions.ApplicationException are)
                        {
                            log("Exception attempting to re-save: " + are.GetType().Name + ": " + are.Message);
                            log("Function: " + are.FunctionId.Function + " Line: " + are.FunctionId.Line);

                        }
                    }
                    else
                    {
                        log("Does in-session have views? In-session has: " + viewset.InSession.Views.Size);
                        _printManager.ViewSheetSetting.CurrentViewSheetSet = viewset.InSession;
                        log("What is the CurrentViewSheetSet? Is it InSession?" + (viewset.CurrentViewSheetSet is InSessionViewSheetSet));
                        log("Current ViewSetViews: " + viewset.CurrentViewSheetSet.Views.Size);
                        viewset.CurrentViewSheetSet.Views = tempSet;
                        log("Current ViewSetViews After: " + viewset.CurrentViewSheetSet.Views.Size);
                    }
                }
                log("Currently printing " + viewset.CurrentViewSheetSet.Views.Size + " views. ", true);
                log("Printing a single file: " + _printManager.PrintToFileName, false);

                // Any earlier file at the output path is deleted before printing, so the existence
                // checks below reflect only this run.
                _outputFile.DeleteFileImpersonating(@"Print To File name", t.AddToLog, wasHavingIssues: !string.IsNullOrEmpty(pdfDriver.WindowsUserSid));

                bool success = false;
                // Watches the output folder for PDFs during the submit and is disposed before the
                // wait loop below begins.
                using (var outputs = new OutputTypeFileWatcher((_outputFile).PathGetDirectoryNameLongPath(), _outputFile, logToJournal, "*.pdf"))
                {
                    success = printManagerSubmit(_outputFile, viewsToPrint.FirstOrDefault(), null, true);
                    // Returns straight away when the file is already there after the submit;
                    // success is the submit's own result, not the existence check.
                    if (System.IO.File.Exists(_outputFile))
                    {
                        log("PDF output file: " + Path.GetFileName(_outputFile));
                        return success;
                    }
                }


                _printSettingsMgr.OutputAllSizes();

                int maxWaitMilliseconds = Convert.ToInt32(_waitTimePerSheet * 1000);
                log($"Waiting {_waitTimePerSheet} s per sheet for PDF output file {Path.GetFileName(_outputFile)}", false);
                // Polls once per view in the current set, sleeping one per-sheet wait between
                // checks; e.g. 30 views at 2 s allow about 60 s, with a progress line at checks 0
                // and 20.
                for (int i = 0; i < viewset.CurrentViewSheetSet.Views.Size; i++)
                {
                    if (System.IO.File.Exists(_outputFile))
                        break;
                    Thread.Sleep(maxWaitMilliseconds);
                    if (i % 20 == 0)
                    {
                        log($"{i}/{viewset.CurrentViewSheetSet.Views.Size} - Still Waiting for output file: {Path.GetFileName(_outputFile)} ", false);
                    }
                }
                // Final check after the last sleep, because the loop can end without seeing the
                // file even when it appeared during that sleep.
                if (System.IO.File.Exists(_outputFile))
                {
                    log("PDF output file: " + Path.GetFileName(_outputFile));
                    return success;
                }

                // Not finding the file gives a task message and false, even when the submit itself
                // reported success.
                t.ErrorMessage = $"PDF output file {_outputFile} was not created? See Log.";
                log($"PDF output file {Path.GetFileName(_outputFile)} not found with wait time {_waitTimePerSheet} per sheet.  Increase task wait time value to allow more time for PDF driver processing.", true);
                return false;
            }
        }
    }
}
