/*
 * Wraps a Revit BoundarySegment, keeping it private and exposing only the curve that GetCurve
 * returns.
 */
using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins
{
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
}
