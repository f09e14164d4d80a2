// Stand-in for the COBie extension's link to the BIM modeller: the COBie setup of a model, kept in its project
// information: "COBie.Template" (USA or UK: the workbook template), "COBie.IDType" (Name or UniqueId: how rows name
// elements), "COBie.Contacts" (e-mail addresses, ';' separated), and "COBie.Map.<COBie field>" parameters naming
// the model parameter that fills a field. Unset, the USA template and element names.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ADSK.AIT.COBie.Revit.API
{
    public enum IDType { Name, UniqueId }

    public static class UtilityRevit
    {
        public static DocumentRepository GetDocumentRepository(Document document)
        {
            var info = document.ProjectInformation;
            var template = info?.LookupParameter("COBie.Template")?.AsString() ?? "USA";
            var settings = new RevitSettings
            {
                USTemplate = !string.Equals(template, "UK", StringComparison.OrdinalIgnoreCase),
                IDType = (IDType)Enum.Parse(typeof(IDType), info?.LookupParameter("COBie.IDType")?.AsString() ?? "Name", true),
            };
            var map = (info?.GetOrderedParameters() ?? new List<Parameter>()).Where(p => p.Definition.Name.StartsWith("COBie.Map."))
                .ToDictionary(p => p.Definition.Name.Substring("COBie.Map.".Length), p => p.AsString());
            var contacts = (info?.LookupParameter("COBie.Contacts")?.AsString() ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => new ADSK.AIT.COBie.API.DataModel.Contact { Email = c.Trim() }).ToList();
            return new DocumentRepository(settings, new ParameterMap(map), new ContactsRepository(contacts));
        }
    }

    public class RevitSettings
    {
        public bool USTemplate { get; set; }

        public IDType IDType { get; set; }
    }

    /// <summary>The model parameter that fills a COBie field (the field's own name when the setup maps none).</summary>
    public class ParameterMap
    {
        private readonly Dictionary<string, string> _map;

        public ParameterMap(Dictionary<string, string> map) { _map = map; }

        public string ParameterFor(string field) => _map.TryGetValue(field, out var name) && !string.IsNullOrEmpty(name) ? name : field;
    }

    public class ContactsRepository
    {
        public ContactsRepository(List<ADSK.AIT.COBie.API.DataModel.Contact> contacts) { Contacts = contacts; }

        public List<ADSK.AIT.COBie.API.DataModel.Contact> Contacts { get; }
    }

    public class DocumentRepository
    {
        public DocumentRepository(RevitSettings settings, ParameterMap map, ContactsRepository contacts)
        {
            Settings = settings;
            ParameterMap = map;
            Contacts = contacts;
        }

        public RevitSettings Settings { get; }

        public ParameterMap ParameterMap { get; }

        public ContactsRepository Contacts { get; }
    }
}

namespace ADSK.AIT.COBie.API.DataModel
{
    public class Contact
    {
        public string Email { get; set; }
    }
}
