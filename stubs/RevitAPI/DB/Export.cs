// Stand-in for the BIM modeller's API: the options of the DWFx and image exports.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum DWFImageFormat { Lossless, Lossy }

    public enum DWFImageQuality { Default, Low, Medium, High }

    public enum ExportPaperFormat { Default, ANSI_A, ANSI_B, ANSI_C, ANSI_D, ANSI_E, ARCH_A, ARCH_B, ARCH_C, ARCH_D, ARCH_E, ARCH_E1, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4 }

    /// <summary>
    /// This stub has only SetOfViews, while the modeller's ExportRange also covers the current view
    /// and its visible region.
    /// </summary>
    public enum ExportRange { SetOfViews }

    public enum FitDirectionType { Horizontal, Vertical }

    /// <summary>
    /// Only DPI_300 here, while the modeller also offers 72, 150 and 600 DPI.
    /// </summary>
    public enum ImageResolution { DPI_300 }

    public enum ImageFileType { JPEGLossless }

    public enum ZoomFitType { FitToPage, Zoom }

    // The options of the DWF export; the DWFx export's options are the same.
    public partial class DWFExportOptions
    {
        public bool ExportingAreas { get; set; }
        public bool ExportObjectData { get; set; }
        public DWFImageFormat ImageFormat { get; set; }
        public DWFImageQuality ImageQuality { get; set; }
        public bool MergedViews { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public bool PortraitLayout { get; set; }
    }

    public partial class DWFXExportOptions : DWFExportOptions
    {
    }

    public partial class ImageExportOptions
    {
        internal IList<ElementId> ViewsAndSheets { get; private set; } = new List<ElementId>();

        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }

        public void SetViewsAndSheets(IList<ElementId> ids) { ViewsAndSheets = ids; }
    }
}
