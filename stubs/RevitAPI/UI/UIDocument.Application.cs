// Stand-in for the BIM modeller's API: the session of a UI document, and opening without a cloud callback.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public UIApplication Application => new UIApplication(Document.Application);
    }

    public partial class UIApplication
    {
        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt) =>
            OpenAndActivateDocument(path, options, detachAndPrompt, null);
    }
}
