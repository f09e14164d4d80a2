// Stand-in for the BIM modeller's API: element parameters. The model file holds them by their UI name
// (<Parameter name="Sheet Number" value="A101" />); a built-in parameter is the one of its UI name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    // The built-in parameters that callers ask for; BuiltInParameters below gives each one's UI name and storage.
    public enum BuiltInParameter
    {
        INVALID = -1,
        SHEET_NUMBER, SHEET_NAME, SHEET_APPEARS_IN_SHEET_LIST, SHEET_APPROVED_BY, SHEET_CHECKED_BY, SHEET_DRAWN_BY,
        SHEET_CURRENT_REVISION, SHEET_CURRENT_REVISION_DATE, SHEET_CURRENT_REVISION_DESCRIPTION, SHEET_CURRENT_REVISION_ISSUED,
        SHEET_CURRENT_REVISION_ISSUED_BY, SHEET_CURRENT_REVISION_ISSUED_TO, SHEET_ISSUE_DATE, SHEET_COLLECTION,
        PROJECT_ISSUE_DATE, PROJECT_STATUS, CLIENT_NAME, PROJECT_ADDRESS, PROJECT_NAME, PROJECT_NUMBER,
        VIEW_NAME, VIEW_DESCRIPTION, VIEW_PHASE, VIEW_ASSOCIATED_LEGEND_VIEW_ID,
        PROJECT_REVISION_REVISION_NUM, PROJECT_REVISION_SEQUENCE_NUM, PROJECT_REVISION_REVISION_ISSUED, REVISION_CLOUD_REVISION,
        ELEM_PARTITION_PARAM, SHEET_WIDTH, SHEET_HEIGHT,
        // read by the database export
        ALL_MODEL_COST, ALL_MODEL_DESCRIPTION, ALL_MODEL_FAMILY_NAME, ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_MANUFACTURER, ALL_MODEL_MARK, ALL_MODEL_MODEL, ALL_MODEL_TYPE_COMMENTS,
        ALL_MODEL_TYPE_MARK, ALL_MODEL_TYPE_NAME, ALL_MODEL_URL, CASEWORK_FINISH, CEILING_HEIGHTABOVELEVEL_PARAM, CURTAIN_WALL_PANELS_CONSTRUCTION_TYPE, ELEM_TYPE_PARAM, FAMILY_ALLOW_CUT_WITH_VOIDS,
        FAMILY_HOSTING_BEHAVIOR, FAMILY_SHARED, FAMILY_WPB_DEFAULT_ELEVATION, GROUP_ATTACHED_PARENT_NAME, GROUP_LEVEL, ID_PARAM, IMPORT_DISPLAY_UNITS, IMPORT_SCALE,
        KEYNOTE_ENTRY, KEYNOTE_KEY, KEYNOTE_PARAM, KEYNOTE_SOURCE, KEY_NAME, LEVEL_IS_BUILDING_STORY, LEVEL_IS_GROUND_PLANE, LEVEL_IS_STRUCTURAL,
        LEVEL_ROOM_COMPUTATION_HEIGHT, OMNICLASS_CODE, OMNICLASS_DESCRIPTION, OPTION_NAME, OPTION_SET_ID, PHASE_NAME, PHASE_SEQUENCE_NUMBER, ROOM_AREA, ROOM_CALCULATION_POINT,
        ROOM_DEPARTMENT, ROOM_LEVEL_ID, ROOM_NAME, ROOM_NUMBER, ROOM_PHASE, RVT_LINK_INSTANCE_NAME, RVT_LINK_REFERENCE_TYPE, SHEET_SCHEDULED,
        SHEET_SHEET_SET, SYMBOL_FAMILY_NAME_PARAM, SYMBOL_ID_PARAM, SYMBOL_NAME_PARAM, TEXT_BACKGROUND, TEXT_FONT, TEXT_SIZE, UNIFORMAT_CODE,
        UNIFORMAT_DESCRIPTION, VIEWER_SHEET_NAME, VIEWER_SHEET_NUMBER, VIEWER_TITLE, VIEW_PHASE_FILTER, VIEW_REFERENCING_DETAIL, VIEW_REFERENCING_SHEET, VIEW_SCALE,
        VIEW_TEMPLATE, WALL_ATTR_ROOM_BOUNDING, WINDOW_TYPE_ID,
        // set by the room image export
        VIS_GRAPHICS_ROOM_TAG, VIEWER_VOLUME_OF_INTEREST_CROP,
        // read by the model metrics
        HOST_AREA_COMPUTED,
    }

    internal static class BuiltInParameters
    {
        private static readonly Dictionary<BuiltInParameter, Tuple<string, StorageType>> _names = new Dictionary<BuiltInParameter, Tuple<string, StorageType>>
        {
            { BuiltInParameter.SHEET_NUMBER, Tuple.Create("Sheet Number", StorageType.String) },
            { BuiltInParameter.SHEET_NAME, Tuple.Create("Sheet Name", StorageType.String) },
            { BuiltInParameter.SHEET_APPEARS_IN_SHEET_LIST, Tuple.Create("Appears In Sheet List", StorageType.Integer) },
            { BuiltInParameter.SHEET_APPROVED_BY, Tuple.Create("Approved By", StorageType.String) },
            { BuiltInParameter.SHEET_CHECKED_BY, Tuple.Create("Checked By", StorageType.String) },
            { BuiltInParameter.SHEET_DRAWN_BY, Tuple.Create("Drawn By", StorageType.String) },
            { BuiltInParameter.SHEET_CURRENT_REVISION, Tuple.Create("Current Revision", StorageType.String) },
            { BuiltInParameter.SHEET_CURRENT_REVISION_DATE, Tuple.Create("Current Revision Date", StorageType.String) },
            { BuiltInParameter.SHEET_CURRENT_REVISION_DESCRIPTION, Tuple.Create("Current Revision Description", StorageType.String) },
            { BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED, Tuple.Create("Current Revision Issued", StorageType.Integer) },
            { BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_BY, Tuple.Create("Current Revision Issued By", StorageType.String) },
            { BuiltInParameter.SHEET_CURRENT_REVISION_ISSUED_TO, Tuple.Create("Current Revision Issued To", StorageType.String) },
            { BuiltInParameter.SHEET_ISSUE_DATE, Tuple.Create("Sheet Issue Date", StorageType.String) },
            { BuiltInParameter.SHEET_COLLECTION, Tuple.Create("Sheet Collection", StorageType.String) },
            { BuiltInParameter.PROJECT_ISSUE_DATE, Tuple.Create("Project Issue Date", StorageType.String) },
            { BuiltInParameter.PROJECT_STATUS, Tuple.Create("Project Status", StorageType.String) },
            { BuiltInParameter.CLIENT_NAME, Tuple.Create("Client Name", StorageType.String) },
            { BuiltInParameter.PROJECT_ADDRESS, Tuple.Create("Project Address", StorageType.String) },
            { BuiltInParameter.PROJECT_NAME, Tuple.Create("Project Name", StorageType.String) },
            { BuiltInParameter.PROJECT_NUMBER, Tuple.Create("Project Number", StorageType.String) },
            { BuiltInParameter.VIEW_NAME, Tuple.Create("View Name", StorageType.String) },
            { BuiltInParameter.VIEW_DESCRIPTION, Tuple.Create("Title on Sheet", StorageType.String) },
            { BuiltInParameter.VIEW_PHASE, Tuple.Create("Phase", StorageType.ElementId) },
            { BuiltInParameter.VIEW_ASSOCIATED_LEGEND_VIEW_ID, Tuple.Create("Associated Legend View", StorageType.ElementId) },
            { BuiltInParameter.PROJECT_REVISION_REVISION_NUM, Tuple.Create("Revision Number", StorageType.String) },
            { BuiltInParameter.PROJECT_REVISION_SEQUENCE_NUM, Tuple.Create("Sequence", StorageType.Integer) },
            { BuiltInParameter.PROJECT_REVISION_REVISION_ISSUED, Tuple.Create("Issued", StorageType.Integer) },
            { BuiltInParameter.REVISION_CLOUD_REVISION, Tuple.Create("Revision", StorageType.ElementId) },
            { BuiltInParameter.ELEM_PARTITION_PARAM, Tuple.Create("Workset", StorageType.Integer) },
            { BuiltInParameter.SHEET_WIDTH, Tuple.Create("Sheet Width", StorageType.Double) },
            { BuiltInParameter.SHEET_HEIGHT, Tuple.Create("Sheet Height", StorageType.Double) },
            { BuiltInParameter.ROOM_NUMBER, Tuple.Create("Number", StorageType.String) },
            { BuiltInParameter.ROOM_NAME, Tuple.Create("Name", StorageType.String) },
            { BuiltInParameter.ROOM_AREA, Tuple.Create("Area", StorageType.Double) },
            { BuiltInParameter.HOST_AREA_COMPUTED, Tuple.Create("Area", StorageType.Double) },
            { BuiltInParameter.ROOM_LEVEL_ID, Tuple.Create("Level", StorageType.ElementId) },
            { BuiltInParameter.ROOM_DEPARTMENT, Tuple.Create("Department", StorageType.String) },
            { BuiltInParameter.ROOM_PHASE, Tuple.Create("Phase", StorageType.ElementId) },
            { BuiltInParameter.PHASE_NAME, Tuple.Create("Name", StorageType.String) },
            { BuiltInParameter.PHASE_SEQUENCE_NUMBER, Tuple.Create("Sequence Number", StorageType.Integer) },
            { BuiltInParameter.ALL_MODEL_MARK, Tuple.Create("Mark", StorageType.String) },
            { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, Tuple.Create("Comments", StorageType.String) },
            { BuiltInParameter.ALL_MODEL_TYPE_NAME, Tuple.Create("Type Name", StorageType.String) },
            { BuiltInParameter.SYMBOL_NAME_PARAM, Tuple.Create("Type Name", StorageType.String) },
            { BuiltInParameter.ALL_MODEL_FAMILY_NAME, Tuple.Create("Family Name", StorageType.String) },
            { BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, Tuple.Create("Family Name", StorageType.String) },
            { BuiltInParameter.LEVEL_IS_BUILDING_STORY, Tuple.Create("Building Story", StorageType.Integer) },
        };

        internal static string NameOf(BuiltInParameter bip) => _names.TryGetValue(bip, out var n) ? n.Item1 : bip.ToString();

        internal static StorageType StorageOf(string name) =>
            _names.Values.FirstOrDefault(n => string.Equals(n.Item1, name, StringComparison.OrdinalIgnoreCase))?.Item2 ?? StorageType.String;

        internal static BuiltInParameter Of(string name)
        {
            foreach (var n in _names)
            {
                if (string.Equals(n.Value.Item1, name, StringComparison.OrdinalIgnoreCase))
                {
                    return n.Key;
                }
            }
            return BuiltInParameter.INVALID;
        }
    }

    public partial class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }

    public partial class Parameter
    {
        private readonly Element _element;

        internal Parameter(Element element, string name)
        {
            _element = element;
            Definition = InternalDefinition.For(name, BuiltInParameters.StorageOf(name));
            StorageType = BuiltInParameters.StorageOf(name);
            var bip = BuiltInParameters.Of(name);
            IsWorkset = bip == BuiltInParameter.ELEM_PARTITION_PARAM;
            // Parameters are matched to built-ins by UI name alone, ignoring case. So any
            // parameter named "Sheet Name" or "View Name" reads and writes the element's name, and
            // one named "Workset" reads and writes its workset. The modeller, by contrast, tells a
            // built-in parameter apart from a user parameter of the same name.
            IsName = bip == BuiltInParameter.SHEET_NAME || bip == BuiltInParameter.VIEW_NAME;
        }

        private bool IsWorkset { get; }

        // The sheet and view name parameters stand for the element's name.
        private bool IsName { get; }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        /// <summary>
        /// Every parameter reports itself writable here, including computed ones such as "Area",
        /// which the modeller marks read-only.
        /// </summary>
        public bool IsReadOnly => false;

        public bool HasValue => raw != null;

        private string raw => IsWorkset ? _element.WorksetId?.ToString() : IsName ? _element.Name
            : _element.ParameterValues.TryGetValue(Definition.Name, out var v) ? v : null;

        public string AsString() => StorageType == StorageType.String ? raw : null;

        public string AsValueString()
        {
            if (StorageType == StorageType.ElementId)
            {
                var e = _element.Document?.GetElement(AsElementId());
                return e?.Name;
            }
            // Every integer built-in except the workset is shown as Yes or No. For example, a
            // "Sequence" of 3 gives AsInteger() 3, which is not 1, so it shows "No". The modeller
            // would show the number itself.
            if (StorageType == StorageType.Integer && !IsWorkset && BuiltInParameters.Of(Definition.Name) != BuiltInParameter.INVALID)
            {
                return AsInteger() == 1 ? "Yes" : "No";
            }
            return raw;
        }

        public int AsInteger()
        {
            var v = raw;
            if (string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        }

        public double AsDouble() => double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d;

        public ElementId AsElementId() => long.TryParse(raw, out var id) ? new ElementId(id) : ElementId.InvalidElementId;

        public bool Set(int value)
        {
            if (IsWorkset)
            {
                _element.WorksetId = new WorksetId(value);
            }
            else
            {
                _element.ParameterValues[Definition.Name] = value.ToString(CultureInfo.InvariantCulture);
            }
            return true;
        }

        public bool Set(string value)
        {
            if (IsName)
            {
                _element.Name = value ?? "";
            }
            else
            {
                _element.ParameterValues[Definition.Name] = value ?? "";
            }
            return true;
        }
    }

    public partial class Element
    {
        // The parameter of a built-in name; the stand-in keeps a view's and a sheet's name as the element's name.
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            var parameter = new Parameter(this, BuiltInParameters.NameOf(parameterId));
            // A parameter with no stored value gives null here. The modeller still returns the
            // element's parameter in that case, with HasValue false.
            return parameter.HasValue ? parameter : null;
        }

        /// <summary>
        /// Only keys held in ParameterValues are found, compared case-sensitively. So the name and
        /// workset parameters, which live on the element itself, are never returned. The modeller's
        /// GetParameters and LookupParameter also find built-in parameters by their name.
        /// </summary>
        public IList<Parameter> GetParameters(string name) =>
            ParameterValues.Keys.Where(k => string.Equals(k, name, StringComparison.Ordinal)).Select(k => new Parameter(this, k)).ToList();

        public Parameter LookupParameter(string name) => GetParameters(name).FirstOrDefault();

        public IList<Parameter> GetOrderedParameters() => ParameterValues.Keys.Select(k => new Parameter(this, k)).ToList();
    }
}
