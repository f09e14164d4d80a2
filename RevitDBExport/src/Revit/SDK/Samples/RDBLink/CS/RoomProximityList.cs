/*
 * Computes how close pairs of rooms in the active Revit document are and writes each pair's
 * distance and an SVG path string into a DataTable. Export indexes the table's existing rows,
 * groups rooms by the value of a matching parameter plus their level, and compares each unordered
 * pair in a group once, then updates the pair's row or adds a new one. CollectGarbageRows then
 * returns the indexed rows that no pair matched, and it sets the index to null, so it must follow
 * Export. ProcessSingle runs the same comparison for one room against the other rooms on its level
 * and returns the results instead of writing rows. Each comparison reports distance 0 for rooms
 * that share a nearby boundary element, and otherwise uses either the straight-line distance
 * between origin points or the shortest successful PathOfTravel in a plan view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using ApplicationServices = Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit;
using DB = Autodesk.Revit.DB;
using RevitDBExport;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Data;
using System.Collections;
using Autodesk.Revit.DB.Analysis;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// A class to be used for calculation of Path of Travel between two rooms
    /// </summary>
    public class RoomProximityList : NonCreatableElementList
    {

        /// <summary>
        /// Passed to GetArbitraryViewFor2Rooms when no cached view shows both rooms of a pair.
        /// </summary>
        public string PreferredViewName { get; set; } = "(ANY)";
        /// <summary>
        /// When true, rooms are grouped by the value of MatchingRoomParameter; when false, every
        /// room on a level falls into one group.
        /// </summary>
        public bool LimitByParameter { get; set; } = true;
        /// <summary>
        /// A name starting with "BIP_" is resolved as a BuiltInParameter by getParameter, for
        /// example "BIP_ROOM_DEPARTMENT"; any other name is looked up on the room by name.
        /// </summary>
        public string MatchingRoomParameter { get; set; } = "Department";

        /// <summary>
        /// Selects straight-line distance between origin points instead of PathOfTravel in compare;
        /// PopulateDbRow also records the choice in the DistanceType column.
        /// </summary>
        public bool SimpleDistance { get; set; }
        /// <summary>
        /// Required by ProcessSingle; in compare it makes the active floor plan the candidate view
        /// and requests a switch to the view that gets used.
        /// </summary>
        public bool InteractiveUse { get; set; }

        /// <summary>
        /// Kept across compare calls and reused for a later pair when both of its rooms are visible
        /// in it, which avoids a new view search.
        /// </summary>
        private DB.ViewPlan _lastView = null;

        /// <summary>
        /// Maps a group key such as "Office:311" (parameter value, then level id) to the objects
        /// built for the rooms in that group; processGroup fills it.
        /// </summary>
        private Dictionary<string, List<RoomProximityObject>> _dict = new Dictionary<string, List<RoomProximityObject>>();
        /// <summary>
        /// Existing rows of the active document keyed by their Id column text; FindCorrespondingRow
        /// flags matches and CollectGarbageRows reads the flags.
        /// </summary>
        private Dictionary<string, RoomProximityIndex> _index = new Dictionary<string, RoomProximityIndex>();

        /// <summary>
        /// Boundary segments are taken at the center of bounding elements, so two rooms on either
        /// side of one wall get curves at about the same position.
        /// </summary>
        SpatialElementBoundaryOptions _boundaryOptions = new SpatialElementBoundaryOptions()
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center,
            StoreFreeBoundaryFaces = false
        };

        /// <summary>
        /// Built at the start of ProcessSingle and Export; buildObjectFromRoom reads door to/from
        /// information from it, so it must be set before any object is built.
        /// </summary>
        RevitGraphics _graphics;

        /// <summary>
        /// Holds both orderings "a:b" and "b:a" of every pair already compared, so each unordered
        /// pair is compared once. It is never cleared, so pairs from earlier calls on the same
        /// instance are skipped as well.
        /// </summary>
        HashSet<string> _alreadyProcessedCombos = new HashSet<string>();

        #region overrides

        protected override bool CanAppend(Element element)
        {
            return element is Room;
        }

        /// <summary>
        /// Rows are written by the private PopulateDbRow overload that takes a RoomProximityResult;
        /// this element-based hook writes nothing.
        /// </summary>
        protected override void PopulateDbRow(DB.Element element, System.Data.DataRow row)
        {
            return;
        }

        #endregion

        /// <summary>
        /// Called by an interactive tool such as shared parameters editor, to test on a single room.
        /// - no complex containment algorithm, as opposed to when this class is used for actual data export
        /// </summary>
        /// 
        internal List<RoomProximityResult> ProcessSingle(Room rm)
        {
            if (!InteractiveUse)
                throw new ApplicationException("This is designed only for interactive use of Room Proximity");

            _graphics = new RevitGraphics(APIObjectList.ActiveDocument, APIObjectList.ActiveDocumentId.ToString());

            var potList = new List<RoomProximityResult>();

            var room_fec = new FilteredElementCollector(APIObjectList.ActiveDocument);
            room_fec.OfCategory(BuiltInCategory.OST_Rooms);

            // Stays empty when LimitByParameter is false or the parameter is missing. Export uses
            // "(None)" in that case, but this key is only stored on the built objects and does not
            // select any rooms.
            var thisParamValue = string.Empty;

            if (LimitByParameter)
            {
                var thisParam = getParameter(rm, MatchingRoomParameter);
                if (thisParam != null)
                    thisParamValue = thisParam.AsString();
            }

            // For a department "Office" on level id 311 the key is "Office:311".
            var thisRoomKey = (thisParamValue + ":" + rm.LevelId?.ToString());

            var po1 = buildObjectFromRoom(rm, thisRoomKey);

            // HACK: open a transaction to force update - at the moment, no guarantee that this is doing something
            Transaction t = null;
            // A transaction is started only if the document is not already modifiable; otherwise t
            // stays null and the work runs inside the caller's transaction.
            if (!APIObjectList.ActiveDocument.IsModifiable)
            {
                t = new Transaction(APIObjectList.ActiveDocument);
                t.Start("Room Proximity Test");
            }

            try
            {
            var otherRooms = new List<Room>();


            // Look for all rooms
            foreach( var testRoom in room_fec.Cast<Room>().ToList() )
            {
                // The room itself and rooms with zero area (unplaced or unenclosed) are never
                // candidates.
                if (testRoom.Id == rm.Id)
                    continue;

                if (testRoom.Area == 0)
                    continue;

                if (LimitByParameter)
                {
                    // A test room that lacks the parameter is kept, so a missing parameter widens
                    // the match instead of excluding the room.
                    Parameter testRoomparam = getParameter(testRoom, MatchingRoomParameter);

                    // if unable to find the parmeter for whatever reason, just let it be - no filtering
                    if (testRoomparam != null)
                        if (testRoomparam.AsString() != thisParamValue)
                            // FILTER out this room from this pass
                            continue;
                }

                // Skip comparing if the rooms aren't on the same level.
                if (testRoom.LevelId != rm.LevelId)
                    // FILTER out this room from this pass
                    continue;

                otherRooms.Add(testRoom);
            }


            foreach(var testRoom in otherRooms)
            {
                var po2 = buildObjectFromRoom(testRoom, thisRoomKey);

                if (po2.element.Id == po1.element.Id)
                    continue;

                var combo1 = (po1.element.Id) + ":" + ($"{po2.element.Id}");
                var combo2 = (po2.element.Id) + ":" + ($"{po1.element.Id}");

                // A pair seen by an earlier call on this instance is skipped, so repeating
                // ProcessSingle for the same room returns fewer or no results.
                if (_alreadyProcessedCombos.Contains(combo1) || _alreadyProcessedCombos.Contains(combo2))
                    continue;

                var result = compare(po1, po2, InteractiveUse);
                if (result != null)
                    potList.Add(result);

                _alreadyProcessedCombos.Add(combo1);
                _alreadyProcessedCombos.Add(combo2);
            }

            // The commit happens only on the normal path. The finally block rolls back a
            // transaction that is still started, for example when an exception skipped the commit,
            // and disposes it in every case.
            if (t != null && t.HasStarted())
                t.Commit();
            }
            finally
            {
                if (t != null && t.HasStarted())
                    t.RollBack();
                t?.Dispose();
            }

            return potList;
        }

        /// <summary>
        /// Returns null for a null room. For "BIP_ROOM_AREA" the first four characters are cut off,
        /// "ROOM_AREA" is parsed as the enum, and the built-in parameter is read. An unparseable
        /// name is logged and gives null, and a named parameter that is not found is logged and
        /// returned as null.
        /// </summary>
        Parameter getParameter(Room room, string paramName)
        {
            if (room == null)
                return null;

            if (paramName.StartsWith("BIP_"))
            {
                BuiltInParameter bip;
                if (!Enum.TryParse<BuiltInParameter>(paramName.Substring(4), out bip))
                {
                    Logger.WriteLine($"Unable to parse BuiltInParameter from {paramName}");
                    return null;
                }
                return room.get_Parameter(bip);
            }

            var param = room.LookupParameter(paramName);
            if (param == null)
                Logger.WriteLine($"Unable to find parameter {paramName} in room {(room?.Id)?.ToString()}");

            return param;
        }

        /// <summary>
        /// Sets up the table, graphics and row index, then for every room gets its group from
        /// processGroup and compares it with each other group member, updating or adding rows. The
        /// transaction is always rolled back, so elements created during the run (such as paths of
        /// travel) do not stay in the model.
        /// </summary>
        public override void Export(DataTable dataTable)
        {
            DataTable = dataTable;

            _graphics = new RevitGraphics(APIObjectList.ActiveDocument, APIObjectList.ActiveDocumentIdString);

            indexRows(dataTable);

            Transaction t = null;

            try
            {
                Logger.WriteLine($"About to test {Elements.Size} for Room Proximities...");

                // HACK: open a transaction to force update - at the moment, no guarantee that this is doing something
                if (!APIObjectList.ActiveDocument.IsModifiable)
                {
                    t = new Transaction(APIObjectList.ActiveDocument);
                    t.Start("Proximity Calculation");
                }


                foreach (var element in Elements)
                {
                    if (!(element is Room rm))
                        continue;

                    // Returns null for rooms that have no level or no area. For a room that is
                    // already in a group it returns the cached object, so each group is built only
                    // once.
                    var po = processGroup(rm);
                    if( po != null )
                    {
                        // The key is always present here, because processGroup has added the room
                        // to that group.
                        var potGroup = _dict[po.Key];

                        Logger.WriteLine($"  - Testing {po.Identifier} against {potGroup?.Count} similar rooms.");
                        foreach (var pot in potGroup)
                        {
                            if (pot.element.Id == po.element.Id)
                                continue;

                            var combo1 = (po.element.Id) + ":" + ($"{pot.element.Id}");
                            var combo2 = (pot.element.Id) + ":" + ($"{po.element.Id}");

                            if (_alreadyProcessedCombos.Contains(combo1) || _alreadyProcessedCombos.Contains(combo2))
                                continue;

                            // A null result (no shared boundary and no path) still marks the pair
                            // as processed, so it is not tried again from the other room.
                            var result = compare(po, pot, InteractiveUse);
                            if (result != null)
                            {
                                // A null row means no existing row matched, and PopulateDbRow then
                                // adds a new one; a matched row is flagged so it survives
                                // CollectGarbageRows.
                                var row = FindCorrespondingRow(result);
                                PopulateDbRow(result, row);
                            }

                            _alreadyProcessedCombos.Add(combo1);
                            _alreadyProcessedCombos.Add(combo2);
                        }
                    }
                }

            } finally
            {
                if (t != null && t.HasStarted())
                    t.RollBack(); // while it's read-only
            }
        }

        public override List<DataRow> CollectGarbageRows()
        {
            // Any indexed row whose HasBeenProcessed flag is still false had no pair in this run
            // and is returned for deletion.
            var deletionList = new List<DataRow>();
            foreach (var kvp in _index)
                if (!kvp.Value.HasBeenProcessed)
                    deletionList.Add(kvp.Value.row);

            // After this call FindCorrespondingRow can no longer be used, because it reads _index.
            _index = null;
            return deletionList;
        }

        private void PopulateDbRow(RoomProximityResult result, DataRow row)
        {

            // Identity columns are written only for new rows. The Id has the form
            // "doc:room1:doc:room2", for example "7:101:7:205", which is the same format indexRows
            // and FindCorrespondingRow use as keys.
            if (row == null)
            {
                // new row
                row = DataTable.NewRow();

                DataTable.Rows.Add(row);

                row[APIObjectList.ColumnRes("ColN_CST_Id")] = $"{APIObjectList.ActiveDocumentId}:{result.Room1}:{APIObjectList.ActiveDocumentId}:{result.Room2}";
                row[APIObjectList.ColumnRes("ColN_CST_ModelRefId")] = APIObjectList.ActiveDocumentId;
                row[APIObjectList.ColumnRes("ColN_CST_FromRoom")] = GetUniqueIdValue(result.Room1);
                row[APIObjectList.ColumnRes("ColN_CST_ToRoom")] = GetUniqueIdValue(result.Room2);
            }

            // these are both first-time (new rows) and existing row updates - need the updated values for some val fields
            row[APIObjectList.ColumnRes("ColN_CST_DistanceType")] = SimpleDistance ? "SimpleDistance" : "PathOfTravel";
            row[APIObjectList.ColumnRes("ColN_CST_Distance")] = result.Distance;

            // SVGPath is never set for distance-0 results or for simple distances of 1.0 or less.
            row[APIObjectList.ColumnRes("ColN_CST_Graphics")] = result.SVGPath;
        }


        private void indexRows(DataTable dt)
        {
            var Col_Id = APIObjectList.ColumnRes("ColN_CST_Id");
            var Col_MRId = APIObjectList.ColumnRes("ColN_CST_ModelRefId");

            foreach (DataRow r in dt.Rows)
            {
                // Only rows of the active document are indexed; the ModelRefId column is unboxed
                // directly to int. A later row with the same Id replaces an earlier one.
                if ((int)r[Col_MRId] != APIObjectList.ActiveDocumentId)
                    continue;

                _index[r[Col_Id].ToString()] = new RoomProximityIndex()
                {
                    row = r
                };
            }
        }

        public override DataRow FindCorrespondingRow(object apiObject)
        {
            var result = apiObject as RoomProximityResult;
            if (result == null)
                return null;

            // The row is first looked up with the rooms in the given order, then with the rooms
            // swapped, because a stored row may list the pair the other way round.
            var combo = APIObjectList.ActiveDocumentId + ":" + result.Room1 + ":" + APIObjectList.ActiveDocumentId + ":" + result.Room2;
            if (_index.ContainsKey(combo))
            {
                _index[combo].HasBeenProcessed = true;
                return _index[combo].row;
            }

            combo = APIObjectList.ActiveDocumentId + ":" + result.Room2 + ":" + APIObjectList.ActiveDocumentId + ":" + result.Room1;
            if (_index.ContainsKey(combo))
            {
                _index[combo].HasBeenProcessed = true;
                return _index[combo].row;
            }
            return null;
        }


        /// <summary>
        /// Compare two room proximity objects, discovering the rooms' closest distance and Path of Travel between them
        /// </summary>
        /// <param name="po1"></param>
        /// <param name="po2"></param>
        /// <param name="interactiveUse"></param>
        /// <returns></returns>
        private RoomProximityResult compare(RoomProximityObject po1, RoomProximityObject po2, bool interactiveUse)
        {

            // Rooms that share a bounding element whose curves lie within 1.0 of each other (Revit
            // internal units are feet) count as touching, with distance 0, and no path is
            // computed.
            foreach (var bId in po1.BoundaryIds)
            {
                if (po2.BoundaryIds.Contains(bId))
                {
                    if (sharedSegmentIsClose(po1, po2, bId, 1.0 ))
                        return new RoomProximityResult()
                        {
                            Room1 = po1.element.Id,
                            Room2 = po2.element.Id,
                            Distance = 0
                        };
                }
            }

            // Without origin points on both sides neither distance method has anything to measure
            // from.
            if (po1.OriginPoints.Count == 0)
                return null;

            if (po2.OriginPoints.Count == 0)
                return null;

            if( SimpleDistance )
            {
                // Update the results
                var minDist = 999999.0;

                XYZ minP1 = null;
                XYZ minP2 = null;

                foreach (var p1 in po1.OriginPoints)
                {
                    foreach (var p2 in po2.OriginPoints)
                    {
                        var dist = p1.DistanceTo(p2);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            minP1 = p1;
                            minP2 = p2;
                        }
                    }
                }

                var result = new RoomProximityResult()
                {
                    Distance = minDist,
                    Room1 = po1.element.Id,
                    Room2 = po2.element.Id
                };

                // A line graphic is built only when the gap exceeds 1.0; for shorter gaps the
                // result has a distance but no SVGPath.
                if (minDist > 1.0)
                {
                    var dLine = Line.CreateBound(minP1, minP2);

                    var graphicItem = RevitGraphics.BuildPolygonSVGFromCurves(new List<Curve>() { dLine }, "path-of-travel");

                    result.SVGPath = graphicItem.GraphicsString;
                }

                return result;
            }

            // In interactive use the active floor plan is placed in the cache, so the reuse check
            // below tries it first.
            if (InteractiveUse)
            {
                var uidoc = new UIDocument(APIObjectList.ActiveDocument);
                if (uidoc.ActiveGraphicalView != null && uidoc.ActiveGraphicalView.ViewType == DB.ViewType.FloorPlan)
                    _lastView = uidoc.ActiveGraphicalView as DB.ViewPlan;
            }

            ViewPlan view = null;

            // Try to re-use last view used, if it contains are the necessary objects
            if ( (_lastView != null) && RevitGraphics.isElementInView(_lastView, po1.element) && RevitGraphics.isElementInView(_lastView, po2.element))
            {
                view = _lastView;
            }
            else
            {
                Logger.WriteLine($"=> Looking for a view that has good visibility over room {po1.element.Name}/{po1.element.Id} and {po2.element.Name}/{po2.element.Id} - preferred name matches: {(PreferredViewName)}");

                view = RevitGraphics.GetArbitraryViewFor2Rooms(po1.element as Room, po2.element as Room, PreferredViewName);
                _lastView = view;

                if (view != null)
                {
                    Logger.WriteLine("  - Found View: " + view.ViewType.ToString() + " / " + view.Name + " / " + view.Id?.ToString());
                }
            }

            if (view == null)
            {
                Logger.WriteLine($"NOTE: Could not find a view that had good visibility over room {po1.element.Name}/{po1.element.Id} and {po2.element.Name}/{po2.element.Id} - cannot do proximity");
                return null;
            }

            // for debugging (and UI interactive use...) display the view
            if (interactiveUse)
            {
                // Requests a switch to the chosen view when a different view is active, so the
                // computed path can be seen.
                var uidoc = new UIDocument(view.Document);
                if (uidoc.ActiveGraphicalView != null && uidoc.ActiveGraphicalView.Id != view.Id)
                    uidoc.RequestViewChange(view);
            }

            IList<PathOfTravelCalculationStatus> calcStatus;

            // Creating paths of travel adds elements to the model, which is why the callers open a
            // transaction when none is active. The status list and the path list are read by the
            // same index i.
            var paths = PathOfTravel.CreateMapped(view, po1.OriginPoints, po2.OriginPoints, out calcStatus);

            PathOfTravel min_path = null;
            var min_dist = 999999.0;

            // Keeps the successful path with the smallest summed curve length and logs each
            // failure; if nothing succeeded the pair gets no result.
            for(int i = 0; i < calcStatus.Count; i++)
            {
                if( calcStatus[i] == PathOfTravelCalculationStatus.Success)
                {
                    var pot = paths[i];
                    if (pot != null)
                    {
                        var this_dist = getPathOfTravelDistance(pot);
                        if (this_dist < min_dist)
                        {
                            min_dist = this_dist;
                            min_path = pot;
                        }
                    }
                } else
                {
                    Logger.WriteLine($"  - NOTE: Path Of Travel not successful between {po1.Identifier} and {po2.Identifier}: {calcStatus[i].ToString()}");
                }
            }

            if (min_path == null)
                return null;

            var graphic = RevitGraphics.BuildPolygonSVGFromCurves(min_path.GetCurves(), "path-of-travel");

            // The PathOfTravel element is returned with the result as well as its SVG.
            return new RoomProximityResult()
            {
                Room1 = po1.element.Id,
                Room2 = po2.element.Id,
                Distance = min_dist,
                SVGPath = graphic.GraphicsString,
                Path = min_path
            };
        }


        /// <summary>
        /// Compares every curve of po1 that is tied to element seg with every such curve of po2.
        /// For parallel or antiparallel lines it first projects the start of c1 onto c2, then falls
        /// back to the closest points between the two curves. Returns true as soon as any distance
        /// is below the tolerance. A geometry exception is logged and skips only that curve pair.
        /// </summary>
        private bool sharedSegmentIsClose(RoomProximityObject po1, RoomProximityObject po2, ElementId seg, double tolerance)
        {
            var p1BoundCurves = po1.Boundaries.Where(p => p.Item1 == seg).ToList();
            var p2BoundCurves = po2.Boundaries.Where(p => p.Item1 == seg).ToList();

            foreach (var t1 in p1BoundCurves)
            {
                foreach (var t2 in p2BoundCurves)
                {
                    var c1 = t1.Item2;
                    var c2 = t2.Item2;

                    try
                    {
                        var l1 = c1 as Line;
                        var l2 = c2 as Line;

                        if (l1 != null && l2 != null)
                        {
                            if (l1.Direction.IsAlmostEqualTo(l2.Direction) ||
                                l1.Direction.IsAlmostEqualTo(l2.Direction.Negate()))
                            {
                                var pt = c1.GetEndPoint(0);

                                var result = c2.Project(pt);
                                if (result != null)
                                    if (result.Distance < tolerance)
                                        return true;
                            }
                        }

                        IList<ClosestPointsPairBetweenTwoCurves> results = new List<ClosestPointsPairBetweenTwoCurves>();

                        c1.ComputeClosestPoints(c2, true, true, false, out results);
                        if (results == null)
                            continue;

                        foreach (var result in results)
                        {
                            if (result.Distance < tolerance)
                                return true;
                        }

                    }
                    catch (Exception x)
                    {
                        Logger.WriteLine($"FYI - Exception trying to identify close curve segments b/t {po1.Identifier} and {po2.Identifier}: {x.GetType().Name}: {x.Message}");
                    }

                }
            }


            return false;
        }





        /// <summary>
        /// Sums the approximate lengths of the path's curves; for example, segments of 12.0 and 8.5
        /// give 20.5.
        /// </summary>
        private double getPathOfTravelDistance(PathOfTravel path)
        {
            var curves = path.GetCurves();

            double d = 0;
            foreach (var curve in curves)
            {
                d += curve.ApproximateLength;
            }
            return d;
        }

        private RoomProximityObject processGroup(Room rm )
        {
            if (!isSuitable(rm))
                return null;

            // A room without the parameter gets "(None)", so all such rooms on one level form one
            // group, for example "(None):311".
            var departmentName = LimitByParameter ? getParameter(rm, MatchingRoomParameter)?.AsString() : string.Empty;
            if (string.IsNullOrEmpty(departmentName))
                departmentName = "(None)";

            var thisRoomKey = departmentName + ":" + rm.LevelId;

            if (_dict.ContainsKey(thisRoomKey))
            {
                // This room already processed in list..
                var rpo = _dict[thisRoomKey].FirstOrDefault(r => r.element.Id == rm.Id);
                if (rpo != null)
                    return rpo;
            }


            var result = buildObjectFromRoom(rm, thisRoomKey);
            if (!_dict.ContainsKey(thisRoomKey))
                _dict.Add(thisRoomKey, new List<RoomProximityObject>());
            _dict[thisRoomKey].Add(result);


            // add all similarly-named
            foreach( var e in Elements)
            {
                var otherRoom = e as Room;
                if (otherRoom.Id == rm.Id)
                    continue;

                if (!isSuitable(otherRoom))
                    continue;

                var osn = LimitByParameter ? getParameter(otherRoom, MatchingRoomParameter)?.AsString() : string.Empty;
                if (string.IsNullOrEmpty(osn))
                    osn = "(None)";

                var thatRoomKey = (osn + ":" + otherRoom.LevelId);
                if (thatRoomKey != thisRoomKey)
                    continue;

                var result2 = buildObjectFromRoom(otherRoom, thisRoomKey);

                _dict[thisRoomKey].Add(result2);
            }


            Logger.WriteLine("  - Found " + _dict[thisRoomKey].Count + " rooms in group " + thisRoomKey);

            return result;
        }

        /// <summary>
        /// A room needs a valid level and a non-zero area; rooms that are unplaced or not enclosed
        /// fail the area test.
        /// </summary>
        private bool isSuitable(Room r)
        {
            if (r.LevelId == ElementId.InvalidElementId)
                return false;

            if (r.Area == 0)
                return false;

            return true;
        }

        private RoomProximityObject buildObjectFromRoom(Room rm, string key)
        {
            RoomProximityObject result = new RoomProximityObject();

            result.element = rm;
            result.Key = key;
            // Identifier joins number and name, for example "101:Office"; it is used only in log
            // messages.
            result.Identifier = rm.Number + ":" + rm.Name;

            var boundaryPerimeter = rm.GetBoundarySegments(_boundaryOptions);
            // A null boundary list yields a null object instead of an empty one.
            if (boundaryPerimeter == null)
                return null; // rooms / spaces without boundaries

            foreach( var segGroup in boundaryPerimeter )
                foreach(var seg in segGroup )
                {
                    // Segments without a bounding element are skipped, so they add neither
                    // boundary ids nor origin points.
                    if (seg.ElementId == ElementId.InvalidElementId)
                        continue;

                    result.BoundaryIds.Add(seg.ElementId);

                    result.Boundaries.Add(new Tuple<ElementId, Curve>(seg.ElementId, seg.GetCurve()));

                    var elem = APIObjectList.ActiveDocument.GetElement(seg.ElementId);
                    // Origin points come only from boundary segments whose element is a ModelLine,
                    // plus door locations below; wall boundaries add curves for the
                    // shared-boundary test but no points.
                    if (elem is ModelLine)
                    {
                        var curve = seg.GetCurve();
                        // Curves longer than 4.0 are tessellated. The first point is always kept,
                        // and each later point is kept if it lies more than 2 from the previous
                        // tessellated point (not the previous kept point). A straight 10-unit line
                        // tessellates to its two ends, and both are kept.
                        if (curve.ApproximateLength > 4.0)
                        {
                            var points = curve.Tessellate();

                            result.OriginPoints.Add(points.First());

                            for (int i = 1; i < points.Count; i++)
                            {
                                if (points[i].DistanceTo(points[i - 1]) > 2)
                                    result.OriginPoints.Add(points[i]);
                            }
                        }
                        else
                        {
                            // Shorter curves add only their midpoint, taken at normalized
                            // parameter 0.5.
                            XYZ midPoint = curve.Evaluate(0.5, true);
                            result.OriginPoints.Add(midPoint);
                        }

                    }
                }

            // We also want to use the locations of the doors leading to or from this room
            var doors = _graphics.getToFromInfo(BuiltInCategory.OST_Doors).Where(d => d.ToRoom == rm.Id || d.FromRoom == rm.Id).ToList();

            foreach(var door in doors)
            {
                var element = APIObjectList.ActiveDocument.GetElement(door.Id);
                var inst = element as FamilyInstance;
                if( inst != null )
                {
                    var locPt = inst.Location as LocationPoint;
                    if (locPt != null)
                        result.OriginPoints.Add(locPt.Point);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Pairs an existing row with a flag that FindCorrespondingRow sets when a computed pair
    /// matches it; CollectGarbageRows returns the rows whose flag is still false.
    /// </summary>
    internal class RoomProximityIndex
    {
        public DataRow row { get; set; }
        public bool HasBeenProcessed { get; set; }
    }
}
