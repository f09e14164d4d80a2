// Stand-in for the BIM modeller's API: what the model metrics count. The model file gives a family's placement by
// its "Placement" parameter (a FamilyPlacementType name), an image's file by "Path", and a fabrication part's
// bad connections by "Bad Connections".
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType { Invalid = -1, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural }

    public enum DisplayUnit { IMPERIAL, METRIC }

    public partial class Family
    {
        public FamilyPlacementType FamilyPlacementType =>
            Enum.TryParse(Value("Placement") ?? "", true, out FamilyPlacementType placement) ? placement : FamilyPlacementType.OneLevelBased;
    }

    public partial class ElementType
    {
        public ExternalFileReference GetExternalFileReference() => ExternalFileUtils.GetExternalFileReference(Document, Id);
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector WhereElementIsViewIndependent()
        {
            _elements = _elements.Where(e => e.OwnerViewId == ElementId.InvalidElementId);
            return this;
        }
    }

    public partial class FilteredWorksetCollector
    {
        public IList<WorksetId> ToWorksetIds() => _worksets.Select(w => w.Id).ToList();
    }

    public partial class FabricationConfiguration
    {
        private Document _document;

        // The bad connections of all the document's fabrication parts.
        public int CheckConnectionsForAllFabricationParts() =>
            _document == null ? 0 : _document.Elements.Values.OfType<FabricationPart>().Sum(p => (int)p.Number("Bad Connections"));
    }

    public partial class LinePatternElement : Element
    {
    }

    public partial class FillPatternElement : Element
    {
    }

    public partial class ReferencePlane : Element
    {
    }

    public partial class ImageType : ElementType
    {
        public string Path => Value("Path") ?? "";
    }

    public partial class ModelCurve : CurveElement
    {
    }
}
