using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins.Print_Helpers;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// The options of a PDF task printed by the modeller's own PDF export ("Revit PDF Export" collation): the
    /// export options from the task's print parameters, and what the task wants besides (fonts check, XML files).
    /// </summary>
    internal class PDFIntegratedOptionsFromTask
    {
        private readonly Task _task;
        private readonly Document _doc;

        public PDFIntegratedOptionsFromTask(Task t, Document doc, string targetFolder, string originalTitle)
        {
            _task = t;
            _doc = doc;
            var zoom = PDFOptions.getZoom(t);
            ExportOptions = new PDFExportOptions
            {
                Combine = t.GetParameterBool("Single PDF", true),
                FileName = Path.GetFileNameWithoutExtension(PDFOptions.GetCombinedPrintFilename(t, doc, originalTitle)),
                PaperFormat = PDFOptions.GetPaperSizeAsRevitPaperFormatSize(t.GetParameterValue("Paper Size", "Use default paper size in model")),
                PaperOrientation = t.GetParameterEnum<PageOrientationType>("Orientation", PageOrientationType.Landscape),
                ZoomType = zoom.Item1,
                ZoomPercentage = zoom.Item1 == ZoomType.Zoom ? zoom.Item2 : 100,
                ColorDepth = t.GetParameterEnum<ColorDepthType>("Colors", ColorDepthType.Color),
                RasterQuality = t.GetParameterEnum<RasterQualityType>("Raster Quality", RasterQualityType.High),
                ViewLinksInBlue = t.GetParameterBool("View links in blue", false),
                HideReferencePlane = t.GetParameterBool("Hide ref/work planes", true),
                HideUnreferencedViewTags = t.GetParameterBool("Hide unreferenced view tags", false),
                HideScopeBoxes = t.GetParameterBool("Hide scope boxes", true),
                HideCropBoundaries = t.GetParameterBool("Hide crop boundaries", true),
                ReplaceHalftoneWithThinLines = t.GetParameterBool("Replace halftone with thin lines", false),
                MaskCoincidentLines = t.GetParameterBool("Mask Coincident Lines", false),
            };
            CheckFonts = t.GetParameterBool("Check for installed font", false);
            MakeXMLs = t.GetParameterBool("Include View/Sheet Metadata file", false);
        }

        public PDFExportOptions ExportOptions { get; }

        public bool CheckFonts { get; }

        public bool MakeXMLs { get; }

        /// <summary>
        /// The file each view gets from a export of separate files, by file name: "&lt;Sheet Number&gt; - &lt;Sheet Name&gt;.pdf"
        /// for sheets, "&lt;View Type&gt; - &lt;View Name&gt;.pdf" for other views, characters that no file name takes as "_".
        /// </summary>
        public IDictionary<string, View> GetExpectedViewNames(IList<View> views)
        {
            var names = new Dictionary<string, View>();
            foreach (var v in views)
            {
                var label = v is ViewSheet sheet ? sheet.SheetNumber + " - " + v.Name : v.ViewType + " - " + v.Name;
                names[new string(label.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c).ToArray()) + ".pdf"] = v;
            }
            return names;
        }

        /// <summary>
        /// The views with the values of the task's sheet order parameter(s), to sort the PDFs by; null when the task
        /// asks for no order.
        /// </summary>
        public DataTable getViewTable(IList<View> views)
        {
            var sheetOrder = _task.GetParameterValue("Sheet Order Parameter");
            if (string.IsNullOrEmpty(sheetOrder) || sheetOrder.ToUpper() == "ID")
            {
                return null;
            }
            var finder = new ViewSetFinder(_doc, _doc.Title, msg => _task.AddToLog(msg), sheetOrder);
            var table = finder.GetSortedViewTable(views, sheetOrder);
            finder.PopulateViewTable(table, views);
            return table;
        }
    }
}
