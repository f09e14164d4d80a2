// Stand-in for a drawing's symbol table (Autodesk.AutoCAD.DatabaseServices.SymbolTable): the ids of its records.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal readonly List<ObjectId> Records = new List<ObjectId>();

        public IEnumerator GetEnumerator()
        {
            return Records.GetEnumerator();
        }
    }
}
