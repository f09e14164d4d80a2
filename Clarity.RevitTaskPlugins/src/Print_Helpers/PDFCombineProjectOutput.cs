/*
 * Merges a list of PDF files into one target PDF, giving each source a top-level bookmark named
 * after its file name. CombineIntegratedPDFs checks its arguments, skips missing or empty files
 * while recording them by index and path, and hands each usable file to AppendIntegratedDoc, which
 * copies pages and nested bookmarks into the shared MergeDocument. The recorded problems go to
 * CombinedSheetFailureHandler.HandleSheetIssues before any existing target is deleted and the
 * merge is drawn, after which the sources may be deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Threading;

using ceTe.DynamicPDF.Merger;
using ceTe.DynamicPDF;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Clarity.PluginAPI;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    static class PDFCombineProjectOutput
    {
        private static void AppendIntegratedDoc(MergeDocument document, String fileName, String parentBookmarkText)
        {
            PdfDocument pDocument = new PdfDocument(fileName);

            // The parent bookmark targets Pages.Count + 1, the first page the loop below is about
            // to add; if the merge already holds 4 pages, it points to page 5.
            ceTe.DynamicPDF.Outline rootbookmark = document.Outlines.Add(parentBookmarkText, new XYDestination(document.Pages.Count + 1, 0, 0));

            // Copies one page per top-level outline entry of the source, page i paired with
            // outline i - 1, and bookmarks it right after adding it, so Pages.Count is then that
            // page's number.
            for (int i = 1; i <= pDocument.Outlines.Count; i++)
            {
                ImportedPage untitledPage1 = new ImportedPage(pDocument.GetPage(i));
                document.Pages.Add(untitledPage1);

                // A null outline text becomes an empty bookmark title.
                rootbookmark.ChildOutlines.Add(pDocument.Outlines[i-1].Text ?? "", new XYDestination(document.Pages.Count, 0, 0));


            }
        }
        #region integrated PDF Combination stuff
        internal static void CombineIntegratedPDFs(IList<String> pdfs, String targetFile, ITaskLogger taskLog, bool cleanup = false)
        {

            IDictionary<string, CombinedSheetFailureHandler.SheetFailureType> badSheets =
                new Dictionary<string, CombinedSheetFailureHandler.SheetFailureType>();
 
            
            
            if (pdfs == null)
            {
                throw new ArgumentNullException("pdfs");
            }

            if (targetFile == null)
            {
                throw new ArgumentNullException("targetFile");
            }

            MergeDocument mergeDoc = new MergeDocument();

            if (taskLog != null)
            {
                taskLog.Log(string.Format("Merging {0} pdfs", pdfs.Count));
            }

            for (int i = 0; i < pdfs.Count; i++)
            {
                string pdf = pdfs[i];

                if (File.Exists(pdf) == false)
                {
                    // The key joins the list index and the path, e.g. "2 : C:\out\A101.pdf", so a
                    // repeated path still gives a distinct key and Add does not throw.
                    badSheets.Add(string.Format("{0} : {1}", i, pdfs[i]), CombinedSheetFailureHandler.SheetFailureType.FileNotExist);
                    continue;
                }
                FileInfo fi = new FileInfo(pdf);
                if (fi.Length <= 0)
                {
                    badSheets.Add(string.Format("{0} : {1}", i, pdfs[i]), CombinedSheetFailureHandler.SheetFailureType.FileSizeZero);
                    continue;
                }
                var outlinename = Path.GetFileNameWithoutExtension(pdfs[i]);
                AppendIntegratedDoc(mergeDoc, pdfs[i], outlinename);

            }
            if (taskLog != null)
            {
                taskLog.Log(string.Format("Handling {0} sheet issues", badSheets.Count));
            }
            CombinedSheetFailureHandler.HandleSheetIssues(taskLog, badSheets);
            try
            {
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is only logged; Draw below still tries to write the target.
                taskLog.Log("Unable to delete existing PDF Target File: " + targetFile + ". Details: " + ex.Message, true);
            }

            if (taskLog != null)
            {
                taskLog.Log("Drawing pdf target " + targetFile);
            }
            mergeDoc.Draw(targetFile);
            
            
            if (cleanup)
            {
                // Waits half a second after Draw before deleting the sources, and swallows each
                // delete's failure so one locked file does not stop the rest.
                Thread.Sleep(500);
                for (int i = 0; i < pdfs.Count; i++)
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
