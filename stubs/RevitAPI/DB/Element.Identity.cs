// Stand-in for the BIM modeller's API: an element's unique id, parameter groups and their labels, link
// resources' types and versions. The stand-in's models keep no parameter groups: every parameter is in "Other".
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        // A stable unique id: a fixed prefix and the element id in hex, as the modeller writes its own.
        public string UniqueId => "00000000-0000-0000-0000-000000000000-" + Id.Value.ToString("x8");
    }

    public partial class Definition
    {
        public ForgeTypeId GetGroupTypeId() => new ForgeTypeId("autodesk.parameter.group:other-1.0.0");
    }

    public static partial class LabelUtils
    {
        // "autodesk.parameter.group:identityData-1.0.0" -> "Identity Data"
        public static string GetLabelForGroup(ForgeTypeId groupTypeId)
        {
            var id = groupTypeId.TypeId;
            var name = id.Substring(id.IndexOf(':') + 1).Split('-')[0];
            var label = new StringBuilder();
            foreach (var c in name)
            {
                if (char.IsUpper(c) && label.Length > 0)
                {
                    label.Append(' ');
                }
                label.Append(label.Length == 0 ? char.ToUpperInvariant(c) : c);
            }
            return label.ToString();
        }
    }

    public partial class RevitLinkType
    {
        public static bool IsLoaded(Document document, ElementId typeId) =>
            (document.GetElement(typeId) as RevitLinkType)?.GetLinkedFileStatus() == LinkedFileStatus.Loaded;
    }

    public partial class ExternalResourceType
    {
        // A stable id made from the type's name.
        public Guid Guid
        {
            get
            {
                using (var md5 = MD5.Create())
                {
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Name)));
                }
            }
        }
    }

    public partial class ExternalResourceReference
    {
        // The version of the file: its last write time (UTC ticks), "" when it cannot be reached.
        public string Version => File.Exists(InSessionPath) ? File.GetLastWriteTimeUtc(InSessionPath).Ticks.ToString() : "";
    }
}
