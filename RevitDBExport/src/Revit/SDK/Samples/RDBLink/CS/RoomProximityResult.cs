using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;

namespace Revit.SDK.Samples.RDBLink.CS
{
    /// <summary>
    /// The distance between two rooms, with the drawn path (SVG) and the path of travel it came from.
    /// </summary>
    public class RoomProximityResult
    {
        public ElementId Room1 { get; set; }

        public ElementId Room2 { get; set; }

        public double Distance { get; set; }

        public string SVGPath { get; set; }

        public PathOfTravel Path { get; set; }
    }
}
