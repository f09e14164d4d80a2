// Stand-in for the BIM modeller's API: the options of the CAD, mesh, Navisworks, gbXML and IFC exports.
// A model's predefined export setups are its elements of class ExportDWGSettings or ExportDGNSettings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExportUnit { Default, Inch, Foot, Millimeter, Centimeter, Meter }

    public enum LineScaling { ViewScale, ModelSpace, PaperSpace }

    public enum ExportColorMode { IndexColors, TrueColor }

    public enum SolidGeometry { Polymesh, ACIS }

    public enum ACAObjectPreference { Object, Geometry }

    public enum PropOverrideMode { ByEntity, ByLayer, NewLayer }

    public enum ACADVersion { Default, R2007, R2010, R2013, R2018 }

    public enum ExportResolution { Custom, Coarse, Medium, Fine, Level1 }

    public enum NavisworksExportScope { Model, View }

    public enum NavisworksCoordinates { Shared, Internal }

    public enum NavisworksParameters { None, FoundElements, All }

    public enum ExportEnergyModelType { SpatialElement, BuildingElement }

    public enum IFCVersion { Default, IFCBCA, IFC2x2, IFC2x3, IFCCOBIE, IFC2x3CV2, IFC4, IFC2x3FM, IFC4RV, IFC4DTV, IFC2x3BFM }

    public partial class BaseExportOptions
    {
        public static IList<string> GetPredefinedSetupNames(Document document) =>
            document.Elements.Values.Where(e => e.ClassName == "ExportDWGSettings" || e.ClassName == "ExportDGNSettings")
                .Select(e => e.Name).ToList();

        internal static bool HasSetup(Document document, string className, string name) =>
            document.Elements.Values.Any(e => e.ClassName == className && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public partial class DWGExportOptions : BaseExportOptions
    {
        public bool MergedViews { get; set; }
        public string LayerMapping { get; set; } = "";
        public LineScaling LineScaling { get; set; } = LineScaling.PaperSpace;
        public ExportColorMode Colors { get; set; }
        public SolidGeometry ExportOfSolids { get; set; }
        public ExportUnit TargetUnit { get; set; }
        public bool SharedCoords { get; set; }
        public ACAObjectPreference ACAPreference { get; set; }
        public bool ExportingAreas { get; set; }
        public PropOverrideMode PropOverrides { get; set; }
        public ACADVersion FileVersion { get; set; }

        /// <summary>
        /// A setup found by name gives fresh default options here, not the values saved in that
        /// setup as the modeller gives.
        /// </summary>
        public static DWGExportOptions GetPredefinedOptions(Document document, string name) =>
            HasSetup(document, "ExportDWGSettings", name) ? new DWGExportOptions() : null;
    }

    public partial class DGNExportOptions : BaseExportOptions
    {
        /// <summary>
        /// As with DWG, a matching setup yields default options rather than the setup's stored
        /// settings.
        /// </summary>
        public static DGNExportOptions GetPredefinedOptions(Document document, string name) =>
            HasSetup(document, "ExportDGNSettings", name) ? new DGNExportOptions() : null;
    }

    public partial class SATExportOptions : BaseExportOptions
    {
    }

    public partial class FBXExportOptions
    {
        public bool StopOnError { get; set; }
        public bool UseLevelsOfDetail { get; set; }
        public int LevelsOfDetailValue { get; set; }
        public bool WithoutBoundaryEdges { get; set; }
    }

    public partial class NavisworksExportOptions
    {
        public NavisworksExportScope ExportScope { get; set; }
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public NavisworksCoordinates Coordinates { get; set; }
        public NavisworksParameters Parameters { get; set; } = NavisworksParameters.All;
        public bool DivideFileIntoLevels { get; set; }
        public bool ConvertElementProperties { get; set; }
        public bool ConvertLights { get; set; }
        public bool ConvertLinkedCADFormats { get; set; }
        public bool ExportElementIds { get; set; }
        public bool ExportLinks { get; set; }
        public bool ExportParts { get; set; }
        public bool ExportRoomAsAttribute { get; set; }
        public bool ExportRoomGeometry { get; set; }
        public bool ExportUrls { get; set; }
        public bool FindMissingMaterials { get; set; }
        public double FacetingFactor { get; set; } = 1;
    }

    public static partial class OptionalFunctionalityUtils
    {
        // The stand-in writes Navisworks caches itself.
        public static bool IsNavisworksExporterAvailable() => true;
    }

    // The options of the mesh exports (OBJ, STL): a preset resolution or custom tessellation values.
    public abstract partial class MeshExportOptions
    {
        protected MeshExportOptions() { }

        protected MeshExportOptions(ExportResolution resolution) { Resolution = resolution; }

        public ExportResolution Resolution { get; } = ExportResolution.Custom;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ExportUnit TargetUnit { get; set; }
        public double MaxEdgeLength { get; set; } = 1;
        public double GridAspectRatio { get; set; } = 5;
        public double NormalTolerance { get; set; } = 15;
        public double SurfaceTolerance { get; set; } = 1;

        public static bool IsValidForMaxEdgeLength(double value) => value > 0;
        public static bool IsValidForGridAspectRatio(double value) => value >= 0 && value <= 10;
        public static bool IsValidForNormalTolerance(double value) => value > 0 && value <= 90;
        public static bool IsValidForSurfaceTolerance(double value) => value > 0;
    }

    public partial class OBJExportOptions : MeshExportOptions
    {
        public OBJExportOptions() { }

        public OBJExportOptions(ExportResolution resolution) : base(resolution) { }
    }

    public partial class STLExportOptions : MeshExportOptions
    {
        public STLExportOptions() { }

        public STLExportOptions(ExportResolution resolution) : base(resolution) { }

        public bool ExportBinary { get; set; }
    }

    public partial class GBXMLExportOptions
    {
        public ExportEnergyModelType ExportEnergyModelType { get; set; }
        public bool ExportAnalyticalSystems { get; set; }
        public string Encoding => "UTF-8";
    }

    public partial class IFCExportOptions
    {
        internal readonly Dictionary<string, string> Options = new Dictionary<string, string>();

        public bool ExportBaseQuantities { get; set; }
        public string FamilyMappingFile { get; set; } = "";
        public IFCVersion FileVersion { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        public int SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    // A model's energy settings: it has an energy model when it holds rooms or spaces.
    public partial class EnergyDataSettings
    {
        private readonly Document _document;

        private EnergyDataSettings(Document document) { _document = document; }

        public bool EnergyModel => _document.Elements.Values.OfType<SpatialElement>().Any();

        public static EnergyDataSettings GetFromDocument(Document document) => new EnergyDataSettings(document);
    }
}
