/*
 * Fits Revit views to rooms. A 2D view gets either a rectangular crop box or a crop shape that
 * follows the room's finish boundary, expanded by a buffer. A 3D view gets a section box taken
 * from the room's bounding box. For the shaped crop, the boundary is first offset with Clipper at
 * a scale of 100; if that yields nothing, the raw segments are chained end to end, and if Revit
 * rejects the shape a plain crop box is used. Each view change runs in its own SubTransaction, so
 * an outer Transaction must already be open. Static helpers extract a room's outer polygon as
 * points and test whether a point lies inside a polygon.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Wraps a boundary segment and exposes only its curve; each GetCurve call reads from the
    /// wrapped segment again.
    /// </summary>
    internal class RevitBoundarySegment
    {
        private BoundarySegment _bs;
        public RevitBoundarySegment(BoundarySegment bsIn)
        {
            _bs = bsIn;
        }

        internal Curve GetCurve()
        {
            return _bs.GetCurve();
        }
    }

    public class RoomClippingUtils
    {
        /// <summary>
        /// With a null document, GetTightRoomWithCropOffset appends no edges, so the tight reframe
        /// always falls back to the unbuffered chain.
        /// </summary>
        private Document _doc;
        public RoomClippingUtils(Document doc)
        {
            _doc = doc;
        }
        /// <summary>
        /// Crops the view to the room's bounding box in this view, grown by buffer on every side,
        /// and returns the crop width along X. For example, a room 10 units wide with buffer 2
        /// returns 14.
        /// </summary>
        public double ReframeRoomView2D(View v, SpatialElement room, double buffer)
        {
            // A SubTransaction can only start inside an open Transaction on the same document.
            SubTransaction t = new SubTransaction(v.Document);
            t.Start();
            v.CropBox = getBiggerBox(v, room.get_BoundingBox(v), buffer);  

            v.CropBoxActive = true;
            v.CropBoxVisible = true;
            t.Commit();

            //Compute CropBox Span
            return Math.Abs(v.CropBox.Max.X - v.CropBox.Min.X);
        }

        /// <summary>
        /// Crops a plan view to the room's own outline instead of its bounding rectangle and
        /// returns the X span of the crop that was applied.
        /// </summary>
        public double ReframeRoomView2DTight(ViewPlan v, SpatialElement room, double buffer)
        {
            if (v == null)
            {
                throw new ApplicationException("The specified view: " + v.ViewName(_doc) + " is not a plan view!");
            }

            SubTransaction t = new SubTransaction(v.Document);
            t.Start();

            var mgr = v.GetCropRegionShapeManager();
            CurveLoop loop = new CurveLoop();

            // These sentinels are replaced by the first endpoint. If the loop stays empty, Revit
            // rejects it below, and the fallback branch overwrites both values from the crop box.
            double maxX = -99999999;
            double minX = 999999999;

            // Only the first boundary loop is used, measured at wall finish faces. First() throws
            // when the room returns no loops.
            IList<BoundarySegment> outer = room.GetBoundarySegments(new SpatialElementBoundaryOptions() { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish }).First();
            // The buffered polygon is tried first; it leaves loop empty when Clipper produces
            // anything other than exactly one path.
            GetTightRoomWithCropOffset(buffer, loop, outer);
                        
            if (loop.Count() == 0)
            {
                // This fallback ignores buffer, so the crop follows the finish boundary exactly.
                GetTightRoomOldStyle(loop, outer);  
            }

            // Every curve in the loop is a line, so the endpoints alone bound its X extent.
            foreach (var p in loop)
            {
                var pt0 = p.GetEndPoint(0);
                var pt1 = p.GetEndPoint(1);

                if(pt0.X > maxX)
                {
                    maxX = pt0.X;
                }
                if(pt0.X < minX)
                {
                    minX = pt0.X;
                }
                if (pt1.X > maxX)
                {
                    maxX = pt1.X;
                }
                if (pt1.X < minX)
                {
                    minX = pt1.X;
                }
            }

            v.CropBoxActive = true;
            v.CropBoxVisible = true;

            // If Revit rejects the loop, the view gets an unbuffered rectangle from the room's
            // bounding box, and the returned width is re-read from that box.
            if (!mgr.IsCropRegionShapeValid(loop))
            {
                // The second argument adds a timestamp to the journal entry.
                v.Document.Application.WriteJournalComment("Invalid View Crop Shape Computed for Room: " + room.Id, true);
                v.CropBox = getBiggerBox(v, room.get_BoundingBox(v), 0);
                minX = v.CropBox.Min.X;
                maxX = v.CropBox.Max.X;
            }
            else
            {
                mgr.SetCropShape(loop);
            }

            t.Commit();

            return Math.Abs(maxX - minX);                         
        }

        /// <summary>
        /// Grows the box by buffer on all six sides and subtracts the view origin from X and Y
        /// only; Z is not shifted. Example: box X from 10 to 20, buffer 1 and origin X 5 give X
        /// from 4 to 16.
        /// </summary>
        private BoundingBoxXYZ getBiggerBox(View v, BoundingBoxXYZ box, double buffer)
        {
            return new BoundingBoxXYZ()
            {
                Min = new XYZ(box.Min.X - buffer - v.Origin.X, box.Min.Y - buffer - v.Origin.Y, box.Min.Z - buffer),
                Max = new XYZ(box.Max.X + buffer - v.Origin.X, box.Max.Y + buffer - v.Origin.Y, box.Max.Z + buffer)
            };
        }

        /// <summary>
        /// Appends the boundary to loop without any offset. Each straight segment is kept or
        /// reversed so that it starts at the endpoint nearer the previous end. Curves are
        /// tessellated into lines, and the point list is reversed when its last point is nearer the
        /// previous end. The first segment keeps its own direction.
        /// </summary>
        private void GetTightRoomOldStyle(CurveLoop loop, IList<BoundarySegment> outer)
        {
            XYZ previousPoint = null;
            foreach (var s in outer)
            {
                RevitBoundarySegment rbs = new RevitBoundarySegment(s);

                if (rbs.GetCurve() is Line)
                {
                    XYZ pt0 = rbs.GetCurve().GetEndPoint(0);
                    XYZ pt1 = rbs.GetCurve().GetEndPoint(1);

                    if (previousPoint != null)
                    {
                        // When the two distances are equal, the else branch reverses the segment.
                        if (pt0.DistanceTo(previousPoint) < pt1.DistanceTo(previousPoint))
                        {
                            loop.Append(rbs.GetCurve());
                            previousPoint = pt1;
                        }
                        else
                        {
                            loop.Append(Line.CreateBound(pt1, pt0));
                            previousPoint = pt0;
                        }
                    }
                    else
                    {
                        loop.Append(rbs.GetCurve());
                        previousPoint = pt1;
                    }
                }
                else
                {
                    var points = rbs.GetCurve().Tessellate();

                    if (points.Count >= 2 && previousPoint != null)
                    {
                        if (points.First().DistanceTo(previousPoint) > points.Last().DistanceTo(previousPoint))
                        {
                            points = points.Reverse().ToList();
                        }
                    }
                    
                    // Each pair of consecutive tessellation points becomes one line.
                    for (int i = 1; i < points.Count; i++)
                    {
                        Line l = Line.CreateBound(points[i - 1], points[i]);
                        loop.Append(l);
                    }

                    previousPoint = points.Last();
                }
            }
        }

        /// <summary>
        /// Collects the boundary as an integer polygon scaled by 100, grows it by buffer with
        /// mitered corners, and appends the single resulting ring to loop as lines. Unlike the old
        /// style, segment direction is not checked.
        /// </summary>
        private void GetTightRoomWithCropOffset(double buffer, CurveLoop loop, IList<BoundarySegment> outer)
        {
            Path64 raw = new Path64();
            // The same factor is used to scale points in, scale the offset distance and scale
            // points back out, so all three stay consistent; for example, 12.34 becomes 1234.
            int scaleMultiplier = 100;
            foreach (var s in outer)
            {
                RevitBoundarySegment rbs = new RevitBoundarySegment(s);
                if (rbs.GetCurve() is Line)
                {
                    XYZ pt0 = rbs.GetCurve().GetEndPoint(0);
                    XYZ pt1 = rbs.GetCurve().GetEndPoint(1);

                    // Only the end point of each line is stored, because its start is the previous
                    // segment's end.
                    raw.Add(new Point64(pt1.X * scaleMultiplier, pt1.Y * scaleMultiplier));
                }
                else
                {
                    // The first tessellation point is skipped for the same reason: it repeats the
                    // previous segment's end.
                    var points = rbs.GetCurve().Tessellate();
                    for (int i = 1; i < points.Count; i++)
                    {
                        raw.Add(new Point64(points[i].X * scaleMultiplier, points[i].Y * scaleMultiplier));
                    }
                }
            }

            Func<XYZ, XYZ, bool> compareWithDoubleTolerance = (p1, p2) =>
            {
                if (Math.Abs(p1.X - p2.X) > 0.1 && Math.Abs(p1.Y - p2.Y) > 0.1 && Math.Abs(p1.Z - p2.Z) > 0.1) return true;
                return false;
            };

            // A miter limit of 2 squares off any corner whose miter would reach beyond twice the
            // offset distance.
            var offset = new ClipperOffset(2, 0, false, false);
            offset.AddPath(raw, JoinType.Miter, EndType.Polygon);
            Paths64 solution = new Paths64();
            // A buffer of 1.5 becomes an offset of 150 scaled units.
            offset.Execute(buffer * scaleMultiplier, solution);

            // If the offset splits the polygon or erases it, there are zero or several paths, so
            // loop stays empty and the caller falls back.
            if (solution != null && solution.Count == 1)
            {
                var newPath = solution[0];
                // The loop runs up to Count inclusive so that the last edge wraps back to vertex 0
                // and closes the ring.
                for (int i = 1; i <= newPath.Count; i++)
                {
                    // Vertices are scaled back to model units and placed at Z 0, whatever the
                    // room's elevation.
                    XYZ pt0 = new XYZ((double)newPath[i - 1].X / scaleMultiplier, (double)newPath[i - 1].Y / scaleMultiplier, 0);
                    int prevPoint = i;
                    if (i == newPath.Count)
                    {
                        prevPoint = 0;
                    }
                    XYZ pt1 = new XYZ((double)newPath[prevPoint].X / scaleMultiplier, (double)newPath[prevPoint].Y / scaleMultiplier, 0);
                    // Both points have Z 0, so compareWithDoubleTolerance is false here, and every
                    // edge is appended whenever a document is set.
                    if (_doc != null && !compareWithDoubleTolerance(pt0, pt1))
                    {
                        loop.Append(Line.CreateBound(pt0, pt1));
                    }                    
                }
            }
        }

        /// <summary>
        /// Uses even-odd ray casting in XY. For each edge from j to i that straddles the test
        /// point's Y, it finds the X where the edge crosses that horizontal line and flips the
        /// result if the crossing lies left of the point. The straddle test ensures the two Y
        /// values differ, so the division is never by zero. Example: for the square
        /// (0,0),(2,0),(2,2),(0,2) and the point (1,1), only the edge at X 0 counts, so the result
        /// is inside. An empty polygon returns false.
        /// </summary>
        public static bool IsPointInsidePolygon(XYZ testPoint, IList<XYZ> polygon)
        {
            bool isInside = false;
            for (int i = 0, j = polygon.Count() - 1; i < polygon.Count(); j = i++)
            {
                if (((polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y) ||
                     (polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y)) &&
                    (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X))
                    isInside = !isInside;
            }
            return isInside;
        }  

        /// <summary>
        /// returns outer polygon of a room
        /// </summary>
        public static IList<XYZ> GetRoomOuterPolygon(SpatialElement room)
        {
            List<XYZ> outerRoomBoundary = new List<XYZ>();

            XYZ lastPt1 = null;
            // Only the first boundary loop, measured at finish faces, is traversed.
            foreach (var s in room.GetBoundarySegments(new SpatialElementBoundaryOptions() { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish }).First())
            {
                RevitBoundarySegment rbs = new RevitBoundarySegment(s);

                //If a wall or straight piece of architecture
                if (rbs.GetCurve() is Line)
                {
                    XYZ pt0 = rbs.GetCurve().GetEndPoint(0);
                    XYZ pt1 = rbs.GetCurve().GetEndPoint(1);

                    if (lastPt1 != null)
                    {
                        // Each straight segment is oriented to start at the end nearer the
                        // previous point. Its start is dropped when it coincides with that point,
                        // so a shared corner appears only once.
                        if (pt0.DistanceTo(lastPt1) < pt1.DistanceTo(lastPt1))
                        {
                            if (!pt0.IsAlmostEqualTo(lastPt1)) outerRoomBoundary.Add(pt0);
                            outerRoomBoundary.Add(pt1);
                            lastPt1 = pt1;
                        }
                        else
                        {
                            if (!pt1.IsAlmostEqualTo(lastPt1)) outerRoomBoundary.Add(pt1);                            
                            outerRoomBoundary.Add(pt0);
                            lastPt1 = pt0;
                        }
                    }
                    else
                    {
                        outerRoomBoundary.Add(pt0);
                        outerRoomBoundary.Add(pt1);
                        lastPt1 = pt1;
                    }
                }
                else
                {
                    var points = rbs.GetCurve().Tessellate();

                    if (points.Count >= 2 && lastPt1 != null)
                    {
                        if (points.First().DistanceTo(lastPt1) > points.Last().DistanceTo(lastPt1))
                        {
                            points = points.Reverse().ToList();
                        }
                    }

                    // A tessellated curve loses its first point when that point repeats the
                    // previous end.
                    if (lastPt1 == null || !points[0].IsAlmostEqualTo(lastPt1))
                    {
                        outerRoomBoundary.AddRange(points);                        
                    }
                    else
                    {
                        points.RemoveAt(0);
                        outerRoomBoundary.AddRange(points);
                    }

                    // The chain continues from the last point added, whether it came from a line
                    // or a curve.
                    lastPt1 = outerRoomBoundary.Last();
                }
            }

            return outerRoomBoundary;
        }

        /// <summary>
        /// Sets the section box to the room's model bounding box, obtained by passing a null view,
        /// with no buffer.
        /// </summary>
        public void ReframeRoomView3D(View3D v, SpatialElement room)
        {
            SubTransaction t = new SubTransaction(v.Document);
            t.Start();
            v.SetSectionBox(room.get_BoundingBox(null));
            t.Commit();
        }
    }
}
