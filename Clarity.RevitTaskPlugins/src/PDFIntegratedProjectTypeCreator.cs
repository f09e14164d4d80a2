/*
 * Exports PDFs from each Revit model listed in a task's project parameters, then gathers them into
 * the task's output. execute reads the model list and may filter it by filename wildcards. For
 * each model it opens the model into its own temporary folder, starts a transaction so nothing is
 * saved, picks the views to print, exports them there, then rolls back and closes the model. The
 * exported paths collect in one list that, after the loop, goes to postProcessFilesSingle (merge
 * into one PDF) or postProcessFilesMulti (zip or copy into the target folder). The fields _doc,
 * _originalTitle, _viewTable and _pdfJobNumber carry state across models.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Clarity.PluginAPI;
using Clarity.FileAccessor;
using Clarity.DesktopConnectorService.DesktopConnector;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.RevitTaskUtils;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using Clarity.TaskPlugInUtility;
using ApplicationException = System.ApplicationException;
using AutodeskApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

/*
 * This task is almost exactly a replica of the Standard PDFTaskCreator task, but
 * instead of finding an open document and outputting from that, iterates over a list of Project
 * models to print (found from the Task Project parameters).
 */

namespace Telsavia.RevitTaskPlugins
{
	/// <summary>
	/// Description of PDFIntegratedProjectTypeCreator.
	/// </summary>
	internal class PDFIntegratedProjectTypeCreator
	{
		/// <summary>
		/// Starts as the document from the parameters; execute replaces it with each opened project
		/// model in turn, so after the loop it refers to the last model opened.
		/// </summary>
		protected Document _doc;
		private Task _currentTask;

        /// <summary>
        /// execute requires this to be non-null only for the one target type it checks, and hands
        /// it to the open utility for every model.
        /// </summary>
        private IDictionary<string, IProjectFileAccessor> _projectFileAccessor;

        /// <summary>
        /// Final destination for combined or copied outputs, also passed to the option and zip
        /// helpers; getOutputFile does not prefix it when it is null or empty.
        /// </summary>
        private string _targetFolder;

        private ViewSetFinder _viewSetFinder;
        /// <summary>
        /// Overwritten for each model that gets past opening, so the combined file named by
        /// getOutputFile takes its name from the last such model.
        /// </summary>
        private string _originalTitle;
        /// <summary>
        /// Counts models whose export returned true and were closed; execute compares it with the
        /// model count to decide overall success. It is only ever incremented in this class.
        /// </summary>
        private int _pdfJobNumber;

        /// <summary>
        /// Filled from the first model whose views are found and kept for all later models, because
        /// the assignment in execute leaves it unchanged once set.
        /// </summary>
        private DataTable _viewTable;
		
		/// <summary>
		/// Only stores its inputs; nothing is opened here. The task passed here becomes
		/// _currentTask, which is used for logging and for the combined filename, while execute
		/// works on its own task argument.
		/// </summary>
		public PDFIntegratedProjectTypeCreator(PDFParam paramsIn,
		                               Task t, 
		                               IDictionary<string, IProjectFileAccessor> projectFileAccessor)
        {
			_doc = paramsIn.Doc;
			_currentTask = t;
            _projectFileAccessor = projectFileAccessor;
            _targetFolder = paramsIn.TargetFolder;

            // Initial title from the task's original path; execute replaces it per model, falling
            // back to the document title.
            _originalTitle = Path.GetFileName(t.OriginalPath);

		}
		
