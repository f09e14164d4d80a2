// Stand-in for the BIM modeller's API: the links of a model as elements. Each <Link> of the model file is a
// link element (RevitLinkType for model links, KeynoteTable, AssemblyCodeTable, CADLinkType for the rest) with the link's id.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class RevitLinkType : Element
    {
        internal ExternalFileReference Reference { get; set; }

        public LinkedFileStatus GetLinkedFileStatus() => Reference.GetLinkedFileStatus();
    }

    public partial class CADLinkType : Element
    {
        internal ExternalFileReference Reference { get; set; }
    }

    public partial class AssemblyCodeTable : Element
    {
    }

    public partial class KeynoteTable : Element
    {
    }

    public partial class ExternalResourceReference
    {
        internal ExternalResourceReference(string path) { InSessionPath = path; }

        public string InSessionPath { get; }

        public string GetResourceShortDisplayName() => System.IO.Path.GetFileName(InSessionPath);

        // Current while the link's file is there; otherwise the version of the linked resource is unknown.
        public string GetResourceVersionStatus() => System.IO.File.Exists(InSessionPath) ? "Current" : "Unknown";
    }

    public partial class ExternalResourceType
    {
        internal ExternalResourceType(string name) { Name = name; }

        internal string Name { get; }

        public override string ToString() => Name;
    }

    public partial class Element
    {
        // A link's resource: the file it loads from.
        public IDictionary<ExternalResourceType, ExternalResourceReference> GetExternalResourceReferences()
        {
            // Keynote and assembly code tables get an empty dictionary here, though in the
            // modeller they carry external resources of their own.
            var reference = (this as RevitLinkType)?.Reference ?? (this as CADLinkType)?.Reference;
            var resources = new Dictionary<ExternalResourceType, ExternalResourceReference>();
            if (reference != null)
            {
                resources[new ExternalResourceType(reference.ExternalFileReferenceType.ToString())] =
                    new ExternalResourceReference(ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath()));
            }
            return resources;
        }
    }

    public static partial class ExternalFileUtils
    {
        public static ICollection<ElementId> GetAllExternalFileReferences(Document document) => linkElements(document).Select(e => e.Id).ToList();

        public static ExternalFileReference GetExternalFileReference(Document document, ElementId id) =>
            document.Model.Links.FirstOrDefault(l => l.GetReferencingId().Equals(id));

        public static bool IsExternalFileReference(Document document, ElementId id) => GetExternalFileReference(document, id) != null;

        // The link elements, made for the links of the model file when first asked for.
        internal static IList<Element> linkElements(Document document)
        {
            foreach (var link in document.Model.Links)
            {
                var id = link.GetReferencingId();
                if (!document.Elements.ContainsKey(id))
                {
                    Element element;
                    switch (link.ExternalFileReferenceType)
                    {
                        case ExternalFileReferenceType.RevitLink:
                            element = new RevitLinkType { Reference = link };
                            break;
                        case ExternalFileReferenceType.KeynoteTable:
                            element = new KeynoteTable();
                            break;
                        case ExternalFileReferenceType.AssemblyCodeTable:
                            element = new AssemblyCodeTable();
                            break;
                        default:
                            element = new CADLinkType { Reference = link };
                            break;
                    }
                    element.Id = id;
                    element.Name = System.IO.Path.GetFileName(link.StoredPath);
                    element.ClassName = element.GetType().Name;
                    element.Document = document;
                    document.Elements[id] = element;
                }
            }
            return document.Model.Links.Select(l => document.Elements[l.GetReferencingId()]).ToList();
        }
    }

    public static partial class ExternalResourceUtils
    {
        public static ISet<ElementId> GetAllExternalResourceReferences(Document document) =>
            new HashSet<ElementId>(ExternalFileUtils.linkElements(document).Select(e => e.Id));
    }
}
