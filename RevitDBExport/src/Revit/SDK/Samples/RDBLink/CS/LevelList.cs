/*
 * Exports Revit levels as table rows, each marked with whether rooms, MEP spaces or areas sit on
 * it and with the next level above it. Export must run first. It seeds three per-level flag
 * dictionaries and the list of all levels, sets flags from RevitUtilities.GetLevelsWithSpatial for
 * each category, and only then inserts rows. That order lets PopulateDbRow read those flags and
 * search the level list for the one above.
 */
namespace Revit.SDK.Samples.RDBLink.CS
{
    using Autodesk.Revit.DB;
    using RevitDBExport;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Application = Autodesk.Revit.ApplicationServices.Application;
    using Document = Autodesk.Revit.DB.Document;
    using Element = Autodesk.Revit.DB.Element;
    using ElementType = Autodesk.Revit.DB.ElementType;
    using ParameterSet = Autodesk.Revit.DB.ParameterSet;
    using RevitProduct = Autodesk.Revit.ApplicationServices.Application;

    /// <summary>
    /// A wrapper that can export a collection of all of the Levels in the document
    /// </summary>
    public class LevelList : NonCreatableElementList
    {
        /// <summary>
        /// Per-level flags keyed by level id. Every collected level starts false and is set true
        /// when a spatial query lists it. PopulateDbRow indexes them directly, so a level missing
        /// from them would throw KeyNotFoundException.
        /// </summary>
        Dictionary<ElementId, bool> _hasRooms = new Dictionary<ElementId, bool>();
        Dictionary<ElementId, bool> _hasSpaces = new Dictionary<ElementId, bool>();
        Dictionary<ElementId, bool> _hasAreas = new Dictionary<ElementId, bool>();
        /// <summary>
        /// All collected levels, searched by PopulateDbRow to find the next level up.
        /// </summary>
        List<Level> _allLevels = new List<Level>();

        protected override bool CanAppend(Element element)
        {
            return element is Level;
        }

        public override void Export(DataTable dataTable)
        {
            DataTable = dataTable;
            // Seeding and spatial queries only run when there are levels; with none, no row is
            // inserted either.
            if (m_elements != null && m_elements.Size > 0)
            {
                foreach (Element level in m_elements)
                {
                    // Defaults every level to false first, so levels without rooms, spaces or
                    // areas still have entries.
                    _hasRooms[level.Id] = false;
                    _hasSpaces[level.Id] = false;
                    _hasAreas[level.Id] = false;
                    _allLevels.Add(level as Level);
                }
                // filter by available rooms on enclosing level
                RevitUtilities rUtil = RevitUtilities.Instance;
                var levels = rUtil.GetLevelsWithSpatial(BuiltInCategory.OST_Rooms, APIObjectList.ActiveDocument);
                foreach (var level in levels)
                {
                    // Assignment by indexer also adds any id the query returns that was not
                    // collected, instead of throwing.
                    _hasRooms[level] = true;
                }
                // filter by available spaces on enclosing levels
                var spacelevels = rUtil.GetLevelsWithSpatial(BuiltInCategory.OST_MEPSpaces, APIObjectList.ActiveDocument);
                foreach (var level in spacelevels)
                {
                    _hasSpaces[level] = true;
                }
                // filter by available areas on enclosing levels
                var arealevels = rUtil.GetLevelsWithSpatial(BuiltInCategory.OST_Areas, APIObjectList.ActiveDocument);
                foreach (var level in arealevels)
                {
                    _hasAreas[level] = true;
                }
            }
            // starting to export.
            if (m_elements != null)
            foreach (Element element in m_elements)
            {
                InsertDbRow(element, false);
            }
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            Level lev = element as Level;
            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(lev);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[APIObjectList.ColumnRes("ColN_SYMBOL_ID_PARAM")] = GetUniqueIdValue(element.GetTypeId());
            // Levels outside any design option store DBNull rather than an id.
            row[APIObjectList.ColumnRes("ColN_DESIGN_OPTION_ID")] = element.DesignOption != null ? element.DesignOption.Id.ToLong() : DBNull.Value;
            row[APIObjectList.ColumnRes("ColN_DATUM_TEXT")] = element.Name;
            row[APIObjectList.ColumnRes("ColN_LEVEL_ELEV")] = lev.Elevation;

            row[APIObjectList.ColumnRes("ColN_LEVEL_IS_BUILDING_STORY")] = GetParameterValueInt(element, BuiltInParameter.LEVEL_IS_BUILDING_STORY);
            row[APIObjectList.ColumnRes("ColN_LEVEL_ROOM_COMPUTATION_HEIGHT")] = GetParameterValueDouble(element, BuiltInParameter.LEVEL_ROOM_COMPUTATION_HEIGHT);
            row[APIObjectList.ColumnRes("ColN_LEVEL_IS_STRUCTURAL")] = GetParameterValueInt(element, BuiltInParameter.LEVEL_IS_STRUCTURAL);
            row[APIObjectList.ColumnRes("ColN_LEVEL_IS_GROUND_PLANE")] = GetParameterValueInt(element, BuiltInParameter.LEVEL_IS_GROUND_PLANE);

            // Picks the lowest level strictly above this one. With levels at 0, 10 and 20, the
            // level at 10 links to 20, and the level at 20 gets null because nothing is higher.
            // Levels at the same elevation never link to each other.
            var upLevel = _allLevels.Where((lv) => lv.Elevation > lev.Elevation).OrderBy((lv) => lv.Elevation).FirstOrDefault();
            row[APIObjectList.ColumnRes("ColN_LEVEL_UP_TO_LEVEL")] = GetUniqueIdValue(upLevel);
            row[APIObjectList.ColumnRes("ColN_CST_HasRooms")] = _hasRooms[element.Id];
            row[APIObjectList.ColumnRes("ColN_CST_HasAreas")] = _hasAreas[element.Id];
            row[APIObjectList.ColumnRes("ColN_CST_HasSpaces")] = _hasSpaces[element.Id];
        }
    }
}
