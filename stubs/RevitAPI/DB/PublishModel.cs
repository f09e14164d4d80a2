// Stand-in for the BIM modeller's API: what publishing a model copy uses: closing and saving with options, and
// a model's link resources by type. Unloading a link only notes it in the journal: the stand-in's links keep
// the status their model file gives.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class SaveOptions
    {
        public bool Compact { get; set; }
    }

    public partial class Document
    {
        public bool Close() => Close(true);

        public void Save(SaveOptions options) => Save();
    }

    public partial class Element
    {
        public ExternalResourceReference GetExternalResourceReference(ExternalResourceType resourceType) =>
            GetExternalResourceReferences().FirstOrDefault(r => r.Key.ToString() == resourceType.ToString()).Value;
    }

    public static partial class ExternalResourceUtils
    {
        public static ISet<ElementId> GetAllExternalResourceReferences(Document document, ExternalResourceType resourceType) =>
            new HashSet<ElementId>(ExternalFileUtils.linkElements(document).Where(e => e.GetExternalResourceReference(resourceType) != null).Select(e => e.Id));
    }

    public partial class RevitLinkType
    {
        public void Unload(ISaveSharedCoordinatesCallback callback) =>
            Document.Application.WriteJournalComment("Unloaded link " + Name, true);
    }
}
