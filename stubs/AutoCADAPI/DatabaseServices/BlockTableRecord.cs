// Stand-in for a record of a drawing's block table (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord): the ids of
// the entities it holds; a layout's space, a block definition or an external reference.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public static readonly string ModelSpace = "*Model_Space";

        internal readonly List<ObjectId> Entities = new List<ObjectId>();

        public bool IsLayout => !LayoutId.IsNull;
        public ObjectId LayoutId { get; internal set; }
        public bool IsFromExternalReference { get; internal set; }
        public string PathName { get; internal set; } = "";

        public IEnumerator GetEnumerator()
        {
            return Entities.GetEnumerator();
        }
    }
}
