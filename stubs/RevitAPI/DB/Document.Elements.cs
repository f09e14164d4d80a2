// Stand-in for the BIM modeller's API: adding, finding and deleting the elements of an open model.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private View _activeView;

        // The view the model shows: its first 3D view, else its first view.
        public View ActiveView
        {
            get => _activeView != null && Elements.ContainsKey(_activeView.Id) ? _activeView
                : Elements.Values.OfType<View3D>().FirstOrDefault() ?? Elements.Values.OfType<View>().FirstOrDefault(v => !(v is ViewSheet));
            internal set => _activeView = value;
        }

        public ProjectInfo ProjectInformation => Elements.Values.OfType<ProjectInfo>().FirstOrDefault();

        // Adds a new element to the model, with the next free id.
        internal T AddElement<T>(T element, string name, string category) where T : Element
        {
            if (!IsModifiable)
            {
                throw new InvalidOperationException("The document is not modifiable: no transaction is open in " + Title);
            }
            var ids = Elements.Keys.Select(i => i.Value).Concat(Model.Links.Select(l => l.GetReferencingId().Value));
            element.Id = new ElementId(ids.DefaultIfEmpty(0).Max() + 1);
            element.Name = name;
            element.ClassName = typeof(T).Name;
            element.Category = category == null ? null : new Category { Name = category };
            element.Document = this;
            Elements[element.Id] = element;
            Model.Elements.Add(element);
            IsModified = true;
            return element;
        }

        // Deletes an element; a link also leaves the model's list of links.
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            if (!IsModifiable)
            {
                throw new InvalidOperationException("The document is not modifiable: no transaction is open in " + Title);
            }
            if (GetElement(elementId) == null)
            {
                throw new ArgumentException("No such element in " + Title + ": " + elementId);
            }
            DeleteElement(elementId);
            Model.Links.RemoveAll(l => l.GetReferencingId().Equals(elementId));
            return new List<ElementId> { elementId };
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList())
            {
                if (GetElement(id) != null)
                {
                    deleted.AddRange(Delete(id));
                }
            }
            return deleted;
        }

        // Unused element types: the types (class ending in "Type", family types) that no element names in its "Type" parameter.
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<string>(Elements.Values.Select(e => e.ParameterValues.TryGetValue("Type", out var t) ? t : null).Where(t => t != null));
            return new HashSet<ElementId>(Elements.Values
                .Where(e => ((e.ClassName ?? "").EndsWith("Type") || e is FamilySymbol) && !(e is ViewFamilyType) && !used.Contains(e.Name))
                .Select(e => e.Id));
        }

        // The stand-in's models keep no extensible storage.
        public void EraseSchemaAndAllEntities(Schema schema)
        {
        }

        // The room of the phase whose outline holds the point (see SpatialElement).
        public Room GetRoomAtPoint(XYZ point, Phase phase) => SpatialElement.At<Room>(this, point, phase);
    }

    public partial class Element
    {
        public bool IsValidObject => Document == null || Document.GetElement(Id) == this;

        // The view an annotation is drawn in: the view named by its "View" parameter.
        public ElementId OwnerViewId =>
            (ParameterValues.TryGetValue("View", out var view) ? Document?.Elements.Values.OfType<View>().FirstOrDefault(v => v.Name == view)?.Id : null)
            ?? ElementId.InvalidElementId;
    }

    public static partial class DocumentValidation
    {
        public static bool CanDeleteElement(Document document, ElementId elementId) => document.GetElement(elementId) != null;
    }
}
