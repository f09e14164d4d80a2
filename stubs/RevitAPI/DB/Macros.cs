// Stand-in for the BIM modeller's API: application macros. A module is an assembly in the session's macro
// folder (<Module>\Addin\<Module>.dll); its macros are the public methods of its ThisApplication class, an
// ApplicationEntryPoint that is handed the session when a macro runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Macros;

namespace Autodesk.Revit.DB.Macros
{
    public partial class MacroManager : IEnumerable<MacroModule>
    {
        private readonly string _folder;
        private readonly Application _application;

        internal MacroManager(string folder, Application application) { _folder = folder; _application = application; }

        public IEnumerator<MacroModule> GetEnumerator()
        {
            var modules = Directory.Exists(_folder) ? Directory.GetDirectories(_folder) : new string[0];
            return modules.Select(m => Path.Combine(m, "Addin", Path.GetFileName(m) + ".dll")).Where(File.Exists)
                .Select(dll => new MacroModule(dll, _application)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MacroModule
    {
        private readonly string _assemblyFile;
        private readonly Application _application;

        internal MacroModule(string assemblyFile, Application application) { _assemblyFile = assemblyFile; _application = application; }

        public string Name => Path.GetFileNameWithoutExtension(_assemblyFile);

        public Macro GetMacro(string name)
        {
            var type = Assembly.LoadFrom(_assemblyFile).GetExportedTypes().FirstOrDefault(t => t.Name == "ThisApplication");
            var method = type?.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => !m.IsSpecialName && m.GetParameters().Length == 0 && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            return method == null ? null : new Macro(method, _application);
        }
    }

    public partial class Macro
    {
        private readonly MethodInfo _method;
        private readonly Application _application;

        internal Macro(MethodInfo method, Application application) { _method = method; _application = application; }

        public void Execute()
        {
            // Every run makes a new ThisApplication and sets only its Application, so instance
            // fields do not last from one macro to the next, unlike the modeller, which starts one
            // instance per module when the module loads.
            var entryPoint = (ApplicationEntryPoint)Activator.CreateInstance(_method.DeclaringType);
            entryPoint.Application = _application;
            _method.Invoke(entryPoint, null);
        }
    }
}
