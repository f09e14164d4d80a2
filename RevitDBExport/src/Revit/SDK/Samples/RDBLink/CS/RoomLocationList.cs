/*
 * Exports placed rooms as rows with their location point and, when a door is associated, a point
 * just inside that door. Door associations come from the RoomFromToAssociationsList passed to the
 * constructor. getDoorForRoom resolves the stored door id, and getInsideDoorPoint steps from the
 * door toward the room.
 */
using System;
using System.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Clarity.RevitTaskUtils;
using RevitDBExport;

namespace Revit.SDK.Samples.RDBLink.CS
{
    using Document = Autodesk.Revit.DB.Document;
    using Element = Autodesk.Revit.DB.Element;
    using ElementType = Autodesk.Revit.DB.ElementType;
    using Application = Autodesk.Revit.ApplicationServices.Application;
    using RevitProduct = Autodesk.Revit.ApplicationServices.Application;
    using View = Autodesk.Revit.DB.View;
    using NullReferenceException = System.NullReferenceException;

    public class RoomLocationList : NonCreatableElementList
    {
        /// <summary>
        /// Supplies RoomDoorDictionary, which maps a room's id as a long to an associated door's
        /// id.
        /// </summary>
        private RoomFromToAssociationsList _raList;
        public RoomLocationList(RoomFromToAssociationsList raList)
        {
            _raList = raList;
        }
        protected override bool CanAppend(Element element)
        {
            if (!(element is Room)) return false;
            // Rooms without a point location are skipped, so PopulateDbRow can rely on a
            // LocationPoint.
            if (element.Location == null) return false;
            if (!(element.Location is LocationPoint)) return false;
            return true;
        }

        protected override void PopulateDbRow(Element element, DataRow row)
        {
            var r = element as Room;

            row[APIObjectList.ColumnRes("ColN_CST_UniqueId")] = GetUniqueIdValue(r);
            row[APIObjectList.ColumnRes("ColN_CST_ModelReferenceId")] = APIObjectList.ActiveDocumentId;
            row[APIObjectList.ColumnRes("ColN_BP_ID_PARAM")] = GetElementId(element);
            row[APIObjectList.ColumnRes("ColN_CST_Room")] = GetUniqueIdValue(r);

            var lp = r.Location as LocationPoint;
            if (lp != null)
            {
                row[APIObjectList.ColumnRes("ColN_CST_LocationX")] = lp.Point.X;
                row[APIObjectList.ColumnRes("ColN_CST_LocationY")] = lp.Point.Y;
                row[APIObjectList.ColumnRes("ColN_CST_LocationZ")] = lp.Point.Z;

                var door = getDoorForRoom(r);

                // Door columns are written only when a located door is found; otherwise HasDoor is
                // false and they stay unset.
                row[APIObjectList.ColumnRes("ColN_CST_HasDoor")] = door != null;
                if (door != null)
                {
                    var doorP = getInsideDoorPoint(door, r);
                    row[APIObjectList.ColumnRes("ColN_CST_DoorX")] = doorP.X;
                    row[APIObjectList.ColumnRes("ColN_CST_DoorY")] = doorP.Y;
                    row[APIObjectList.ColumnRes("ColN_CST_DoorZ")] = doorP.Z;
                }
            }
        }

        private XYZ getInsideDoorPoint(FamilyInstance fi, Room room)
        {
            var roomPoint = room.Location as LocationPoint;
            var doorPoint = fi.Location as LocationPoint;
            var vector = roomPoint.Point.Subtract(doorPoint.Point);

            // Chooses whichever of the door's facing direction or its reverse is closer in angle
            // to the door-to-room vector, then steps one unit along it from the door location. A
            // door at (0,0,0) facing (0,1,0) with the room point at (0,-5,0) gives (0,-1,0).
            var angle = fi.FacingOrientation.AngleTo(vector);

            var dir = fi.FacingOrientation;
            if (fi.FacingOrientation.Negate().AngleTo(vector) < angle)
            {
                dir = fi.FacingOrientation.Negate();
            }

            // Normalize makes the step exactly one unit of length, one foot in Revit's internal
            // units, whatever the facing vector's length.
            var insidePoint = doorPoint.Point.Add(dir.Normalize());

            return insidePoint;
        }

        private FamilyInstance getDoorForRoom(Room r)
        {
            var key = r.Id.ToLong();
            // Rooms without an entry in the dictionary, or whose door has no location, yield null.
            if (_raList.RoomDoorDictionary.ContainsKey(key))
            {
                var rid = new ElementId(_raList.RoomDoorDictionary[key]);
                var doorElem = r.Document.GetElement(rid);
                var door = doorElem as FamilyInstance;
                if (door.Location != null)
                {
                    return door;
                }
            }
            return null;
        }
    }
}
