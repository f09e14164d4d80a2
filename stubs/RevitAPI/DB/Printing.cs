// Stand-in for the BIM modeller's API: printing. A print is a PDF of one page per view (blank, of the chosen paper
// size, titled with the view), made through PDFsharp: printed to a file it is written to PrintToFileName, else it is
// a job for the system's printer of that name (see PrintManager.Printing.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum PrintRange { Current, Visible, Select }

    public enum PageOrientationType { Portrait, Landscape }

    public enum PaperPlacementType { Center, LowerLeft, Margins }

    public enum MarginType { NoMargin, PrinterLimit, UserDefined }

    public enum ZoomType { FitToPage, Zoom }

    public enum RasterQualityType { Low, Medium, High, Presentation }

    public enum ColorDepthType { BlackLine, GrayScale, Color }

    public enum HiddenLineViewsType { VectorProcessing, RasterProcessing }

    // A paper size of the printer, in inches.
    public partial class PaperSize
    {
        internal PaperSize(string name, double width, double height)
        {
            Name = name;
            Width = width;
            Height = height;
        }

        public string Name { get; }

        internal double Width { get; }

        internal double Height { get; }
    }

    public partial class PaperSizeSet : IEnumerable
    {
        internal static readonly PaperSize[] Standard =
        {
            new PaperSize("Letter", 8.5, 11), new PaperSize("Legal", 8.5, 14), new PaperSize("Tabloid", 11, 17),
            new PaperSize("ARCH C", 18, 24), new PaperSize("ARCH D", 24, 36), new PaperSize("ARCH E", 36, 48), new PaperSize("ARCH E1", 30, 42),
            new PaperSize("A4", 8.27, 11.69), new PaperSize("A3", 11.69, 16.54), new PaperSize("A2", 16.54, 23.39),
            new PaperSize("A1", 23.39, 33.11), new PaperSize("A0", 33.11, 46.81),
        };

        /// <summary>
        /// This stub always gives the same twelve standard sizes, whatever the printer; in Revit
        /// the paper sizes come from the selected printer's driver.
        /// </summary>
        public IEnumerator GetEnumerator() => Standard.GetEnumerator();
    }

    public partial class PrintParameters
    {
        public PaperSize PaperSize { get; set; } = PaperSizeSet.Standard[0];
        public PageOrientationType PageOrientation { get; set; } = PageOrientationType.Landscape;
        public PaperPlacementType PaperPlacement { get; set; }
        public MarginType MarginType { get; set; }
        public double OriginOffsetX { get; set; }
        public double OriginOffsetY { get; set; }
        public ZoomType ZoomType { get; set; }
        public int Zoom { get; set; } = 100;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public HiddenLineViewsType HiddenLineViews { get; set; }
        public bool ViewLinksinBlue { get; set; }
        public bool HideReforWorkPlanes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool MaskCoincidentLines { get; set; }

        internal PrintParameters Copy() => (PrintParameters)MemberwiseClone();
    }

    public interface IPrintSetting
    {
        PrintParameters PrintParameters { get; }
    }

    // A print setting saved in the model.
    public partial class PrintSetting : Element, IPrintSetting
    {
        public PrintParameters PrintParameters { get; internal set; } = new PrintParameters();
    }

    public partial class InSessionPrintSetting : IPrintSetting
    {
        public PrintParameters PrintParameters { get; } = new PrintParameters();
    }

    public partial class PrintSetup : IDisposable
    {
        private readonly Document _document;

        internal PrintSetup(Document document)
        {
            _document = document;
            CurrentPrintSetting = InSession;
        }

        public InSessionPrintSetting InSession { get; } = new InSessionPrintSetting();

        public IPrintSetting CurrentPrintSetting { get; set; }

        // Saves the current settings as a print setting of the model.
        public bool SaveAs(string newName)
        {
            if (_document.Elements.Values.OfType<PrintSetting>().Any(s => s.Name == newName))
            {
                throw new Exceptions.ArgumentException("A print setting named " + newName + " exists already.");
            }
            var setting = _document.AddElement(new PrintSetting(), newName, null);
            setting.PrintParameters = CurrentPrintSetting.PrintParameters.Copy();
            CurrentPrintSetting = setting;
            return true;
        }

        public void Dispose()
        {
        }
    }

    public interface IViewSheetSet
    {
        ViewSet Views { get; set; }
    }

    public partial class InSessionViewSheetSet : IViewSheetSet
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public partial class ViewSheetSet : IViewSheetSet
    {
    }

    public partial class ViewSheetSetting : IDisposable
    {
        private readonly Document _document;

        internal ViewSheetSetting(Document document)
        {
            _document = document;
            CurrentViewSheetSet = InSession;
        }

        public InSessionViewSheetSet InSession { get; } = new InSessionViewSheetSet();

        public IViewSheetSet CurrentViewSheetSet { get; set; }

        // Keeps the views of the current set; the in-session set lives as long as the session.
        public bool Save() => true;

        // Saves the current views as a view/sheet set of the model.
        public bool SaveAs(string newName)
        {
            if (_document.Elements.Values.OfType<ViewSheetSet>().Any(s => s.Name == newName))
            {
                throw new Exceptions.ArgumentException("A view/sheet set named " + newName + " exists already.");
            }
            var set = _document.AddElement(new ViewSheetSet(), newName, null);
            set.Views = CurrentViewSheetSet.Views;
            CurrentViewSheetSet = set;
            return true;
        }

        public void Dispose()
        {
        }
    }

    public partial class PrintManager
    {
        private readonly Document _document;

        internal PrintManager(Document document)
        {
            _document = document;
            PrintSetup = new PrintSetup(document);
            ViewSheetSetting = new ViewSheetSetting(document);
        }

        public string PrinterName { get; private set; } = "ClarityPDF";

        public PrintRange PrintRange { get; set; } = PrintRange.Current;

        public bool CombinedFile { get; set; }

        public bool PrintToFile { get; set; }

        public string PrintToFileName { get; set; } = "";

        public PrintSetup PrintSetup { get; }

        public ViewSheetSetting ViewSheetSetting { get; }

        public PaperSizeSet PaperSizes => new PaperSizeSet();

        public void SelectNewPrintDriver(string printerName)
        {
            if (string.IsNullOrEmpty(printerName))
            {
                throw new Exceptions.ArgumentException("No printer name.");
            }
            PrinterName = printerName;
        }

        /// <summary>
        /// Does nothing in this stub; in Revit, Apply commits the print manager's changed settings
        /// to the document.
        /// </summary>
        public void Apply()
        {
        }

        // Prints the views of the print range: one file, or one per view when the file is not combined.
        public bool SubmitPrint()
        {
            IList<View> views;
            switch (PrintRange)
            {
                case PrintRange.Select:
                    views = ViewSheetSetting.CurrentViewSheetSet.Views.Cast<View>().ToList();
                    break;
                // PrintRange.Visible also lands here, so it prints the whole active view like
                // Current; in Revit, Visible prints only the part shown in the current window.
                default:
                    views = _document.ActiveView == null ? new List<View>() : new List<View> { _document.ActiveView };
                    break;
            }
            if (views.Count == 0)
            {
                return false;
            }
            if (CombinedFile || views.Count == 1)
            {
                return print(views, PrintToFileName);
            }
            var printed = true;
            foreach (var view in views)
            {
                var file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PrintToFileName)),
                    Path.GetFileNameWithoutExtension(PrintToFileName) + " - " + label(view) + Path.GetExtension(PrintToFileName));
                printed &= print(new List<View> { view }, file);
            }
            return printed;
        }

        public bool SubmitPrint(View view) => print(new List<View> { view }, PrintToFileName);

        private static string label(View view) =>
            view is ViewSheet sheet ? "Sheet - " + sheet.SheetNumber + " - " + view.Name : view.ViewType + " - " + view.Name;

        private bool print(IList<View> views, string file)
        {
            if (string.IsNullOrEmpty(file) && PrintToFile)
            {
                throw new Exceptions.InvalidOperationException("No file to print to.");
            }
            // This stub reads only PaperSize and PageOrientation from these parameters; unlike in
            // Revit, zoom, margins, placement, raster quality, colour depth and the hide options
            // have no effect.
            var parameters = PrintSetup.CurrentPrintSetting.PrintParameters;
            var app = _document.Application;
            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                pdf.Info.Title = string.Join(", ", views.Select(label));
                for (var i = 0; i < views.Count; i++)
                {
                    var printing = new ViewPrintingEventArgs(_document, views[i], i, views.Count);
                    app.RaiseViewPrinting(printing);
                    // Each page stays blank in this stub and is only sized, where Revit draws the
                    // view on it; Letter in landscape gives 792 by 612 points (11 and 8.5 inches
                    // times 72).
                    var page = pdf.AddPage();
                    var portrait = parameters.PageOrientation == PageOrientationType.Portrait;
                    var shortSide = Math.Min(parameters.PaperSize.Width, parameters.PaperSize.Height) * 72;
                    var longSide = Math.Max(parameters.PaperSize.Width, parameters.PaperSize.Height) * 72;
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(portrait ? shortSide : longSide);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(portrait ? longSide : shortSide);
                    app.RaiseViewPrinted(new ViewPrintedEventArgs(_document, views[i], i, views.Count));
                }
                if (pdf.PageCount == 0)
                {
                    return false;
                }
                if (!PrintToFile)
                {
                    return printOnPrinter(pdf, views.Count);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                pdf.Save(file);
            }
            app.WriteJournalComment($"Printed {views.Count} view(s) on {PrinterName} to {file}", true);
            return true;
        }
    }

    public partial class Document
    {
        private PrintManager _printManager;

        public PrintManager PrintManager => _printManager ?? (_printManager = new PrintManager(this));
    }

    public partial class View
    {
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
    }
}
