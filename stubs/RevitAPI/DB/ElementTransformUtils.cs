// Stand-in for the BIM modeller's API: copying elements between views, also of other documents. A copy
// keeps the class, name, category and parameters of its element; a copy of an element drawn in the source
// view is drawn in the destination view, or in the copy of the source view when that view is copied along.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class CopyPasteOptions
    {
    }

    public static partial class ElementTransformUtils
    {
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView,
            Transform additionalTransform, CopyPasteOptions options)
        {
            var destination = destinationView.Document;
            var copies = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var element = sourceView.Document.GetElement(id) ?? throw new ArgumentException("No such element in " + sourceView.Document.Title + ": " + id);
                var copy = (Element)Activator.CreateInstance(element.GetType(), true);
                foreach (var p in element.ParameterValues)
                {
                    copy.ParameterValues[p.Key] = p.Value;
                }
                if (element.OwnerViewId.Equals(sourceView.Id) && !elementsToCopy.Contains(sourceView.Id))
                {
                    copy.ParameterValues["View"] = destinationView.Name;
                }
                destination.AddElement(copy, element.Name, element.Category?.Name);
                copy.ClassName = element.ClassName;
                copies.Add(copy.Id);
            }
            return copies;
        }
    }
}
