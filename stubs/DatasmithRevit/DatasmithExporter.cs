// Stand-in for the Datasmith exporter add-in of the BIM modeller: the add-in, the exporter's view of the active
// document and its settings, the export options, and the export context that the modeller's custom export walks.
// Each exported 3D view becomes the scene file that the caller named for it:
//   <DatasmithUnrealScene><Version>..</Version><Application Vendor=".." ProductName=".." ProductVersion=".." />
//     <LevelOfTessellation>1</LevelOfTessellation><View id=".." name=".." />
//     <Actor name="200" label="Basic Wall" layer="Walls" />
//   </DatasmithUnrealScene>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DatasmithRevitExporter
{
    public class DatasmithRevitApplication : IExternalApplication
    {
        /// <summary>
        /// Startup adds no ribbon commands, unlike the real add-in, which adds its own export
        /// buttons to the modeller's ribbon.
        /// </summary>
        public Result OnStartup(UIControlledApplication application) => Result.Succeeded;

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }

    /// <summary>The document the exporter works on, and its export settings.</summary>
    public class FDocument
    {
        private FDocument(Document document)
        {
            Document = document;
            Settings = new FSettings();
        }

        public static FDocument ActiveDocument { get; private set; }

        public Document Document { get; }

        public FSettings Settings { get; }

        public static void SetActiveDocument(Document document)
        {
            ActiveDocument = document == null ? null : new FDocument(document);
        }
    }

    public class FSettings
    {
    }

    public class DatasmithRevitExportOptions
    {
        public DatasmithRevitExportOptions(Document document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public Document Document { get; }
    }

    public class FDatasmithRevitExportContext : IExportContext
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _application;
        private readonly Document _document;
        private readonly Dictionary<ElementId, string> _files;
        private XElement _scene;

        public FDatasmithRevitExportContext(Autodesk.Revit.ApplicationServices.Application application, Document document, FSettings settings,
            Dictionary<ElementId, string> viewFiles, DatasmithRevitExportOptions options, string documentPathNameOverride)
        {
            _application = application;
            _document = document;
            _files = viewFiles ?? throw new ArgumentNullException(nameof(viewFiles));
        }

        /// <summary>1 (coarse) to 15 (fine).</summary>
        public int LevelOfTessellation { get; set; } = 8;

        public bool Start() => true;

        public void Finish()
        {
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            if (!_files.ContainsKey(node.ViewId))
                return RenderNodeAction.Skip;
            _scene = new XElement("DatasmithUnrealScene", new XElement("Version", "0.24"),
                new XElement("Application", new XAttribute("Vendor", "Autodesk"), new XAttribute("ProductName", _application.VersionName ?? ""),
                    new XAttribute("ProductVersion", _application.VersionNumber ?? "")),
                new XElement("LevelOfTessellation", LevelOfTessellation),
                new XElement("View", new XAttribute("id", node.ViewId.ToString()), new XAttribute("name", _document.GetElement(node.ViewId)?.Name ?? "")));
            return RenderNodeAction.Proceed;
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            var element = _document.GetElement(elementId);
            // Each element becomes a bare Actor with only its id, name and category, with no
            // meshes, materials or transforms, all of which the real exporter writes into its
            // scene.
            _scene?.Add(new XElement("Actor", new XAttribute("name", elementId.ToString()), new XAttribute("label", element?.Name ?? ""),
                new XAttribute("layer", element?.Category?.Name ?? "")));
            return RenderNodeAction.Proceed;
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        public void OnViewEnd(ElementId elementId)
        {
            if (_scene == null || !_files.TryGetValue(elementId, out var file))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            // Only this XML file is saved, where the real exporter also writes mesh and texture
            // files into an assets folder beside the scene.
            new XDocument(_scene).Save(file);
            _scene = null;
        }
    }
}
