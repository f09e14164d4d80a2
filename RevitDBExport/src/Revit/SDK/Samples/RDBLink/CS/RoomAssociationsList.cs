/*
 * Room variant of SpatialAssociationsList. Each override supplies a room-specific piece: the
 * column resource names, the room test on a family instance, the room lookup at a point in the
 * active document, the Room type test, the phases with rooms and the levels carrying OST_Rooms
 * elements. It mirrors the space variant, with Room and get_Room in place of Space and get_Space.
 */
using System.Collections.Generic;

using Autodesk.Revit;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using Autodesk.Revit.UI;

using RevitDBExport;

namespace Revit.SDK.Samples.RDBLink.CS
{
    public class RoomAssociationsList : SpatialAssociationsList
    {
        protected override string GetSpatialDocColumnResource() { return APIObjectList.ColumnRes("ColN_CST_RoomModelRefId"); }
        protected override string GetSpatialIdColumnResource() { return APIObjectList.ColumnRes("ColN_CST_RoomId"); }
        protected override string GetSpatialBelowIdColumnResource() { return APIObjectList.ColumnRes("ColN_CST_RoomBelowId"); }
        
        protected override bool FamilyHasSpatialElement(FamilyInstance familyInstance, Phase phase)
        {
            // Unlike getSpatialElement, an exception from get_Room is not caught here.
            return null != familyInstance.get_Room(phase);
        }
        protected override SpatialElement GetSpatialElementAtPoint(XYZ linkLocation, Phase phase)
        {
            // The lookup runs against the active document, so the point must be expressed in that
            // document's coordinates.
            return APIObjectList.ActiveDocument.GetRoomAtPoint(linkLocation, phase);
        }

        protected override bool isSpatialElementType(Element elem)
        {
            return elem is Room;
        }

        protected override List<Phase> getRelevantPhases()
        {
            return RevitUtilities.Instance.GetPhasesWithRooms();
        }

        protected override IList<ElementId> getLevelsWithSpatial() {
            return RevitUtilities.Instance.GetLevelsWithSpatial(BuiltInCategory.OST_Rooms, APIObjectList.ActiveDocument);
        }

        /// <summary>
        /// An exception from get_Room is swallowed, so "lookup failed" and "no room in this phase"
        /// both produce null.
        /// </summary>
        protected override SpatialElement getSpatialElement(FamilyInstance fi, Phase phase)
        {
            try
            {
                return fi.get_Room(phase);
            }
            catch
            {
                //Do nothing
            }
            return null;
        }
    }
}
