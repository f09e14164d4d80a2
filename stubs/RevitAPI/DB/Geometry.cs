// Stand-in for the BIM modeller's API: points, vectors, boxes and transforms (feet, model coordinates).
using System;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;

        // The angle between two vectors, 0 to pi.
        public double AngleTo(XYZ other)
        {
            var lengths = GetLength() * other.GetLength();
            return lengths == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(other) / lengths)));
        }

        /// <summary>
        /// Prints each coordinate in the current culture's default number format, giving (1, 2, 3),
        /// whereas the modeller's XYZ prints nine decimals, as (1.000000000, 2.000000000,
        /// 3.000000000).
        /// </summary>
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial class Transform
    {
        public static Transform Identity => new Transform();

        public XYZ Origin { get; set; } = XYZ.Zero;

        public XYZ OfPoint(XYZ point) => Origin.Add(OfVector(point));
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;

        public XYZ Max { get; set; } = XYZ.Zero;

        public Transform Transform { get; set; } = Transform.Identity;
    }
}
