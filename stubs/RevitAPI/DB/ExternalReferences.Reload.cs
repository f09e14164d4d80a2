// Stand-in for the BIM modeller's API: reloading links. A link reloads when its file can be reached.
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.DB
{
    public partial class RevitLinkType
    {
        // The stand-in's links are all top-level links of their model.
        public bool IsNestedLink => false;

        public void Load() => reload(ModelPathUtils.ConvertModelPathToUserVisiblePath(Reference.GetAbsolutePath()));

        public void LoadFrom(ExternalResourceReference resourceReference, WorksetConfiguration config) => reload(resourceReference.InSessionPath);

        private void reload(string path)
        {
            var file = Document.LocalPath(ModelPathUtils.ConvertUserVisiblePathToModelPath(path));
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("The link cannot be found: " + file, file);
            }
            Document.Application.WriteJournalComment("Reloaded link " + Name + " from " + file, true);
        }
    }

    public partial class ExternalResourceReference
    {
        public ExternalResourceReference(System.Guid serverId, IDictionary<string, string> referenceMap, string versionInfo, string inSessionPath) : this(inSessionPath)
        {
        }
    }
}
