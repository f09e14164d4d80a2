// Stand-in for the BIM modeller's API: views, sheets, sheet sets and view family types. The model file
// gives a view's kind by its class (ViewSheet, ViewPlan, View3D...), a plan's and a view type's family by
// their "Family" parameter ("Floor Plan", "Area Plan", "3D View"...), the sheet a view is placed on by the
// view's "Sheet Number" parameter, and a sheet set's views by its "Views" parameter (element ids, in order). A view
// whose file names no type ("Type") has the view family type of its family, which the model gets if its file has none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report,
        DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport,
        PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal,
    }

    public enum ViewFamily
    {
        Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, LoadsReport, PressureLossReport, PanelSchedule,
        GraphicalColumnSchedule, StructuralPlan, Elevation, Section, Detail, FloorPlan, CeilingPlan, AreaPlan, Drafting, Sheet, Legend,
    }

    public enum WorksetVisibility { Visible, Hidden, UseGlobalSetting }

    internal static class ViewFamilies
    {
        // "Floor Plan" -> FloorPlan, "3D View" -> ThreeDimensional.
        internal static bool TryParse<T>(string family, out T value) where T : struct
        {
            var name = (family ?? "").Replace(" ", "");
            if (name.Equals("3DView", StringComparison.OrdinalIgnoreCase))
            {
                name = typeof(T) == typeof(ViewType) ? "ThreeD" : "ThreeDimensional";
            }
            return Enum.TryParse(name, true, out value) && name.Length > 0;
        }
    }

    public partial class View
    {
        private readonly Dictionary<WorksetId, WorksetVisibility> _worksetVisibility = new Dictionary<WorksetId, WorksetVisibility>();

        public virtual ViewType ViewType => ViewType.Internal;

        // The view family of the view's kind (a drafting view's is Drafting).
        internal ViewFamily Family =>
            ViewType == ViewType.DraftingView ? ViewFamily.Drafting : ViewType == ViewType.DrawingSheet ? ViewFamily.Sheet
            : ViewType == ViewType.ThreeD ? ViewFamily.ThreeDimensional : ViewFamilies.TryParse(ViewType.ToString(), out ViewFamily f) ? f : ViewFamily.Invalid;

        // A view whose file names no type has the view family type of its family.
        public override ElementId GetTypeId()
        {
            var type = base.GetTypeId();
            return type != ElementId.InvalidElementId ? type
                : Document?.Elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == Family)?.Id ?? ElementId.InvalidElementId;
        }

        public bool IsTemplate => false;

        // The direction towards the viewer: plans and sheets look down.
        public virtual XYZ ViewDirection => XYZ.BasisZ;

        public XYZ Origin => XYZ.Zero;

        // The level of a plan, by the plan's "Associated Level" parameter.
        public Level GenLevel
        {
            get
            {
                return ParameterValues.TryGetValue("Associated Level", out var level)
                    ? Document?.Elements.Values.OfType<Level>().FirstOrDefault(l => l.Name == level) : null;
            }
        }

        // Dependent views: the views whose "Parent View" parameter names this one.
        public ICollection<ElementId> GetDependentViewIds() =>
            Document.Elements.Values.OfType<View>().Where(v => v.ParameterValues.TryGetValue("Parent View", out var parent) && parent == Name)
                .Select(v => v.Id).ToList();

        public WorksetVisibility GetWorksetVisibility(WorksetId id) =>
            _worksetVisibility.TryGetValue(id, out var visibility) ? visibility : WorksetVisibility.UseGlobalSetting;

        public void SetWorksetVisibility(WorksetId id, WorksetVisibility visibility)
        {
            _worksetVisibility[id] = visibility;
        }
    }

    public partial class ViewPlan
    {
        public override ViewType ViewType =>
            ViewFamilies.TryParse(ParameterValues.TryGetValue("Family", out var family) ? family : null, out ViewType type) ? type : ViewType.FloorPlan;
    }

    public partial class ViewSheet : View
    {
        public override ViewType ViewType => ViewType.DrawingSheet;

        public string SheetNumber
        {
            get => ParameterValues.TryGetValue(BuiltInParameters.NameOf(BuiltInParameter.SHEET_NUMBER), out var number) ? number : "";
            set => ParameterValues[BuiltInParameters.NameOf(BuiltInParameter.SHEET_NUMBER)] = value;
        }

        public bool IsPlaceholder => false;

        // The views placed on the sheet: the views whose "Sheet Number" is this sheet's.
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elements.Values.OfType<View>().Where(v => !(v is ViewSheet)
                && v.ParameterValues.TryGetValue(BuiltInParameters.NameOf(BuiltInParameter.SHEET_NUMBER), out var number) && number == SheetNumber)
                .Select(v => v.Id));

        // The revisions added to the sheet by hand: their numbers in the sheet's "Revisions on Sheet" parameter.
        public IList<ElementId> GetAdditionalRevisionIds()
        {
            var numbers = (ParameterValues.TryGetValue("Revisions on Sheet", out var list) ? list : "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList();
            return Document.Elements.Values.OfType<Revision>().Where(r => numbers.Contains(r.RevisionNumber)).Select(r => r.Id).ToList();
        }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D : View
    {
        public override ViewType ViewType => ViewType.ThreeD;

        // The stand-in's 3D views are isometric, looking down from the south-east.
        public override XYZ ViewDirection => new XYZ(1, -1, 1);

        public bool IsSectionBoxActive => false;

        public BoundingBoxXYZ GetSectionBox() => new BoundingBoxXYZ();

        public ViewOrientation3D GetSavedOrientation() => new ViewOrientation3D(new XYZ(100, -100, 100), new XYZ(-1, 1, 2), ViewDirection.Negate());
    }

    public partial class ViewFamilyType : Element
    {
        public ViewFamily ViewFamily =>
            ViewFamilies.TryParse(ParameterValues.TryGetValue("Family", out var family) ? family : Name, out ViewFamily f) ? f : ViewFamily.Invalid;
    }

    public partial class ViewSheetSet : Element
    {
        public IReadOnlyList<View> OrderedViewList =>
            (ParameterValues.TryGetValue("Views", out var ids) ? ids : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => Document.GetElement(new ElementId(long.Parse(id.Trim(), CultureInfo.InvariantCulture))) as View)
                .Where(v => v != null).ToList();

        public ViewSet Views
        {
            get
            {
                var set = new ViewSet();
                foreach (var view in OrderedViewList)
                {
                    set.Insert(view);
                }
                return set;
            }
            set => ParameterValues["Views"] = string.Join(",", value.Cast<View>().Select(v => v.Id.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public partial class Level : Element
    {
    }

    public partial class Phase : Element
    {
    }

    public partial class ProjectInfo : Element
    {
    }

    public partial class ScheduleSheetInstance : Element
    {
        // The schedule shown: the schedule view named by the instance.
        public ElementId ScheduleId => Document.Elements.Values.OfType<View>().FirstOrDefault(v => v.Name == Name)?.Id ?? ElementId.InvalidElementId;
    }

    public partial class Revision : Element
    {
        public string RevisionNumber => ParameterValues.TryGetValue(BuiltInParameters.NameOf(BuiltInParameter.PROJECT_REVISION_REVISION_NUM), out var n) ? n : "";

        public bool Issued => get_Parameter(BuiltInParameter.PROJECT_REVISION_REVISION_ISSUED)?.AsInteger() == 1;

        public string IssuedBy => ParameterValues.TryGetValue("Issued by", out var by) ? by : "";

        public string RevisionDate => ParameterValues.TryGetValue("Revision Date", out var date) ? date : "";

        public string Description
        {
            get => ParameterValues.TryGetValue("Revision Description", out var d) ? d : "";
            set => ParameterValues["Revision Description"] = value ?? "";
        }

        public static Revision Create(Document document)
        {
            var sequence = document.Elements.Values.OfType<Revision>()
                .Select(r => r.get_Parameter(BuiltInParameter.PROJECT_REVISION_SEQUENCE_NUM)?.AsInteger() ?? 0).DefaultIfEmpty(0).Max() + 1;
            var revision = document.AddElement(new Revision(), "Revision " + sequence, "Revisions");
            revision.ParameterValues[BuiltInParameters.NameOf(BuiltInParameter.PROJECT_REVISION_SEQUENCE_NUM)] = sequence.ToString(CultureInfo.InvariantCulture);
            revision.ParameterValues[BuiltInParameters.NameOf(BuiltInParameter.PROJECT_REVISION_REVISION_NUM)] = sequence.ToString(CultureInfo.InvariantCulture);
            return revision;
        }
    }
}
