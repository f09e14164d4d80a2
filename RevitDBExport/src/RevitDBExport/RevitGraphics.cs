using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitDBExport
{
    /// <summary>
    /// Draws the outlines of rooms, spaces and areas, and paths between rooms, as SVG paths in plan
    /// (x to the right, y up as in the model, feet), and answers which rooms doors lead from and to.
    /// </summary>
    internal class RevitGraphics
    {
        private readonly Document _doc;
        private readonly string _documentId;
        private readonly SpatialElementBoundaryOptions _options = new SpatialElementBoundaryOptions();
        private Dictionary<BuiltInCategory, List<ToFromInfo>> _toFrom = new Dictionary<BuiltInCategory, List<ToFromInfo>>();

        internal RevitGraphics(Document doc, string documentId)
        {
            _doc = doc;
            _documentId = documentId;
        }

        /// <summary>
        /// A door (or other instance) with the rooms it leads from and to in the last phase.
        /// </summary>
        internal class ToFromInfo
        {
            internal ElementId Id { get; set; }
            internal ElementId FromRoom { get; set; }
            internal ElementId ToRoom { get; set; }
        }

        /// <summary>
        /// The outline of a room, space or area: one closed path per boundary loop.
        /// </summary>
        internal string GetRoomDetailedGraphics(SpatialElement spatial)
        {
            IList<IList<BoundarySegment>> loops = spatial.GetBoundarySegments(_options);
            if (loops == null || loops.Count == 0)
            {
                return null;
            }
            return BuildPolygonSVGFromCurves(loops.SelectMany(l => l).Select(s => s.GetCurve()).ToList(), "room", true).GraphicsString;
        }

        /// <summary>
        /// The outlines of the category's placed spatial elements on the level in the phase.
        /// </summary>
        internal string GetLevelGraphics(BuiltInCategory category, Level level, Phase phase)
        {
            string[] outlines = onLevel(category, level, phase).Select(GetRoomDetailedGraphics).Where(g => g != null).ToArray();
            return outlines.Length == 0 ? null : string.Join("\n", outlines);
        }

        internal bool LevelhasRoomsinPhase(BuiltInCategory category, Level level, Phase phase)
        {
            return onLevel(category, level, phase).Any();
        }

        internal List<ToFromInfo> getToFromInfo(BuiltInCategory category)
        {
            if (!_toFrom.ContainsKey(category))
            {
                Phase last = new FilteredElementCollector(_doc).OfClass(typeof(Phase)).Cast<Phase>()
                    .OrderBy(p => p.get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER)?.AsInteger() ?? 0).LastOrDefault();
                _toFrom[category] = new FilteredElementCollector(_doc).OfCategory(category).WhereElementIsNotElementType().OfType<FamilyInstance>()
                    .Select(fi => new ToFromInfo { Id = fi.Id, FromRoom = last == null ? null : fi.get_FromRoom(last)?.Id, ToRoom = last == null ? null : fi.get_ToRoom(last)?.Id })
                    .ToList();
            }
            return _toFrom[category];
        }

        private IEnumerable<SpatialElement> onLevel(BuiltInCategory category, Level level, Phase phase)
        {
            return new FilteredElementCollector(_doc).OfCategory(category).WhereElementIsNotElementType().OfType<SpatialElement>()
                .Where(s => s.Area > 0 && s.LevelId == level.Id && s.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == phase.Id);
        }

        /// <summary>
        /// An SVG path element through the curves' points, with its extents; closed when asked.
        /// </summary>
        internal static RevitGraphicItem BuildPolygonSVGFromCurves(IList<Curve> curves, string cssClass, bool closed = false)
        {
            RevitGraphicItem item = new RevitGraphicItem();
            StringBuilder path = new StringBuilder();
            XYZ last = null;
            foreach (Curve curve in curves)
            {
                foreach (XYZ p in curve.Tessellate())
                {
                    if (last != null && p.IsAlmostEqualTo(last))
                    {
                        continue;
                    }
                    path.Append(path.Length == 0 ? "M" : " L").Append(number(p.X)).Append(',').Append(number(p.Y));
                    item.MinValueX = Math.Min(item.MinValueX, p.X);
                    item.MaxValueX = Math.Max(item.MaxValueX, p.X);
                    item.MinValueY = Math.Min(item.MinValueY, p.Y);
                    item.MaxValueY = Math.Max(item.MaxValueY, p.Y);
                    last = p;
                }
            }
            if (closed && path.Length > 0)
            {
                path.Append(" Z");
            }
            item.GraphicsString = "<path class=\"" + cssClass + "\" d=\"" + path + "\" />";
            return item;
        }

        internal static bool isElementInView(View view, Element element)
        {
            return new FilteredElementCollector(view.Document, view.Id).ToElementIds().Contains(element.Id);
        }

        /// <summary>
        /// A floor plan of the first room's level showing both rooms, preferring one whose name
        /// holds the preferred name unless that is "(ANY)".
        /// </summary>
        internal static ViewPlan GetArbitraryViewFor2Rooms(Room room1, Room room2, string preferredName)
        {
            List<ViewPlan> plans = new FilteredElementCollector(room1.Document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel != null && v.GenLevel.Id == room1.LevelId
                    && isElementInView(v, room1) && isElementInView(v, room2)).ToList();
            bool any = string.IsNullOrEmpty(preferredName) || preferredName == "(ANY)";
            return plans.FirstOrDefault(v => any || v.Name.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0) ?? plans.FirstOrDefault();
        }

        private static string number(double value)
        {
            return Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);
        }
    }
}