		/// <summary>
		/// This method will find the model listed in the Clarity Task to print from.
		/// </summary>
		internal bool execute(Task t)
		{
		    // Starts from no error; the catch blocks below overwrite the error fields on failure.
		    t.ErrorType = Task.TargetErrorType.NONE;
		    bool pdfGood = true;
            
            // One temp folder per task id, e.g. id 42 gives <temp>/PDFP_42. Each model later gets
            // a subfolder inside it, and the whole tree is deleted in the outer finally.
            string tempLocation = SysIOExtension.CombineAndCreate(Path.GetTempPath(), $"PDFP_{t.Id}");

            // Collects full paths of every exported PDF, plus XML files in multi-file mode, across
            // all models; it feeds post-processing and also drives deletion of their folders at
            // the end.
            IList<string> pdfFiles = new List<string>();
			try
			{
			    // Fails before any model is touched when that target type has no accessor; the
			    // outer catch records it as the task error.
			    if ((t.TargetType == "PROJECTWISE") && _projectFileAccessor == null)
			    {
			        throw new Exception($"The plugin has not been initialized with a {t.TargetType} file accessor!");
			    }

                // read param       

			    // [Service_Task_Param] Name='Project Models,Project Models To Print'
			    IList<ProjectTaskModelTargetEx> projectTaskModelTargetEx = ProjectTaskModels.getProjectFiles(t);

			    // A missing parameter defaults to *, which means no filtering.
			    string filter = t.GetParameterValue("Filename Wildcards", "*");

                if (string.IsNullOrEmpty(filter) || filter == "*")
                {
                    // Both branches stop the whole task with a no-results error when the list is
                    // empty, so the loop never runs on zero models.
                    _currentTask.AddToLog($"There are {projectTaskModelTargetEx.Count} file(s) to create PDF from the project.", force: true);
                    if (projectTaskModelTargetEx.Count == 0)
                    {
                        throw new ClarityException("There were no files to publish?", ClarityErrorCode.CodeE660_TaskTypeXReturnedNoResults);
                    }
                }
                else 
                {
                    var filteredList = ProjectTaskModels.FilterList(projectTaskModelTargetEx, filter);

                    _currentTask.AddToLog($"Filtered to create PDFs for {filteredList.Count} out of {projectTaskModelTargetEx.Count} files in the project.", force: true);
                    // The filtered list replaces the full one, so the final success check uses the
                    // filtered count, e.g. 3 of 10 files matching means success needs 3 successful
                    // exports.
                    projectTaskModelTargetEx = filteredList;

                    if (projectTaskModelTargetEx.Count == 0)
                    {
                        throw new ClarityException("There were no files meeting the file task filters to publish?", ClarityErrorCode.CodeE660_TaskTypeXReturnedNoResults);
                    }
                }


                // Uses the application of the document given at construction, before _doc is
                // replaced by the first project model.
                RevitProjectTaskOpenUtils projectTaskOpen = new RevitProjectTaskOpenUtils(t, _doc.Application, _projectFileAccessor);

                // The manager can be null depending on target type and the config flag read here
                // (default true); every use below checks for null.
                var desktopConnectorManager = DesktopConnectorManager.Factory.getTaskExecuteDesktopConnectorMgr(t.TargetType, ReadTaskConfig.Read("ClarityRevitTaskServer.dll.config", "DesktopConnectorChecks", true), t.AddToLog);

                // A failed preparation is only logged and processing continues.
                if ((desktopConnectorManager != null) && !desktopConnectorManager.PrepareToOpenDocument())
                {
                    t.AddToLog($"Unable to launch a valid desktop connector instance for {WindowsIdentity.GetCurrent().Name}. BIM360 links might not resolve correctly.", force: true);
                }

                foreach (ProjectTaskModelTargetEx modelTarget in projectTaskModelTargetEx)
                {
                    Transaction revitTransaction = null;
                    Document projectDoc = null;

                    bool projectPdfGood = false;

                    // Per-model folder, e.g. model A.rvt gives <tempLocation>/A; keeping models
                    // apart means the folder scan after export sees only this model's PDFs.
                    string tempRevitOpenLocation = SysIOExtension.CombineAndCreate(tempLocation, Path.GetFileNameWithoutExtension(modelTarget.Name) ?? "" );
                    
                    try
                    {
                        // open
                        _doc = projectDoc = projectTaskOpen.Open(modelTarget, tempRevitOpenLocation);

                        // With broken links the model is closed and execute returns false at once,
                        // skipping remaining models, post-processing and the activity fields at
                        // the end; the finally blocks still run and remove the temp folders.
                        if (!MissingLinks.AreLinksOk(t, _doc))
                        {
                            projectTaskOpen.CloseAndResetDocumentToOriginal(_doc, null);
                            desktopConnectorManager?.releaseMutex();
                            return false;
                        }

                        // Any change made while preparing the print happens inside this
                        // transaction, which is rolled back before each close so the model is left
                        // unsaved.
                        revitTransaction = new Transaction(_doc, "PDF Task");

                        revitTransaction.Start();

                        // The sheet order parameter is passed only when Single PDF is on (default
                        // true); otherwise an empty string.
                        _viewSetFinder = new ViewSetFinder(_doc, _doc.Title, (string msg) => t.AddToLog(msg), 
                            t.GetParameterBool("Single PDF", true)?t.GetParameterValue("Sheet Order Parameter"):"");

                        // Prefers the file name of the path the model was opened from, falling
                        // back to the document title when that is empty.
                        _originalTitle = Path.GetFileName(projectTaskOpen.NewPath);
                        if (string.IsNullOrEmpty(_originalTitle))
                        {
                            _originalTitle = _doc.Title;
                        }

                        // Options are built per model from task parameters; a null ExportOptions
                        // throws, and the per-model ClarityException catch records it and moves to
                        // the next model.
                        var pdfOptions = new PDFIntegratedOptionsFromTask(t, _doc, _targetFolder, _originalTitle);

                        var revitExportOptions = pdfOptions.ExportOptions;

                        if (revitExportOptions == null)
                        {
                            throw new ClarityException("Unable to parse Revit Export Options for PDF!", ClarityErrorCode.CodeE1_Error_Parsing_Input_Parameters);
                        }


                        IList<View> viewSetToPrint;
                        // Only System.ApplicationException from the view lookup is caught here;
                        // the model is closed without saving and the loop moves on without
                        // counting it.
                        try
                        {
                            viewSetToPrint = _viewSetFinder.getViewsToPrint(t.GetParameterValue("View/Sheet Set To Print"));

                            // An empty match skips the model without a task error, but leaves
                            // _pdfJobNumber unchanged, so even one such model makes the final
                            // success check false.
                            if ((viewSetToPrint == null) || (viewSetToPrint.Count == 0))
                            {
                                t.AddToLog($"  File: {_originalTitle} : There were no printable views that matched the request.", force: true);

                                //we do not want to save the model after a print!
                                if ((revitTransaction != null) && (revitTransaction.HasStarted()))
                                {
                                    revitTransaction.RollBack();
                                }

                                t.AddToLog($"  Closing file: {_originalTitle}");
                                projectTaskOpen.CloseAndResetDocumentToOriginal(_doc, null);
                                continue;
                            }

                        }
                        catch (System.ApplicationException appex)
                        {
                            t.AddToLog(appex.Message, force: true);
                            if ((revitTransaction != null) && (revitTransaction.HasStarted()))
                            {
                                revitTransaction.RollBack();
                            }

                            t.AddToLog($"  Closing the model: {modelTarget.Name}", force: true);
                            _doc.Close(saveModified: false);
                            continue;
                        }

                        t.AddToLog($"  Found: {viewSetToPrint.Count} view(s) to print", force: true);

                        PDFUtilities.CheckForceViewTemplate(_doc, t, viewSetToPrint);

                        // Maps expected output file names to views; used below to attach XML
                        // metadata and to flag files with unexpected names.
                        var viewDictionary = pdfOptions.GetExpectedViewNames(viewSetToPrint);

                        _viewTable = _viewTable ?? pdfOptions.getViewTable(viewSetToPrint);    //will not overwrite a view table if it is already found - for combined exports PDFs

                        if (pdfOptions.CheckFonts)
                        {
                            // Font checking is optional and driven by the task options.
                            var fontChecker = new FontChecker(_doc, t.AddToLog);
                            fontChecker.CheckInModel(viewSetToPrint);
                        }

                        // need to remove duplicates in rare cases where Revit thinks the family is
                        // shared but it is not
                        List<ElementId> viewIdsToPrint = viewSetToPrint.GroupBy(v => v.Id).Select(g => g.First().Id).ToList();

                        // Grouping by Id keeps the first of each, e.g. 5 views with one repeated
                        // give 4 ids; only a warning is logged, export uses the unique ids, and
                        // expectedTotal below still uses the original count.
                        if (viewIdsToPrint.Count != viewSetToPrint.Count)
                        {
                            t.AddToLog(
                                $"WARNING: There are duplicate views in the list of views to print. This may cause unexpected results. Found {viewSetToPrint.Count} but only {viewIdsToPrint.Count} unique views");
                        }


                        // Revit will create it's own subfolder to hold the resulting PDF if the 
                        // folder is anything but an absolute path, hence, we need to create our own
                        // temporary directory to export to so the files successfully output.
                        //  so, we create a subfolder within the user's temporary folder, and use that
                        //  for the PDF export destination

                        using (new OutputTypeFileWatcher(tempRevitOpenLocation, (msg) => t.AddToLog(msg), "*.pdf"))
                        {

                            // Besides this return value, the folder is scanned afterwards to see
                            // what was actually written.
                            projectPdfGood = _doc.Export(tempRevitOpenLocation, viewIdsToPrint, revitExportOptions);

                        }

                        // Only top-level PDFs in this model's own folder are counted.
                        string[] results = Directory.GetFiles(tempRevitOpenLocation, "*.pdf", SearchOption.TopDirectoryOnly);

                        // With no file at all the model is rolled back and closed, then the throw
                        // is recorded by the per-model catch and the loop continues.
                        if ((results == null) || (results.Length == 0))
                        {
                            revitTransaction.RollBack();
                            projectTaskOpen.CloseAndResetDocumentToOriginal(_doc, null);
                            throw new ClarityException("No files were created with Revit Export!", ClarityErrorCode.CodeE1_Error_Parsing_Input_Parameters);
                        }

                        // Expect 1 file in single mode, else one per view in the original list;
                        // e.g. 4 views exported to 3 files logs 3/4. A mismatch is only logged.
                        var expectedTotal = t.GetParameterBool("Single PDF", true) ? 1 : viewSetToPrint.Count;
                        if (results.Length != expectedTotal)
                        {
                            t.AddToLog($"{results.Length}/{expectedTotal} files were created successfully for {_doc.Title}.");
                        }

                        if (projectPdfGood)
                        {
                            if (t.GetParameterBool("Single PDF", true))
                            {
                                // In single mode only the first file found is kept, even if the
                                // folder holds more.
                                var newFile = results.First();

                                pdfFiles.Add(newFile);
                                if (pdfOptions.MakeXMLs)
                                {
                                    t.AddToLog("XML files are not supported for Single PDF Project-based tasks!", true);
                                }
                            }
                            else
                            {
                                foreach (var newFile in results)
                                {
                                    pdfFiles.Add(newFile);
                                    if (pdfOptions.MakeXMLs)
                                    {
                                        t.AddToLog("Making XML metadata file for view/sheet");
                                        // The XML sits beside its PDF with the same name and an
                                        // .xml extension, and is added to the outputs only if it
                                        // was actually written.
                                        string xmlFile = Path.ChangeExtension(newFile, "xml");
                                        if (viewDictionary.ContainsKey(Path.GetFileName(newFile)))
                                        {
                                            AssociateXml.CreateViewSheetXML(new[] {viewDictionary[Path.GetFileName(newFile)]}, _doc, xmlFile);
                                            if (File.Exists(xmlFile))
                                            {
                                                pdfFiles.Add(xmlFile);
                                            }
                                        }
                                    }

                                    // Files with names the options did not predict are still kept
                                    // in the output; only a log line is written.
                                    if (!viewDictionary.ContainsKey(Path.GetFileName(newFile)))
                                    {
                                        t.AddToLog("Unable to find expected output file " + Path.GetFileName(newFile), force: true);
                                    }
                                }
                            } 

                            // per task, we need to roll back the transaction to leave the model untouched!
                            if ((revitTransaction != null) &&
                                (revitTransaction.HasStarted()))
                            {
                                revitTransaction.RollBack();
                            }
                            t.AddToLog($"Closing Document: {Path.GetFileName(modelTarget.Name)}", force: true);
                            projectTaskOpen.CloseAndResetDocumentToOriginal(_doc, null);

                            // Reached only when Export returned true, so this counts successful
                            // models for the final check.
                            _pdfJobNumber++;
                        }
                        else
                        {
                            // Export returned false: the model is rolled back and closed without
                            // being counted, and none of its files are added to the list.
                            revitTransaction.RollBack();
                            projectTaskOpen.CloseAndResetDocumentToOriginal(_doc, null);
                        }

                    } //first try
                    catch (ClarityException cex)
                    {
                        // Each per-model catch records the error on the task and the loop goes on
                        // to the next model.
                        t.ErrorMessage = cex.Message;
                        t.Status = Task.TaskStatusEnum.Error;
                        t.ErrorNumber = (int)cex.ClarityErrorCode;
                        t.ErrorType = cex.ErrorType;
                        projectPdfGood = false;

                    }
                    catch (AutodeskApplicationException autoEx)
                    {
                        // Revit API errors are logged with the file name and recorded with error
                        // type NONE.
                        _currentTask.AddToLog($@"Autodesk error '{autoEx.Message}' occurred processing file: {modelTarget.Name}", force: true);
                        t.SetErrorMessage($@"Autodesk error '{autoEx.Message}' occurred processing file: {modelTarget.Name}", Task.TargetErrorType.NONE, true, true);
                    }
                    catch (ApplicationException ex)
                    {
                        // Writes the failure into the Revit journal as well as the task log.
                        _doc?.Application.WriteJournalComment("Exception! " + ex.GetType().Name + ": " + ex.Message, true);

                        _currentTask.AddToLog(ex.StackTrace);

                        _currentTask.AddToLog($@"Application error '{ex.Message}' occurred processing file: {modelTarget.Name}", force: true);

                        t.SetErrorMessage($@"Application error '{ex.Message}' occurred processing file: {modelTarget.Name}", Task.TargetErrorType.NONE, true, true);
                    }
                    catch (Exception ex)
                    {
                        _doc?.Application.WriteJournalComment("Exception! " + ex.GetType().Name + ": " + ex.Message, true);

                        _currentTask.AddToLog(ex.StackTrace);

                        _currentTask.AddToLog($@"Unknown error '{ex.Message}' occurred processing file: {modelTarget.Name}", force: true);

                        // Only this catch-all uses error type ERROR and puts the stack trace into
                        // the message.
                        t.SetErrorMessage($@"Unknown error '{ex.Message}' occurred processing file: {modelTarget.Name}.Trace: " + ex.StackTrace, Task.TargetErrorType.ERROR, true, true);
                    }
                    finally
                    {
                        // Runs after every model, including after continue and the early return,
                        // as a last rollback and close guarded by the checks on the transaction
                        // and document.
                        if ((revitTransaction != null) && (revitTransaction.HasStarted()))
                        {
                            // per task, we need to roll back the transaction to leave the model untouched!
                            revitTransaction.RollBack();
                        }
                        if ((projectDoc != null) && projectDoc.IsValidObject)
                        {
                            projectTaskOpen.CloseAndResetDocumentToOriginal(projectDoc, null);
                        }
                    }
                }

                // Released once, after all models have been processed.
                if (desktopConnectorManager != null)
                {
                    desktopConnectorManager.releaseMutex();
                }

                // e.g. 5 models where one had no printable views gives 4 of 5, so pdfGood is false
                // even though four models' PDFs are still post-processed.
                pdfGood = _pdfJobNumber == projectTaskModelTargetEx.Count;  // if number of model files do not match the number processed, something is wrong!

                t.AddToLog("Full Print Success: " + pdfGood, true);

                // Post-processing runs whatever pdfGood is, so partial output still reaches the
                // target folder.
                if (t.GetParameterBool("Single PDF", true))
                {
                    postProcessFilesSingle(t, pdfFiles);
                }
                else
                {
                    postProcessFilesMulti(t, pdfFiles);
                }
            }
            catch (ClarityException cex)
            {
                // Errors raised outside the per-model try, such as an empty list, a missing
                // accessor or a post-processing failure, land in these catches and are recorded on
                // the task.
                t.ErrorMessage = cex.Message;
                t.Status = Task.TaskStatusEnum.Error;
                t.ErrorNumber = (int)cex.ClarityErrorCode;
                t.ErrorType = cex.ErrorType;
            }
            catch (AutodeskApplicationException autoEx)
            {
                t.SetErrorMessage(autoEx.Message, Task.TargetErrorType.NONE);
            }
            catch (ApplicationException ex)
            {
                t.AddToLog(ex.StackTrace, force: true);
                t.SetErrorMessage(ex.Message, Task.TargetErrorType.NONE);
            }
            catch (Exception ex)
            {
                t.AddToLog(ex.StackTrace, force: true);
                t.SetErrorMessage(ex.Message + "Trace: " + ex.StackTrace);
            }
            finally
            {
                try
                {

                    // Deletes the per-task temp tree, then the folder holding each collected file,
                    // which for exported files is the per-model subfolder inside it; a failure is
                    // only logged.
                    SysIOExtension.DeleteDirectory(tempLocation);

                    foreach (var pdfFile in pdfFiles)
                    {
                        SysIOExtension.DeleteDirectory(Path.GetDirectoryName(pdfFile));
                    }
                }
                catch (Exception ex)
                {
                    t.AddToLog("Error Attempting to delete the Temporary Revit download folder: " + tempLocation + ": " + ex.GetType().Name + ": " + ex.Message);
                }
            }

		    // An activity is requested only when pdfGood is true; the message and URL template are
		    // set either way.
		    t.CreateActivity = pdfGood;
            t.ActivityMessage = "Created a PDF for Project: " + t.Project;
            t.ActivityURL = "{Base}/Project/Artifacts/{Project}";
			var success = pdfGood;
			
			return success;
		}

