using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace RevitDBExport
{
    /// <summary>
    /// Builds the TopoJSON floor plan of one level (and phase): one object named after the plan's title, holding a
    /// polygon for each room, area or space (its boundary loops, the first the outline, the others holes; each loop
    /// one arc) and, when asked for, a point for each family instance placed on the level. Coordinates are the
    /// model's plan coordinates in feet; shape maps and Power BI key on the geometries' properties.
    /// </summary>
    internal class RevitTopoJson
    {
        private string _title;
        private readonly List<List<double[]>> _arcs = new List<List<double[]>>();
        private readonly List<object> _geometries = new List<object>();

        internal RevitTopoJson BuildTopoJson(string title, IList<SpatialElement> elements, SpatialElementBoundaryOptions options,
            Level level, Phase phase, bool includeFamilies, IList<string> familyCategories)
        {
            _title = title;
            foreach (var element in elements)
            {
                var rings = new List<int[]>();
                foreach (var loop in element.GetBoundarySegments(options))
                {
                    // each segment's points but its last, which starts the next segment; the ring closes on its first
                    var ring = loop.SelectMany(s => { var p = s.GetCurve().Tessellate(); return p.Take(p.Count - 1); }).Select(toPoint).ToList();
                    if (ring.Count < 3)
                    {
                        continue;
                    }
                    ring.Add(ring[0]);
                    _arcs.Add(ring);
                    rings.Add(new[] { _arcs.Count - 1 });
                }
                if (rings.Count == 0)
                {
                    continue;
                }
                _geometries.Add(new
                {
                    type = "Polygon",
                    id = element.Id.ToString(),
                    arcs = rings,
                    properties = new { name = element.Name, number = element.Number, level = level?.Name, phase = phase?.Name, area = Math.Round(element.Area, 3) },
                });
            }

            if (includeFamilies && level != null)
            {
                var instances = new FilteredElementCollector(level.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(f => f.LevelId == level.Id && f.Location is LocationPoint)
                    .Where(f => familyCategories == null || familyCategories.Count == 0
                        || familyCategories.Any(c => string.Equals(c, f.Category?.Name, StringComparison.OrdinalIgnoreCase)))
                    .Where(f => phase == null || f.GetPhaseStatus(phase.Id) == ElementOnPhaseStatus.New || f.GetPhaseStatus(phase.Id) == ElementOnPhaseStatus.Existing);
                foreach (var instance in instances)
                {
                    _geometries.Add(new
                    {
                        type = "Point",
                        id = instance.Id.ToString(),
                        coordinates = toPoint(((LocationPoint)instance.Location).Point),
                        properties = new { name = instance.Name, family = instance.Symbol?.Family?.Name, category = instance.Category?.Name, level = level.Name, phase = phase?.Name },
                    });
                }
            }
            return this;
        }

        internal string Serialize()
        {
            return JsonConvert.SerializeObject(new
            {
                type = "Topology",
                objects = new Dictionary<string, object> { { _title, new { type = "GeometryCollection", geometries = _geometries } } },
                arcs = _arcs,
            });
        }

        private static double[] toPoint(XYZ p)
        {
            return new[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) };
        }
    }
}
