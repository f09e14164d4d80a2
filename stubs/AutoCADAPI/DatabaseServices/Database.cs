// Stand-in for a drawing's database in the CAD drawing program (Autodesk.AutoCAD.DatabaseServices.Database): the
// objects read from the drawing file (DrawingFile.cs), reached by their ids through a transaction.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database
    {
        internal readonly List<DBObject> Objects = new List<DBObject>();

        // A drawing that does not exist yet (a new one) starts empty; an existing one is read.
        internal Database(string fileName, bool isNew)
        {
            Filename = fileName;
            TransactionManager = new TransactionManager();
            DrawingFile.Read(this, isNew ? null : fileName);
        }

        public string Filename { get; }
        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; internal set; }
        public ObjectId LayerTableId { get; internal set; }

        // The layout that plots and exports take (LayoutManager.CurrentLayout).
        internal string CurrentLayout { get; set; } = "Model";

        internal ObjectId Add(DBObject dbObject)
        {
            dbObject.ObjectId = new ObjectId(this, Objects.Count);
            Objects.Add(dbObject);
            return dbObject.ObjectId;
        }
    }
}
