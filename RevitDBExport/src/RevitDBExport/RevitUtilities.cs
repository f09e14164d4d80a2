using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitDBExport
{
    /// <summary>
    /// Lookups over the exported document shared by the lists: its phases in sequence, the phases
    /// and levels that hold rooms, spaces or areas, and view family types. The last one made is
    /// Instance.
    /// </summary>
    public class RevitUtilities
    {
        private readonly Document _doc;

        public RevitUtilities(Document doc, string documentName)
        {
            _doc = doc;
            DocumentName = documentName;
            Instance = this;
        }

        public static RevitUtilities Instance { get; private set; }

        public string DocumentName { get; }

        /// <summary>
        /// The phases of the document in their sequence.
        /// </summary>
        public List<Phase> GetAllPhases()
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(Phase)).Cast<Phase>()
                .OrderBy(p => p.get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER)?.AsInteger() ?? 0).ToList();
        }

        public List<Phase> GetPhasesWithRooms()
        {
            return phasesWith(BuiltInCategory.OST_Rooms);
        }

        public List<Phase> GetPhasesWithSpaces()
        {
            return phasesWith(BuiltInCategory.OST_MEPSpaces);
        }

        public List<Phase> GetPhasesWithSpatial()
        {
            return phasesWith(BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_Areas);
        }

        /// <summary>
        /// The levels on which placed spatial elements of the category stand.
        /// </summary>
        public IList<ElementId> GetLevelsWithSpatial(BuiltInCategory category, Document doc)
        {
            return placed(doc, category).Select(s => s.LevelId).Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
        }

        /// <summary>
        /// The first view family type of the view family, or InvalidElementId.
        /// </summary>
        public ElementId LookupViewFamilyTemplate(ViewFamily viewFamily)
        {
            ViewFamilyType type = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == viewFamily);
            return type == null ? ElementId.InvalidElementId : type.Id;
        }

        private List<Phase> phasesWith(params BuiltInCategory[] categories)
        {
            HashSet<ElementId> used = new HashSet<ElementId>(categories.SelectMany(c => placed(_doc, c))
                .Select(s => s.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId()).Where(id => id != null));
            return GetAllPhases().Where(p => used.Contains(p.Id)).ToList();
        }

        private static IEnumerable<SpatialElement> placed(Document doc, BuiltInCategory category)
        {
            return new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().OfType<SpatialElement>().Where(s => s.Area > 0);
        }
    }
}
