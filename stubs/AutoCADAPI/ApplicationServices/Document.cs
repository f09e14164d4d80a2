// Stand-in for an open drawing in the CAD drawing program (Autodesk.AutoCAD.ApplicationServices.Document).
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(string fileName, bool isNew)
        {
            Name = fileName;
            Database = new Database(fileName, isNew);
            Editor = new Editor();
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public Hashtable UserData { get; } = new Hashtable();

        public event CommandEventHandler CommandEnded;

        internal void OnCommandEnded()
        {
            // The event data here is empty, unlike the drawing program's, whose CommandEventArgs
            // carries the command's global name.
            CommandEnded?.Invoke(this, new CommandEventArgs());
        }
    }
}
