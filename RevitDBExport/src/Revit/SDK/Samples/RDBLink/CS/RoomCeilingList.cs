/*
 * Records, for each room with positive area, the ceiling found directly above its location point
 * and that ceiling's height above its level. Export opens a Transaction when the document is not
 * already modifiable, then a SubTransaction, creates a temporary isometric 3D view, regenerates,
 * and passes every collected room to InsertDbRow, whose rows are filled by PopulateDbRow.
 * PopulateDbRow uses getRoomCeiling to cast a ray upward through that view and getCeilingHeight to
 * read the height. Both transactions are rolled back at the end, so the view never stays in the
 * model. _ourView is shared state that getRoomCeiling needs, so rows can only be filled after
 * Export has created it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class RoomCeilingList : NonCreatableElementList
    {
        /// <summary>
        /// Set in Export before any row is filled; getRoomCeiling builds its ReferenceIntersector
        /// on it, so the ray only sees what this view shows.
        /// </summary>
        private View3D _ourView;// used to find room's ceilings
        /// <summary>
        /// Stays null when the document is already modifiable, and Export only rolls it back when
        /// it is non-null.
        /// </summary>
        private Transaction _ourTransaction; // used to create the 3d view, temporarily, if the model is not modifiable

        public override void Export(System.Data.DataTable dataTable)
        {
            DataTable = dataTable;

            // With nothing to export, no transaction is opened, so there is nothing to roll back.
            if (m_elements == null || m_elements.Size == 0)
                return;

            // Changes need an open transaction; when the caller already has one, the
            // SubTransaction below nests inside it instead.
            _ourTransaction = null;
            if (!APIObjectList.ActiveDocument.IsModifiable)
            {
                // make a copy of our Transaction member, so we can rollback/undo changes to the model
                _ourTransaction = new Transaction(APIObjectList.ActiveDocument, "TemporaryView for RoomCeiling");
                _ourTransaction.Start();
            }

            // use a SubTransaction to manage changes
            SubTransaction st = new SubTransaction(APIObjectList.ActiveDocument);
            st.Start();

            RevitDBExport.RevitUtilities u = RevitDBExport.RevitUtilities.Instance;
            // The shared utilities instance is reused only if it was built for a document with
            // this same title; otherwise a new one is built for the active document.
            if (u == null || u.DocumentName != APIObjectList.ActiveDocumentTitle)
               u = new RevitDBExport.RevitUtilities(APIObjectList.ActiveDocument, APIObjectList.ActiveDocumentTitle);

            ElementId viewFamilyTypeId = u.LookupViewFamilyTemplate(ViewFamily.ThreeDimensional);
            if (viewFamilyTypeId == null || viewFamilyTypeId == ElementId.InvalidElementId)
            {
                RevitDBExport.Logger.WriteLine("Unable to find the 3D View Template! Unable to do room ceiling list");
                // On failure both levels are rolled back inner first, the same order used at the
                // end of the method.
                st.RollBack();
                if (_ourTransaction != null)
                {
                    _ourTransaction.RollBack();
                }
                return;
            }

            // The view is created inside the SubTransaction, so the final rollback discards it.
            _ourView = View3D.CreateIsometric(APIObjectList.ActiveDocument, viewFamilyTypeId);

            // have to regen to get the temp view to be picked up by the intersector
            APIObjectList.ActiveDocument.Regenerate();

            foreach (Element e in m_elements)
            {
                // Every collected room is passed on; its row is filled by PopulateDbRow, which
                // depends on _ourView created above.
                InsertDbRow(e, false);
            }

            // Rolling back undoes the temporary view and the regeneration, leaving the model as it
            // was before Export.
            st.RollBack();
            if (_ourTransaction != null)
            {
                _ourTransaction.RollBack();
            }
        }

        protected override bool CanAppend(Element element)
        {
            Room r = element as Room;
            if (r == null)
                return false;
            // Rooms with zero or negative area are left out.
            if (r.Area > 0)
                return true;

            return false;
        }

        protected override void PopulateDbRow(Element element, System.Data.DataRow row)
        {
            Room r = element as Room;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(r);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            // Stays 0 when no ceiling is found, so a room without a ceiling still gets a height of
            // 0 rather than null.
            double myCeilingHeight = 0;
            CeilingAndFloor ceil = getRoomCeiling(r);
            if (ceil != null)
            {
                myCeilingHeight = getCeilingHeight(r, ceil);
            }

            // A missing ceiling is written as DBNull, unlike the height column, which falls back
            // to 0.
            row[APIObjectList.ColumnRes("ColN_CST_CeilingId")] = ceil != null ? ElementList.GetUniqueIdValue(ceil) : (object)System.DBNull.Value;
            row[APIObjectList.ColumnRes("ColN_CST_Height")] = myCeilingHeight;
        }

        private CeilingAndFloor getRoomCeiling(Room r)
        {
            // Rooms without a point location get no ceiling.
            LocationPoint pt = r.Location as LocationPoint;
            if (pt == null)
                return null;

            ReferenceIntersector ri = new ReferenceIntersector(_ourView);
            // Casts a ray straight up (+Z) from the room's location point and returns every
            // reference it hits in the view.
            IList<ReferenceWithContext> refs = ri.Find(pt.Point, XYZ.BasisZ);
            if (refs == null || refs.Count == 0)
                return null;

            // Hits at zero distance are dropped.
            List<ReferenceWithContext> refWithContexts = refs.Where(rf => rf.Proximity > 0).ToList();
            if (refWithContexts == null || refWithContexts.Count == 0)
                return null;

            // order by proximity
            refWithContexts = refWithContexts.OrderBy(ur => ur.Proximity).ToList();

            // Walks the hits from nearest to farthest: the first ceiling wins, but a floor or roof
            // met first ends the search with no ceiling.
            foreach (ReferenceWithContext rwc in refWithContexts)
            {
                // Hits closer than 1.5 are passed over, so surfaces near the ray's start never
                // count; for example, a hit at 0.8 is skipped and one at 9.0 is examined.
                if (rwc.Proximity < 1.5)
                    continue;
                Reference reference = rwc.GetReference();
                if (reference.ElementId != null)
                {
                    Element e = APIObjectList.ActiveDocument.GetElement(reference.ElementId);
                    if (e != null && e.Category != null)
                    {
                        // Positive category ids are skipped; only non-positive ids, the range
                        // built-in categories use, reach the BuiltInCategory comparison.
                        if (e.Category.Id.Value > 0)
                            continue;
                        BuiltInCategory cat = RevitDBExport.ElementIdExtensions.ToBuiltInCategory(e.Category.Id);
                        // see if we hit a ceiling
                        if (cat == BuiltInCategory.OST_Ceilings)
                        {
                            // found it!
                            CeilingAndFloor ceiling = e as CeilingAndFloor;
                            // The as-cast yields null if the element is not a CeilingAndFloor, and
                            // PopulateDbRow then treats the room as having no ceiling.
                            return ceiling;
                        }

                        // stop on floors, we'll assume that floors stop the up-direction for ceiling searches
                        if (cat == BuiltInCategory.OST_Floors)
                        {
                            return null;
                        }

                        // stop on roofs, too...
                        if (cat == BuiltInCategory.OST_Roofs)
                        {
                            return null;
                        }

                        // else, keep looking...
                    }
                }
            }

            // we didn't find any ceilings...
            return null;
        }


        private double getCeilingHeight(Room r, CeilingAndFloor ceil)
        {
            // try to get the height above level parameter...
            Parameter p = ceil.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            // AsDouble returns the value in the document's internal length units; when the
            // parameter is missing, a line is logged and 0 is returned.
            if (p != null)
                return p.AsDouble();
            // else
            RevitDBExport.Logger.WriteLine("If you reach this line, you were unable to find the height above level parameter on a ceiling???");
            return 0.0;
        }
    }
}
