// Stand-in for the CAD drawing program's command line (Autodesk.AutoCAD.EditorInput.Editor): messages go to the
// program's output, prompts take the next input of the command line (AutoCADHost.CommandLine).
using System;
using System.Linq;
using AutoCADHost;

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        internal Editor()
        {
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        // A prompt with no input left is cancelled.
        public PromptResult GetString(PromptStringOptions options)
        {
            string answer = CommandLine.Current.Answer(options.Message);
            return answer == null ? new PromptResult(PromptStatus.Cancel, null) : new PromptResult(PromptStatus.OK, answer);
        }

        // Runs a command at once, its prompts answered by the values that follow its name.
        public void Command(params object[] parameter)
        {
            CommandLine.Current.RunNested(parameter.Select(p => Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture)).ToList());
        }
    }
}
