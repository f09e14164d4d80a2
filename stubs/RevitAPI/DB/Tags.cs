// Stand-in for the BIM modeller's API: tags and the element they tag, and element class filters. A tag's
// "Tagged Element" parameter holds the tagged element's id; its "Head" the head's place ("x,y,z", else the
// tag's location); "Leader" (true/false) and "Leader End" (Free or Attached) its leader, whose free end is
// "Leader End Point".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum LeaderEndCondition { Attached, Free }

    public partial class Element
    {
        internal Element TaggedElement =>
            long.TryParse(Value("Tagged Element"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? Document?.GetElement(new ElementId(id)) : null;

        internal static XYZ ParsePoint(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var c = text.Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(c[0], c[1], c.Length > 2 ? c[2] : 0);
        }
    }

    public partial class IndependentTag
    {
        public XYZ TagHeadPosition => ParsePoint(Value("Head")) ?? (Location as LocationPoint)?.Point ?? XYZ.Zero;

        public bool HasLeader => string.Equals(Value("Leader"), "true", StringComparison.OrdinalIgnoreCase);

        public LeaderEndCondition LeaderEndCondition =>
            Enum.TryParse(Value("Leader End") ?? "", true, out LeaderEndCondition condition) ? condition : LeaderEndCondition.Attached;

        public IList<Reference> GetTaggedReferences() =>
            TaggedElement == null ? new List<Reference>() : new List<Reference> { new Reference { ElementId = TaggedElement.Id } };

        // A free leader ends at its "Leader End Point", else at the tagged element's place.
        public XYZ GetLeaderEnd(Reference referenceTagged)
        {
            if (TaggedElement == null || !TaggedElement.Id.Equals(referenceTagged.ElementId))
            {
                throw new ArgumentException("The reference is not tagged by this tag.");
            }
            return ParsePoint(Value("Leader End Point")) ?? (TaggedElement.Location as LocationPoint)?.Point ?? TagHeadPosition;
        }

        public ISet<ElementId> GetTaggedLocalElementIds() =>
            TaggedElement == null ? new HashSet<ElementId>() : new HashSet<ElementId> { TaggedElement.Id };
    }

    public partial class AreaTag : Element
    {
        public Area Area => TaggedElement as Area;
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;

        public ElementClassFilter(Type type) { _type = type; }

        internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
    }

    public partial class LogicalOrFilter
    {
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToArray(); }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class RoomTag : Element
    {
        public Room Room => TaggedElement as Room;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class SpaceTag : Element
    {
        public Space Space => TaggedElement as Space;
    }
}
