// Stand-in for the CAD drawing program's start (its console): loads an add-in, initializes it, runs one typed command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    public static class Program
    {
        // AcCoreMgd.exe [/i drawing.dwg] add-in.dll COMMAND [answer to each prompt ...]
        public static int Main(string[] args)
        {
            var rest = new List<string>(args);
            string drawing = "Drawing1.dwg";
            int i = rest.FindIndex(a => a.Equals("/i", StringComparison.OrdinalIgnoreCase));
            if (i >= 0 && i + 1 < rest.Count)
            {
                drawing = rest[i + 1];
                rest.RemoveRange(i, 2);
            }
            if (rest.Count < 2)
            {
                Console.Error.WriteLine("usage: AcCoreMgd.exe [/i drawing.dwg] add-in.dll COMMAND [answer ...]");
                return 2;
            }

            var document = new Document(drawing, new Editor(rest.Skip(2)));
            Application.DocumentManager.MdiActiveDocument = document;
            Application.SystemVariables["DWGTITLED"] = File.Exists(drawing) ? 1 : 0;

            Assembly addIn = Assembly.LoadFrom(Path.GetFullPath(rest[0]));
            Type[] types = addIn.GetTypes();
            var applications = types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
            applications.ForEach(a => a.Initialize());
            try
            {
                string command = rest[1];
                MethodInfo method = types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                    .FirstOrDefault(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName.Equals(command, StringComparison.OrdinalIgnoreCase) == true);
                if (method == null)
                {
                    Console.Error.WriteLine("Unknown command: " + command);
                    return 1;
                }
                method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                document.OnCommandEnded();
                return 0;
            }
            finally
            {
                applications.ForEach(a => a.Terminate());
            }
        }
    }
}
