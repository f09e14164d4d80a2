// Stand-in for the BIM modeller's API: opening a model with a callback for cloud-model conflicts; the stand-in's
// cloud models (local copies fetched from the document store) open without conflicts, so the callback is never asked.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Document OpenDocumentFile(ModelPath path, OpenOptions options, IOpenFromCloudCallback callback) => OpenDocumentFile(path, options);
    }
}