        /// <summary>
        /// Merges all collected PDFs into one file named by getOutputFile and makes it, or a zip of
        /// it, the task's only output. It returns early when single mode is off or no files were
        /// collected. A ClarityException propagates to execute's outer catch; any other failure is
        /// recorded on the task and not rethrown.
        /// </summary>
        private void postProcessFilesSingle(Task t, IList<string> pdfFiles)
        {
            var zipOptions = ZipOptions.GetZipOptions(t, _targetFolder);

            if (!t.GetParameterBool("Single PDF", true))
            {
                return;
            }

            if (pdfFiles.Count == 0)
            {
                t.AddToLog("No PDF files were created to consolidate!", true);
                return;
            }

            if (t.GetParameterBool("Include View/Sheet Metadata file", false))
            {
                t.AddToLog("XML files are not supported for Single PDF Project-based tasks!", true);
            }

            t.AddToLog("Consolidating PDF", true);

            string pdfDestinationFile = getOutputFile();

            // Only a path that is still relative gets the target folder prepended.
            if (!Path.IsPathRooted(pdfDestinationFile))
            {
                pdfDestinationFile = Path.Combine(_targetFolder, pdfDestinationFile);
            }

            try
            {
                PDFCombineProjectOutput.CombineIntegratedPDFs(pdfFiles, pdfDestinationFile, t.TaskLogger, false);

                // The existence of the destination file is the success check for the combine step.
                if (!File.Exists(pdfDestinationFile))
                {
                    throw new ClarityException("Error combining PDF files!", ClarityErrorCode.CodeE6_GeneralError);
                }


                if (zipOptions != null)
                {
                    t.AddToLog("Creating zip...", true);

                    // With zip options the zip replaces the PDF as the single output.
                    var zipFilePath = TaskOutputZip.CreateZip(zipOptions, new[] { pdfDestinationFile });

                    t.OutputFiles = new[] { zipFilePath };


                }
                else
                {
                    t.OutputFiles = new string [] { pdfDestinationFile };
                }
                

            }
            catch (ClarityException)
            {
                throw;
            }
            catch (Exception ex)
            {
                t.SetErrorMessage($"Failed to combine files! Details: {ex.Message}({ex.GetType().Name})", Task.TargetErrorType.NONE);
                t.AddToLog("Exception Stack trace: " +ex.StackTrace);
            }
        }

