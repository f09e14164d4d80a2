// Stand-in for the BIM modeller's API: what a command is handed when the user runs it.
namespace Autodesk.Revit.UI
{
    public partial class ExternalCommandData
    {
        // Host side: the data of a command run in the given session.
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }
}
