/*
 * Holds the outcome of printing one view to a PDF: the file path, document name, view name and id,
 * a display label, and whether Revit printing succeeded. The label is computed once in the
 * constructor from the view, and ToString joins it with the document name as "Document: Label".
 */
using System;
using Autodesk.Revit.DB;
using Clarity.RevitTaskUtils;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    class PDFFileOutputResults
    {

        private Document _doc;

        internal String FullPath { get; set; }

        internal String DocumentName { get; set; }
        internal String ViewName { get; set; }
        internal String ViewLabel { get; set; }

        internal long Id { get; set; }
        internal enum EPrintResultType
        {
            None,
            Success,
            RevitPrintFailure
        }
        internal EPrintResultType PrintResults { get; set; }

        
        internal PDFFileOutputResults(String fullPath, String documentName, View v, Document doc, EPrintResultType printResult)
        {
            _doc = doc;
            
            FullPath = fullPath;
            DocumentName = documentName;
            ViewName = v.ViewName(_doc);
            Id = v.Id.AsLong();
            this.PrintResults = printResult;
            SetViewLabel(v);
        }
        public override String ToString()
        {
            return this.DocumentName + ": " + this.ViewLabel;
        }

        /// <summary>
        /// Sheets get their sheet number in front, e.g. "A101_Level 1"; other views keep the plain
        /// name.
        /// </summary>
        private void SetViewLabel(View v)
        {
            ViewLabel = v.ViewName(_doc);
            if (v is ViewSheet)
            {
                ViewSheet vs = v as ViewSheet;
                ViewLabel = vs.SheetNumber + "_" + v.ViewName(_doc);
            }
        }
    }
}
