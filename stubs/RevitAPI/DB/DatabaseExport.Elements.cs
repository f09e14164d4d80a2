// Stand-in for the BIM modeller's API: what the database export reads of elements. The model file gives an
// element's type by its "Type" parameter (the type's name), its level by "Level", its phases by "Phase Created" and
// "Phase Demolished", its design option by "Design Option", its group by "Group" (names or element ids), its place
// by "Location" ("x,y,z" a point, "x,y,z;x,y,z" a line) and "Rotation" (radians), and its materials by "Materials"
// (names, ';'-separated) with its "Area" and "Volume".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Temporary, Future }

    public partial class Element
    {
        internal string Value(string name) => ParameterValues.TryGetValue(name, out var v) ? v : null;

        // The element a parameter names: by id when it holds a number, else by name.
        internal Element Named(string parameter, Func<Element, bool> kind)
        {
            var value = Value(parameter);
            if (string.IsNullOrEmpty(value) || Document == null)
            {
                return null;
            }
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                return Document.GetElement(new ElementId(id));
            }
            return Document.Elements.Values.Where(kind).FirstOrDefault(e => e.Name == value);
        }

        internal ElementId NamedId(string parameter, Func<Element, bool> kind) => Named(parameter, kind)?.Id ?? ElementId.InvalidElementId;

        public virtual ElementId GetTypeId() => NamedId("Type", e => e is ElementType || (e.ClassName ?? "").EndsWith("Type"));

        public ElementId LevelId => NamedId("Level", e => e is Level);

        public ElementId CreatedPhaseId => NamedId("Phase Created", e => e is Phase);

        public ElementId DemolishedPhaseId => NamedId("Phase Demolished", e => e is Phase);

        public DesignOption DesignOption => Named("Design Option", e => e is DesignOption) as DesignOption;

        public ElementId GroupId => NamedId("Group", e => e is Group);

        /// <summary>
        /// Always InvalidElementId in this stub, so no element is ever reported as part of an
        /// assembly; Revit gives the id of the assembly instance that holds the element.
        /// </summary>
        public ElementId AssemblyInstanceId => ElementId.InvalidElementId;

        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        public bool Pinned => string.Equals(Value("Pinned"), "true", StringComparison.OrdinalIgnoreCase);

        public Location Location => Location.Parse(Value("Location"), Value("Rotation"));

        public ParameterSet Parameters => new ParameterSet(GetOrderedParameters());

        // An element stands in a phase from its created phase until its demolished phase.
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            var phase = Document?.GetElement(phaseId) as Phase;
            if (phase == null)
            {
                return ElementOnPhaseStatus.None;
            }
            var created = Document.GetElement(CreatedPhaseId) as Phase;
            var demolished = Document.GetElement(DemolishedPhaseId) as Phase;
            if (created != null && created.Sequence > phase.Sequence)
            {
                return ElementOnPhaseStatus.Future;
            }
            if (demolished != null && demolished.Sequence < phase.Sequence)
            {
                return ElementOnPhaseStatus.Past;
            }
            if (demolished != null && demolished.Sequence == phase.Sequence)
            {
                return ElementOnPhaseStatus.Demolished;
            }
            return created != null && created.Sequence == phase.Sequence ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }

        /// <summary>
        /// With returnPaintMaterials true this stub gives an empty list, so painted materials never
        /// appear; Revit returns the materials painted on the element's faces.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            returnPaintMaterials ? new List<ElementId>()
            : (Value("Materials") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => Document.Elements.Values.OfType<Material>().FirstOrDefault(m => m.Name == n.Trim())?.Id).Where(id => id != null).ToList();

        // The stand-in gives each of an element's materials the element's whole area and volume.
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => usePaintMaterial ? 0 : Number("Area");

        public double GetMaterialVolume(ElementId materialId) => Number("Volume");

        internal double Number(string name) =>
            double.TryParse(Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d;

        // The stand-in's models keep no extensible storage: every entity is invalid.
        public Entity GetEntity(Schema schema) => new Entity();
    }

    public partial class ElementType : Element
    {
    }

    public partial class Family : Element
    {
        public Category FamilyCategory => Document?.Settings.Categories.Find(Value("Category") ?? Category?.Name) ?? ModelCategory(Value("Category") ?? Category?.Name);

        public bool IsInPlace => string.Equals(Value("In Place"), "true", StringComparison.OrdinalIgnoreCase);

        // In-place families are edited in their project, not as a family document.
        public bool IsEditable => !IsInPlace;
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family => Named("Family", e => e is Family) as Family;

        /// <summary>
        /// Fixed at true here, so every symbol counts as active; in Revit a symbol that has not
        /// been activated reports false.
        /// </summary>
        public bool IsActive => true;
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;

        public bool CanRotate => Location is LocationPoint;

        public XYZ FacingOrientation
        {
            get
            {
                var angle = (Location as LocationPoint)?.Rotation ?? 0;
                return new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);
            }
        }

        /// <summary>
        /// Fixed at false here, so no family ever reports a calculation point; Revit reports true
        /// for families that have one enabled.
        /// </summary>
        public bool HasSpatialElementCalculationPoint => false;

        public XYZ GetSpatialElementCalculationPoint() => throw new InvalidOperationException("The family has no spatial element calculation point.");

        public Transform GetTransform()
        {
            var point = Location as LocationPoint;
            return point == null ? Transform.Identity : Transform.CreateTranslation(point.Point).Multiply(Transform.CreateRotation(XYZ.BasisZ, point.Rotation));
        }

        // A door's rooms are named by its "From Room" and "To Room" parameters; a room in the phase of
        // the instance is otherwise the room whose outline holds the instance's point.
        public Architecture.Room get_FromRoom(Phase phase) => Named("From Room", e => e is Architecture.Room) as Architecture.Room;

        /// <summary>
        /// The phase argument is ignored for both from and to rooms, so the same named room comes
        /// back in every phase; Revit gives the room in the given phase.
        /// </summary>
        public Architecture.Room get_ToRoom(Phase phase) => Named("To Room", e => e is Architecture.Room) as Architecture.Room;

        public Architecture.Room get_Room(Phase phase) => spatialAt<Architecture.Room>(phase);

        public Mechanical.Space get_Space(Phase phase) => spatialAt<Mechanical.Space>(phase);

        private T spatialAt<T>(Phase phase) where T : SpatialElement
        {
            var point = (Location as LocationPoint)?.Point ?? (Location as LocationCurve)?.Curve.Evaluate(0.5, true);
            return point == null ? null : SpatialElement.At<T>(Document, point, phase);
        }
    }

    public partial class Material : Element
    {
    }

    public partial class DesignOption : Element
    {
        public bool IsPrimary => string.Equals(Value("Primary"), "true", StringComparison.OrdinalIgnoreCase);
    }

    public partial class Grid : Element
    {
        public Curve Curve => (Location as LocationCurve)?.Curve;

        public bool IsCurved => false;

        public bool IsMonitoringLinkElement() => false;
    }

    public partial class Group : Element
    {
        public IList<ElementId> GetMemberIds() => Document.Elements.Values.Where(e => e.GroupId == Id).Select(e => e.Id).ToList();
    }

    public partial class GroupType : ElementType
    {
    }

    public partial class IndependentTag : Element
    {
    }

    public partial class TextNote : Element
    {
        public string Text => Value("Text") ?? "";

        public TextNoteType TextNoteType => Document?.GetElement(GetTypeId()) as TextNoteType;
    }

    public partial class TextNoteType : ElementType
    {
    }

    public partial class DataStorage : Element
    {
        /// <summary>
        /// Always empty here, so a data storage element never lists any schemas; Revit lists the
        /// schemas of the entities stored on the element.
        /// </summary>
        public IList<Guid> GetEntitySchemaGuids() => new List<Guid>();
    }

    public partial class ImportInstance : Element
    {
        public bool IsLinked => string.Equals(Value("Linked"), "true", StringComparison.OrdinalIgnoreCase);
    }

    public partial class WallType : ElementType
    {
    }

    public partial class ExportPDFSettings : Element
    {
    }

    public partial class SheetCollection : Element
    {
    }

    public partial class CurveElement : Element
    {
    }

    public partial class ModelLine : ModelCurve
    {
    }

    public partial class DimensionType : ElementType
    {
        public DimensionStyleType StyleType => Enum.TryParse(Value("Style") ?? "", true, out DimensionStyleType style) ? style : DimensionStyleType.Linear;

        public ForgeTypeId GetSpecTypeId() => StyleType == DimensionStyleType.Angular ? SpecTypeId.Angle : SpecTypeId.Length;
    }

    public enum DimensionStyleType { Linear, Angular }

    public partial class RevitLinkInstance : Element
    {
        /// <summary>
        /// Always null here, as if every link were unloaded; Revit returns the linked document
        /// while the link is loaded.
        /// </summary>
        public Document GetLinkDocument() => null;

        /// <summary>
        /// Only the location point's translation is applied and its rotation is dropped; Revit's
        /// total transform also carries the link instance's rotation.
        /// </summary>
        public Transform GetTotalTransform() => (Location as LocationPoint) == null ? Transform.Identity : Transform.CreateTranslation(((LocationPoint)Location).Point);
    }

    public partial class RevitLinkType
    {
        public ExternalFileReference GetExternalFileReference() => Reference;

        /// <summary>
        /// The resource type argument is ignored and the first reference of any type is returned;
        /// Revit returns the reference of the requested type.
        /// </summary>
        public ExternalResourceReference GetExternalResourceReference(ExternalResourceType resourceType) =>
            GetExternalResourceReferences().Values.FirstOrDefault();

        // The stand-in's links map no phases.
        public IDictionary<ElementId, ElementId> GetPhaseMap() => new Dictionary<ElementId, ElementId>();
    }

    public partial class CADLinkType
    {
        public bool IsExternalFileReference() => Reference != null;

        public ExternalFileReference GetExternalFileReference() => Reference;
    }

    public partial class ExternalResourceReference
    {
        public IDictionary<string, string> GetReferenceInformation() => new Dictionary<string, string> { { "Path", InSessionPath } };
    }

    public static partial class ExternalResourceTypes
    {
        public static partial class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType RevitLink { get; } = new ExternalResourceType("RevitLink");
        }
    }

    public partial class ElementSet
    {
        public bool Insert(Element element)
        {
            if (_elements.Contains(element))
            {
                return false;
            }
            _elements.Add(element);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters) { _parameters = parameters.ToList(); }

        public IEnumerator GetEnumerator() => _parameters.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Entity
    {
        public bool IsValid() => false;

        public T Get<T>(string fieldName) => throw new InvalidOperationException("The entity is not valid.");
    }

    public enum AccessLevel { Public, Vendor, Application }

    public partial class Schema
    {
        public Guid ApplicationGUID { get; internal set; }

        public string Documentation { get; internal set; }

        public AccessLevel ReadAccessLevel { get; internal set; }

        public AccessLevel WriteAccessLevel { get; internal set; }

        public static Schema Lookup(Guid guid) => ListSchemas().FirstOrDefault(s => s.GUID == guid);
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : Element
    {
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Wire : Element
    {
    }
}
