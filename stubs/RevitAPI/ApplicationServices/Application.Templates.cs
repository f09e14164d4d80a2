// Stand-in for the BIM modeller's API: new documents: projects from a template (a model file of the stand-in), families being edited.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Document NewProjectDocument(string templateFileName)
        {
            var model = ModelFile.Read(templateFileName);
            model.Version = VersionNumber;
            var document = new Document(this, "", model);
            _documents.Add(document);
            ActiveDocument = document;
            return document;
        }

        // A document the session opens without a file of its own (a family being edited).
        internal Document AddDocument(Document document)
        {
            _documents.Add(document);
            return document;
        }
    }
}
