/*
 * Classifies a closed polygon given as an ordered list of points as clockwise, counter-clockwise
 * or indeterminate, using the sign of an edge sum over its X and Y coordinates. Z is ignored.
 */
using Autodesk.Revit.DB;
using System.Collections;
using System.Collections.Generic;

namespace RevitDBExport
{
    public static class GeomUtils
    {
        public enum WindingDirection
        {
            CW = 0, CCW, Indeterminate
        }

        /// <summary>
        /// Adds (y_i − y_{i−1}) × (x_i + x_{i−1}) for each edge, including the closing edge from
        /// the last point back to the first. A positive sum returns CW, a negative sum returns CCW,
        /// and exactly zero returns Indeterminate. At least one point is needed, since points[0] is
        /// read. A single point gives zero.
        /// </summary>
        public static WindingDirection GetWindingDirection(IList<XYZ> points)
        {
            WindingDirection wd = WindingDirection.Indeterminate;

            double sum = 0; // approaches 0 as points get closer together
            for (int pointCnt = 1; pointCnt < points.Count; pointCnt++)
            {
                double windingSum = (points[pointCnt].Y - points[pointCnt - 1].Y)
                    * (points[pointCnt].X + points[pointCnt - 1].X);
                sum += windingSum;
            }

            // Closes the loop. Without this edge the sum would cover an open polyline.
            int lastIndex = points.Count - 1;
            double windSumfinal = (points[0].Y - points[lastIndex].Y)
                    * (points[0].X + points[lastIndex].X);
            sum += windSumfinal;
            if (sum > 0)
            {
                wd = WindingDirection.CW;
            }
            if (sum < 0)
            {
                wd = WindingDirection.CCW;
            }
            return wd;
        }// End of static method GetWindingDirection
    }
}
