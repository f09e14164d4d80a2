// Stand-in for the BIM modeller's model file: the stand-in keeps a model as a small XML file.
//   <Model version="2026" workshared="true" central="\\server\share\model.rvt" saves="3">
//     <Workset id="1" name="Shared Levels and Grids" kind="UserWorkset" open="true" />
//     <Element id="1001" class="ViewPlan" name="Level 1" category="Views" printable="true" workset="1">
//       <Parameter name="Comments" value="..." />
//     </Element>
//     <Link id="2001" type="RevitLink" path="..\links\site.rvt" pathType="Relative" status="Loaded" />
//     <Failure severity="Warning" guid="..." description="..." />
//   </Model>
// cloud="true" on <Model>: a cloud model, which the document store's stand-in (stubs/CloudStoreServer, bim360) lists
// as one, with the GUIDs of its place there; any other model file there is an uploaded (published) file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    internal class ModelFile
    {
        internal string Version = "";
        internal bool IsWorkshared;
        internal string CentralPath = "";
        internal bool IsTransmitted;
        internal bool IsCloud;
        internal int Saves;
        internal readonly List<Workset> Worksets = new List<Workset>();
        internal readonly List<Element> Elements = new List<Element>();
        internal readonly List<ExternalFileReference> Links = new List<ExternalFileReference>();
        internal readonly List<XElement> Failures = new List<XElement>();

        internal static ModelFile Read(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The model file does not exist: " + path, path);
            }
            XElement root;
            try
            {
                root = XDocument.Load(path).Root;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Not a model file: " + path + " (" + ex.Message + ")", ex);
            }
            if (root == null || root.Name.LocalName != "Model")
            {
                throw new InvalidDataException("Not a model file: " + path);
            }

            var model = new ModelFile
            {
                Version = (string)root.Attribute("version") ?? "",
                IsWorkshared = (bool?)root.Attribute("workshared") ?? false,
                CentralPath = (string)root.Attribute("central") ?? "",
                IsTransmitted = (bool?)root.Attribute("transmitted") ?? false,
                IsCloud = (bool?)root.Attribute("cloud") ?? false,
                Saves = (int?)root.Attribute("saves") ?? 0,
            };
            foreach (var w in root.Elements("Workset"))
            {
                model.Worksets.Add(new Workset(new WorksetId((int)w.Attribute("id")), (string)w.Attribute("name") ?? "",
                    (WorksetKind)Enum.Parse(typeof(WorksetKind), (string)w.Attribute("kind") ?? "UserWorkset", true),
                    (bool?)w.Attribute("open") ?? true));
            }
            foreach (var e in root.Elements("Element"))
            {
                var element = NewElement((string)e.Attribute("class") ?? "Element");
                element.Id = new ElementId((long)e.Attribute("id"));
                element.Name = (string)e.Attribute("name") ?? "";
                element.ClassName = (string)e.Attribute("class") ?? "Element";
                var category = (string)e.Attribute("category");
                // Each element gets a Category object of its own with only its name set, whereas
                // the modeller's categories also carry an element id.
                element.Category = category == null ? null : new Category { Name = category };
                element.WorksetId = e.Attribute("workset") == null ? null : new WorksetId((int)e.Attribute("workset"));
                if (element is View view)
                {
                    view.CanBePrinted = (bool?)e.Attribute("printable") ?? false;
                }
                foreach (var p in e.Elements("Parameter"))
                {
                    // Parameter values are kept as text by name, with a missing value as empty
                    // text and a repeated name keeping the last, whereas the modeller's parameters
                    // hold typed values by storage type.
                    element.ParameterValues[(string)p.Attribute("name")] = (string)p.Attribute("value") ?? "";
                }
                model.Elements.Add(element);
            }
            // the view families of views that name no type get a view family type, as a new project's, when the file has none
            var id = model.Elements.Select(e => e.Id.Value).DefaultIfEmpty().Max();
            foreach (var family in model.Elements.OfType<View>().Where(v => !v.ParameterValues.ContainsKey("Type")).Select(v => v.Family).Distinct()
                .Where(f => f != ViewFamily.Invalid && !model.Elements.OfType<ViewFamilyType>().Any(t => t.ViewFamily == f)).ToList())
            {
                model.Elements.Add(ViewFamilyType.Of(family, ++id));
            }
            foreach (var l in root.Elements("Link"))
            {
                model.Links.Add(new ExternalFileReference(
                    new ElementId((long)l.Attribute("id")),
                    (ExternalFileReferenceType)Enum.Parse(typeof(ExternalFileReferenceType), (string)l.Attribute("type") ?? "RevitLink", true),
                    (string)l.Attribute("path") ?? "",
                    (PathType)Enum.Parse(typeof(PathType), (string)l.Attribute("pathType") ?? "Relative", true),
                    (LinkedFileStatus)Enum.Parse(typeof(LinkedFileStatus), (string)l.Attribute("status") ?? "Loaded", true),
                    Path.GetDirectoryName(Path.GetFullPath(path))));
            }
            model.Failures.AddRange(root.Elements("Failure"));
            return model;
        }

        internal void Write(string path)
        {
            var root = new XElement("Model",
                new XAttribute("version", Version),
                new XAttribute("workshared", IsWorkshared),
                new XAttribute("central", CentralPath ?? ""),
                new XAttribute("saves", Saves));
            if (IsTransmitted)
            {
                root.Add(new XAttribute("transmitted", true));
            }
            if (IsCloud)
            {
                root.Add(new XAttribute("cloud", true));
            }
            root.Add(Worksets.Select(w => new XElement("Workset",
                new XAttribute("id", w.Id.IntegerValue), new XAttribute("name", w.Name),
                new XAttribute("kind", w.Kind), new XAttribute("open", w.IsOpen))));
            foreach (var e in Elements)
            {
                var x = new XElement("Element", new XAttribute("id", e.Id.Value), new XAttribute("class", e.ClassName ?? "Element"),
                    new XAttribute("name", e.Name ?? ""));
                if (e.Category != null)
                {
                    x.Add(new XAttribute("category", e.Category.Name));
                }
                if (e.WorksetId != null)
                {
                    x.Add(new XAttribute("workset", e.WorksetId.IntegerValue));
                }
                if (e is View view)
                {
                    x.Add(new XAttribute("printable", view.CanBePrinted));
                }
                x.Add(e.ParameterValues.Select(p => new XElement("Parameter", new XAttribute("name", p.Key), new XAttribute("value", p.Value))));
                root.Add(x);
            }
            root.Add(Links.Select(l => new XElement("Link", new XAttribute("id", l.GetReferencingId().Value),
                new XAttribute("type", l.ExternalFileReferenceType), new XAttribute("path", l.StoredPath),
                new XAttribute("pathType", l.PathType), new XAttribute("status", l.GetLinkedFileStatus()))));
            root.Add(Failures);
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            new XDocument(root).Save(path);
        }

        private static Element NewElement(string className)
        {
            switch (className)
            {
                case "ViewPlan":
                    return new ViewPlan();
                case "View":
                    return new View();
                default:
                    // any other element class of the API stand-in, by its name (ViewSheet, Revision, ...)
                    var type = typeof(Element).Assembly.GetTypes().FirstOrDefault(t => t.Name == className && typeof(Element).IsAssignableFrom(t) && !t.IsAbstract);
                    return type == null ? new Element() : (Element)Activator.CreateInstance(type, true);
            }
        }
    }
}
