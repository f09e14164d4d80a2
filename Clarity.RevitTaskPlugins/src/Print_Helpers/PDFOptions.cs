/*
 * Static helpers that turn a print task's string parameters into PDF export settings: a zoom mode
 * and percentage, optional user-defined paper offsets, an output file name, and a Revit
 * ExportPaperFormat. Each method reads the Task on its own, so they can be called in any order.
 * UseDefaultPaperSize leans on GetPaperSizeAsRevitPaperFormatSize, which reports every
 * unrecognised name as Default.
 */
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Clarity.SysUtils;
using System;
using System.IO;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    internal static class PDFOptions
    {
        internal static Tuple<ZoomType, int> getZoom(Task t)
        {
            var zoom = t.GetParameterValue("Zoom");
            var zoomValue = 100;
            // A numeric Zoom value such as "75" gives (Zoom, 75). Anything int.TryParse rejects,
            // including an empty value, gives (FitToPage, 0); the failed parse overwrites the
            // initial 100, which is never returned.
            if (int.TryParse(zoom, out zoomValue))
            {
                return new Tuple<ZoomType, int>(ZoomType.Zoom, zoomValue);
            }
            return new Tuple<ZoomType, int>(ZoomType.FitToPage, 0);
        }

        internal static Tuple<double, double> getOffsets(Task t)
        {
            // Returns null unless placement is user-defined, compared upper-cased so casing is
            // ignored, and callers must treat null as no offsets. A missing X or Y reads as 0.
            if (t.GetParameterValue("Paper Placement", "Default").ToUpper() != "CORNER: USER-DEFINED")
                return null;
            return new Tuple<double, double>(t.GetParameterDouble("Placement: User Defined X", 0),
                    t.GetParameterDouble("Placement: User Defined Y", 0));
        }

        internal static string GetCombinedPrintFilename(Task t, Document doc, string origTitle)
        {
            var fileName = t.GetParameterValue("PDF FileName");
            var origViewSetName = string.IsNullOrEmpty(origTitle) ? Path.GetFileName(t.OriginalPath) : origTitle;
            // With no explicit PDF FileName, the base name comes from origTitle or, when that is
            // empty, from the file name of the task's original path, with ".rvt" passed to
            // ReplaceKeyword for removal.
            if (string.IsNullOrEmpty(fileName))
                fileName = origViewSetName.ReplaceKeyword(".rvt", "");
            fileName = RevitUtils.ParseFileName(fileName, doc, origViewSetName, true, t);
            // The [ORIGINALSHEETSET] token is replaced only after ParseFileName has processed the
            // name.
            fileName = fileName.ReplaceKeyword("[ORIGINALSHEETSET]", t.GetParameterValue("View/Sheet Set To Print"));
            return fileName;
        }

        internal static bool UseDefaultPaperSize(string paperSize, bool nonClarityIsDefault=false)
        {
            // The literal option is checked first and matched case-insensitively. With
            // nonClarityIsDefault set, any name that maps to no format, which
            // GetPaperSizeAsRevitPaperFormatSize reports as Default, also counts as default.
            if (paperSize.ToUpper() == "USE DEFAULT PAPER SIZE IN MODEL")
            {
                return true;
            }

            if(nonClarityIsDefault && GetPaperSizeAsRevitPaperFormatSize(paperSize) == ExportPaperFormat.Default)
            {
                return true;
            }
            return false;
        }

        internal static ExportPaperFormat GetPaperSizeAsRevitPaperFormatSize(string paperSize)
        {
            if (paperSize.ToUpper().StartsWith("CLARITY") == false)
            {
                return ExportPaperFormat.Default;
            }

            // After the prefix check, the name must be exactly three space-separated words. The
            // second and third are joined with an underscore and parsed case-sensitively as an
            // enum member name, so "<prefix> Foo Bar" tries "Foo_Bar". Every failure falls back to
            // Default.
            var parts = paperSize.Split(' ');
            if (parts.Length != 3)
            {
                return ExportPaperFormat.Default;
            }
            var possibleRvtName = parts[1] + "_" + parts[2];
            var paperFormat = ExportPaperFormat.Default;
            if (Enum.TryParse<ExportPaperFormat>(possibleRvtName, out paperFormat))
                return paperFormat;
            return ExportPaperFormat.Default;
        }
    }
}
