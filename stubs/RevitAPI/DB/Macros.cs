// Stand-in for the BIM modeller's API: application macros. A module is an assembly in the session's macro
// folder (<Module>\Addin\<Module>.dll); its macros are the public methods of its ThisApplication class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB.Macros
{
    public partial class MacroManager : IEnumerable<MacroModule>
    {
        private readonly string _folder;

        internal MacroManager(string folder) { _folder = folder; }

        public IEnumerator<MacroModule> GetEnumerator()
        {
            var modules = Directory.Exists(_folder) ? Directory.GetDirectories(_folder) : new string[0];
            return modules.Select(m => Path.Combine(m, "Addin", Path.GetFileName(m) + ".dll")).Where(File.Exists)
                .Select(dll => new MacroModule(dll)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MacroModule
    {
        private readonly string _assemblyFile;

        internal MacroModule(string assemblyFile) { _assemblyFile = assemblyFile; }

        public string Name => Path.GetFileNameWithoutExtension(_assemblyFile);

        public Macro GetMacro(string name)
        {
            var type = Assembly.LoadFrom(_assemblyFile).GetExportedTypes().FirstOrDefault(t => t.Name == "ThisApplication");
            var method = type?.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => !m.IsSpecialName && m.GetParameters().Length == 0 && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            return method == null ? null : new Macro(method);
        }
    }

    public partial class Macro
    {
        private readonly MethodInfo _method;

        internal Macro(MethodInfo method) { _method = method; }

        public void Execute() => _method.Invoke(Activator.CreateInstance(_method.DeclaringType), null);
    }
}
