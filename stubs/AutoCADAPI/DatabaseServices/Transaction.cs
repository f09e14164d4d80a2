// Stand-in for a transaction on a drawing's database (Autodesk.AutoCAD.DatabaseServices.Transaction): opens objects
// by id; the stand-in's drawings are read, never changed, so there is nothing to undo or commit.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Transaction : IDisposable
    {
        internal Transaction()
        {
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull)
                throw new ArgumentException("eNullObjectId", nameof(id));
            return id.Object;
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }
}
