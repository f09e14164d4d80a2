/*
 * Combines per-view PDF files into one bookmarked PDF 1.5 file. One CombineViewPDFs overload works
 * from Revit views, expects each view's output at "<index>.pdf" in the temp folder and draws to a
 * new tick-stamped file there; the other takes PDFFileOutputResults and writes a given target,
 * optionally without bookmarks and optionally deleting the sources. Both skip and record missing
 * or empty files, begin a numbered section per appended file with the view label as prefix, and
 * bookmark each file's first page under a "Contents" root.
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
    class PDFCombineRevitProjectOutput
    {

        #region Revit DB Level CombinePDF method
        internal static string CombineViewPDFs(IList<View> views, string tempFolder, ITaskLogger taskLog)
        {
            IDictionary<string, CombinedSheetFailureHandler.SheetFailureType> badSheets =
                new Dictionary<string, CombinedSheetFailureHandler.SheetFailureType>();
            
            MergeDocument mergeDoc = new MergeDocument();
            ceTe.DynamicPDF.Outline rootBookmark = mergeDoc.Outlines.Add("Contents");

            string newFile;
            for (int i = 0; i < views.Count; i++)
            {
                // View i must have been printed to "i.pdf" in tempFolder, e.g. the third view to
                // "2.pdf".
                string pdf = Path.Combine(tempFolder, i.ToString() + ".pdf");
                int j = i;
                if (File.Exists(pdf) == false)
                {
                    // Indexer assignment, unlike Add, overwrites a repeated key instead of
                    // throwing.
                    badSheets[string.Format("{0} : {1}", j, views[i].Name)] = CombinedSheetFailureHandler.SheetFailureType.FileNotExist;
                    continue;
                }
                FileInfo fi = new FileInfo(pdf);
                if (fi.Length <= 0)
                {
                    badSheets[string.Format("{0} : {1}", j, views[i].Name)] = CombinedSheetFailureHandler.SheetFailureType.FileSizeZero;
                    continue;
                }
                // Taken before Append so the bookmark lands on this file's first page: with 0.pdf
                // holding 2 pages and 1.pdf missing, 2.pdf starts at page 3.
                int pagecount = mergeDoc.Pages.Count + 1;
                var viewname = getViewLabel(views[i]);
                mergeDoc.Sections.Begin(NumberingStyle.NumericAbsolute).Prefix = viewname;

                mergeDoc.Append(pdf);
                rootBookmark.ChildOutlines.Add(viewname, new XYDestination(pagecount, 0, 0));

            }

            // handle bad sheets
            CombinedSheetFailureHandler.HandleSheetIssues(taskLog, badSheets);
            // The current tick count in the name makes each call's output file name differ.
            newFile = Path.Combine(tempFolder, "ClarityPDF" + DateTime.Now.Ticks.ToString() + ".pdf");
            mergeDoc.PdfFormat = PdfFormat.Pdf_1_5;
            mergeDoc.Draw(newFile);
            taskLog.Log("Views consolidated in: " + newFile);
            return newFile;
        }
        #endregion

        #region Generic, database independent methods
        internal static void CombineViewPDFs(IList<PDFFileOutputResults> pdfs, String targetFile, ITaskLogger taskLog, bool cleanup = false, bool createOutline = true)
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

            ceTe.DynamicPDF.Outline rootBookmark = null;
            if (createOutline)
            {
                rootBookmark = mergeDoc.Outlines.Add("Contents");
            }

            for (int i = 0; i < pdfs.Count; i++)
            {
                string pdf = pdfs[i].FullPath;
                int j = i;

                if (File.Exists(pdf) == false)
                {
                    badSheets[string.Format("{0} : {1}", j, pdfs[i].ViewName)] = CombinedSheetFailureHandler.SheetFailureType.FileNotExist;
                    continue;
                }
                FileInfo fi = new FileInfo(pdf);
                if (fi.Length <= 0)
                {
                    badSheets[string.Format("{0} : {1}", j, pdfs[i].ViewName)] = CombinedSheetFailureHandler.SheetFailureType.FileSizeZero;
                    continue;
                }
                int pagecount = mergeDoc.Pages.Count + 1;
                var viewname = pdfs[i].ViewLabel;
                // The section begins before Append so its prefix applies from this file's first
                // page onward.
                mergeDoc.Sections.Begin(NumberingStyle.NumericAbsolute).Prefix = viewname;

                mergeDoc.Append(pdf);
                if (createOutline)
                {
                    rootBookmark.ChildOutlines.Add(viewname, new XYDestination(pagecount, 0, 0));
                }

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
                taskLog.Log("Unable to delete existing PDF Target File: " + targetFile + ". Details: " + ex.Message, true);
            }

            mergeDoc.PdfFormat = PdfFormat.Pdf_1_5;
            mergeDoc.Draw(targetFile);
            if (cleanup)
            {
                Thread.Sleep(500);
                for (int i = 0; i < pdfs.Count; i++)
                {
                    // Unlike CombineIntegratedPDFs, a failed delete here is not caught and ends
                    // the loop with an exception.
                    File.Delete(pdfs[i].FullPath);
                }
            }
        }
        #endregion

        #region Revit DB helpers
        /// <summary>
        /// returns the view name, prefixed with the sheet number for sheets
        /// </summary>
        private static string getViewLabel(View v)
        {
            string viewlabel = v.Name;
            // Sheets give "A101 _ Level 1" with spaces around the underscore, whereas
            // PDFFileOutputResults builds "A101_Level 1" without them.
            if (v is ViewSheet)
            {
                ViewSheet vs = v as ViewSheet;
                viewlabel = vs.SheetNumber + " _ " + v.Name;
            }
            return viewlabel;
        }
        #endregion

    }
}
