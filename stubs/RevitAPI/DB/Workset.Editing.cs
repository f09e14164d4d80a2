// Stand-in for the BIM modeller's API: creating and renaming worksets, finding one by its unique id.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Workset
    {
        public static Workset Create(Document document, string name)
        {
            if (!document.IsModifiable)
            {
                // Revit throws its exception types from Autodesk.Revit.Exceptions, which don't
                // derive from these System ones, so a catch written for one kind misses the other.
                throw new InvalidOperationException("The document is not modifiable: no transaction is open in " + document.Title);
            }
            if (!WorksetTable.IsWorksetNameUnique(document, name))
            {
                throw new ArgumentException("A workset named " + name + " exists already.");
            }
            var workset = new Workset(new WorksetId(document.Model.Worksets.Select(w => w.Id.IntegerValue).DefaultIfEmpty(0).Max() + 1), name, WorksetKind.UserWorkset, true);
            document.Model.Worksets.Add(workset);
            return workset;
        }
    }

    public partial class WorksetTable
    {
        public Workset GetWorkset(Guid guid) => _document.Model.Worksets.FirstOrDefault(w => w.UniqueId == guid);

        public static bool IsWorksetNameUnique(Document document, string name) =>
            !document.Model.Worksets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));

        public static void RenameWorkset(Document document, WorksetId worksetId, string name)
        {
            var index = document.Model.Worksets.FindIndex(w => w.Id.Equals(worksetId));
            if (index < 0 || !IsWorksetNameUnique(document, name))
            {
                throw new ArgumentException("Cannot rename workset " + worksetId + " to " + name);
            }
            var old = document.Model.Worksets[index];
            document.Model.Worksets[index] = new Workset(old.Id, name, old.Kind, old.IsOpen);
        }
    }
}
