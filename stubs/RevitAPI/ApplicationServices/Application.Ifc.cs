// Stand-in for the BIM modeller's API: opening an IFC file as a new, unsaved model.
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Document OpenIFCDocument(string fileName) => OpenIFCDocument(fileName, new IFCImportOptions());

        // The model gets no elements of the IFC file; it is the new document a later SaveAs writes.
        public Document OpenIFCDocument(string fileName, IFCImportOptions importOptions)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("The IFC file does not exist: " + fileName, fileName);
            }
            var document = new Document(this, "", new ModelFile { Version = VersionNumber });
            _documents.Add(document);
            WriteJournalComment("Imported IFC " + Path.GetFullPath(fileName) + " (" + importOptions.Intent + ")", true);
            return document;
        }
    }
}
