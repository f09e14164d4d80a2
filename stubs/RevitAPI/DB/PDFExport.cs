// Stand-in for the BIM modeller's API: the PDF export. It writes one page per view (blank, of the sheet's size or
// the chosen paper format) through PDFsharp: one file with a bookmark per view when combined, else one file per
// view, named "<Sheet Number> - <Sheet Name>.pdf" for sheets and "<View Type> - <View Name>.pdf" for other views.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public partial class PDFExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; } = PageOrientationType.Landscape;
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool HideReferencePlane { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ViewLinksInBlue { get; set; }
    }

    public partial class Document
    {
        // Inches of the paper formats; Default takes a sheet's "Sheet Width"/"Sheet Height" (feet), else letter.
        private static readonly Dictionary<ExportPaperFormat, double[]> _paperFormats = new Dictionary<ExportPaperFormat, double[]>
        {
            { ExportPaperFormat.ANSI_A, new[] { 8.5, 11 } }, { ExportPaperFormat.ANSI_B, new[] { 11.0, 17 } }, { ExportPaperFormat.ANSI_C, new[] { 17.0, 22 } },
            { ExportPaperFormat.ANSI_D, new[] { 22.0, 34 } }, { ExportPaperFormat.ANSI_E, new[] { 34.0, 44 } }, { ExportPaperFormat.ARCH_A, new[] { 9.0, 12 } },
            { ExportPaperFormat.ARCH_B, new[] { 12.0, 18 } }, { ExportPaperFormat.ARCH_C, new[] { 18.0, 24 } }, { ExportPaperFormat.ARCH_D, new[] { 24.0, 36 } },
            { ExportPaperFormat.ARCH_E, new[] { 36.0, 48 } }, { ExportPaperFormat.ARCH_E1, new[] { 30.0, 42 } }, { ExportPaperFormat.ISO_A0, new[] { 33.11, 46.81 } },
            { ExportPaperFormat.ISO_A1, new[] { 23.39, 33.11 } }, { ExportPaperFormat.ISO_A2, new[] { 16.54, 23.39 } }, { ExportPaperFormat.ISO_A3, new[] { 11.69, 16.54 } },
            { ExportPaperFormat.ISO_A4, new[] { 8.27, 11.69 } },
        };

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (!Path.IsPathRooted(folder))
            {
                throw new Exceptions.ArgumentException("The folder of a PDF export must be an absolute path: " + folder);
            }
            var views = viewIds.Select(id => GetElement(id) as View ?? throw new Exceptions.ArgumentException("Not a view: " + id)).ToList();
            if (views.Count == 0)
            {
                return false;
            }
            Directory.CreateDirectory(folder);
            if (options.Combine)
            {
                writePdf(Path.Combine(folder, clean(string.IsNullOrEmpty(options.FileName) ? Title : options.FileName) + ".pdf"), views, options);
            }
            else
            {
                foreach (var view in views)
                {
                    var label = view is ViewSheet sheet ? sheet.SheetNumber + " - " + view.Name : view.ViewType + " - " + view.Name;
                    writePdf(Path.Combine(folder, clean(label) + ".pdf"), new List<View> { view }, options);
                }
            }
            return true;
        }

        private static string clean(string name) => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c).ToArray());

        /// <summary>
        /// Only Combine, FileName, PaperFormat and PaperOrientation are read. The zoom, colour
        /// depth, raster quality and hide or replace options have no effect on the pages written
        /// here, whereas the modeller applies them to what it prints.
        /// </summary>
        private void writePdf(string file, IList<View> views, PDFExportOptions options)
        {
            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (var view in views)
                {
                    double[] size;
                    if (!_paperFormats.TryGetValue(options.PaperFormat, out size))
                    {
                        var width = view.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
                        var height = view.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
                        size = width > 0 && height > 0 ? new[] { width * 12, height * 12 } : new[] { 8.5, 11 };
                    }
                    var page = pdf.AddPage();
                    var portrait = options.PaperOrientation == PageOrientationType.Portrait;
                    page.Width = PdfSharp.Drawing.XUnit.FromInch(portrait ? size.Min() : size.Max());
                    page.Height = PdfSharp.Drawing.XUnit.FromInch(portrait ? size.Max() : size.Min());
                    pdf.Outlines.Add(view is ViewSheet sheet ? sheet.SheetNumber + " - " + view.Name : view.Name, page);
                }
                pdf.Save(file);
            }
            Application.RaiseFileExported(new FileExportedEventArgs(this, file));
        }
    }
}
