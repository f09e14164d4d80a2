// Stand-in for the BIM modeller's API: what the database export reads of views, schedules, worksets, global
// parameters, the model's place on the site, and element queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public partial class View
    {
        /// <summary>
        /// Always the invalid id in this stub, even for an assembly view; Revit gives the id of the
        /// assembly instance that an assembly view belongs to.
        /// </summary>
        public ElementId AssociatedAssemblyInstanceId => ElementId.InvalidElementId;

        public ViewDetailLevel DetailLevel
        {
            get => Enum.TryParse(Value("Detail Level") ?? "", true, out ViewDetailLevel level) ? level : ViewDetailLevel.Coarse;
            set => ParameterValues["Detail Level"] = value.ToString();
        }

        public ViewDiscipline Discipline
        {
            get => Enum.TryParse(Value("Discipline") ?? "", true, out ViewDiscipline discipline) ? discipline : ViewDiscipline.Architectural;
            set => ParameterValues["Discipline"] = value.ToString();
        }
    }

    public partial class ViewSheet
    {
        // The sheet's own revisions and those of the revision clouds in the views placed on it.
        public IList<ElementId> GetAllRevisionIds()
        {
            var placed = GetAllPlacedViews();
            placed.Add(Id);
            var fromClouds = Document.Elements.Values.Where(e => e.Category != null && e.Category.Is(BuiltInCategory.OST_RevisionClouds) && placed.Contains(e.OwnerViewId))
                .Select(e => e.get_Parameter(BuiltInParameter.REVISION_CLOUD_REVISION)?.AsElementId()).Where(id => id != null && id != ElementId.InvalidElementId);
            return GetAdditionalRevisionIds().Concat(fromClouds).Distinct().ToList();
        }
    }

    public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, Formula, Percentage, Room, FromRoom, ToRoom, ProjectInfo, Material }

    public partial class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { IntegerValue = index; }

        public int IntegerValue { get; }

        public override bool Equals(object obj) => obj is ScheduleFieldId other && other.IntegerValue == IntegerValue;

        public override int GetHashCode() => IntegerValue;
    }

    public partial class ScheduleField
    {
        private readonly string _name;

        internal ScheduleField(string name) { _name = name; }

        public string GetName() => _name;

        /// <summary>
        /// Always false here, and the field type below is always Instance and the parameter id
        /// always 1, whatever the field; Revit reports each field's own kind and parameter.
        /// </summary>
        public bool IsCalculatedField => false;

        public ScheduleFieldType FieldType => ScheduleFieldType.Instance;

        public ElementId ParameterId => new ElementId(1);
    }

    public partial class SchedulableField
    {
        private readonly string _name;

        internal SchedulableField(string name, ScheduleFieldType type)
        {
            _name = name;
            FieldType = type;
        }

        public ScheduleFieldType FieldType { get; }

        public ElementId ParameterId => new ElementId(1);

        public string GetName(Document document) => _name;
    }

    public partial class ScheduleFilter
    {
        public ScheduleFieldId FieldId { get; internal set; }
    }

    // A schedule's fields are its "Fields" parameter (parameter names, ';'-separated); its category and key (see
    // ChangeRequests.cs) are "Schedule Category", "Key Schedule" and "Key Name".
    public partial class ScheduleDefinition
    {
        private IList<string> fields => (_schedule.Value("Fields") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).ToList();

        /// <summary>
        /// Always false in this stub, unlike Revit, where a material takeoff schedule gives true.
        /// </summary>
        public bool IsMaterialTakeoff => false;

        public int GetFieldCount() => fields.Count;

        public IList<ScheduleFieldId> GetFieldOrder() => Enumerable.Range(0, fields.Count).Select(i => new ScheduleFieldId(i)).ToList();

        public ScheduleField GetField(ScheduleFieldId id) => new ScheduleField(fields[id.IntegerValue]);

        public ScheduleField GetField(int index) => new ScheduleField(fields[index]);

        /// <summary>
        /// Always an empty list here; Revit returns the schedule's own filters.
        /// </summary>
        public IList<ScheduleFilter> GetFilters() => new List<ScheduleFilter>();

        // Every parameter that an element of the schedule's category has, instance and type.
        public IList<SchedulableField> GetSchedulableFields()
        {
            var category = _schedule.Document.Settings.Categories.Find(_schedule.Value("Schedule Category"));
            var elements = _schedule.Document.Elements.Values.Where(e => e.Category != null && e.Category.Equals(category)).ToList();
            return elements.Where(e => !(e is ElementType)).SelectMany(e => e.ParameterValues.Keys).Distinct().Select(n => new SchedulableField(n, ScheduleFieldType.Instance))
                .Concat(elements.OfType<ElementType>().SelectMany(e => e.ParameterValues.Keys).Distinct().Select(n => new SchedulableField(n, ScheduleFieldType.ElementType)))
                .ToList();
        }
    }

    public partial class ViewSchedule : View
    {
        public override ViewType ViewType => ViewType.Schedule;


        public bool IsInternalKeynoteSchedule => false;

        /// <summary>
        /// Any id but the invalid one passes in this stub; Revit accepts only categories that can
        /// be scheduled.
        /// </summary>
        public static bool IsValidCategoryForSchedule(ElementId categoryId) => categoryId != ElementId.InvalidElementId;

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId)
        {
            var category = document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value);
            var schedule = document.AddElement(new ViewSchedule(), category.Name + " Schedule", "Schedules");
            schedule.ParameterValues["Schedule Category"] = category.Name;
            return schedule;
        }
    }

    public partial class Workset
    {
        /// <summary>
        /// Fixed answers in this stub: no workset is the default one, every workset is editable and
        /// visible by default, and Owner is empty; Revit reads these from the workset itself.
        /// </summary>
        public bool IsDefaultWorkset => false;

        public bool IsEditable => true;

        public bool IsVisibleByDefault => true;

        public string Owner => "";

        public Guid UniqueId => new Guid(Id.IntegerValue, 0, 0, new byte[8]);
    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        public IEnumerator<Workset> GetEnumerator() => _worksets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => OfCategory((BuiltInCategory)categoryId.Value);

        public FilteredElementCollector WhereElementIsElementType()
        {
            _elements = _elements.Where(e => e is ElementType || (e.ClassName ?? "").EndsWith("Type"));
            return this;
        }

        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;

        public int GetElementCount() => _elements.Count();
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly IList<ElementFilter> _filters;

        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters; }

        internal override bool Passes(Element element) => _filters.All(f => f.Passes(element));
    }

    public partial class Transaction
    {
        public Transaction(Document document) : this(document, null) { }

        /// <summary>
        /// The name is ignored here; Revit uses it as the transaction's name.
        /// </summary>
        public TransactionStatus Start(string name) => Start();
    }

    // A part of an open transaction; the stand-in keeps no undo record, so rolling back only ends it.
    public partial class SubTransaction
    {
        private readonly Document _document;

        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus Start()
        {
            if (!_document.IsModifiable)
            {
                throw new InvalidOperationException("A sub-transaction needs an open transaction in " + _document.Title);
            }
            return TransactionStatus.Started;
        }

        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
    }

    public abstract partial class ParameterValue
    {
    }

    public partial class NullParameterValue : ParameterValue
    {
    }

    public partial class StringParameterValue : ParameterValue
    {
        public string Value { get; set; }
    }

    public partial class IntegerParameterValue : ParameterValue
    {
        public int Value { get; set; }
    }

    public partial class DoubleParameterValue : ParameterValue
    {
        public double Value { get; set; }
    }

    public partial class ElementIdParameterValue : ParameterValue
    {
        public ElementId Value { get; set; }
    }

    public partial class GlobalParameter
    {
        // The value of the "Value" parameter, typed as its definition's storage.
        public ParameterValue GetValue()
        {
            var value = Value("Value");
            switch (GetDefinition().StorageType)
            {
                case StorageType.Integer:
                    return new IntegerParameterValue { Value = int.Parse(value, CultureInfo.InvariantCulture) };
                case StorageType.Double:
                    return new DoubleParameterValue { Value = double.Parse(value, CultureInfo.InvariantCulture) };
                default:
                    return value == null ? new NullParameterValue() : new StringParameterValue { Value = value };
            }
        }

        public string GetParameterTypeAsString() => GetDefinition().GetDataType().TypeId;

        public ISet<ElementId> GetAffectedElements() =>
            new HashSet<ElementId>(Document.Elements.Values.Where(e => e.ParameterValues.Values.Contains("=" + Name)).Select(e => e.Id));

        /// <summary>
        /// Both sets are always empty in this stub; Revit lists the dimensions labelled by the
        /// parameter and the global parameters that depend on it.
        /// </summary>
        public ISet<ElementId> GetLabeledDimensions() => new HashSet<ElementId>();

        public ISet<ElementId> GetAffectedGlobalParameters() => new HashSet<ElementId>();
    }

    // Where the model stands: its project base point and survey point ("Location" parameters), and the
    // active project location's offset ("East West", "North South", "Elevation" in feet, "Angle" in degrees).
    public partial class BasePoint : Element
    {
        public XYZ Position => (Location as LocationPoint)?.Point ?? XYZ.Zero;

        public static BasePoint GetProjectBasePoint(Document document) =>
            document.Elements.Values.OfType<BasePoint>().FirstOrDefault(b => b.Value("Survey") == null);

        public static BasePoint GetSurveyPoint(Document document) =>
            document.Elements.Values.OfType<BasePoint>().FirstOrDefault(b => b.Value("Survey") != null);
    }

    public partial class InternalOrigin : Element
    {
        public XYZ Position => XYZ.Zero;

        /// <summary>
        /// Makes a new element with no id on each call; Revit returns the document's own internal
        /// origin element.
        /// </summary>
        public static InternalOrigin Get(Document document) => new InternalOrigin { Document = document };
    }

    public partial class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }

    public partial class ProjectLocation : Element
    {
        public ProjectPosition GetProjectPosition(XYZ point) =>
            new ProjectPosition(Number("East West") + point.X, Number("North South") + point.Y, Number("Elevation") + point.Z, Number("Angle") * Math.PI / 180);

        public SiteLocation GetSiteLocation() => Document.Elements.Values.OfType<SiteLocation>().FirstOrDefault();
    }

    public partial class SiteLocation : Element
    {
        public string PlaceName => Value("Place Name") ?? Name;
        public double Elevation => Number("Elevation");
        public double Latitude => Number("Latitude");
        public double Longitude => Number("Longitude");
        public double TimeZone => Number("Time Zone");
        public string WeatherStationName => Value("Weather Station") ?? "";
        public string GeoCoordinateSystemId => Value("Coordinate System") ?? "";
        public string GeoCoordinateSystemDefinition => Value("Coordinate System Definition") ?? "";
    }

    public partial class Document
    {
        // The model's first project location, or one at the origin.
        public ProjectLocation ActiveProjectLocation =>
            Elements.Values.OfType<ProjectLocation>().FirstOrDefault() ?? new ProjectLocation { Id = ElementId.InvalidElementId, Document = this, Name = "Internal" };
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public partial class UIDocument
    {
        public View ActiveGraphicalView => Document.ActiveView;

        /// <summary>
        /// Switches the active view at once; Revit makes the change only after the current command
        /// has ended.
        /// </summary>
        public void RequestViewChange(View view)
        {
            Document.ActiveView = view;
        }
    }
}
