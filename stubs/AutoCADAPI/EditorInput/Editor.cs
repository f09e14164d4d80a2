// Stand-in for the CAD drawing program's command line (Autodesk.AutoCAD.EditorInput.Editor).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        private readonly Queue<string> _answers;

        // The answers typed at the command line, in order; a prompt with none left is cancelled.
        internal Editor(IEnumerable<string> answers)
        {
            _answers = new Queue<string>(answers);
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            Console.Write(options.Message);
            if (_answers.Count == 0)
                return new PromptResult(PromptStatus.Cancel, null);
            string answer = _answers.Dequeue();
            Console.WriteLine(answer);
            return new PromptResult(PromptStatus.OK, answer);
        }
    }
}
