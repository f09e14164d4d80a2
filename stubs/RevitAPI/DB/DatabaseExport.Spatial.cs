// Stand-in for the BIM modeller's API: rooms, spaces and areas, phases, ceilings and paths of travel. The model
// file gives a spatial element's outline by its "Boundary" parameter ("x,y;x,y;..." in feet, on its level), its
// phase by "Phase" (a name or an id), its number by "Number"; its area is the outline's. A phase's order is its
// "Sequence Number" parameter, else its place in the model file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish, Center }

    public enum SpatialElementType { Room, Space, Area }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;

        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public partial class BoundarySegment
    {
        private readonly Curve _curve;

        internal BoundarySegment(Curve curve) { _curve = curve; }

        public ElementId ElementId => ElementId.InvalidElementId;

        public Curve GetCurve() => _curve;
    }

    public partial class SpatialElement : Element
    {
        public string Number => Value("Number") ?? "";

        // The outline's corners, on the level's elevation.
        internal IList<XYZ> Outline
        {
            get
            {
                var z = (Document?.GetElement(LevelId) as Level)?.Elevation ?? 0;
                return (Value("Boundary") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split(',').Select(c => double.Parse(c.Trim(), CultureInfo.InvariantCulture)).ToArray())
                    .Select(c => new XYZ(c[0], c[1], z)).ToList();
            }
        }

        // The outline's area (shoelace), or the "Area" parameter of an element drawn without one.
        public double Area
        {
            get
            {
                var points = Outline;
                if (points.Count < 3)
                {
                    return Number("Area");
                }
                double twice = 0;
                for (var i = 0; i < points.Count; i++)
                {
                    var a = points[i];
                    var b = points[(i + 1) % points.Count];
                    twice += a.X * b.Y - b.X * a.Y;
                }
                return Math.Abs(twice) / 2;
            }
        }

        internal ElementId PhaseId => NamedId("Phase", e => e is Phase);

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var points = Outline;
            if (points.Count < 3)
            {
                return new List<IList<BoundarySegment>>();
            }
            IList<BoundarySegment> loop = points.Select((p, i) => new BoundarySegment(Line.CreateBound(p, points[(i + 1) % points.Count]))).ToList();
            return new List<IList<BoundarySegment>> { loop };
        }

        // Whether the point lies inside the outline (in plan) and on the element's level or above it.
        internal bool Holds(XYZ point)
        {
            var points = Outline;
            if (points.Count < 3 || point.Z < points[0].Z - 1e-6)
            {
                return false;
            }
            var inside = false;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                if ((points[i].Y > point.Y) != (points[j].Y > point.Y)
                    && point.X < (points[j].X - points[i].X) * (point.Y - points[i].Y) / (points[j].Y - points[i].Y) + points[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        // The placed element of the kind in the phase whose outline holds the point, the highest level first.
        internal static T At<T>(Document document, XYZ point, Phase phase) where T : SpatialElement =>
            document.Elements.Values.OfType<T>().Where(s => (phase == null || s.PhaseId == phase.Id) && s.Holds(point))
                .OrderByDescending(s => s.Outline[0].Z).FirstOrDefault();
    }

    public partial class Area : SpatialElement
    {
    }

    public partial class Document
    {
        public Mechanical.Space GetSpaceAtPoint(XYZ point, Phase phase) => SpatialElement.At<Mechanical.Space>(this, point, phase);
    }

    public partial class Phase
    {
        // The phase's place in the sequence of phases, from 1.
        internal int Sequence =>
            int.TryParse(Value("Sequence Number"), out var n) ? n : Document.Model.Elements.OfType<Phase>().ToList().IndexOf(this) + 1;
    }

    public partial class Level
    {
        public double Elevation => Number("Elevation");

        public double ProjectElevation => Elevation;
    }

    public partial class CeilingAndFloor : Element
    {
    }

    public partial class Ceiling : CeilingAndFloor
    {
    }

    public partial class Floor : CeilingAndFloor
    {
    }

    public partial class AreaVolumeSettings : Element
    {
        public bool ComputeVolumes => string.Equals(Value("Compute Volumes"), "true", StringComparison.OrdinalIgnoreCase);

        public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType type) => SpatialElementBoundaryLocation.Finish;

        // The document's settings element; a model without one has default settings.
        public static AreaVolumeSettings GetAreaVolumeSettings(Document document) =>
            document.Elements.Values.OfType<AreaVolumeSettings>().FirstOrDefault() ?? new AreaVolumeSettings { Id = ElementId.InvalidElementId, Document = document };
    }

    public partial class SpatialElementCalculationPoint : Element
    {
        public XYZ Position => (Location as LocationPoint)?.Point ?? XYZ.Zero;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public enum PathOfTravelCalculationStatus { Success, InvalidStartPoint, InvalidEndPoint, NoPathFound, StartAndEndPointsAreTheSame }

    // A path of travel: the stand-in's paths go straight from a start point to an end point.
    public partial class PathOfTravel : Element
    {
        private IList<Curve> _curves = new List<Curve>();

        public IList<Curve> GetCurves() => _curves;

        public static IList<PathOfTravel> CreateMapped(ViewPlan view, IList<XYZ> startPoints, IList<XYZ> endPoints, out IList<PathOfTravelCalculationStatus> statuses)
        {
            var paths = new List<PathOfTravel>();
            statuses = new List<PathOfTravelCalculationStatus>();
            for (var i = 0; i < Math.Min(startPoints.Count, endPoints.Count); i++)
            {
                var same = startPoints[i].IsAlmostEqualTo(endPoints[i]);
                paths.Add(same ? null : new PathOfTravel { _curves = new List<Curve> { Line.CreateBound(startPoints[i], endPoints[i]) } });
                statuses.Add(same ? PathOfTravelCalculationStatus.StartAndEndPointsAreTheSame : PathOfTravelCalculationStatus.Success);
            }
            return paths;
        }
    }
}
