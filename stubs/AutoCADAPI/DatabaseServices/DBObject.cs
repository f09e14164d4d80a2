// Stand-in for an object of a drawing's database (Autodesk.AutoCAD.DatabaseServices.DBObject); plain ones are the
// drawing's entities, known by their DXF class name (ObjectId.ObjectClass) and their layer.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBObject
    {
        public ObjectId ObjectId { get; internal set; }

        internal string DxfName { get; set; }
        internal string Layer { get; set; }
    }
}
