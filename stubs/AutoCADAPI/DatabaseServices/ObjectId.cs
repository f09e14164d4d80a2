// Stand-in for the id of an object in a drawing's database (Autodesk.AutoCAD.DatabaseServices.ObjectId).
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct ObjectId
    {
        private readonly Database _database;
        private readonly int _index;

        internal ObjectId(Database database, int index)
        {
            _database = database;
            _index = index;
        }

        public bool IsNull => _database == null;

        // The object's runtime class, by its DXF name (LINE, AECC_ALIGNMENT, ...).
        public RXClass ObjectClass => new RXClass(Object.DxfName);

        internal DBObject Object => _database.Objects[_index];
    }
}
