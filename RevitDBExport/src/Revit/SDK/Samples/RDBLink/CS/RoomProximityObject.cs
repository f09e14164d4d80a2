using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// A room as the proximity test sees it: its group key, its boundary elements and curves, and
    /// the points a path between rooms may start from (boundary lines and doors).
    /// </summary>
    public class RoomProximityObject
    {
        public Element element;

        public string Key { get; set; }

        public string Identifier { get; set; }

        public HashSet<ElementId> BoundaryIds { get; } = new HashSet<ElementId>();

        public List<Tuple<ElementId, Curve>> Boundaries { get; } = new List<Tuple<ElementId, Curve>>();

        public List<XYZ> OriginPoints { get; } = new List<XYZ>();
    }
}
