// Stand-in for the BIM modeller's API: what a session answers when a link's shared coordinates changed and the
// link could be saved along with the model.
namespace Autodesk.Revit.DB
{
    public enum SaveModifiedLinksOptions { SaveLinks, DoNotSaveLinks }

    public interface ISaveSharedCoordinatesCallback
    {
        SaveModifiedLinksOptions GetSaveModifiedLinksOption(RevitLinkType link);
    }
}
