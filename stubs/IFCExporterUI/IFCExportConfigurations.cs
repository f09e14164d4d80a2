// Stand-in for the IFC exporter's user interface add-in of the BIM modeller: the add-in, and its export
// configurations: the built-in ones, and those saved in the model (the model's elements that hold an "IFCVersion"
// parameter, named by the configuration, with "ExportBaseQuantities", "SpaceBoundaries" and "SplitWallsAndColumns"
// when set). A configuration puts its settings into the modeller's IFC export options.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BIM.IFC.Export.UI
{
    public class IFCCommandOverrideApplication : IExternalApplication
    {
        /// <summary>The document whose configurations are read.</summary>
        public static Document TheDocument { get; set; }

        public Result OnStartup(UIControlledApplication application) => Result.Succeeded;

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }

    public class IFCExportConfiguration
    {
        public string Name { get; set; }
        public IFCVersion IFCVersion { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public int SpaceBoundaries { get; set; }
        public bool SplitWallsAndColumns { get; set; }

        /// <summary>Puts the configuration into the export options, for the view whose elements are exported (or the whole model).</summary>
        public void UpdateOptions(IFCExportOptions options, ElementId filterViewId)
        {
            options.FileVersion = IFCVersion;
            options.ExportBaseQuantities = ExportBaseQuantities;
            options.SpaceBoundaryLevel = SpaceBoundaries;
            options.WallAndColumnSplitting = SplitWallsAndColumns;
            options.FilterViewId = filterViewId ?? ElementId.InvalidElementId;
        }
    }

    public class IFCExportConfigurationsMap
    {
        private readonly Dictionary<string, IFCExportConfiguration> _configurations = new Dictionary<string, IFCExportConfiguration>();

        public IEnumerable<IFCExportConfiguration> Values => _configurations.Values;

        public void AddBuiltInConfigurations()
        {
            add(new IFCExportConfiguration { Name = "IFC2x3 Coordination View 2.0", IFCVersion = IFCVersion.IFC2x3CV2, SpaceBoundaries = 1 });
            add(new IFCExportConfiguration { Name = "IFC2x3 Coordination View", IFCVersion = IFCVersion.IFC2x3, SpaceBoundaries = 1 });
            add(new IFCExportConfiguration { Name = "IFC2x3 Basic FM Handover View", IFCVersion = IFCVersion.IFC2x3BFM, ExportBaseQuantities = true, SpaceBoundaries = 1 });
            add(new IFCExportConfiguration { Name = "IFC2x3 COBie 2.4 Design Deliverable", IFCVersion = IFCVersion.IFCCOBIE, ExportBaseQuantities = true, SpaceBoundaries = 1 });
            add(new IFCExportConfiguration { Name = "IFC4 Reference View", IFCVersion = IFCVersion.IFC4RV });
            add(new IFCExportConfiguration { Name = "IFC4 Design Transfer View", IFCVersion = IFCVersion.IFC4DTV });
        }

        /// <summary>The configurations saved in IFCCommandOverrideApplication.TheDocument.</summary>
        public void AddSavedConfigurations()
        {
            var document = IFCCommandOverrideApplication.TheDocument ?? throw new InvalidOperationException("No document to read the saved configurations from.");
            foreach (var saved in new FilteredElementCollector(document).Where(e => e.LookupParameter("IFCVersion") != null))
            {
                add(new IFCExportConfiguration
                {
                    Name = saved.Name,
                    IFCVersion = (IFCVersion)Enum.Parse(typeof(IFCVersion), saved.LookupParameter("IFCVersion").AsString(), true),
                    ExportBaseQuantities = string.Equals(saved.LookupParameter("ExportBaseQuantities")?.AsString(), "true", StringComparison.OrdinalIgnoreCase),
                    SpaceBoundaries = (int)(saved.LookupParameter("SpaceBoundaries")?.AsDouble() ?? 0),
                    SplitWallsAndColumns = string.Equals(saved.LookupParameter("SplitWallsAndColumns")?.AsString(), "true", StringComparison.OrdinalIgnoreCase),
                });
            }
        }

        private void add(IFCExportConfiguration configuration) => _configurations[configuration.Name] = configuration;
    }
}
