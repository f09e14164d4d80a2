using Autodesk.Revit.DB;
using Telsavia.PluginAPI;

namespace Telsavia.RevitPluginAPI
{
    /// <summary>
    /// A task plug-in that runs inside the BIM modeller: the task server asks it how the model must be opened
    /// for a task, then hands it the opened document (or the start document for tasks without a model).
    /// </summary>
    public interface IRevitPlugin
    {
        OpeningOptions GetOpenOptions(Task t);

        void Initialize(Document doc, string artifactFolder, PluginExtraData extraData);
    }
}
