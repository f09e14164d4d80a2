// Stand-in for the BIM modeller's start: the add-in manifests of a folder, as the modeller reads its add-ins folders.
// Every .addin file of the folder is read, and its application add-ins are loaded and handed to the session; what an
// add-in's assembly references is looked for beside it, as the modeller does for the add-ins it loads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class AddinManifests
    {
        private static readonly List<string> _folders = new List<string>();

        /// <summary>The application add-ins of the folder's manifests, created and added to the session (not started).</summary>
        public static List<IExternalApplication> LoadFolder(string folder, UIControlledApplication ui)
        {
            var addins = new List<IExternalApplication>();
            foreach (var manifest in Directory.GetFiles(folder, "*.addin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                addins.AddRange(Load(manifest, ui));
            }
            return addins;
        }

        /// <summary>The application add-ins of one manifest (assembly paths relative to the manifest).</summary>
        public static List<IExternalApplication> Load(string manifest, UIControlledApplication ui)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(manifest));
            lock (_folders)
            {
                if (_folders.Count == 0)
                    AppDomain.CurrentDomain.AssemblyResolve += besideAnAddin;
                if (!_folders.Contains(folder))
                    _folders.Add(folder);
            }
            var addins = new List<IExternalApplication>();
            foreach (var entry in XDocument.Load(manifest).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                var assembly = Assembly.LoadFrom(Path.Combine(folder, (string)entry.Element("Assembly")));
                var addin = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)entry.Element("FullClassName"), true));
                Console.WriteLine($"RevitHost: loaded {entry.Element("Name")?.Value} from {assembly.Location}");
                ui.AddLoadedApplication(addin);
                addins.Add(addin);
            }
            return addins;
        }

        private static Assembly besideAnAddin(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null)
                return loaded;
            lock (_folders)
            {
                var file = _folders.Select(f => Path.Combine(f, name + ".dll")).FirstOrDefault(File.Exists);
                return file == null ? null : Assembly.LoadFrom(file);
            }
        }
    }
}
