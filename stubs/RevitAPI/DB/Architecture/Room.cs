// Stand-in for the BIM modeller's API: rooms.
namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
    }
}
