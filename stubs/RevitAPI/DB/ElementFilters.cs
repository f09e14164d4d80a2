// Stand-in for the BIM modeller's API: built-in categories and element filters. An element is of a built-in
// category when its category name, without spaces, is the category's name without "OST_" ("Revision Clouds"
// is OST_RevisionClouds).
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        /// <summary>
        /// The modeller gives its categories negative values, but these members take 0, 1, 2 and up
        /// in order, so their numbers match none of the real ones; of the explicit values below,
        /// only those of doors and windows are the modeller's own.
        /// </summary>
        OST_Sheets, OST_Views, OST_Revisions, OST_RevisionClouds, OST_RevisionCloudTags, OST_Rooms, OST_Levels, OST_TitleBlocks, OST_TextNotes,
        OST_RvtLinks,
        // the database export's categories (doors and windows at the values its callers compare with)
        OST_Doors = -2000023, OST_Windows = -2000014, OST_AreaSchemes = -2100001, OST_Areas = -2100002, OST_CameraFrustum = -2100003, OST_Ceilings = -2100004,
        OST_CurtainWallPanels = -2100005, OST_Floors = -2100006, OST_KeynoteTags = -2100007, OST_Lines = -2100008, OST_MEPSpaces = -2100009, OST_Mass = -2100010, OST_ProjectInformation = -2100011,
        OST_Roofs = -2100012, OST_StructuralFraming = -2100013, OST_Materials = -2100018,
        OST_DuctCurves = -2100019, OST_DuctAccessory = -2100020, OST_DuctFitting = -2100021, OST_PlaceHolderDucts = -2100022, OST_MechanicalEquipment = -2100023, OST_HVAC_Zones = -2100024,
        OST_ElectricalCircuit = -2100025, OST_ElectricalLoadClassifications = -2100026, OST_ElectricalEquipment = -2100027, OST_ElectricalFixtures = -2100028, OST_TelephoneDevices = -2100029, OST_PlumbingFixtures = -2100030,
        OST_PipingSystem = -2100031, OST_PipeCurves = -2100032, OST_PlaceHolderPipes = -2100033, OST_PipeAccessory = -2100034, OST_PipeFitting = -2100035, OST_AnalyticalMember = -2100036,
        OST_AnalyticalPanel = -2100037, OST_AnalyticalOpening = -2100038, OST_StructuralColumns = -2100039, OST_StructuralFoundation = -2100040, OST_FabricReinforcement = -2100041,
        // the tags the room image export hides
        OST_MaterialTags = -2100101, OST_AreaTags = -2100102, OST_RoomTags = -2100103, OST_CeilingTags = -2100104, OST_GenericModelTags = -2100105,
        OST_WallTags = -2100106, OST_MEPSpaceTags = -2100107, OST_PlumbingFixtureTags = -2100108, OST_FloorTags = -2100109, OST_StackedWallTags = -2100110,
        OST_GenericTags = -2100111,
        // counted by the model metrics
        OST_RoomSeparationLines = -2100201, OST_IOSModelGroups = -2100202, OST_IOSDetailGroups = -2100203, OST_IOSAttachedDetailGroups = -2100204,
    }

    public partial class Category
    {
        internal bool Is(BuiltInCategory category) =>
            string.Equals((Name ?? "").Replace(" ", ""), category.ToString().Substring("OST_".Length), StringComparison.OrdinalIgnoreCase);
    }

    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;

        public ElementCategoryFilter(BuiltInCategory category) { _category = category; }

        /// <summary>
        /// Matches by category name, as the opening comment describes; the modeller's filter
        /// compares category ids, which do not change with the name or the display language.
        /// </summary>
        internal override bool Passes(Element element) => element.Category != null && element.Category.Is(_category);
    }

    public partial class ElementWorksetFilter : ElementFilter
    {
        private readonly WorksetId _workset;

        public ElementWorksetFilter(WorksetId worksetId) { _workset = worksetId; }

        internal override bool Passes(Element element) => _workset.Equals(element.WorksetId);
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter[] _filters;

        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new[] { filter1, filter2 }; }

        internal override bool Passes(Element element) => _filters.Any(f => f.Passes(element));
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _elements = _elements.Where(filter.Passes);
            return this;
        }

        public Element FirstElement() => _elements.FirstOrDefault();
    }
}
