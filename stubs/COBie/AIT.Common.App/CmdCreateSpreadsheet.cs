// Stand-in for the COBie extension add-in of the BIM modeller: the add-in, and the command that fills the COBie
// sheets from a model: Contact (the setup's contacts), Facility (the project), Floor (levels), Space (rooms), Zone
// (the rooms' "Zone" values), Type (the components' category and name), Component (every other element of a model
// category), System (the components' "System Name" values), and, asked for, Attribute (each parameter of a floor,
// space or component). A field's value comes from the model parameter that the setup maps to it.
using System;
using System.Collections.Generic;
using System.Linq;
using ADSK.AIT.COBie.API.DataModel;
using ADSK.AIT.COBie.Revit.API;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ADSK.AIT.COBie.Revit.Shell
{
    public class CobieApplication : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application) => Result.Succeeded;

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
    }

    public class CmdCreateSpreadsheet
    {
        private static readonly List<SheetModel> _sheetsWithExportedData = new List<SheetModel>();
        private static readonly string[] NotComponents = { "Levels", "Rooms", "Views", "Sheets", "Project Information" };

        private Document _revitDoc;
        private string _revitInfo;
        private SheetModel _attributeSheet;
        private SheetModel _coordinateSheet;

        private Exception CollectContacts(SheetModel sheet, List<Contact> contacts, IDType idType, List<ValidationResult> results) => collect(sheet, () =>
        {
            foreach (var contact in contacts)
                sheet.AddRow(("Email", contact.Email), ("CreatedBy", contact.Email), ("CreatedOn", DateTime.Now.ToString("s")), ("Category", "Contact"));
        });

        private Exception CollectFacility(SheetModel sheet, Document doc, RevitSettings settings, bool attributes, ParameterMap map, List<ValidationResult> results) => collect(sheet, () =>
        {
            var info = doc.ProjectInformation;
            sheet.AddRow(("Name", value(info, map, "Name") ?? doc.Title), ("ProjectName", value(info, map, "ProjectName") ?? value(info, null, "Project Name")),
                ("SiteName", value(info, map, "SiteName")), ("Category", "Facility"), ("ExternalSystem", _revitInfo));
        });

        private Exception CollectFloors(SheetModel sheet, Document doc, ParameterMap map, RevitSettings settings, bool attributes, bool coordinates, List<ValidationResult> results) =>
            collect(sheet, () => rows(sheet, "Floor", elements(doc).Where(e => e is Level || e.Category.Name == "Levels"), settings, map, attributes, e => new[] { ("Elevation", value(e, map, "Elevation")) }));

        private Exception CollectSpaces(SheetModel sheet, Document doc, ParameterMap map, RevitSettings settings, bool attributes, bool coordinates, List<ValidationResult> results) =>
            collect(sheet, () => rows(sheet, "Space", rooms(doc), settings, map, attributes, e => new[] { ("FloorName", value(e, map, "FloorName") ?? value(e, null, "Level")) }));

        private Exception CollectZones(SheetModel sheet, Document doc, RevitSettings settings, ParameterMap map, List<ValidationResult> results) => collect(sheet, () =>
        {
            foreach (var zone in rooms(doc).GroupBy(r => value(r, map, "Zone")).Where(z => !string.IsNullOrEmpty(z.Key)))
                sheet.AddRow(("Name", zone.Key), ("Category", "Zone"), ("SpaceNames", string.Join(",", zone.Select(r => name(r, settings)))));
        });

        private Exception CollectTypes(SheetModel sheet, Document doc, RevitSettings settings, ParameterMap map, bool attributes, List<ValidationResult> results) => collect(sheet, () =>
        {
            foreach (var type in components(doc).GroupBy(c => (c.Category.Name, c.Name)))
                sheet.AddRow(("Name", type.Key.Item2), ("Category", type.Key.Item1), ("Components", type.Count().ToString()));
        });

        private Exception CollectComponents(SheetModel sheet, Document doc, ParameterMap map, RevitSettings settings, bool attributes, bool coordinates, List<ValidationResult> results) =>
            collect(sheet, () =>
            {
                foreach (var component in components(doc).Where(c => string.IsNullOrEmpty(value(c, map, "Space"))))
                    results.Add(new ValidationResult { COBieSheet = ADSK.AIT.COBie.API.Enums.CobieSheets.Component, Message = name(component, settings) + " is in no space." });
                rows(sheet, "Component", components(doc), settings, map, attributes, e => new[] { ("TypeName", e.Name), ("Space", value(e, map, "Space")) });
            });

        private Exception CollectSystems(SheetModel sheet, Document doc, ParameterMap map, RevitSettings settings, bool attributes, List<ValidationResult> results) => collect(sheet, () =>
        {
            foreach (var system in components(doc).GroupBy(c => value(c, map, "SystemName")).Where(s => !string.IsNullOrEmpty(s.Key)))
                sheet.AddRow(("Name", system.Key), ("Category", "System"), ("ComponentNames", string.Join(",", system.Select(c => name(c, settings)))));
        });

        private void rows(SheetModel sheet, string category, IEnumerable<Element> elements, RevitSettings settings, ParameterMap map, bool attributes,
            Func<Element, (string, string)[]> fields)
        {
            foreach (var e in elements)
            {
                sheet.AddRow(new[] { ("Name", name(e, settings)), ("Category", category) }.Concat(fields(e)).ToArray());
                if (attributes && _attributeSheet != null && _attributeSheet.Export)
                    foreach (var p in e.GetOrderedParameters())
                        _attributeSheet.AddRow(("Name", p.Definition.Name), ("SheetName", category), ("RowName", name(e, settings)), ("Value", p.AsValueString()));
            }
            if (!_sheetsWithExportedData.Contains(sheet))
                _sheetsWithExportedData.Add(sheet);
        }

        private static Exception collect(SheetModel sheet, Action fill)
        {
            try
            {
                fill();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static IEnumerable<Element> elements(Document doc) =>
            new FilteredElementCollector(doc).WhereElementIsNotElementType().Where(e => !(e is View) && e.Category != null);

        private static IEnumerable<Element> rooms(Document doc) => elements(doc).Where(e => e is SpatialElement || e.Category.Name == "Rooms");

        private static IEnumerable<Element> components(Document doc) =>
            elements(doc).Where(e => !(e is Level) && !(e is SpatialElement) && !(e is ProjectInfo) && !NotComponents.Contains(e.Category.Name));

        private static string name(Element e, RevitSettings settings) => settings.IDType == IDType.UniqueId ? e.UniqueId : e.Name + " [" + e.Id + "]";

        private static string value(Element e, ParameterMap map, string field)
        {
            var p = e?.LookupParameter(map?.ParameterFor(field) ?? field);
            return p == null ? null : p.AsString() ?? p.AsValueString();
        }
    }
}
