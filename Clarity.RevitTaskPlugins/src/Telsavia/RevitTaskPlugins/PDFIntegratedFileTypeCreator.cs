/*
 * Runs one PDF task through Revit's built-in export. execute checks the links, collects the views
 * with ViewSetFinder and builds the export options. It then exports inside a transaction into a
 * temp folder of its own and copies each PDF to the target folder, adding metadata XML files when
 * asked. The outputs, or one zip of them, are set on the task. A ClarityException becomes the
 * task's error fields; other exceptions pass on after the rollback and the temp folder cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Clarity.PluginAPI.TaskErrorCodes;
using Clarity.SysUtils;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;
using static Telsavia.PluginAPI.PluginExtraData;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// A PDF task on the open model printed by the modeller's own PDF export: the views of the task's view/sheet set
    /// are exported to a temporary folder, then moved to the target folder (the single PDF under the task's PDF file
    /// name), with their XML metadata files and zip when the task asks for them.
    /// </summary>
    internal class PDFIntegratedFileTypeCreator
    {
        private readonly Document _doc;
        private readonly string _targetFolder;
        private readonly string _originalTitle;
        private readonly TaskProgressStats _progress;

        internal PDFIntegratedFileTypeCreator(PDFParam paramsIn, Task t, ITaskProgressCallback progressCallback)
        {
            _doc = paramsIn.Doc;
            _targetFolder = paramsIn.TargetFolder;
            _originalTitle = Path.GetFileName(t.OriginalPath);
            _progress = TaskProgressStats.Get(progressCallback);
        }

        /// <summary>
        /// Returns false on failed links or a ClarityException, and true on success, including the
        /// case of no matching views.
        /// </summary>
        internal bool execute(Task t)
        {
            // Cleared first so that an error type left from an earlier run is not kept.
            t.ErrorType = Task.TargetErrorType.None;
            if (!MissingLinks.AreLinksOk(t, _doc))
            {
                return false;
            }

            var single = t.GetParameterBool("Single PDF", true);
            // The sheet order only matters for a single combined PDF, so separate files get an
            // empty order.
            var finder = new ViewSetFinder(_doc, _originalTitle, msg => t.AddToLog(msg), single ? t.GetParameterValue("Sheet Order Parameter") : "");
            var views = finder.getViewsToPrint(t.GetParameterValue("View/Sheet Set To Print"));
            if (views == null || views.Count == 0)
            {
                t.Status = Task.TaskStatusEnum.Error;
                t.ErrorMessage = "NOTE: There were no printable views that matched the request";
                t.ErrorNumber = 102;
                // The task is marked as an error with number 102, yet true is returned.
                return true;
            }
            t.AddToLog($"Found: {views.Count} view(s) to print", true);
            _progress.SetProgressMessage($"Exporting {views.Count} view(s)");

            var options = new PDFIntegratedOptionsFromTask(t, _doc, _targetFolder, _originalTitle);
            // The task id and tick count keep repeated or parallel runs out of each other's
            // folders.
            var tempFolder = Path.GetTempPath().CombineAndCreate("PDFE_" + t.Id + "_" + DateTime.Now.Ticks);
            var transaction = new Transaction(_doc, "PDF Task");
            transaction.Start();
            try
            {
                PDFUtilities.CheckForceViewTemplate(_doc, t, views);
                if (options.CheckFonts)
                {
                    new FontChecker(_doc, t.AddToLog).CheckInModel(views);
                }

                using (new OutputTypeFileWatcher(tempFolder, msg => t.AddToLog(msg), "*.pdf"))
                {
                    // Distinct keeps a view listed twice from being passed twice.
                    if (!_doc.Export(tempFolder, views.Select(v => v.Id).Distinct().ToList(), options.ExportOptions))
                    {
                        throw new ClarityException("The PDF export of " + _doc.Title + " failed.", ClarityErrorCode.CodeE6_GeneralError);
                    }
                }

                var outputs = new List<string>();
                var expected = options.GetExpectedViewNames(views);
                foreach (var exported in Directory.GetFiles(tempFolder, "*.pdf"))
                {
                    // In single mode every exported PDF goes to the one combined name; otherwise
                    // each keeps the name the export gave it.
                    var target = Path.Combine(_targetFolder, single ? PDFOptions.GetCombinedPrintFilename(t, _doc, _originalTitle) : Path.GetFileName(exported));
                    // The check ignores case: "Plans" becomes "Plans.pdf", while "A.PDF" stays as
                    // it is.
                    if (!target.ToLower().EndsWith(".pdf"))
                    {
                        target += ".pdf";
                    }
                    // The files are copied, not moved; the temp copies go when finally deletes the
                    // folder.
                    SysIOExtension.CopyFileWithRetry(exported, target, 2, 200, msg => t.AddToLog(msg));
                    outputs.Add(target);
                    // The single PDF gets one XML for all views. A separate file gets one only
                    // when its name matches a GetExpectedViewNames key, so a file named
                    // differently by the export has no XML.
                    if (options.MakeXMLs && (single || expected.ContainsKey(Path.GetFileName(exported))))
                    {
                        var xmlFile = Path.ChangeExtension(target, "xml");
                        AssociateXml.CreateViewSheetXML(single ? views : new[] { expected[Path.GetFileName(exported)] }, _doc, xmlFile);
                        outputs.Add(xmlFile);
                    }
                }
                // Export can return true and still leave no PDF in the temp folder; that case is
                // reported as an error here.
                if (outputs.Count == 0)
                {
                    throw new ClarityException("No files were created with Revit Export!", ClarityErrorCode.CodeE6_GeneralError);
                }

                var zipOptions = ZipOptions.GetZipOptions(t, _targetFolder);
                // With zip options the task's output is one zip holding every PDF and XML; without
                // them it is the list itself.
                t.OutputFiles = zipOptions != null ? new List<string> { TaskOutputZip.CreateZip(zipOptions, outputs, _doc) } : outputs;
                t.AddToLog($"Created {outputs.Count} file(s) from the PDF export of {_doc.Title}.", true);
                return true;
            }
            catch (ClarityException cex)
            {
                t.ErrorMessage = cex.Message;
                t.Status = Task.TaskStatusEnum.Error;
                t.ErrorNumber = (int)cex.ClarityErrorCode;
                t.ErrorType = cex.ErrorType;
                return false;
            }
            finally
            {
                // the model stays untouched by a print
                if (transaction.HasStarted())
                {
                    transaction.RollBack();
                }
                // The temp folder is deleted on success and on failure alike.
                SysIOExtension.DeleteDirectory(tempFolder);
            }
        }
    }
}
