/*
 * Merges a list of PDF files into one target PDF with the DynamicPDF Merger library, and builds a
 * two-level bookmark tree with one parent per input file and one child per imported page.
 * CombineIntegratedPDFs skips inputs that are missing or zero-length and records each one with a
 * SheetFailureType. HandleSheetIssues reports those records through the log callback before the
 * target is drawn. It then replaces any existing target file and, by default, deletes the inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ceTe.DynamicPDF.Merger;

#pragma warning disable IDE0009 // Member access should be qualified.


namespace Clarity.AutoCADPlugins
{
    internal class CombinePDFs
    {
        private readonly Action<string> log;
        /// <summary>
        /// Each value marks why an input was left out of the merge; None is not assigned anywhere
        /// in this class.
        /// </summary>
        public enum SheetFailureType
        {
            None,
            FileNotExist,
            FileSizeZero
        }

        public CombinePDFs(Action<string> logF)
        {
            log = logF;
        }

        #region PDF Consolidation

        private void AppendIntegratedDoc(MergeDocument document, string fileName, string parentBookmarkText)
        {
            var newDocument = new PdfDocument(fileName);
            // The parent bookmark points to the first page this file is about to add: with 3 pages
            // already merged, it targets page 4.
            var parentOutline = document.Outlines.Add(parentBookmarkText, new ceTe.DynamicPDF.XYDestination(document.Pages.Count + 1, 0, 0));
            // Pages are numbered from 1, so the loop runs i = 1 up to the source's page count.
            for (int index = newDocument.PageCount, i = 1; i <= index; i++)
            {
                var result = new ImportedPage(newDocument.GetPage(i));
                document.Pages.Add(result);
                // Each child bookmark is named with the file name, "_" and either the source's
                // i-th top-level outline text or the page number when the source has fewer
                // outlines. For file A101 that gives "A101_2" for page 2. The destination is the
                // merged page just added.
                parentOutline.ChildOutlines.Add(Path.GetFileNameWithoutExtension(fileName) + "_" + (i <= newDocument.Outlines.Count ? newDocument.Outlines[i - 1].Text : i.ToString()),
                    new ceTe.DynamicPDF.XYDestination(document.Pages.Count, 0, 0));
            }
        }

        internal void HandleSheetIssues(IDictionary<string, SheetFailureType> failedSheet)
        {
            // Failures are split by type so that each kind is reported in its own single log line.
            var filesNotAvailableForProcessing = failedSheet.Where(x => x.Value == SheetFailureType.FileNotExist).Select(x => x.Key).ToList();
            var filesWithSizeZero = failedSheet.Where(x => x.Value == SheetFailureType.FileSizeZero).Select(x => x.Key).ToList();
            if (filesWithSizeZero.Count > 0)
            {
                var msgEmpty = "Sheets found with 0 size when consolidating into one : " + string.Join(", ", filesWithSizeZero);
                log(msgEmpty);
            }

            if (filesNotAvailableForProcessing.Count > 0)
            {
                var msgAbsent = "Files not found on disk when consolidating into one : " + string.Join(", ", filesNotAvailableForProcessing);
                log(msgAbsent);
            }
        }
        internal void CombineIntegratedPDFs(IList<string> pdfs, string targetFile, bool cleanup = true)
        {
            IDictionary<string, SheetFailureType> failedSheet = new Dictionary<string, SheetFailureType>();
            if (pdfs == null)
            {
                throw new ArgumentNullException("no input pdfs to combine");
            }

            if (targetFile == null)
            {
                throw new ArgumentNullException("no target pdf file");
            }

            var mergedDocument = new ceTe.DynamicPDF.Merger.MergeDocument();
            log($"Merging {pdfs.Count} pdfs");
            var pdfCount = pdfs.Count;
            for (int i = 0; i < pdfCount; i++)
            {
                string pdf = pdfs[i];
                log("Merging " + pdf + "...");
                if (!File.Exists(pdf))
                {
                    // The key includes the list index, so the same path listed twice gets two
                    // distinct keys instead of making Dictionary.Add throw; e.g. "2 : sheet.pdf".
                    failedSheet.Add($"{i} : {pdfs[i]}", SheetFailureType.FileNotExist);
                    continue;
                }
                FileInfo file = new FileInfo(pdf);
                // A zero-length file is skipped before it is opened, so it adds no pages or
                // bookmarks.
                if (file.Length == 0)
                {
                    failedSheet.Add($"{i} : {pdfs[i]}", SheetFailureType.FileSizeZero);
                    continue;
                }

                var sheetName = Path.GetFileNameWithoutExtension(pdfs[i]);
                AppendIntegratedDoc(mergedDocument, pdfs[i], sheetName);
            }

            log($"Handling {failedSheet.Count} sheet issues");
            HandleSheetIssues(failedSheet);

            try
            {
                // A failed delete is only logged, and the merged document is still drawn to the
                // same path.
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
            }
            catch (Exception e)
            {
                log("Unable to delete existing PDF Target File: " + targetFile + ". Details: " + e.Message);
            }

            log("Drawing pdf target " + targetFile);
            mergedDocument.Draw(targetFile);

            if (cleanup)
            {
                // Cleanup small parts...
                Thread.Sleep(500);
                // Deletes every input path, including ones skipped as missing or empty. Each
                // delete's exception is swallowed, so one failure does not stop the rest.
                for (int i = 0; i < pdfCount; i++)
                {
                    try
                    {
                        File.Delete(pdfs[i]);
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion
    }
}
