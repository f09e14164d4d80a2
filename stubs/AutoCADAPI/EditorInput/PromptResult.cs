// Stand-in for the CAD drawing program's prompt answer (Autodesk.AutoCAD.EditorInput.PromptResult).
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
}
