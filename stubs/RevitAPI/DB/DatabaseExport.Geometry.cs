// Stand-in for the BIM modeller's API: the geometry the database export measures with: vector arithmetic,
// rotations, lines (the stand-in's only curves), element locations and rays cast through a 3D view.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ Add(XYZ other) => new XYZ(X + other.X, Y + other.Y, Z + other.Z);

        public XYZ Subtract(XYZ other) => new XYZ(X - other.X, Y - other.Y, Z - other.Z);

        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);

        public XYZ Normalize()
        {
            var length = GetLength();
            return length == 0 ? this : Multiply(1 / length);
        }

        public double DistanceTo(XYZ other) => Subtract(other).GetLength();

        public bool IsAlmostEqualTo(XYZ other) => DistanceTo(other) < 1e-9;

        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    }

    public partial class Transform
    {
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));

        // This transform after the other: (this * other)(p) = this(other(p)).
        public Transform Multiply(Transform other) => new Transform
        {
            Origin = OfPoint(other.Origin), BasisX = OfVector(other.BasisX), BasisY = OfVector(other.BasisY), BasisZ = OfVector(other.BasisZ),
        };

        // The stand-in's transforms are rigid: the inverse rotates back by the transposed basis.
        public Transform Inverse
        {
            get
            {
                var inverse = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
                };
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        // A rotation about an axis through the origin (Rodrigues' formula).
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            Func<XYZ, XYZ> rotate = v => v.Multiply(Math.Cos(angle)).Add(k.CrossProduct(v).Multiply(Math.Sin(angle))).Add(k.Multiply(k.DotProduct(v) * (1 - Math.Cos(angle))));
            return new Transform { BasisX = rotate(XYZ.BasisX), BasisY = rotate(XYZ.BasisY), BasisZ = rotate(XYZ.BasisZ) };
        }

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin) =>
            CreateTranslation(origin).Multiply(CreateRotation(axis, angle)).Multiply(CreateTranslation(origin.Negate()));
    }

    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }

        public double Distance { get; internal set; }
    }

    public partial class ClosestPointsPairBetweenTwoCurves
    {
        public XYZ XYZPointOnFirstCurve { get; internal set; }

        public XYZ XYZPointOnSecondCurve { get; internal set; }

        public double Distance { get; internal set; }
    }

    public abstract partial class Curve
    {
        public abstract XYZ GetEndPoint(int index);

        public abstract double ApproximateLength { get; }

        public abstract XYZ Evaluate(double parameter, bool normalized);

        public abstract IList<XYZ> Tessellate();

        public abstract IntersectionResult Project(XYZ point);

        // The closest points between two curves, sampled along both.
        public void ComputeClosestPoints(Curve other, bool withinThisCurveBounds, bool withinOtherCurveBounds, bool returnAllCriticalPoints,
            out IList<ClosestPointsPairBetweenTwoCurves> resultList)
        {
            // Only this curve is sampled, at 21 normalized parameters 0, 0.05, …, 1; each sample
            // is projected onto the other curve and the nearest pair is kept. The three flags are
            // ignored and one pair is always returned, whereas Revit computes the exact closest
            // points between the curves.
            var best = Enumerable.Range(0, 21).Select(i => Evaluate(i / 20.0, true))
                .Select(p => new { p, q = other.Project(p) }).OrderBy(x => x.q.Distance).First();
            resultList = new List<ClosestPointsPairBetweenTwoCurves>
            {
                new ClosestPointsPairBetweenTwoCurves { XYZPointOnFirstCurve = best.p, XYZPointOnSecondCurve = best.q.XYZPoint, Distance = best.q.Distance },
            };
        }
    }

    public partial class Line : Curve
    {
        private XYZ _start;
        private XYZ _end;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only end points within 1e-9 of each other are rejected here; Revit also rejects
            // lines shorter than its short curve tolerance.
            if (endpoint1.IsAlmostEqualTo(endpoint2))
            {
                throw new Exceptions.ArgumentsInconsistentException("The end points are too close to each other.");
            }
            return new Line { _start = endpoint1, _end = endpoint2 };
        }

        public XYZ Direction => _end.Subtract(_start).Normalize();

        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;

        public override double ApproximateLength => _start.DistanceTo(_end);

        public override XYZ Evaluate(double parameter, bool normalized) =>
            _start.Add(Direction.Multiply(normalized ? parameter * ApproximateLength : parameter));

        public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };

        public override IntersectionResult Project(XYZ point)
        {
            var t = Math.Max(0, Math.Min(ApproximateLength, point.Subtract(_start).DotProduct(Direction)));
            var closest = _start.Add(Direction.Multiply(t));
            return new IntersectionResult { XYZPoint = closest, Distance = closest.DistanceTo(point) };
        }
    }

    public partial class Location
    {
        // "x,y,z" is a point, "x,y,z;x,y,z" a line; the rotation is in radians.
        internal static Location Parse(string location, string rotation)
        {
            if (string.IsNullOrEmpty(location))
            {
                return null;
            }
            var points = location.Split(';').Select(p => p.Split(',').Select(c => double.Parse(c.Trim(), CultureInfo.InvariantCulture)).ToArray())
                .Select(c => new XYZ(c[0], c[1], c.Length > 2 ? c[2] : 0)).ToList();
            if (points.Count > 1)
            {
                return new LocationCurve { Curve = Line.CreateBound(points[0], points[1]) };
            }
            return new LocationPoint
            {
                Point = points[0],
                Rotation = double.TryParse(rotation, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0,
            };
        }
    }

    public partial class LocationPoint : Location
    {
        public XYZ Point { get; internal set; }

        public double Rotation { get; internal set; }
    }

    public partial class LocationCurve : Location
    {
        public Curve Curve { get; internal set; }
    }

    public partial class Reference
    {
        public ElementId ElementId { get; internal set; }
    }

    public partial class ReferenceWithContext
    {
        private readonly Reference _reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            _reference = reference;
            Proximity = proximity;
        }

        public double Proximity { get; }

        public Reference GetReference() => _reference;
    }

    // Rays through a 3D view: a ray meets the ceilings and floors whose outline (their "Boundary", as for rooms)
    // holds it, at their level's elevation plus their "Height Offset From Level".
    public partial class ReferenceIntersector
    {
        private readonly View3D _view;

        public ReferenceIntersector(View3D view) { _view = view; }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var hits = new List<ReferenceWithContext>();
            // Only ceilings and floors are hit, and a ray with almost no vertical component meets
            // nothing; Revit's intersector finds faces of any element the view shows.
            if (Math.Abs(direction.Z) < 1e-9)
            {
                return hits;
            }
            foreach (var element in _view.Document.Elements.Values.OfType<CeilingAndFloor>())
            {
                var z = ((_view.Document.GetElement(element.LevelId) as Level)?.Elevation ?? 0) + element.Number("Height Offset From Level");
                var t = (z - origin.Z) / direction.Z;
                var outline = new SpatialElement { Document = element.Document };
                outline.ParameterValues["Boundary"] = element.Value("Boundary") ?? "";
                outline.ParameterValues["Level"] = element.Value("Level") ?? "";
                var at = origin.Add(direction.Multiply(t));
                if (t > 0 && outline.Holds(new XYZ(at.X, at.Y, z)))
                {
                    hits.Add(new ReferenceWithContext(new Reference { ElementId = element.Id }, t * direction.GetLength()));
                }
            }
            return hits;
        }
    }

    public partial class View3D
    {
        /// <summary>
        /// Fixed at false, so every view counts as isometric; Revit reports true for perspective
        /// views.
        /// </summary>
        public bool IsPerspective => false;

        public ViewOrientation3D GetOrientation() => GetSavedOrientation();

        // A new isometric 3D view of the document.
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
            document.AddElement(new View3D(), "{3D}", "Views");
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}
