// Stand-in for the CAD drawing program's command line: runs commands by name (the program's own, BuiltInCommands,
// and the typed commands of the add-ins it loaded) and answers their prompts from the input that follows. Each line
// of a script is one input: a command's name, or the answer to the prompt before it (trailing blanks dropped); a
// blank line at the command prompt does nothing, a command name may start with "_" and "." (_.NWCOUT), and a line
// that names no command is written to the output and passed over.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCADHost
{
    internal class CommandLine
    {
        private readonly Dictionary<string, Action> _commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private readonly List<IExtensionApplication> _applications = new List<IExtensionApplication>();
        private Queue<string> _input = new Queue<string>();

        internal CommandLine(Document document)
        {
            Document = document;
            Current = this;
            BuiltInCommands.AddTo(this);
        }

        internal static CommandLine Current { get; private set; }
        internal Document Document { get; }

        // Set by QUIT: the rest of the input is not run.
        internal bool Quitting { get; set; }

        internal void Add(string name, Action command)
        {
            _commands[name] = command;
        }

        internal void Run(IEnumerable<string> lines)
        {
            _input = new Queue<string>(lines.Select(l => l.TrimEnd()));
            while (!Quitting && _input.Count > 0)
            {
                string line = _input.Dequeue().Trim();
                if (line.Length > 0)
                    Execute(line);
            }
        }

        // A command run from inside another (Editor.Command, acedCommandS): its prompts take the given answers.
        internal bool RunNested(IList<string> tokens)
        {
            Queue<string> outer = _input;
            _input = new Queue<string>(tokens.Skip(1));
            try
            {
                return Execute(tokens[0]);
            }
            finally
            {
                _input = outer;
            }
        }

        // The next input, as the answer to a prompt; null when none is left (the prompt is cancelled).
        internal string Answer(string prompt)
        {
            Console.Write(prompt);
            if (_input.Count == 0)
            {
                Console.WriteLine("*Cancel*");
                return null;
            }
            string answer = _input.Dequeue();
            Console.WriteLine(answer);
            return answer;
        }

        // Loads an add-in (NETLOAD): its typed commands join the command line and its applications start.
        internal void Load(string file)
        {
            Assembly addIn = Assembly.LoadFrom(Path.GetFullPath(file));
            Type[] types;
            try
            {
                types = addIn.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)))
            {
                CommandMethodAttribute mark = method.GetCustomAttribute<CommandMethodAttribute>();
                if (mark != null)
                    Add(mark.GlobalName, () => method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null));
            }
            foreach (Type type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                _applications.Add(application);
                application.Initialize();
            }
        }

        internal void Terminate()
        {
            _applications.ForEach(a => a.Terminate());
            _applications.Clear();
        }

        // Runs a command; the document's CommandEnded follows a command that ends without error.
        private bool Execute(string name)
        {
            string command = name.TrimStart('_', '.');
            Console.WriteLine("Command: " + name);
            Action run;
            if (!_commands.TryGetValue(command, out run))
            {
                Console.WriteLine("Unknown command \"" + command.ToUpperInvariant() + "\".  Press F1 for help.");
                return false;
            }
            try
            {
                run();
            }
            catch (System.Exception ex)
            {
                System.Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Console.WriteLine(command.ToUpperInvariant() + " failed: " + error.GetType().Name + ": " + error.Message);
                return false;
            }
            Document.OnCommandEnded();
            return true;
        }
    }
}
