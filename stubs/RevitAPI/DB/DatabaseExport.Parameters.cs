// Stand-in for the BIM modeller's API: categories and the document's settings, parameter bindings, data types
// and units, and the model's warnings. The categories are the built-in ones (named after BuiltInCategory without
// "OST_"); a category's id is its built-in category. The stand-in's models bind no project parameters. A <Failure>
// of the model file with severity "Warning" is a warning; its "elements" attribute names the failing element ids.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);

        public ElementId(BuiltInCategory category) : this((long)category) { }
    }

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public bool Equals(ForgeTypeId other) => other is object && other.TypeId == TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    // The data types of parameters; the plain ones are named after their storage, as Definition.GetDataType gives them.
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:spec.double");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string");
            public static ForgeTypeId MultilineText { get; } = new ForgeTypeId("autodesk.spec:spec.multilineText");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec:spec.url");
        }

        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int");
        }

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool");
        }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
    }

    public static partial class UnitUtils
    {
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => specTypeId.TypeId.StartsWith("autodesk.spec.aec:");

        // Internal units are feet and radians.
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            if (unitTypeId == UnitTypeId.Millimeters)
            {
                return value * 304.8;
            }
            return unitTypeId == UnitTypeId.Degrees ? value * 180 / Math.PI : value;
        }
    }

    public partial class FormatOptions
    {
        private readonly ForgeTypeId _unit;

        internal FormatOptions(ForgeTypeId unit) { _unit = unit; }

        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    // A document shows lengths in feet (imperial) or millimetres (metric), angles in degrees.
    public partial class Units
    {
        private readonly UnitSystem _system;

        internal Units(UnitSystem system) { _system = system; }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            new FormatOptions(specTypeId == SpecTypeId.Angle ? UnitTypeId.Degrees : _system == UnitSystem.Metric ? UnitTypeId.Millimeters : UnitTypeId.Feet);
    }

    public static partial class LabelUtils
    {
        // "autodesk.spec.aec:length-2.0.0" -> "Length"
        public static string GetLabelForSpec(ForgeTypeId specTypeId) =>
            CultureInfo.InvariantCulture.TextInfo.ToTitleCase(specTypeId.TypeId.Substring(specTypeId.TypeId.IndexOf(':') + 1).Split('-')[0].Replace("spec.", ""));
    }

    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter builtInParameter) : base(name) { BuiltInParameter = builtInParameter; }

        public BuiltInParameter BuiltInParameter { get; }

        // The definition of a parameter: a built-in one's when its name is a built-in parameter's.
        internal static Definition For(string name, StorageType storage)
        {
            var builtIn = Enum.GetValues(typeof(BuiltInParameter)).Cast<BuiltInParameter>()
                .Where(b => b != BuiltInParameter.INVALID && BuiltInParameters.NameOf(b) == name).DefaultIfEmpty(BuiltInParameter.INVALID).First();
            var definition = builtIn == BuiltInParameter.INVALID ? new Definition(name) : new InternalDefinition(name, builtIn);
            definition.StorageType = storage;
            return definition;
        }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name) : base(name) { }
    }

    public partial class CategorySet : IEnumerable
    {
        private readonly List<Category> _categories = new List<Category>();

        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    public abstract partial class ElementBinding
    {
        public CategorySet Categories { get; set; } = new CategorySet();
    }

    public partial class TypeBinding : ElementBinding
    {
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly IList<KeyValuePair<Definition, ElementBinding>> _bindings;
        private int _index = -1;

        internal DefinitionBindingMapIterator(IList<KeyValuePair<Definition, ElementBinding>> bindings) { _bindings = bindings; }

        public void Reset() => _index = -1;

        public bool MoveNext() => ++_index < _bindings.Count;

        public Definition Key => _bindings[_index].Key;

        public object Current => _bindings[_index].Value;
    }

    public partial class BindingMap
    {
        private readonly List<KeyValuePair<Definition, ElementBinding>> _bindings = new List<KeyValuePair<Definition, ElementBinding>>();

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_bindings);
    }

    public enum GraphicsStyleType { Projection, Cut }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        /// <summary>
        /// Always true here; in Revit a colour whose values were never set reports false.
        /// </summary>
        public bool IsValid => true;
    }

    public partial class Category
    {
        public ElementId Id =>
            new ElementId(Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID && Is(c))
                .DefaultIfEmpty(BuiltInCategory.INVALID).First());

        /// <summary>
        /// In this stub every category has no parent, no subcategories, material quantities, no
        /// line weight or line pattern and a black line colour; Revit reads these from the category
        /// and its object styles.
        /// </summary>
        public Category Parent => null;

        public IEnumerable<Category> SubCategories => new List<Category>();

        public bool HasMaterialQuantities => true;

        public int? GetLineWeight(GraphicsStyleType graphicsStyleType) => null;

        public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) => ElementId.InvalidElementId;

        public Color LineColor => new Color(0, 0, 0);

        public static Category GetCategory(Document document, BuiltInCategory category) => document.Settings.Categories.get_Item(category);

        public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value);

        public override bool Equals(object obj) => obj is Category other && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => (Name ?? "").ToUpperInvariant().GetHashCode();
    }

    public partial class Categories : IEnumerable
    {
        private readonly List<Category> _categories = Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>()
            .Where(c => c != BuiltInCategory.INVALID).Select(c => new Category { Name = c.ToString().Substring("OST_".Length) }).ToList();

        [System.Runtime.CompilerServices.IndexerName("ItemOf")]
        public Category this[BuiltInCategory category] => get_Item(category);

        public Category get_Item(BuiltInCategory category) => _categories.FirstOrDefault(c => c.Is(category));

        internal Category Find(string name) => _categories.FirstOrDefault(c => string.Equals(c.Name, (name ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    public partial class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public partial class FailureMessage
    {
        private readonly System.Xml.Linq.XElement _failure;

        internal FailureMessage(System.Xml.Linq.XElement failure) { _failure = failure; }

        public FailureDefinitionId GetFailureDefinitionId() => new FailureDefinitionId(Guid.TryParse((string)_failure.Attribute("guid"), out var g) ? g : Guid.Empty);

        public string GetDescriptionText() => (string)_failure.Attribute("description") ?? "";

        /// <summary>
        /// Every message counts as a warning here, whatever its severity attribute says; Revit
        /// reports the failure's own severity.
        /// </summary>
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;

        public ICollection<ElementId> GetFailingElements() =>
            ((string)_failure.Attribute("elements") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(i => new ElementId(long.Parse(i.Trim()))).ToList();

        /// <summary>
        /// Always empty in this stub; Revit can name further elements involved in the failure.
        /// </summary>
        public ICollection<ElementId> GetAdditionalElements() => new List<ElementId>();
    }

    public partial class Document
    {
        private readonly Settings _settings = new Settings();
        private readonly BindingMap _bindings = new BindingMap();

        public Settings Settings => _settings;

        public BindingMap ParameterBindings => _bindings;

        // Metric when the project information's "Units" parameter says so.
        public DisplayUnit DisplayUnitSystem => string.Equals(ProjectInformation?.Value("Units"), "Metric", StringComparison.OrdinalIgnoreCase) ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL;

        public Units GetUnits() => new Units(DisplayUnitSystem == DisplayUnit.METRIC ? UnitSystem.Metric : UnitSystem.Imperial);

        public IList<FailureMessage> GetWarnings() =>
            Model.Failures.Where(f => string.Equals((string)f.Attribute("severity"), "Warning", StringComparison.OrdinalIgnoreCase)).Select(f => new FailureMessage(f)).ToList();

        public static DocumentVersion GetDocumentVersion(Document document) => new DocumentVersion(document.Model.Version, document.Model.Saves);

        /// <summary>
        /// Does nothing here; Revit regenerates the model so that its geometry and parameters
        /// reflect pending changes.
        /// </summary>
        public void Regenerate()
        {
        }
    }

    public partial class DocumentVersion
    {
        public int NumberOfSaves => _saves;

        // A stable id of the model's version: made from its format and save count.
        public Guid VersionGUID
        {
            get
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(_format + ":" + _saves)));
                }
            }
        }
    }
}
