// Stand-in for the BIM modeller's API: a loop of curves, each starting where the one before ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > 1e-6)
            {
                throw new ArgumentException("The curve does not start where the loop ends.");
            }
            _curves.Add(curve);
        }

        // Closed: the last curve ends where the first starts.
        internal bool IsClosed => _curves.Count > 1 && _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) <= 1e-6;

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
