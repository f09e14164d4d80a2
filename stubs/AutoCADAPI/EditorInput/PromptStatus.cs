// Stand-in for the CAD drawing program's prompt outcome (Autodesk.AutoCAD.EditorInput.PromptStatus).
namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel
    }
}
