/*
 * Records which room each qualifying family instance leads from and to, one row per element and
 * per phase that has rooms. Export first loads every existing table row into _index, keyed by id
 * and phase, and then walks the elements. InsertDbRow looks up each element-phase pair in _index,
 * creates and indexes a row if none exists, and fills it through the three-argument PopulateDbRow.
 * That method also records door-to-room pairs in _roomDoorDict as a side effect. The two-argument
 * PopulateDbRow throws, so rows can only be filled through InsertDbRow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Analysis;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class RoomFromToAssociationsList : NonCreatableElementList
    {
        /// <summary>
        /// A tricky dictionary with a room's id as the key, and a door/or associated element's ID as the value.
        /// While iterating over each element, we capture whether the element is "from" or "to" a room.
        /// This capture lets us eventually create our indexes & key a particular door (prefer doors with location)
        /// with a room, if the door is "to" the room.  We'll then use this indexing scheme to create the
        /// in and out partitions for downstream tableau analytics.
        /// </summary>
        private Dictionary<long, long> _roomDoorDict = new Dictionary<long, long>();
        /// <summary>
        /// Filled only by PopulateDbRow during Export, so it stays empty until an export has run;
        /// keys are room element id values and values are door element id values.
        /// </summary>
        public Dictionary<long, long> RoomDoorDictionary
        {
            get { return _roomDoorDict; }
        }

        /// <summary>
        /// I realized I needed an in-memory index of the rows created here, because of the nature
        /// of the appending behaviour built-in and the phase-based approach used here.
        /// </summary>
        Dictionary<string, DataRow> _index = new Dictionary<string, DataRow>();

        public override void Export(DataTable dataTable)
        {
            DataTable = dataTable;

            // Must run before any InsertDbRow so that rows already in the table are reused rather
            // than duplicated; a repeated id-phase pair in the table makes Dictionary.Add throw
            // here.
            indexFromToRows(dataTable);

            int count = 0;

            // The count only feeds the log line below.
            if(m_elements != null)
                count= m_elements.Size;

            RevitDBExport.Logger.WriteLine("About to process: "+count.ToString()+" element(s)");

            int startingIndex = 0;
            foreach (Element e in m_elements)
            {
                startingIndex++;
                // Logs progress every 500 elements, for example after the 500th and the 1000th but
                // not after the 499th.
                if ((startingIndex % 500) == 0)
                {
                    RevitDBExport.Logger.WriteLine("Processed: " + startingIndex.ToString());
                }
                // ActiveElement holds the element in progress and is reset to null once the loop
                // ends.
                APIObjectList.ActiveElement = e;
                InsertDbRow(e, false);
            }

            APIObjectList.ActiveElement = null;
        }

        protected override bool CanAppend(Element element)
        {
            FamilyInstance fi = element as FamilyInstance;
            if (fi == null)
                return false;

            BuiltInCategory c = ElementList.GetCategoryId(element);

            // Only doors and windows pass.
            if (c != BuiltInCategory.OST_Doors && c != BuiltInCategory.OST_Windows)
                return false;

            // must have a phase...
            List<Phase> ourPhases = RevitDBExport.RevitUtilities.Instance.GetPhasesWithRooms();
            if (ourPhases == null || ourPhases.Count == 0)
                return false;

            // need to verify whether the element has the necessary FromRoom and ToRoom properties
            foreach (Phase p in ourPhases)
            {
                ElementOnPhaseStatus eops = element.GetPhaseStatus(p.Id);
                // Phases where the element has any of these five statuses are skipped; any other
                // status goes on to the room check.
                if (eops == ElementOnPhaseStatus.None)
                    continue;
                if (eops == ElementOnPhaseStatus.Past)
                    continue;
                if (eops == ElementOnPhaseStatus.Demolished)
                    continue;
                if (eops == ElementOnPhaseStatus.Temporary)
                    continue;
                if (eops == ElementOnPhaseStatus.Future)
                    continue;

                // The element qualifies as soon as one phase yields a from-room or a to-room; an
                // exception from the lookups counts as no rooms for that phase.
                try
                {
                    Room fromRoom = fi.get_FromRoom(p);
                    Room toRoom = fi.get_ToRoom(p);

                    if (fromRoom != null || toRoom != null)
                    {
                        return true;
                    }
                }
                catch (Exception) // do nothing: sometimes we analyze things that don't conform to our expectations, and I don't want the plugin to crash
                {
                }
            }
            return false;
        }

        protected override DataRow InsertDbRow(Element element, bool isElementCreated)
        {
            // Phases are fetched again on each call rather than stored.
            List<Phase> ourPhases = RevitDBExport.RevitUtilities.Instance.GetPhasesWithRooms();

            if (ourPhases == null || ourPhases.Count == 0)
                return null;

            DataRow row = null;

            foreach (Phase p in ourPhases)
            {
                ElementOnPhaseStatus eops = element.GetPhaseStatus(p.Id);

                // Future is not among these skipped statuses, so phases with that status still
                // reach the room lookups here.
                if (eops == ElementOnPhaseStatus.None)
                    continue;
                if (eops == ElementOnPhaseStatus.Past)
                    continue;
                if (eops == ElementOnPhaseStatus.Demolished)
                    continue;
                if (eops == ElementOnPhaseStatus.Temporary)
                    continue;


                // a little screwy....Not sure the two steps are expected, either....
                try
                {
                    // These lookups only test that the element supports them, and their results
                    // are discarded because PopulateDbRow repeats them. An exception skips only
                    // this phase, and the remaining phases are still tried.
                    FamilyInstance fi = element as FamilyInstance;

                    Room fromRoom = fi.get_FromRoom(p);
                    Room toRoom = fi.get_ToRoom(p);
                }
                catch
                {
                    RevitDBExport.Logger.WriteLine("Element Id: "+GetUniqueIdValue(element)+" is being skipped because it does not conform to known Room-based properties");
                    continue; // at least it's shorter this way...
                }

                // _index holds both the rows loaded at the start of Export and the rows created
                // here, so each element-phase pair gets one row.
                row = FindCorrespondingFromToRow(element, p);

                if (row == null)
                {
                    row = DataTable.NewRow();
                    // The key must use the same id-phaseId format that FindCorrespondingFromToRow
                    // builds, or the lookup misses and a second row is created.
                    string key = String.Format("{0}-{1}", GetUniqueIdValue(element), GetUniqueIdValue(p));

                    _index.Add(key, row);

                    // When isElementCreated is true, the row is indexed but not added to the
                    // table.
                    if (!isElementCreated)
                        DataTable.Rows.Add(row);
                }

                PopulateDbRow(element, p, row);
            }
            // Returns the row of the last phase processed, or null if every phase was skipped;
            // rows for earlier phases remain reachable through _index.
            return row;
        }

        private DataRow FindCorrespondingRow(Element e, Phase p)
        {
            string expression = "Id='" + GetUniqueIdValue(e) + "' and PhaseId='" + GetUniqueIdValue(p) + "'";
            DataRow[] rows = DataTable.Select(expression);

            if (rows.Length > 0)
                return rows[0];

            return null;
        }

        private DataRow FindCorrespondingFromToRow(Element e, Phase p)
        {
            // For example, element id A in phase P gives the key A-P.
            string key = String.Format("{0}-{1}" ,GetUniqueIdValue(e), GetUniqueIdValue(p));

            if (_index.ContainsKey(key))
                return _index[key];

            return null;
        }

        private void indexFromToRows(DataTable dt)
        {
            string modelString = APIObjectList.ColumnRes("ColN_CST_ModelReferenceId");
            string cString = APIObjectList.ColumnRes("ColN_CST_Id");
            string pString = APIObjectList.ColumnRes("ColN_CST_PhaseId");

            foreach (DataRow dr in dt.Rows)
            {
                // Keys come from the Id and PhaseId column values, so they match InsertDbRow's
                // keys only when those columns hold the same values GetUniqueIdValue produces.
                string key = String.Format("{0}-{1}", dr[cString], dr[pString]);
                _index.Add(key, dr);
            }
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            // Rows in this table depend on a phase, so filling one without a phase is refused.
            throw new NotImplementedException("NOTE: basic populateDBRow should NOT be called for roomassociations!");
        }

        // NOTE: this is not a (necessariliy) disposable table like the others, though.
        // the problem i'm trying to solve here is that I want to be consistent in main table row ownership
        // however, I also need a filtered view of the table that breaks down rows by phase
        protected void PopulateDbRow(Element element, Phase phase, DataRow row)
        {
            FamilyInstance fi = element as FamilyInstance;
            Room fromRoom = fi.get_FromRoom(phase);
            Room toRoom = fi.get_ToRoom(phase);

            long cId = element.Category.Id.Value;
            long oId = (long)BuiltInCategory.OST_Doors;

            // Only doors feed _roomDoorDict; other elements just have their row filled.
            if (cId == oId)
            {
                // test whether this is a door, which leads us to _roomDoorDict

                long dId = element.Id.Value;

                // For a to-room, a later door replaces the stored one only if it has a location;
                // the first door seen for a room is stored regardless of location.
                if (toRoom != null)
                {
                    long rmId = toRoom.Id.Value;
                    if (_roomDoorDict.ContainsKey(rmId))
                    {
                        if (element.Location != null)
                            _roomDoorDict[rmId] = dId;
                    }
                    else
                    {
                        _roomDoorDict[rmId] = dId;
                    }

                }
                // A from-room only gets a door when it has none yet. For example, door 10 leading
                // from room 5 stores 5→10; door 11 leading to room 5 with a location then replaces
                // it, giving 5→11.
                if (fromRoom != null)
                {
                    long rmId = fromRoom.Id.Value;
                    // if we had the same element key earlier with an isLocated condition, then don't change the mapping....
                    if (!_roomDoorDict.ContainsKey(rmId))
                        _roomDoorDict.Add(rmId, dId);
                }
            }

            // Every column is written on each call, so a reused row is overwritten with current
            // values for this element and phase.
            row[APIObjectList.ColumnRes("ColN_CST_Id")] = GetUniqueIdValue(element);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_CST_PhaseId")] = GetUniqueIdValue(phase);
            row[APIObjectList.ColumnRes("ColN_CST_DesignOptionId")] = GetUniqueIdValue(element.DesignOption);
            row[APIObjectList.ColumnRes("ColN_CST_FromRoom")] = GetUniqueIdValue(fromRoom);
            row[APIObjectList.ColumnRes("ColN_CST_ToRoom")] = GetUniqueIdValue(toRoom);
        }
    }
}