        /// <summary>
        /// Either zips all collected files into one output, or copies each into _targetFolder and
        /// appends it to the output list. An existing target is replaced only when it is older than
        /// the new file, e.g. a target written before this export is overwritten, while a newer one
        /// is kept and logged. Errors on one file are swallowed so the rest still copy.
        /// </summary>
        private void postProcessFilesMulti(Task t, IList<string> filenames)
        {
            //get zip options from task

            var zipOptions = ZipOptions.GetZipOptions(t, _targetFolder);

            if (zipOptions != null)
            {
                t.AddToLog("Creating zip of " + filenames.Count + " file(s)...", force: true);

                var zipFilePath = TaskOutputZip.CreateZip(zipOptions, filenames);

                t.OutputFiles = new[] { zipFilePath };
            }
            else
            {
                //copy the generated output to the place where a download is expecting it
                int i = 0;
                foreach (string newFilename in filenames)
                {
                    try
                    { 

                        t.AddToLog($"Processing output {Path.GetFileName(newFilename)} modified on {File.GetLastWriteTime(newFilename)}.");
                        // copy file to download location
                        var filenameInArtifacts = Path.Combine(_targetFolder, Path.GetFileName(newFilename));
                        // Numbers only the log lines, incremented before copying so the first file
                        // logs as 1.
                        i++;
                        if (!File.Exists(filenameInArtifacts))
                        {
                            t.AddToLog($"{i} creating new artifact file {Path.GetFileName(newFilename)} target: {filenameInArtifacts}");
                            SysIOExtension.CopyFileWithRetry(newFilename, filenameInArtifacts, 2, 200, msg => t.AddToLog(msg, true));
                        }
                        else
                        {

                            // Compares last-write times: copy only when the existing artifact is
                            // strictly older.
                            if (File.GetLastWriteTime(filenameInArtifacts) < File.GetLastWriteTime(newFilename))
                            {
                                t.AddToLog($"{i} copying newly created output file {Path.GetFileName(newFilename)} target: {filenameInArtifacts}." +
                                    $" Artifact File Date:  {File.GetLastWriteTime(filenameInArtifacts)}." +
                                    $" Created File Date:  {File.GetLastWriteTime(newFilename)}");
                                SysIOExtension.CopyFileWithRetry(newFilename, filenameInArtifacts, 2, 200, msg => t.AddToLog(msg, true));
                            }
                            else
                            {
                                t.AddToLog($"{i} file {Path.GetFileName(newFilename)} already exists in target with a newer date: {filenameInArtifacts}." +
                                    $" Artifact File Date:  {File.GetLastWriteTime(filenameInArtifacts)}." +
                                    $" Created File Date:  {File.GetLastWriteTime(newFilename)}", true);
                            }
                        }

                        // The target path is added whether it was copied now or kept, so the
                        // output lists the file either way.
                        t.OutputFiles.Add(filenameInArtifacts);
                    }
                    catch
                    {
                        //errors are logged however do not stop execution
                    }
                    

                }

            }
        }

        /// <summary>
        /// Builds the combined path from the task and the current _originalTitle, prefixed with
        /// _targetFolder when set, and appends .pdf unless it already ends with it in any case,
        /// e.g. Combined gives &lt;target&gt;/Combined.pdf while X.PDF is kept as is.
        /// </summary>
        protected string getOutputFile()
        {
            var combinedFilename = PDFOptions.GetCombinedPrintFilename(_currentTask, null,_originalTitle);

            string combineLocation = string.IsNullOrEmpty(_targetFolder) ? combinedFilename : Path.Combine(_targetFolder, combinedFilename);

            //make sure the combined file has a .pdf extension
            if (!combineLocation.ToLower().EndsWith(".pdf"))
            {
                combineLocation += ".pdf";
            }

            return combineLocation;
        }
	}
}
