// Stand-in for the BIM modeller's API: editing a family as a document of its own.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        // The family's document: a new, unsaved family model holding the family (its owner family) and its types.
        public Document EditFamily(Family family)
        {
            if (family == null || family.Document != this || !family.IsEditable)
            {
                throw new ArgumentException("The family cannot be edited: " + family?.Name);
            }
            if (IsModifiable)
            {
                throw new InvalidOperationException("A family cannot be edited while a transaction is open in " + Title);
            }
            var model = new ModelFile { Version = Model.Version };
            foreach (var symbol in new Element[] { family }.Concat(family.GetFamilySymbolIds().Select(GetElement)))
            {
                var copy = (Element)Activator.CreateInstance(symbol.GetType(), true);
                copy.Id = symbol.Id;
                copy.Name = symbol.Name;
                copy.ClassName = symbol.ClassName;
                copy.Category = symbol.Category;
                foreach (var p in symbol.ParameterValues.Where(p => p.Key != "Family"))
                {
                    copy.ParameterValues[p.Key] = p.Value;
                }
                model.Elements.Add(copy);
            }
            return Application.AddDocument(new Document(Application, "", model) { IsEditedFamily = true });
        }

        // A family opened for editing from its project: a family document before it is saved as one.
        internal bool IsEditedFamily { get; private set; }
    }
}
