// Stand-in for the Metamorphosis add-in of the BIM modeller: the add-in, and its snapshot of a model, which keeps
// each element of the model with its class, category, name and parameter values, to be compared with later ones.
//   <Snapshot model="Tower" taken="2026-01-31T10:00:00Z">
//     <Element id="200" class="Wall" category="Walls" name="Basic Wall"><Parameter name="Comments" value="..." /></Element>
//   </Snapshot>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Metamorphosis
{
    public class MetamorphosisApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application) => Result.Succeeded;

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }

    public static class Snapshot
    {
        /// <summary>Writes the snapshot of the document's elements to the file (replaced when it exists).</summary>
        public static void Export(Document doc, string file)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            var snapshot = new XElement("Snapshot", new XAttribute("model", doc.Title ?? ""), new XAttribute("taken", DateTime.UtcNow.ToString("o")),
                new FilteredElementCollector(doc).WhereElementIsNotElementType().Select(e => new XElement("Element",
                    new XAttribute("id", e.Id.ToString()), new XAttribute("class", e.GetType().Name), new XAttribute("category", e.Category?.Name ?? ""),
                    new XAttribute("name", e.Name ?? ""),
                    e.GetOrderedParameters().Select(p => new XElement("Parameter", new XAttribute("name", p.Definition.Name), new XAttribute("value", p.AsValueString() ?? ""))))));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            new XDocument(snapshot).Save(file);
        }
    }
}
