// Stand-in for the CAD drawing program's text prompt (Autodesk.AutoCAD.EditorInput.PromptStringOptions).
namespace Autodesk.AutoCAD.EditorInput
{
    public class PromptStringOptions
    {
        public PromptStringOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public bool AllowSpaces { get; set; }
    }
}
