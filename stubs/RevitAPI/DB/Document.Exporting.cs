// Stand-in for the BIM modeller's API: the exports of an open model. Each writes one text file, named as
// asked (the format's extension added when the name has none), that says what was exported: the format,
// the model, the views and the elements they show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) =>
            writeExport(folder, name, ".dwg", "DWG", views, options.FileVersion.ToString());

        public bool Export(string folder, string name, ICollection<ElementId> views, DGNExportOptions options) =>
            writeExport(folder, name, ".dgn", "DGN", views, null);

        public bool Export(string folder, string name, ICollection<ElementId> views, SATExportOptions options) =>
            writeExport(folder, name, ".sat", "SAT", views, null);

        // The DWF export (the DWFx export is its own overload).
        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options) =>
            writeExport(folder, name, ".dwf", "DWF", views.Cast<View>().Select(v => v.Id).ToList(), null);

        public bool Export(string folder, string name, ViewSet views, FBXExportOptions options) =>
            writeExport(folder, name, ".fbx", "FBX", views.Cast<View>().Select(v => v.Id).ToList(), null);

        public void Export(string folder, string name, NavisworksExportOptions options)
        {
            var views = options.ExportScope == NavisworksExportScope.View ? new List<ElementId> { options.ViewId } : null;
            writeExport(folder, name, ".nwc", "Navisworks", views, options.Coordinates.ToString());
        }

        public bool Export(string folder, string name, OBJExportOptions options) =>
            writeExport(folder, name, ".obj", "OBJ", new List<ElementId> { options.ViewId }, options.Resolution.ToString());

        public bool Export(string folder, string name, STLExportOptions options) =>
            writeExport(folder, name, ".stl", "STL", new List<ElementId> { options.ViewId }, options.ExportBinary ? "binary" : "ASCII");

        public bool Export(string folder, string name, GBXMLExportOptions options) =>
            writeExport(folder, name, ".xml", "gbXML", null, options.ExportEnergyModelType.ToString());

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            var views = options.FilterViewId == null || options.FilterViewId == ElementId.InvalidElementId ? null : new List<ElementId> { options.FilterViewId };
            return writeExport(folder, name, ".ifc", "IFC", views, options.FileVersion.ToString());
        }

        // Writes the export file; views null: the whole model. A view that is not in the model fails the export.
        private bool writeExport(string folder, string name, string extension, string format, ICollection<ElementId> views, string settings)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The export needs a file name.");
            }
            var lines = new List<string> { format + " export of " + Title + (settings == null ? "" : " (" + settings + ")") };
            if (views != null)
            {
                foreach (var id in views)
                {
                    if (!(GetElement(id) is View view))
                    {
                        return false;
                    }
                    lines.Add("View " + view.Id + ": " + view.Name);
                }
            }
            lines.AddRange(Elements.Values.Where(e => !(e is View) && e.Category != null).Select(e => "Element " + e.Id + ": " + e.Category.Name + ": " + e.Name));
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, Path.HasExtension(name) ? name : name + extension), lines);
            return true;
        }
    }
}
