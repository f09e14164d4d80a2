/*
 * Helpers for Revit PDF output: fetching a document's PrintManager with one retry, applying a
 * named view template to views about to be printed, and splitting a bookmarked PDF into one file
 * per page. SplitPDF names each page from the outline tree, which getPageNamesFromOutlines walks
 * recursively, and cleanFilename turns those names into usable file names.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using System.Drawing.Printing;
using static Telsavia.PluginAPI.Task;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using Clarity.PluginAPI;
using System.Threading;
using ceTe.DynamicPDF;
using ceTe.DynamicPDF.Merger;
using Clarity.SysUtils;
using Clarity.ProcessUtils;
using Clarity.PluginAPI.TaskErrorCodes;
using Autodesk.Revit.UI;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
   internal static class PDFUtilities
   {
      #region General
      

      internal static PrintManager GetPrintManager(Autodesk.Revit.DB.Document doc, string pName, ITaskLogger taskLog)
      {
         PrintManager pm = null;
         bool done = false;
         int tries = 0;
         // The printer name appears only in log and error text; the print manager always comes
         // from doc.PrintManager.
         string printerName = String.IsNullOrEmpty(pName) ? "DEFAULT PRINTER" : pName;
         while (!done && tries < 2)
         {
            taskLog.Log(string.Format("Accessing print manager driver {0} - {1}. ", printerName, tries));
            try
            {
               pm = doc.PrintManager;
               done = (pm != null);
            }
            catch(Exception ex)
            {
               // Only an exception counts as a try: the first waits one second and retries, the
               // second throws an ApplicationException carrying the original message.
               tries++;
               if (tries <= 1)
               {
                  taskLog.Log("Unable to access print manager for driver " + printerName + ".  Waiting...");
                  Thread.Sleep(1000);
               }
               else
               {
                  throw new ApplicationException(string.Format("Unable to access print manager for driver {0}. Details {1}.", printerName, ex.Message));
               }
            }
         }
         return pm;
      }

      #endregion

      #region Revit-Specific PDF Utilities

         internal static void CheckForceViewTemplate(Autodesk.Revit.DB.Document doc, Task t, IList<View> toPrint)
         {
         Transaction trans = null;
         try
         {
            
            // An empty parameter value means no template is forced.
            string forceApply = t.GetParameterValue("Force Apply View Template", "");
            if(string.IsNullOrEmpty(forceApply))
            {
               return;
            }
            if (toPrint == null || toPrint.Count == 0)
            {
               return;
            }
            // Template names match regardless of case, and only views flagged as templates
            // qualify.
            var viewTemplate =
               new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => v.IsTemplate && v.Name.ToUpper() == forceApply.ToUpper());
            if (viewTemplate == null)
            {
               t.TaskLogger.Log("The requested view template to force apply does not exist in the model: " + forceApply, true);
               return;
            }

            t.TaskLogger.Log("Forcing " + toPrint.Count.ToString() + " views/sheets to template: " + forceApply, true);

            // A transaction is opened only when the document is not already modifiable, so a
            // caller's open transaction is used as is and only this method's own transaction is
            // committed here.
            if(!doc.IsModifiable)
            {
               trans = new Transaction(doc, "Force View Template change");
               trans.Start();
            }
            
            int setviews = 0;
            foreach (View view in toPrint)
            {
               // For a sheet the template goes to each view placed on it rather than the sheet, so
               // the count reflects views changed: a sheet with three placed views adds 3.
               if (view is ViewSheet)
               {
                  var viewIds = ((ViewSheet)view).GetAllPlacedViews();
                  foreach (var viewId in viewIds)
                  {
                     View sheeted = doc.GetElement(viewId) as View;
                     if (sheeted != null)
                     {
                        sheeted.ViewTemplateId = viewTemplate.Id;
                        setviews++;
                     }
                  }
                  continue;
               }
               view.ViewTemplateId = viewTemplate.Id;
               setviews++;
            }
            if (trans != null)
            {
               trans.Commit();
            }
            doc.Regenerate();

            t.TaskLogger.Log(string.Format("Forced view template setting for {0} view(s).", setviews), true);
         }
         catch(Exception ex)
         {
            // Errors are logged, not rethrown, and this method's own transaction is rolled back.
            t.TaskLogger.LogException("Encountered issue attempting to force view template?", ex);
            if(trans != null)
            {
               trans.RollBack();
            }
         }
      }
      #endregion

      #region PDF Manipulation Utils

      internal static IList<string> SplitPDF(string filename, string targetFolder)
        {
            IList<string> resultPdfs = new List<string>();
            PdfDocument doc = new PdfDocument(filename);

            // target page <-- outline
            // a new pdf for every entry in this map
            Dictionary<int, string> pagenames = new Dictionary<int, string>();
            getPageNamesFromOutlines(doc, pagenames);
            // Pages with no outline entry get "UnknownPage" plus the page number, e.g.
            // "UnknownPage7", so every page from 1 to PageCount gets a file.
            int maxListSize = doc.PageCount;
            for (int cnt = 1; cnt <= maxListSize; cnt++)
            {
                if(!pagenames.ContainsKey(cnt)) { pagenames.Add(cnt, "UnknownPage" + cnt.ToString()); };
            }
            foreach (var page in pagenames)
            {
                // Builds a one-page document from the source, starting at page.Key.
                MergeDocument mergedoc = new MergeDocument(doc, page.Key, 1);
                string docName = Path.Combine(targetFolder, cleanFilename(page.Value) + ".pdf");
                mergedoc.Draw(docName);
                resultPdfs.Add(docName);
            }
            return resultPdfs;
        }

        private static string cleanFilename(string input)
        {
           string ret = input;
           // Each character invalid in a file name becomes '_', so "A/B" becomes "A_B".
           foreach(char c in Path.GetInvalidFileNameChars())
           {
              ret = ret.Replace(c, '_');
           }
           return ret;
        }
        private static void getPageNamesFromOutlines(PdfDocument doc, Dictionary<int, string> pageNames, PdfOutline start = null)
        {
           PdfOutlineList list = null;
           if (start == null)
           {
              list = doc.Outlines;
           }
           else
           {
              list = start.ChildOutlines;
           }
           if (list == null) return;

           for (int i = 0; i < list.Count; i++)
           {
              PdfOutline outline = list[i];
              // can't .ContainsKey pairs to this because dupes can happen - use this instead
              if (outline.TargetPageNumber > 0)
              {
                 // Outlines without a target page are skipped; a later or deeper entry for the
                 // same page replaces the earlier name, so a "Sheets" entry on page 1 with child
                 // "A101" also on page 1 leaves page 1 named "A101".
                 pageNames[outline.TargetPageNumber] = outline.Text;
              }
              if (outline.ChildOutlines != null && outline.ChildOutlines.Count > 0)
              {
                 getPageNamesFromOutlines(doc, pageNames, start: outline);
              }
           }
        }


      #endregion

   }
}
